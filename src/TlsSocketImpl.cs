using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using Rebex;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Security.Certificates;

internal class TlsSocketImpl : ISocketBase, IDisposable
{
	public const int DefaultIdleTimeout = 60000;

	private const string NotSupportedMessage = "This functionality is not supported by this socket type.";

	private const string RenegotiationNotSupportedMessage = "Renegotiation is not supported by the TLS 1.3 protocol.";

	private readonly CryptoProvider cryptoProvider;

	private readonly Func<Optional<ISocketExt>> socketExtProvider;

	private readonly Logger logger;

	private readonly IDuplexChannel channel;

	private readonly CleanupSwitch securedSwitch;

	private readonly CleanupSwitch closedSwitch;

	private readonly TlsSocket tlsSocket;

	private readonly bool ownsTlsSocket;

	private readonly ISocket socket;

	private Optional<IReceiveBuffer> receiveBuffer;

	private Task<int> pendingReceive;

	private TlsParameters parameters;

	private Optional<ICertificateSource> certificateSource;

	private Optional<ICipherSource> cipherSource;

	private TimeoutSettings timeouts;

	private Optional<ITlsChannel> tlsChannel;

	private Optional<ITlsChannel> closableChannel;

	private HostName hostName;

	private TlsDebugLevel debugLevel;

	private ILogWriter logWriter;

	/// <summary>
	/// The task is already complete with a result of 1. As the initial pendingReceive, that nonzero
	/// result keeps the first poll from being read as end of stream.
	/// </summary>
	private static readonly Task<int> EmptyPayloadMessageSendingTask = CompletedTasks.FromResult<int>(1);

	public TlsSocketImpl(TlsSocketSettings settings, Logger logger)
	{
		this.channel = settings.Channel;
		this.socket = settings.Socket;
		this.cryptoProvider = settings.CryptoProvider;
		this.timeouts = new TimeoutSettings(TimeSpan.MaxValue);
		this.receiveBuffer = Optional<IReceiveBuffer>.None;
		this.certificateSource = Optional<ICertificateSource>.None;
		this.cipherSource = Optional<ICipherSource>.None;
		TlsSocket owner = settings.TlsSocket;
		if (owner == null)
		{
			owner = new TlsSocket();
		}
		this.tlsSocket = owner;
		// A TlsSocket is closed in Close only when it was created here. One passed in through the
		// settings belongs to the caller.
		this.ownsTlsSocket = (settings.TlsSocket == null);
		this.Parameters = this.tlsSocket.Parameters;
		this.socketExtProvider = new Func<Optional<ISocketExt>>(this.GetSocketExt);
		// GetSocketExt is memoized, so the type test on the socket is done once and its result is
		// reused.
		this.socketExtProvider = FuncExtensions.Memoize<Optional<ISocketExt>>(this.socketExtProvider);
		this.securedSwitch = new CleanupSwitch();
		// Starts with an already completed task so the first PollChannel call goes straight to
		// checking the available data.
		this.pendingReceive = EmptyPayloadMessageSendingTask;
		this.logger = logger;
		this.closedSwitch = new CleanupSwitch();
	}

	public event EventHandler<TlsDebugEventArgs> DebugMessage;

	public bool Poll(int microSeconds, SocketSelectMode mode)
	{
		bool result = false;
		try
		{
			if (!this.tlsChannel.HasValue)
			{
				if (!this.closedSwitch.IsSet)
				{
					result = this.socket.Poll(microSeconds, mode);
				}
				else
				{
					result = true;
				}
			}
			else
			{
				result = this.PollChannel(microSeconds, this.tlsChannel.GetValue());
			}
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
		return result;
	}

	/// <summary>
	/// Waits for the receive started by an earlier poll. If the wait runs out, that receive is left
	/// pending and the next poll picks it up, so only one channel receive is outstanding at a time.
	/// A completed receive that yields no buffered data starts a new one with an immediate timeout.
	/// </summary>
	private bool PollChannel(int microSeconds, ITlsChannel channelToPoll)
	{
		int startTicks = Environment.TickCount;
		for (;;)
		{
			// Thread.Sleep(0) gives up the rest of the time slice, so this loop spins without a
			// fixed delay. A zero or negative microSeconds returns false on the first check unless
			// the pending receive has already completed.
			while (!this.pendingReceive.IsCompleted)
			{
				Thread.Sleep(0);
				if (this.pendingReceive.IsCompleted)
				{
					break;
				}
				if (!HasTimeLeft(microSeconds, startTicks))
				{
					return false;
				}
			}
			int received = this.pendingReceive.Result;
			// Buffered plaintext comes first. Only when nothing is buffered is a zero result taken
			// as the peer having closed.
			if (this.GetAvailable() > 0)
			{
				return true;
			}
			// A zero result marks the connection closed and drops the channel. Later receives then
			// return 0 at once, and Poll returns true without touching the socket.
			if (received == 0)
			{
				this.closedSwitch.TrySet();
				this.ResetChannel();
				return true;
			}
			this.pendingReceive = ((ChannelTransport)channelToPoll).RequestReceiveAsync(ReceiveRequestMode.DataAvailable, TimeoutSettings.Immediate.ReceiveTimeout);
			if (!HasTimeLeft(microSeconds, startTicks))
			{
				return false;
			}
		}
	}

	/// <summary>
	/// TickCount is in milliseconds and wraps around. Subtracting ints keeps the elapsed time
	/// correct across one wrap. For example, a start of 1000 and a current count of 1250 give 250
	/// ms, which is 250000 µs, so a 200000 µs timeout has run out.
	/// </summary>
	private static bool HasTimeLeft(int timeoutMicroseconds, int startTicks)
	{
		int environmentTickCount = Environment.TickCount;
		int elapsed = environmentTickCount - startTicks;
		// Multiplying by 1000L widens to long before the scaling, so large elapsed values cannot
		// overflow int.
		long elapsedMicroseconds = elapsed * 1000L;
		return elapsedMicroseconds < timeoutMicroseconds;
	}

	private static void ThrowTlsException(Tls13Exception ex)
	{
		throw new TlsException(ex.Message, ex);
	}

	/// <summary>Sends data to the connected socket.</summary>
	/// <param name="buffer">Data to be sent.</param>
	/// <returns>Number of bytes sent.</returns>
	public int Send(byte[] buffer)
	{
		ArgumentChecks.NotNull(buffer, "buffer");
		return this.Send(buffer, 0, buffer.Length, SocketFlags.None);
	}

	/// <summary>Sends data to the connected socket using the specified socket flags.</summary>
	/// <param name="buffer">Data to be sent.</param>
	/// <param name="socketFlags">Socket flags.</param>
	/// <returns>Number of bytes sent.</returns>
	public int Send(byte[] buffer, SocketFlags socketFlags)
	{
		ArgumentChecks.NotNull(buffer, "buffer");
		return this.Send(buffer, 0, buffer.Length, socketFlags);
	}

	/// <summary>Sends a specified number of bytes of data to the connected socket using the specified socket flags.</summary>
	/// <param name="buffer">Data to be sent.</param>
	/// <param name="size">Number of bytes to send.</param>
	/// <param name="socketFlags">Socket flags.</param>
	/// <returns>Number of bytes sent.</returns>
	public int Send(byte[] buffer, int size, SocketFlags socketFlags)
	{
		return this.Send(buffer, 0, size, socketFlags);
	}

	/// <summary>Sends a specified number of bytes of data to the connected socket starting at the specified offset.</summary>
	/// <param name="buffer">Data to be sent.</param>
	/// <param name="offset">Position in the data buffer at which to begin sending data.</param>
	/// <param name="size">Number of bytes to send.</param>
	/// <returns>Number of bytes sent.</returns>
	public int Send(byte[] buffer, int offset, int size)
	{
		return this.Send(buffer, offset, size, SocketFlags.None);
	}

	/// <summary>Sends a specified number of bytes of data to the connected socket starting at the specified offset, and using the specified socket flags.</summary>
	/// <param name="buffer">Data to be sent.</param>
	/// <param name="offset">Position in the data buffer at which to begin sending data.</param>
	/// <param name="size">Number of bytes to send.</param>
	/// <param name="socketFlags">Socket flags.</param>
	/// <returns>Number of bytes sent.</returns>
	public int Send(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		Task<int> task = null;
		try
		{
			ArgumentChecks.BufferRange(buffer, offset, size);
			Segment<byte> segment = BufferSegments.Create<byte>(buffer, offset, size);
			Task<int> sendTask;
			if (!this.tlsChannel.HasValue)
			{
				sendTask = TaskHelper.WithTimeout<int>(this.channel.SendAsync((ArraySegment<byte>)segment), this.Timeout);
			}
			else
			{
				sendTask = this.tlsChannel.GetValue().SendAsync((ArraySegment<byte>)segment);
			}
			task = sendTask;
			TaskHelper.WaitForCompletion(task);
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
		return task.Result;
	}

	/// <summary>Receives data from a bound socket.</summary>
	/// <param name="buffer">Received data.</param>
	/// <returns>Number of bytes received.</returns>
	public int Receive(byte[] buffer)
	{
		ArgumentChecks.NotNull(buffer, "buffer");
		return this.Receive(buffer, 0, buffer.Length, SocketFlags.None);
	}

	/// <summary>Receives data from a bound socket into the specified data buffer, using the specified socket flags.</summary>
	/// <param name="buffer">Received data.</param>
	/// <param name="socketFlags">Socket flags.</param>
	/// <returns>Number of bytes received.</returns>
	public int Receive(byte[] buffer, SocketFlags socketFlags)
	{
		ArgumentChecks.NotNull(buffer, "buffer");
		return this.Receive(buffer, 0, buffer.Length, socketFlags);
	}

	/// <summary>Receives a specified number of bytes from a bound socket, using the specified socket flags.</summary>
	/// <param name="buffer">Received data.</param>
	/// <param name="size">Number of bytes to receive.</param>
	/// <param name="socketFlags">Socket flags.</param>
	/// <returns>Number of bytes received.</returns>
	public int Receive(byte[] buffer, int size, SocketFlags socketFlags)
	{
		return this.Receive(buffer, 0, size, socketFlags);
	}

	/// <summary>Receives a specified number of bytes of data into the specified location of the data buffer.</summary>
	/// <param name="buffer">Received data.</param>
	/// <param name="offset">Position in the data buffer at which to store the received data.</param>
	/// <param name="size">Number of bytes to receive.</param>
	/// <returns>Number of bytes received.</returns>
	public int Receive(byte[] buffer, int offset, int size)
	{
		return this.Receive(buffer, offset, size, SocketFlags.None);
	}

	/// <summary>Receives a specified number of bytes of data into the specified location of the data buffer, using the specified socket flags.</summary>
	/// <param name="buffer">Received data.</param>
	/// <param name="offset">Position in the data buffer at which to store the received data.</param>
	/// <param name="size">Number of bytes to receive.</param>
	/// <param name="socketFlags">Socket flags.</param>
	/// <returns>Number of bytes received.</returns>
	public int Receive(byte[] buffer, int offset, int size, SocketFlags socketFlags)
	{
		return this.ReceiveCore(buffer, offset, size);
	}

	public void StartTlsHandshake()
	{
		// The switch makes a second handshake on the same socket fail. ShutdownTls resets it,
		// which allows securing again.
		bool firstTime = this.securedSwitch.TrySet();
		if (!firstTime)
		{
			throw new InvalidOperationException("Socket is already secured.");
		}
		// Freezes the parameters for the lifetime of the connection. From here on the Parameters
		// setter throws until the copy is replaced.
		this.parameters = this.parameters.CreateReadOnlyCopy();
		// The configured timeout covers both send and receive during the handshake. The idle
		// timeout is fixed at DefaultIdleTimeout.
		TimeoutSettings handshakeTimeouts = new TimeoutSettings(this.Timeout, this.Timeout, DefaultIdleTimeout);
		ChannelOptions options = new ChannelOptions(ConnectionRole.Client, handshakeTimeouts, ParameterBuilder.GetProtocolVersions(this.parameters));
		Tls13Channel tls13Channel = new Tls13Channel(this.channel, this.cryptoProvider, this.logger, options);
		// The new channel serves as the receive buffer, certificate source, cipher source and
		// channel all at once. It is set before the handshake, so these properties see it even if
		// the handshake fails.
		this.receiveBuffer = tls13Channel;
		this.certificateSource = tls13Channel;
		this.cipherSource = tls13Channel;
		Optional<ITlsChannel> securedChannel = tls13Channel;
		// closableChannel stays set after ResetChannel clears tlsChannel. This lets Close still
		// dispose the TLS channel once a peer close has been detected.
		this.closableChannel = securedChannel;
		this.tlsChannel = securedChannel;
		HandshakeOptions handshakeOptions = this.CreateHandshakeOptions();
		TaskHelper.WaitForCompletion(tls13Channel.StartHandshakeAsync(handshakeOptions));
		LogMessages.Write(this.logger, LogLevel.Info, "TLS", "Connection secured using cipher: {0}.", new object[] { this.Cipher });
	}

	public void Renegotiate()
	{
		throw new InvalidOperationException(RenegotiationNotSupportedMessage);
	}

	public void ShutdownTls()
	{
		try
		{
			// Resetting first means a failed shutdown still counts as unsecured.
			bool wasSecured = this.securedSwitch.TryReset();
			if (!wasSecured)
			{
				throw new InvalidOperationException("Socket has not been secured yet.");
			}
			// The channel reference is cleared before it is disposed, so operations that run in
			// the meantime fall back to the plain socket path.
			Optional<ITlsChannel> currentChannel = this.tlsChannel;
			this.ResetChannel();
			if (currentChannel.HasValue)
			{
				currentChannel.GetValue().Dispose();
			}
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
	}

	public void Connect(EndPoint remoteEP)
	{
		this.SetHostName(remoteEP);
		this.socket.Connect(remoteEP);
	}

	public void Connect(string serverName, int serverPort)
	{
		this.hostName = new HostName(serverName);
		this.socket.Connect(serverName, serverPort);
	}

	public object GetSocketOption(object option)
	{
		return null;
	}

	/// <summary>Disables send and/or receive operations on a socket.</summary>
	/// <param name="how">One of the <see cref="T:System.Net.Sockets.SocketShutdown" /> values.</param>
	public void Shutdown(SocketShutdown how)
	{
		try
		{
			if (this.tlsChannel.HasValue)
			{
				TaskHelper.WaitForCompletion(this.tlsChannel.GetValue().ShutdownAsync());
			}
			else
			{
				this.socket.Shutdown(how);
			}
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
	}

	/// <summary>Closes underlying connection and socket.</summary>
	public void Close()
	{
		try
		{
			// Clears the channel before it is disposed. When no TLS channel was ever created, the
			// plain socket is closed directly.
			this.ResetChannel();
			if (this.closableChannel.HasValue)
			{
				this.closableChannel.GetValue().Dispose();
			}
			else
			{
				this.socket.Close();
			}
			if (this.ownsTlsSocket)
			{
				this.tlsSocket.Close();
			}
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
	}

	public void Dispose()
	{
		this.Close();
	}

	public EndPoint Listen(ISocket controlSocket)
	{
		throw new NotSupportedException(NotSupportedMessage);
	}

	public ISocket Accept()
	{
		throw new NotSupportedException(NotSupportedMessage);
	}

	public System.Net.Sockets.Socket UnderlyingSocket
	{
		get
		{
			ProxySocket proxySocket = this.socket as ProxySocket;
			if (proxySocket != null)
			{
				return proxySocket.Socket;
			}
			return null;
		}
	}

	/// <summary>Gets or sets timeout for socket read and write operations.</summary>
	/// <exception cref="T:System.ArgumentOutOfRangeException">Value of &lt;-1 is set.</exception>
	public int Timeout
	{
		get
		{
			// An internal value of int.MaxValue means infinite and is reported as -1.
			if (this.timeouts.Milliseconds != int.MaxValue)
			{
				return this.timeouts.Milliseconds;
			}
			return -1;
		}
		set
		{
			if (value < -1)
			{
				throw ExceptionTools.CreateArgumentOutOfRangeException("value", value, "Timeout is out of range of valid values.");
			}
			// 0 and -1 both mean infinite for the socket. Values from 1 to 999 are raised to 1000
			// ms for the socket only, while TLS operations keep the exact value. For example,
			// setting 500 gives the socket 1000 and the TLS operations 500.
			int socketTimeout = value;
			if (value < 1)
			{
				socketTimeout = int.MaxValue;
			}
			else if (value < 1000)
			{
				socketTimeout = 1000;
			}
			this.timeouts = new TimeoutSettings(value, value, DefaultIdleTimeout);
			this.socket.Timeout = socketTimeout;
		}
	}

	public EndPoint RemoteEndPoint
	{
		get
		{
			return this.socket.RemoteEndPoint;
		}
	}

	public EndPoint LocalEndPoint
	{
		get
		{
			return this.socket.LocalEndPoint;
		}
	}

	public Rebex.Net.SocketInformation Information
	{
		get
		{
			return new Rebex.Net.SocketInformation(this.socket);
		}
	}

	public bool Connected
	{
		get
		{
			return this.socket.Connected;
		}
	}

	public TlsSession TlsSession
	{
		get
		{
			SessionTicket ticket = null;
			try
			{
				if (!this.tlsChannel.HasValue)
				{
					return null;
				}
				// Blocks on the ticket query and takes only the first ticket. With no tickets it
				// returns null.
				ticket = this.tlsChannel.GetValue().GetPskSessionTickets().Result.FirstOrDefault<SessionTicket>();
			}
			catch (Tls13Exception ex)
			{
				ThrowTlsException(ex);
			}
			if (ticket == null)
			{
				return null;
			}
			return new TlsSession(ticket);
		}
	}

	public TlsCipher Cipher
	{
		get
		{
			TlsCipher result = null;
			try
			{
				if (!this.cipherSource.HasValue)
				{
					result = TlsCipher.None;
				}
				else
				{
					result = this.cipherSource.GetValue().GetTlsCipher().Result.GetValueOrDefault(TlsCipher.None);
				}
			}
			catch (Tls13Exception ex)
			{
				ThrowTlsException(ex);
			}
			return result;
		}
	}

	public CertificateChain RemoteCertificate
	{
		get
		{
			CertificateChain result = null;
			try
			{
				// For the client end, the certificate comes from the handshake. For the server
				// end, it is the configured certificate.
				if (this.Parameters.Entity != TlsConnectionEnd.Server)
				{
					if (!this.certificateSource.HasValue)
					{
						result = null;
					}
					else
					{
						result = this.certificateSource.GetValue().GetRemoteCertificate().Result.GetValueOrDefault(null);
					}
				}
				else
				{
					result = this.Parameters.Certificate;
				}
			}
			catch (Tls13Exception ex)
			{
				ThrowTlsException(ex);
			}
			return result;
		}
	}

	public CertificateChain LocalCertificate
	{
		get
		{
			CertificateChain result = null;
			try
			{
				if (this.Parameters.Entity != TlsConnectionEnd.Client)
				{
					if (!this.certificateSource.HasValue)
					{
						result = null;
					}
					else
					{
						result = this.certificateSource.GetValue().GetRemoteCertificate().Result.GetValueOrDefault(null);
					}
				}
				else
				{
					result = null;
				}
			}
			catch (Tls13Exception ex)
			{
				ThrowTlsException(ex);
			}
			return result;
		}
	}

	public bool IsSecured
	{
		get
		{
			return this.tlsChannel.HasValue;
		}
	}

	public TlsConnectionEnd ConnectionEnd
	{
		get
		{
			return this.Parameters.Entity;
		}
	}

	public TlsCompressionMethod CompressionMethod
	{
		get
		{
			return TlsCompressionMethod.None;
		}
	}

	/// <exception cref="T:System.InvalidOperationException">Parameters are being changed while in use.</exception>
	public TlsParameters Parameters
	{
		get
		{
			return this.parameters;
		}
		set
		{
			TlsParameters tlsParameters = this.parameters;
			if (tlsParameters != null)
			{
				// Read-only parameters are the frozen copy made by StartTlsHandshake. Replacing
				// them while in use is refused.
				if (this.parameters.IsReadOnly)
				{
					throw new InvalidOperationException("Cannot change parameters that are being used for a socket at the moment.");
				}
			}
			if (value == null)
			{
				value = new TlsParameters();
			}
			// A read-only value is cloned so that a caller's frozen parameters can still be
			// changed afterwards. A null value becomes default parameters.
			this.parameters = (value.IsReadOnly ? value.Clone() : value);
		}
	}

	public TlsDebugLevel DebugLevel
	{
		get
		{
			return this.debugLevel;
		}
		set
		{
			this.debugLevel = value;
		}
	}

	public ILogWriter LogWriter
	{
		get
		{
			return this.logWriter;
		}
		set
		{
			this.logWriter = value;
		}
	}

	public ISocketFactory Factory
	{
		get
		{
			throw new NotSupportedException(NotSupportedMessage);
		}
	}

	/// <summary>Gets the amount of data available for immediate reading.</summary>
	public int Available
	{
		get
		{
			int result = 0;
			try
			{
				result = this.GetAvailable();
			}
			catch (Tls13Exception ex)
			{
				ThrowTlsException(ex);
			}
			return result;
		}
	}

	public string ProtocolVersion
	{
		get
		{
			return null;
		}
	}

	public int ReceiveCompat(byte[] buffer, int offset, int size, bool peek)
	{
		return this.ReceiveCore(buffer, offset, size);
	}

	public bool PollRead(int microSeconds)
	{
		return this.Poll(microSeconds, SocketSelectMode.SelectRead);
	}

	private int ReceiveCore(byte[] buffer, int offset, int size)
	{
		Task<int> task = null;
		try
		{
			ArgumentChecks.BufferRange(buffer, offset, size);
			Segment<byte> segment = BufferSegments.Create<byte>(buffer, offset, size);
			// After the peer close seen by Poll, this returns 0 without reading. The buffer range
			// has already been checked.
			if (this.closedSwitch.IsSet)
			{
				return 0;
			}
			Task<int> receiveTask;
			if (!this.tlsChannel.HasValue)
			{
				// Before TLS is set up, the plain receive blocks here. The task only wraps the
				// result that is already known.
				receiveTask = TaskHelper.FromResult<int>(this.socket.Receive(buffer, offset, size, SocketFlags.None));
			}
			else
			{
				receiveTask = this.tlsChannel.GetValue().ReceiveAsync((ArraySegment<byte>)segment);
			}
			task = receiveTask;
			TaskHelper.WaitForCompletion(task);
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
		return task.Result;
	}

	private void SetHostName(EndPoint remoteEndpoint)
	{
		IPEndPoint ipEndPoint = remoteEndpoint as IPEndPoint;
		HostName name;
		if (ipEndPoint == null || ipEndPoint.Address == null)
		{
			name = default(HostName);
		}
		else
		{
			name = new HostName(ipEndPoint.Address.ToString());
		}
		this.hostName = name;
	}

	private HandshakeOptions CreateHandshakeOptions()
	{
		CipherSuite[] cipherSuites = ParameterBuilder.GetCipherSuites(this.parameters);
		NamedGroup[] namedGroups = ParameterBuilder.GetNamedGroups(this.parameters);
		SignatureScheme[] signatureSchemes = ParameterBuilder.GetSignatureSchemes(this.parameters);
		ProtocolVersion[] protocolVersions = ParameterBuilder.GetProtocolVersions(this.parameters);
		Segment<SessionTicket> sessionTickets;
		// A stored session with a ticket is offered for resumption. Otherwise no tickets are sent.
		if (this.parameters.Session != null && this.parameters.Session.HasTicket)
		{
			SessionTicket[] tickets = new SessionTicket[1];
			tickets[0] = this.parameters.Session.Ticket.GetValue();
			sessionTickets = (Segment<SessionTicket>)tickets;
		}
		else
		{
			sessionTickets = Segment<SessionTicket>.Empty;
		}
		HandshakeOptions options = new HandshakeOptions((Segment<CipherSuite>)cipherSuites, (Segment<NamedGroup>)namedGroups, (Segment<SignatureScheme>)signatureSchemes);
		options.ProtocolVersions = (Segment<ProtocolVersion>)protocolVersions;
		// A configured CommonName takes priority as the server name. Otherwise the name recorded
		// at Connect is used. For an endpoint that is not an IP endpoint, that name is the default
		// HostName.
		if (!string.IsNullOrEmpty(this.parameters.CommonName))
		{
			options.ServerName = new HostName(this.parameters.CommonName);
		}
		else
		{
			options.ServerName = this.hostName;
		}
		options.Handler = (HandshakeHandlerBase)new TlsHandshakeHandler(this.tlsSocket, this.parameters);
		options.Parameters = (Optional<TlsParameters>)this.parameters;
		options.CompatibilityMode = true;
		options.SessionTickets = sessionTickets;
		return options;
	}

	private void ResetChannel()
	{
		this.tlsChannel = Optional<ITlsChannel>.None;
		this.receiveBuffer = Optional<IReceiveBuffer>.None;
	}

	/// <summary>
	/// Accepts either a TaskAsyncResult wrapper or the task itself, which are the two forms
	/// ToAsyncResult produces.
	/// </summary>
	private static T EndOperation<T>(IAsyncResult asyncResult)
	{
		if (asyncResult == null)
		{
			throw new ArgumentNullException("asyncResult");
		}
		Task<T> task = null;
		try
		{
			TaskAsyncResult wrapped = asyncResult as TaskAsyncResult;
			if (wrapped != null)
			{
				task = (Task<T>)wrapped.Task;
			}
			else
			{
				task = (Task<T>)asyncResult;
			}
			TaskHelper.WaitForCompletion(task);
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
		return task.Result;
	}

	private static IAsyncResult ToAsyncResult(AsyncCallback callback, object state, Task task)
	{
		IAsyncResult result;
		// A task cannot carry user state, so a wrapper is used only when state is given.
		// EndOperation unwraps both forms.
		if (state != null)
		{
			result = new TaskAsyncResult(task, state);
		}
		else
		{
			result = task;
		}
		if (callback != null)
		{
			// The callback receives the same object that is returned, so it can pass that object
			// to EndSend or EndReceive.
			task.ContinueWith(delegate(Task _)
			{
				callback(result);
			});
		}
		return result;
	}

	private static int GetEmptyAvailable()
	{
		return EmptyReceiveBuffer.Instance.GetDataAvailableCount().Result;
	}

	private int GetChannelAvailable(ITlsChannel channelToQuery)
	{
		// Blocks until the handshake finishes, so the count reflects decrypted data.
		WaitForHandshake(channelToQuery);
		if (!this.receiveBuffer.HasValue)
		{
			return GetEmptyAvailable();
		}
		return this.receiveBuffer.GetValue().GetDataAvailableCount().Result;
	}

	private static void WaitForHandshake(ITlsChannel channelToWait)
	{
		TaskHelper.WaitForCompletion(channelToWait.HandshakeCompleted);
	}

	private T InvokeOnSocketExt<T>(Func<ISocketExt, T> func)
	{
		Optional<ISocketExt> socketExt = this.socketExtProvider();
		if (socketExt.HasValue)
		{
			return func(socketExt.GetValue());
		}
		throw new NotSupportedException(NotSupportedMessage);
	}

	private int GetAvailable()
	{
		if (!this.tlsChannel.HasValue)
		{
			// Without a channel, the count comes from the socket extension. When the socket has no
			// extension, this throws NotSupportedException.
			return this.InvokeOnSocketExt<int>(GetSocketAvailable);
		}
		return this.GetChannelAvailable(this.tlsChannel.GetValue());
	}

	/// <summary>Gets the advanced state of the socket.</summary>
	/// <returns>One of the enumeration values.</returns>
	public SocketState GetConnectionState()
	{
		try
		{
			SocketState socketState = SocketStateQuery.GetState(this.socket);
			// A socket reported as not connected still counts as connected while unread data
			// remains.
			if (socketState == SocketState.Connected || this.HasAvailableData())
			{
				return SocketState.Connected;
			}
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
		return SocketState.NotConnected;
	}

	private bool HasAvailableData()
	{
		return this.GetAvailable() > 0;
	}

	/// <summary>Begins an asynchronous request for a remote host connection.</summary>
	/// <param name="remoteEP">An <see cref="T:System.Net.EndPoint" /> that represents the remote host.</param>
	/// <param name="callback">An AsyncCallback delegate that references the method to invoke when the operation is complete.</param>
	/// <param name="state">A user-defined object containing information about the operation.</param>
	/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
	public IAsyncResult BeginConnect(EndPoint remoteEP, AsyncCallback callback, object state)
	{
		this.SetHostName(remoteEP);
		return this.InvokeOnSocketExt<IAsyncResult>(s => s.BeginConnect(remoteEP, callback, state));
	}

	/// <summary>Begins an asynchronous request for a remote host connection.</summary>
	/// <param name="serverName">Hostname of remote host.</param>
	/// <param name="serverPort">Remote port number of remote host.</param>
	/// <param name="callback">An AsyncCallback delegate that references the method to invoke when the operation is complete.</param>
	/// <param name="state">A user-defined object containing information about the operation.</param>
	/// <returns>An IAsyncResult that references the asynchronous operation.</returns>
	public IAsyncResult BeginConnect(string serverName, int serverPort, AsyncCallback callback, object state)
	{
		this.hostName = new HostName(serverName);
		return this.InvokeOnSocketExt<IAsyncResult>(s => s.BeginConnect(serverName, serverPort, callback, state));
	}

	public void EndConnect(IAsyncResult asyncResult)
	{
		this.InvokeOnSocketExt<SocketExtResult>(FuncExtensions.ToFunc<ISocketExt>(s => s.EndConnect(asyncResult)));
	}

	public IAsyncResult BeginListen(ISocket controlSocket, AsyncCallback callback, object state)
	{
		throw new NotSupportedException(NotSupportedMessage);
	}

	public EndPoint EndListen(IAsyncResult asyncResult)
	{
		throw new NotSupportedException(NotSupportedMessage);
	}

	public IAsyncResult BeginAccept(AsyncCallback callback, object state)
	{
		throw new NotSupportedException(NotSupportedMessage);
	}

	public ISocket EndAccept(IAsyncResult asyncResult)
	{
		throw new NotSupportedException(NotSupportedMessage);
	}

	/// <summary>Begins sending data to connected socket.</summary>
	/// <param name="buffer">Data buffer to be sent.</param>
	/// <param name="offset">Offset in buffer.</param>
	/// <param name="size">Number of bytes to send.</param>
	/// <param name="socketFlags">Socket flags.</param>
	/// <param name="callback">Callback function will be called when asynchronous operation completes.</param>
	/// <param name="state">User-defined operation state data, <code>null</code> is allowed.</param>
	/// <returns>Asynchronous operation result.</returns>
	public IAsyncResult BeginSend(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		ArgumentChecks.BufferRange(buffer, offset, size);
		Segment<byte> segment = BufferSegments.Create<byte>(buffer, offset, size);
		Task task = null;
		try
		{
			Task<int> sendTask;
			if (!this.tlsChannel.HasValue)
			{
				sendTask = TaskHelper.WithTimeout<int>(this.channel.SendAsync((ArraySegment<byte>)segment), this.Timeout);
			}
			else
			{
				sendTask = this.tlsChannel.GetValue().SendAsync((ArraySegment<byte>)segment);
			}
			task = sendTask;
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
		// If the exception translation throws, this line is not reached, so task is never null
		// here.
		return ToAsyncResult(callback, state, task);
	}

	/// <summary>Ends an outstanding asynchronous send.</summary>
	/// <param name="asyncResult">An IAsyncResult instance returned by a call to BeginSend.</param>
	/// <returns>Number of sent bytes.</returns>
	public int EndSend(IAsyncResult asyncResult)
	{
		return EndOperation<int>(asyncResult);
	}

	/// <summary>Begins receiving data from connected socket.</summary>
	/// <param name="buffer">Data buffer.</param>
	/// <param name="offset">Offset in buffer.</param>
	/// <param name="size">Number of bytes to read.</param>
	/// <param name="socketFlags">Socket flags.</param>
	/// <param name="callback">Callback function that will be called when asynchronous operation completes.</param>
	/// <param name="state">User-defined operation state data, <code>null</code> is allowed.</param>
	/// <returns>Asynchronous operation result.</returns>
	public IAsyncResult BeginReceive(byte[] buffer, int offset, int size, SocketFlags socketFlags, AsyncCallback callback, object state)
	{
		ArgumentChecks.BufferRange(buffer, offset, size);
		Segment<byte> segment = BufferSegments.Create<byte>(buffer, offset, size);
		Task task = null;
		try
		{
			Task<int> receiveTask;
			if (!this.tlsChannel.HasValue)
			{
				receiveTask = TaskHelper.WithTimeout<int>(this.channel.ReceiveAsync((ArraySegment<byte>)segment), this.Timeout);
			}
			else
			{
				receiveTask = this.tlsChannel.GetValue().ReceiveAsync((ArraySegment<byte>)segment);
			}
			task = receiveTask;
		}
		catch (Tls13Exception ex)
		{
			ThrowTlsException(ex);
		}
		return ToAsyncResult(callback, state, task);
	}

	/// <summary>Ends an outstanding asynchronous receive.</summary>
	/// <param name="asyncResult">An IAsyncResult instance returned by a call to BeginReceive.</param>
	/// <returns>Number of received bytes.</returns>
	public int EndReceive(IAsyncResult asyncResult)
	{
		return EndOperation<int>(asyncResult);
	}

	private Optional<ISocketExt> GetSocketExt()
	{
		ISocketExt socketExt = this.socket as ISocketExt;
		if (socketExt != null)
		{
			return CollectionFactory.Some<ISocketExt>(socketExt);
		}
		return CollectionFactory.None<ISocketExt>();
	}

	private static int GetSocketAvailable(ISocketExt socketExt)
	{
		return socketExt.Available;
	}
}

/*
 * Holds one TLS session's negotiated data (raw session ID, master secret, certificates) with its
 * cache key, use count and first/last-use tick stamps, which the session cache reads to decide
 * expiry.
 */
using System;

namespace Rebex.Net
{
	/// <summary>
	/// TLS Session.
	/// Holds the identifier of a session and its previously negotiated cryptographic parameters.
	/// </summary>
	public partial class TlsSession
	{
		internal byte[] SessionId
		{
			get { return _ID; }
		}

		internal byte[] MasterSecret
		{
			get { return _masterSecret; }
		}

		internal CertificateMessage2 ClientCertificate
		{
			get { return _clientCertificate; }
		}

		internal CertificateMessage2 ServerCertificate
		{
			get { return _serverCertificate; }
		}

		internal int UseCount
		{
			get { return _useCount; }
		}

		internal TlsSession(string id, byte[] sessionId, byte[] masterSecret, CertificateMessage2 serverCertificate, CertificateMessage2 clientCertificate)
		{
			// The key the session is cached under; a reservation placeholder has none.
			_id = id;

			int now = Environment.TickCount;
			// Both stamps start equal, so age and idle time count from creation until the session
			// is touched.
			_lastUsed = _firstUsed = now;

			_ID = sessionId;
			_masterSecret = masterSecret;

			_serverCertificate = serverCertificate;
			_clientCertificate = clientCertificate;

			// Zero marks a never-resumed session, which the cache expires after a shorter idle
			// time.
			_useCount = 0;

			_pskSessionTicket = Optional<SessionTicket>.None;
		}

		private readonly Optional<SessionTicket> _pskSessionTicket;

		internal Optional<SessionTicket> PskTickets
		{
			get { return _pskSessionTicket; }
		}

		internal bool HasPskTickets
		{
			get { return PskTickets.HasValue; }
		}

		private string _id;
		private int _lastUsed;
		private int _firstUsed;
		/// <summary>
		/// Raw session ID bytes, separate from the string key in _id.
		/// </summary>
		private byte[] _ID;
		private byte[] _masterSecret;
		private CertificateMessage2 _clientCertificate;
		private CertificateMessage2 _serverCertificate;
		private int _useCount;


	}
}

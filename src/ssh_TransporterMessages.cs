/*
 * Defines the SSH transport's disconnect, ignore, debug and service-accept messages, each of which
 * can be parsed from a packet body, and all except debug can be built for sending. Parsing
 * constructors read the first byte as the message id, throw a protocol-error SshException when it
 * does not match the type, and then read the fields in wire order. WriteTo emits the same id
 * followed by the fields in that order.
 */
using System;
using System.Text;

using Rebex.Net;

internal class DisconnectMessage : SshMessage
{
	private UInt32 reasonCode;
	private string description;
	private string language;

	/// <summary>
	/// Codes 1 to 15 map directly to DisconnectReason; any other value, including 0, reports
	/// DisconnectErrorUnknown.
	/// </summary>
	public DisconnectReason Reason
	{
		get
		{
			if (reasonCode < 1 || reasonCode > 15)
			{
				return DisconnectReason.DisconnectErrorUnknown;
			}

			return (DisconnectReason)reasonCode;
		}
	}

	public string Description
	{
		get
		{
			return description;
		}
	}

	/// <summary>
	/// Writes id 1, the reason code, the description and the language tag, which is empty for
	/// messages built locally.
	/// </summary>
	public override void WriteTo(MessageWriter writer)
	{
		SshMessage.WriteByte(writer, 1);
		SshMessage.WriteUInt32(writer, reasonCode);
		SshMessage.WriteString(writer, description);
		SshMessage.WriteString(writer, language);
	}

	public DisconnectMessage(UInt32 reasonCode, string description)
	{
		this.reasonCode = reasonCode;
		// Trailing periods are stripped, so "Closing.." becomes "Closing"; a null description
		// throws here.
		this.description = description.TrimEnd('.');
		language = string.Empty;
	}

	public DisconnectMessage(byte[] data, int offset, int length, Encoding encoding)
	{
		var reader = new MessageReader(data, offset, length, encoding);

		// retrieve message type
		var messageId = reader.ReadByte();
		if (messageId != 1)
		{
			throw new SshException(DisconnectReason.ProtocolError, MessageFormatter.Format("Unexpected packet {0}.", new object[] { messageId }));
		}

		// retrieve data from packet
		reasonCode = reader.ReadUInt32();
		description = reader.ReadString();
		language = reader.ReadString();
	}
}

internal class IgnoreMessage : SshMessage
{
	private byte[] data;

	public override void WriteTo(MessageWriter writer)
	{
		SshMessage.WriteByte(writer, 2);
		// A null payload is sent as a 32-bit zero in place of the data.
		if (data != null)
		{
			SshMessage.WriteBytes(writer, data, false);
		}
		else
		{
			SshMessage.WriteUInt32(writer, 0u);
		}
	}

	public IgnoreMessage(byte[] packetData)
	{
		data = packetData;
	}

	public IgnoreMessage(byte[] data, int offset, int length, Encoding encoding)
	{
		var reader = new MessageReader(data, offset, length, encoding);

		// retrieve message type
		var messageId = reader.ReadByte();
		if (messageId != 2)
		{
			throw new SshException(DisconnectReason.ProtocolError, MessageFormatter.Format("Unexpected packet {0}.", new object[] { messageId }));
		}

		// retrieve data from packet
		this.data = reader.ReadBytes();
	}

	/// <summary>
	/// Shared instance with a zero-length payload.
	/// </summary>
	public static readonly IgnoreMessage Empty = new IgnoreMessage(new byte[0]);
}

internal class DebugMessage : SshMessage
{
	private bool alwaysDisplay;
	private string message;
	private string language;

	public string Message
	{
		get
		{
			return message;
		}
	}

	/// <summary>
	/// Fields are read in wire order: display flag, message text, then language tag.
	/// </summary>
	public DebugMessage(byte[] data, int offset, int length, Encoding encoding)
	{
		var reader = new MessageReader(data, offset, length, encoding);

		// retrieve message type
		var messageId = reader.ReadByte();
		if (messageId != 4)
		{
			throw new SshException(DisconnectReason.ProtocolError, MessageFormatter.Format("Unexpected packet {0}.", new object[] { messageId }));
		}

		// retrieve data from packet
		alwaysDisplay = reader.ReadBoolean();
		message = reader.ReadString();
		language = reader.ReadString();
	}
}

internal class ServiceAcceptMessage : SshMessage
{
	private string serviceName;

	public override void WriteTo(MessageWriter writer)
	{
		SshMessage.WriteByte(writer, 6);
		SshMessage.WriteString(writer, serviceName);
	}

	public ServiceAcceptMessage(string service)
	{
		serviceName = service;
	}

	/// <summary>
	/// Reads the id byte, which must be 6, and then the service name string.
	/// </summary>
	public ServiceAcceptMessage(byte[] data, int offset, int length, Encoding encoding)
	{
		var reader = new MessageReader(data, offset, length, encoding);

		// retrieve message type
		var messageId = reader.ReadByte();
		if (messageId != 6)
		{
			throw new SshException(DisconnectReason.ProtocolError, MessageFormatter.Format("Unexpected packet {0}.", new object[] { messageId }));
		}

		// retrieve data from packet
		serviceName = reader.ReadString();
	}
}

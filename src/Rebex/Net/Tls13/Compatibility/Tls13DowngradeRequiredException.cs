/*
 * An exception type for a TLS 1.3 connection that must fall back to an older protocol version. It
 * exposes the raw client hello, the requested version and the received data to be replayed, each
 * through a private setter.
 */
using System;
using System.Runtime.Serialization;

namespace Rebex.Net.Tls13.Compatibility
{
	internal class Tls13DowngradeRequiredException : global::Rebex.Net.Tls13.Tls13Exception
	{
		public const string TLS13_DOWNGRADE_REQUIRED_ERROR = "TLS 1.3 - downgrade required.";

		private global::Segment<byte> clientHelloRawData;

		private global::ProtocolVersion requestedTlsVersion;

		private global::Segment<byte> replayReceivedData;

		public global::Segment<byte> ClientHelloRawData
		{
			get
			{
				return this.clientHelloRawData;
			}
			private set
			{
				this.clientHelloRawData = value;
			}
		}

		/// <summary>
		/// Overrides the base alert type, so handlers can tell this case apart from general TLS 1.3
		/// errors.
		/// </summary>
		public override global::AlertType Type
		{
			get
			{
				return global::AlertType.DowngradeRequired;
			}
		}

		public global::ProtocolVersion RequestedTlsVersion
		{
			get
			{
				return this.requestedTlsVersion;
			}
			private set
			{
				this.requestedTlsVersion = value;
			}
		}

		public global::Segment<byte> ReplayReceivedData
		{
			get
			{
				return this.replayReceivedData;
			}
			private set
			{
				this.replayReceivedData = value;
			}
		}

		/// <summary>
		/// Always reports the client role, whatever data the exception holds.
		/// </summary>
		public global::ConnectionRole EndPointRole
		{
			get
			{
				return global::ConnectionRole.Client;
			}
		}

		protected Tls13DowngradeRequiredException(SerializationInfo info, StreamingContext context)
			: base(info, context)
		{
		}
	}
}

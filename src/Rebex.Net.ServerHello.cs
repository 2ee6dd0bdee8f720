/*
 * Builds the TLS ServerHello handshake message. After the four header bytes the base class writes,
 * it emits the version, random, session id, chosen cipher suite, compression method and an
 * optional extension block, all big-endian. Serialize hands the ServerHello handshake type to
 * GetBytes. Length counts exactly the bytes WriteTo writes, so the two must change together.
 */
using System;
using Rebex.Net;
using Rebex;
using Rebex.Security;
using Rebex.Security.Certificates;
using Rebex.Security.Cryptography;
using Rebex.Security.Algorithms;
using Rebex.Security.Authentication;
using System.Collections.Generic;
using Rebex.IO.Tcp;
using System.Security.Cryptography.X509Certificates;

/// <exclude />
internal class ServerHello : TlsMessage
{
	private int version;
	private byte[] random;
	private byte[] sessionId;
	private int cipherSuite;
	private byte compressionMethod;
	[global::System.Runtime.CompilerServices.SpecialName]
	public int Version
	{
		get{ return version;}
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	public byte[] Random
	{
		get{ return random;}
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	public byte[] SessionId
	{
		get{ return sessionId;}
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	public global::Rebex.Net.TlsCipher Cipher
	{
		get{ return cipher;}
	}

	private global::Rebex.Net.TlsCipher cipher;
	private KeyExchangeAlgorithm? keyExchange;
	[global::System.Runtime.CompilerServices.SpecialName]
	public KeyExchangeAlgorithm? KeyExchange
	{
		get{ return keyExchange;}
	}

	/// <exclude />
	public byte[] Serialize()
	{
		return GetBytes(HandshakeConstants.ServerHello);
	}

	public override int Length
	{
		// 42 is 4 header, 2 version, 32 random, 1 session id length, 2 cipher suite and 1
		// compression byte. This holds only if random is 32 bytes, since WriteTo copies its full
		// length. A 32-byte session id and no extensions give 74.
		get { return 42 + sessionId.Length + ((extensions == null) ? 0 : (extensions.Length + 2)); }
	}

	public override void WriteTo(byte[] buffer, int offset)
	{
		base.WriteTo(buffer,offset);

		buffer[offset + 4] = (byte)(version >> 8 & 0xFF);
		buffer[offset + 5] = (byte)(version & 0xFF);
		offset += 6;

		random.CopyTo(buffer, offset);
		offset += random.Length;

		// The session id length is a single byte, which limits ids to 255 bytes.
		buffer[offset] = (byte)sessionId.Length;
		sessionId.CopyTo(buffer, offset + 1);
		offset += 1 + sessionId.Length;

		buffer[offset] = (byte)(cipherSuite >> 8);
		buffer[offset+1] = (byte)(cipherSuite & 0xFF);
		buffer[offset+2] = compressionMethod;
		offset += 3;

		if (extensions != null)
		{
			// The extensions are copied as already-encoded bytes behind a 2-byte length.
			int extensionsLength = extensions.Length;
			buffer[offset] = (byte)(extensionsLength >> 8);
			buffer[offset + 1] = (byte)(extensionsLength & 0xFF);
			offset += 2;
			extensions.CopyTo(buffer, offset);
		}
	}}

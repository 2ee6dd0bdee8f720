/*
 * Writes a TLS Certificate handshake message. After the four header bytes the base class writes
 * come a 3-byte total list length, then each chain certificate as a 3-byte big-endian length
 * followed by its raw bytes. Length sizes the output, so chainLength must equal the bytes the loop
 * writes.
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
internal class CertificateMessage2 : HandshakeMessage
{
	private Rebex.Security.Certificates.CertificateChain chain;
	private int chainLength;
	public override int Length
	{
		// This is 4 header bytes plus the 3-byte list length. For example, certificates of 1000
		// and 500 bytes give chainLength 1506 and Length 1513.
		get { return chainLength + 7; }
	}

	public override void WriteTo(byte[] buffer, int offset)
	{
		base.WriteTo(buffer,offset);

		offset += 4;
		buffer[offset] = (byte)((chainLength >> 16) & 0xFF);
		buffer[offset + 1] = (byte)((chainLength >> 8) & 0xFF);
		buffer[offset + 2] = (byte)(chainLength & 0xFF);
		offset += 3;

		for (int i = 0; i < chain.Count; i++)
		{
			byte[] cert = chain[i].GetRawCertData();
			buffer[offset] = (byte)((cert.Length >> 16) & 0xFF);
			buffer[offset + 1] = (byte)((cert.Length >> 8) & 0xFF);
			buffer[offset + 2] = (byte)(cert.Length & 0xFF);
			offset += 3;
			cert.CopyTo(buffer, offset);
			offset += cert.Length;
		}
	}

	/// <exclude />
	public KeyAlgorithm LeafKeyAlgorithm
	{
		get
		{
			// An empty chain has no leaf, so it reports Unsupported instead of failing.
			if (chain.Count == 0)
				return KeyAlgorithm.Unsupported;

			return chain.LeafCertificate.KeyAlgorithm;
		}
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	public Rebex.Security.Certificates.CertificateChain Chain
	{
		get{ return chain;}
	}
}

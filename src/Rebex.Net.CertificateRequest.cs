/*
 * Serializes a TLS CertificateRequest. It writes certificate types under a 1-byte count, an
 * optional list of 16-bit signature algorithms under a 2-byte byte length, then acceptable
 * authority names, each with a 2-byte length, under a 2-byte total. Length and WriteTo each call
 * ToArray on every name, so both must see the same encoding.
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
using System.Linq;
using System.Security.Cryptography.X509Certificates;

/// <exclude />
internal class CertificateRequest : HandshakeMessage
{
	private byte[] certificateTypes;
	private ushort[] signatureAlgorithms;
	private Rebex.Security.Certificates.DistinguishedName[] authorities;

	[global::System.Runtime.CompilerServices.SpecialName]
	public Rebex.Security.Certificates.DistinguishedName[] CertificateAuthorities
	{
		get{ return authorities;}
	}

	public override int Length
	{
		get
		{
			int length = 4; // handshake header
			// This is the count byte plus the types. WriteTo casts the count to a byte, so at most
			// 255 types fit.
			length += 1 + certificateTypes.Length;
			if (signatureAlgorithms != null)
				length += 2 + signatureAlgorithms.Length * 2;
			length += 2;
			for (int i = 0; i < authorities.Length; i++)
				length += authorities[i].ToArray().Length + 2;
			// For example, one type, three algorithms and one 50-byte name give 4+2+8+2+52 = 68.
			return length;
		}
	}

	public override void WriteTo(byte[] buffer, int offset)
	{
		base.WriteTo(buffer,offset);
		offset += 4;

		buffer[offset] = (byte)certificateTypes.Length;
		offset++;
		certificateTypes.CopyTo(buffer, offset);
		offset += certificateTypes.Length;

		if (signatureAlgorithms != null)
		{
			int length = signatureAlgorithms.Length * 2;
			buffer[offset] = (byte)((length >> 8) & 0xFF);
			buffer[offset + 1] = (byte)(length & 0xFF);
			offset += 2;
			for (int i = 0; i < signatureAlgorithms.Length; i++)
			{
				buffer[offset] = (byte)(signatureAlgorithms[i] >> 8);
				buffer[offset + 1] = (byte)(signatureAlgorithms[i] & 0xFF);
				offset += 2;
			}
		}

		// Reserves the 2-byte authorities total, which is back-filled after the loop has measured
		// it. An empty array writes zero.
		offset += 2;
		int start = offset;
		for (int i = 0; i < authorities.Length; i++)
		{
			var content = authorities[i].ToArray();
			buffer[offset] = (byte)((content.Length >> 8) & 0xFF);
			buffer[offset + 1] = (byte)(content.Length & 0xFF);
			offset += 2;
			content.CopyTo(buffer, offset);
			offset += content.Length;
		}
		offset -= start;
		 buffer[start - 2] = (byte)((offset >> 8) & 0xFF);
		buffer[start - 1] = (byte)(offset & 0xFF);
	}
}

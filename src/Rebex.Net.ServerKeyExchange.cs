/*
 * Writes the signature part of a TLS ServerKeyExchange message and picks the hash for that
 * signature. After the header, WriteTo emits the signature/hash algorithm pair only when both
 * nullable fields are set, then the signature under a 2-byte length. GetSignatureHash maps the key
 * algorithm and the optional pair to a hashing algorithm.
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
internal class ServerKeyExchange : HandshakeMessage
{
	private Rebex.Security.Certificates.SignatureHashAlgorithm? signatureHash;
	private Rebex.Security.Certificates.KeyAlgorithm? keyAlgorithm;
	private byte[] signature;
	private Rebex.Security.Cryptography.SignatureParameters signatureParameters;
	public override int Length
	{
		get
		{
			// This is 4 header bytes plus the 2-byte signature length. The algorithm pair adds 2,
			// so WriteSignatureHashAlgorithm must advance offset by exactly that.
			int length = signature.Length + 6;
			if (signatureHash != null && keyAlgorithm != null)
				length += 2;
			return length;
		}
	}

	[global::System.Runtime.CompilerServices.SpecialName]
	public byte[] Signature
	{
		get{ return signature;}
	}

	public override void WriteTo(byte[] buffer, int offset)
	{
		base.WriteTo(buffer,offset);
		offset += 4;

		if (signatureHash != null && keyAlgorithm != null)
			HandshakeMessage.WriteSignatureHashAlgorithm(signatureHash.Value, keyAlgorithm.Value, buffer, ref offset);

		buffer[offset] = (byte)((signature.Length >> 8) & 0xFF);
		buffer[offset + 1] = (byte)(signature.Length & 0xFF);
		signature.CopyTo(buffer, offset + 2);
	}

	public void GetSignatureHash(Rebex.Security.Certificates.KeyAlgorithm algorithm, out Rebex.Security.Cryptography.HashingAlgorithmId hashAlgorithm, out Rebex.Security.Certificates.SignatureHashAlgorithm hash)
	{
		switch (algorithm)
		{
			case KeyAlgorithm.DSA:
				// DSA accepts only SHA1, and an unset pair counts as SHA1. Any other hash throws
				// an internal-error TlsException.
				if (signatureHash.GetValueOrDefault(SignatureHashAlgorithm.SHA1) != SignatureHashAlgorithm.SHA1)
					throw new TlsException(AlertDescription2.InternalError, "Unexpected algorithm.");
				hashAlgorithm = HashingAlgorithmId.SHA1;
				hash = SignatureHashAlgorithm.SHA1;
				return;
				
			default:
				// Other keys without a pair fall back to MD5SHA1. For example, RSA with no pair
				// uses the combined MD5 and SHA1 digest.
				hash = signatureHash.GetValueOrDefault(SignatureHashAlgorithm.MD5SHA1);
				break;
		}

		hashAlgorithm = SignatureHashConverter.ToHashingAlgorithm(hash);
	}
}

/*
 * Builds outgoing SSH binary packets and provides the receive-side decompression step, chaining
 * optional compression, padding, encryption and authentication. Each concrete Pack first calls
 * Compress, which places the payload at offset 5 of the output buffer, leaving room for a 4-byte
 * big-endian length and a 1-byte padding count. The variant then pads, encrypts and appends a MAC
 * or tag. Each Pack variant advances the sequence counter once per packet, through either
 * ComputeMac or IncrementSequence. A new transform continues counting from the transform passed to
 * its constructor. Compression begins only after MarkInitialized is called, and only when an
 * engine is present.
 */
using System;
using System.Security.Cryptography;

using Rebex.Net;
using Rebex.Security.Cryptography;

/// <summary>
/// Common contract for one direction of packet processing: subclasses implement either Pack or the
/// Unpack members and throw NotSupportedException for the others.
/// </summary>
internal abstract class PacketTransform
{
	protected PacketTransform()
	{
	}

	/// <summary>
	/// Count of packets handled so far, read by a new transform so that numbering carries on from
	/// the one it replaces.
	/// </summary>
	public abstract int SequenceNumber
	{
		get;
	}

	public abstract int GetUnpackedLength(byte[] packet);
	public abstract int Unpack(byte[] packet);
	public abstract int UnpackInto(byte[] src, out byte[] dst);
	public abstract int Pack(byte[] packetBuffer, int packetLength, byte[] buffer);

	public abstract int AuthTagLength
	{
		get;
	}

	public virtual void ReleaseResources()
	{
	}

	/// <summary>
	/// Subclasses use this call to switch compression on, so packets sent or read before it are
	/// handled uncompressed.
	/// </summary>
	public virtual void MarkInitialized()
	{
	}
}

internal abstract class MacPacketTransform : PacketTransform
{
	private int sequenceNumber; // packet counter

	// sender hash transformation
	private readonly byte[] sequenceBytes;
	private readonly IHashTransform hashTransform;

	public override int SequenceNumber
	{
		get
		{
			return sequenceNumber;
		}
	}

	/// <summary>
	/// Takes the starting counter from connection, so the first MAC or nonce in this transform uses
	/// connection.SequenceNumber + 1.
	/// </summary>
	public MacPacketTransform(PacketTransform connection, IHashTransform hashTransform)
	{
		sequenceBytes = new byte[4];
		sequenceNumber = connection.SequenceNumber;
		this.hashTransform = hashTransform;
	}

	/// <summary>
	/// Used by variants that authenticate without ComputeMac, keeping the counter in step with the
	/// packets sent.
	/// </summary>
	protected void IncrementSequence()
	{
		sequenceNumber++;
	}

	/// <summary>
	/// Returns hash(seq || packet[offset..offset+length)), where seq is the already incremented
	/// counter as 4 big-endian bytes; with a starting counter of 6, the first call hashes 00 00 00
	/// 07 followed by the packet bytes.
	/// </summary>
	protected byte[] ComputeMac(byte[] packet, int offset, int length)
	{
		sequenceNumber++;
		ByteWriter2.WriteInt32BigEndian(sequenceBytes, 0, sequenceNumber);

		// Reset first so that input from an earlier packet cannot leak into this MAC.
		hashTransform.Reset();
		hashTransform.Process(sequenceBytes, 0, 4);
		hashTransform.Process(packet, offset, length);
		return hashTransform.GetHash();
	}

	public override void ReleaseResources()
	{
		if (hashTransform != null)
		{
			hashTransform.Dispose();
		}

		base.ReleaseResources();
	}
}

/// <summary>
/// Send-side base that copies or deflates the payload into the output buffer after a 5-byte header
/// gap, and rejects all unpack calls.
/// </summary>
internal abstract class CompressingTransform : MacPacketTransform
{
	private readonly DeflateEngine compressor; // compression transform
	private bool compressionActive; // indicates whether compression is in use
	private bool headerSent; // indicates whether stream start has been sent

	protected CompressingTransform(PacketTransform connection, IHashTransform hashTransform) : base(connection, hashTransform)
	{
	}

	public override int AuthTagLength
	{
		get
		{
			return 0;
		}
	}

	/// <summary>
	/// Compression stays off until this call, and it turns on only when a compressor engine exists.
	/// </summary>
	public override void MarkInitialized()
	{
		if (compressor != null)
		{
			compressionActive = true;
		}
	}

	public override int GetUnpackedLength(byte[] packet)
	{
		throw new NotSupportedException();
	}

	public override int Unpack(byte[] packet)
	{
		throw new NotSupportedException();
	}

	public override int UnpackInto(byte[] src, out byte[] dst)
	{
		throw new NotSupportedException();
	}

	/// <summary>
	/// Writes the payload into buffer starting at offset 5 and returns the number of bytes placed
	/// there, which equals the input length when compression is off.
	/// </summary>
	protected int Compress(byte[] packet, int packetLength, byte[] buffer)
	{
		if (compressionActive)
		{
			try
			{
				// PartialFlush makes the engine emit all output for this packet now, so the peer
				// can decode it without waiting for later packets.
				compressor.SetInput(packet, 0, packetLength, FlushMode.PartialFlush);
				// Only the first compressed packet carries the two stream-start bytes at offsets 5
				// and 6; compressed data then begins at offset 7, and the two bytes are added to
				// the returned length.
				if (false == this.headerSent)
				{
					buffer[5] = 0x78;
					buffer[6] = unchecked((byte)156);
					packetLength = compressor.Process(buffer, 7, buffer.Length - 7);
					packetLength += 2;
					this.headerSent = true;
				}
				else
				{
					packetLength = compressor.Process(buffer, 5, buffer.Length - 5);
				}

				// Any state other than NeedsInput means the output filled the buffer before all
				// input was consumed, so the packet cannot be sent as it stands.
				if (compressor.State != StreamState.NeedsInput)
				{
					throw new SshException(DisconnectReason.AlgZCompressionFailed, "Error while compressing data.", new InvalidOperationException("Compressed block size too long."));
				}

				return packetLength;
			}
			catch (Exception e)
			{
				throw new SshException(DisconnectReason.AlgZCompressionFailed, "Error while compressing data.", e);
			}
		}

		Array.Copy(packet, 0, buffer, 5, packetLength);
		return packetLength;
	}
}

internal class CipherPacketTransform : CompressingTransform
{
	private readonly ICryptoTransform encryptor; // encryption transform
	private readonly int blockSize; // encryption block size in bytes
	private readonly int macLength; // MAC length in bytes

	/// <summary>
	/// MAC-then-encrypt: the MAC covers the plaintext length, padding count, payload and padding
	/// and is placed right after them unencrypted; only the first length bytes are encrypted in
	/// place.
	/// </summary>
	public override int Pack(byte[] packetBuffer, int packetLength, byte[] buffer)
	{
		packetLength = Compress(packetBuffer, packetLength, buffer);
		var length = AddPadding(buffer, packetLength);
		var mac = ComputeMac(buffer, 0, length); // compute MAC over original packet
		mac.CopyTo(buffer, length);
		encryptor.TransformBlock(buffer, 0, length, buffer, 0);
		return length + macLength;
	}

	private int AddPadding(byte[] buffer, int payloadLength)
	{
		// Rounds header plus payload up to a whole number of blocks: a 20-byte payload with
		// 16-byte blocks gives (24/16+1)*16 = 32, leaving 7 padding bytes.
		var length = ((payloadLength + 5 - 1) / blockSize + 1) * blockSize;
		var count = length - payloadLength - 5;
		// At least 4 padding bytes are needed; a 27-byte payload gives 32 with 0 padding, so one
		// block is added, giving 48 with 16 padding bytes.
		if (count < 4)
		{
			length += blockSize;
			count += blockSize;
		}
		// The length field excludes itself and counts the padding byte, payload and padding, for
		// example 1+20+7 = 28.
		var total = payloadLength + count + 1;
		if (total > 16777215) // maximum size - 16MB
		{
			throw new SshException(DisconnectReason.InternalAssertFailed, string.Format("Attempt to send a packet that is too long - {0} bytes.", total));
		}
		ByteWriter2.WriteInt32BigEndian(buffer, 0, total);
		buffer[4] = (byte)count;
		RandomPadding.Fill(buffer, payloadLength + 5, count);
		return length;
	}

	public override void ReleaseResources()
	{
		encryptor.Dispose();
		base.ReleaseResources();
	}
}

/// <summary>
/// Receive-side base that copies or inflates a packet body into a growing buffer it keeps, and
/// rejects Pack.
/// </summary>
internal abstract class DecompressingTransform : MacPacketTransform
{
	private readonly InflateEngine decompressor; // decompression transform
	private bool compressionActive; // indicates whether compression is in use
	private byte[] decompressionBuffer; // temporary buffer
	private bool headerSkipped; // indicates whether stream start has been received

	protected DecompressingTransform(PacketTransform connection, IHashTransform hashTransform) : base(connection, hashTransform)
	{
	}

	public override void MarkInitialized()
	{
		if (decompressor != null)
		{
			compressionActive = true;
		}
	}

	/// <summary>
	/// Reads the body from packet offset 5 and returns its length; buffer is the kept field array,
	/// so the next call overwrites its contents.
	/// </summary>
	protected int Decompress(byte[] packet, out byte[] buffer, int packetLength)
	{
		// no compression -> simply move the bytes
		if (!compressionActive)
		{
			if (this.decompressionBuffer.Length < packetLength)
			{
				// Grows to the length plus 8191, rounded down to a multiple of 4096; for example,
				// 5000 becomes 12288, leaving room beyond the current packet.
				decompressionBuffer = new byte[(packetLength + 8191) & ~(4096 - 1)];
			}

			Array.Copy(packet, 5, this.decompressionBuffer, 0, packetLength);
			buffer = this.decompressionBuffer;
			return packetLength;
		}

		try
		{
			// The first compressed packet begins with the two stream-start bytes written by the
			// sender, so input starts at offset 7 and is two bytes shorter.
			if (false == this.headerSkipped)
			{
				decompressor.SetInput(packet, 7, packetLength - 2, FlushMode.NoFlush);
				this.headerSkipped = true;
			}
			else
			{
				decompressor.SetInput(packet, 5, packetLength, FlushMode.NoFlush);
			}
			var length = 0;
			// Keeps inflating into the free tail of the buffer until the engine asks for more
			// input, which means this packet is fully decoded.
			while (true)
			{
				length += decompressor.Process(decompressionBuffer, length, decompressionBuffer.Length - length);
				if (decompressor.State == StreamState.NeedsInput)
				{
					buffer = decompressionBuffer;
					return length;
				}
				// A full buffer means more output may follow, so the buffer grows (for example,
				// from 4096 to 8192 bytes) and keeps the bytes already produced.
				if (length == this.decompressionBuffer.Length)
				{
					// enlarge buffer
					var temp = this.decompressionBuffer;
					decompressionBuffer = new byte[(length + 8191) & ~(4096 - 1)];
					Array.Copy(temp, 0, this.decompressionBuffer, 0, length);
				}
			}
		}
		catch (Exception e)
		{
			throw new SshException(DisconnectReason.AlgZDecompressionFailed, "Error while decompressing data.", e);
		}
	}

	public override int Pack(byte[] packetBuffer, int packetLength, byte[] buffer)
	{
		throw new NotSupportedException();
	}
}

internal class EncryptAndAuthenticateTransform : CompressingTransform
{
	private readonly byte[] headerKey;
	private readonly byte[] mainKey;
	private readonly byte[] nonce;
	private readonly byte[] macKey;

	/// <summary>
	/// Encrypts the length field and the rest of the packet under separate keys, then authenticates
	/// both ciphertexts; the output is 4 + body + 16 bytes.
	/// </summary>
	public override int Pack(byte[] packetBuffer, int packetLength, byte[] buffer)
	{
		packetLength = Compress(packetBuffer, packetLength, buffer);
		// Pads so that the padding byte, payload and padding total a multiple of 8: 20 | 7 = 23
		// gives 3 bytes, which is too few, so 11 is used and 1+20+11 = 32.
		var count = (packetLength | 7) - packetLength;
		if (count < 4)
		{
			count += 8;
		}

		// The nonce carries the incremented counter as 8 big-endian bytes at offset 4, so each
		// packet gets a different nonce.
		IncrementSequence();
		ByteWriter2.WriteInt64BigEndian(nonce, 4, SequenceNumber);
		ByteWriter2.WriteInt32BigEndian(buffer, 0, packetLength + count + 1);

		using (var lengthCipher = new ChaCha20Transform(headerKey, nonce, 0))
		{
			lengthCipher.TransformFinalBlock(buffer, 0, 4, buffer, 0);
		}

		buffer[4] = (byte)count;
		RandomPadding.Fill(buffer, packetLength + 5, count);
		packetLength += count + 1;

		// The body, from the padding-count byte on, is encrypted with the main key starting at
		// block counter 1, keeping it apart from the counter-0 keystream used below for the MAC
		// key.
		using (var payloadCipher = new ChaCha20Transform(mainKey, nonce, 1))
		{
			payloadCipher.TransformFinalBlock(buffer, 4, packetLength, buffer, 4);
		}

		// The per-packet MAC key is the first 32 keystream bytes of the main key at counter 0,
		// obtained by encrypting zeros.
		Array.Clear(macKey, 0, macKey.Length);
		using (var keyCipher = new ChaCha20Transform(mainKey, nonce, 0))
		{
			keyCipher.TransformFinalBlock(macKey, 0, 32, macKey, 0);
		}

		byte[] signature;
		using (var mac = new KeyedBlockHash(macKey))
		{
			// The 16-byte tag covers the encrypted length and the encrypted body, packetLength + 4
			// bytes in all, and is appended after them.
			mac.Process(buffer, 0, packetLength + 4);
			signature = mac.GetHash();
		}

		signature.CopyTo(buffer, packetLength + 4);
		return packetLength + 4 + 16;
	}
}

internal class EncryptThenMacTransform : CompressingTransform
{
	private readonly ICryptoTransform encryptor; // encryption transform
	private readonly int blockSize; // encryption block size in bytes
	private readonly int macLength; // MAC length in bytes

	/// <summary>
	/// Encrypt-then-MAC: the length field stays in clear, the rest is encrypted in place, and the
	/// MAC is taken over the clear length plus the ciphertext.
	/// </summary>
	public override int Pack(byte[] packetBuffer, int packetLength, byte[] buffer)
	{
		packetLength = Compress(packetBuffer, packetLength, buffer);
		var length = AddPadding(buffer, packetLength);
		encryptor.TransformBlock(buffer, 4, length, buffer, 4);
		var mac = ComputeMac(buffer, 0, 4 + length);
		mac.CopyTo(buffer, 4 + length);
		return 4 + length + macLength;
	}

	private int AddPadding(byte[] buffer, int payloadLength)
	{
		// The block multiple covers only the padding byte, payload and padding, not the length
		// field: a 20-byte payload with 16-byte blocks gives 32 and 11 padding bytes, so total
		// equals length.
		var length = ((payloadLength / blockSize) + 1) * blockSize;
		var count = length - payloadLength - 1;
		if (count < 4)
		{
			length += blockSize;
			count += blockSize;
		}
		var total = payloadLength + count + 1;
		if (total > 16777215) // maximum size - 16MB
		{
			throw new SshException(DisconnectReason.InternalAssertFailed, string.Format("Attempt to send a packet that is too long - {0} bytes.", total));
		}
		ByteWriter2.WriteInt32BigEndian(buffer, 0, total);
		buffer[4] = (byte)count;
		RandomPadding.Fill(buffer, payloadLength + 5, count);
		return length;
	}

	public override void ReleaseResources()
	{
		encryptor.Dispose();
		base.ReleaseResources();
	}
}

internal class GcmPacketTransform : CompressingTransform
{
	private readonly IGcmEncryptor encryptor; // encryption transform
	private readonly int blockSize; // encryption block size in bytes
	private readonly byte[] nonce;
	private readonly byte[] authData;
	private long invocationCounter; // encryption packet counter

	/// <summary>
	/// The length field stays in clear and serves as authenticated data; the padding byte, payload
	/// and padding are encrypted, and a 16-byte tag follows them.
	/// </summary>
	public override int Pack(byte[] packetBuffer, int packetLength, byte[] buffer)
	{
		packetLength = Compress(packetBuffer, packetLength, buffer);
		var count = AddPadding(buffer, packetLength);
		// Bytes 4 to 11 of the nonce take the invocation counter's value before it is incremented;
		// the first 4 bytes are left as they are.
		ByteWriter2.WriteInt64BigEndian(nonce, 4, invocationCounter);
		invocationCounter++;
		encryptor.SetIV(nonce);
		Array.Copy(buffer, 0, authData, 0, 4); // copy packet length as authentication data
		encryptor.SetAuthData(authData);
		// Returns the ciphertext length written at offset 4, which places the tag directly after
		// it.
		count = ((IGcmTransform)encryptor).TransformFinalBlock(buffer, 4, count, buffer, 4);
		encryptor.CopyAuthTagTo(buffer, 4 + count);
		// The nonce uses its own counter, but the sequence number is still advanced once per
		// packet.
		IncrementSequence();
		return count + 4 + 16;
	}

	private int AddPadding(byte[] buffer, int payloadLength)
	{
		var length = ((payloadLength / blockSize) + 1) * blockSize;
		var count = length - payloadLength - 1;
		if (count < 4)
		{
			length += blockSize;
			count += blockSize;
		}
		var total = payloadLength + count + 1;
		if (total > 16777215) // maximum size - 16MB
		{
			throw new SshException(DisconnectReason.InternalAssertFailed, string.Format("Attempt to send a packet that is too long - {0} bytes.", total));
		}
		ByteWriter2.WriteInt32BigEndian(buffer, 0, total);
		buffer[4] = (byte)count;
		RandomPadding.Fill(buffer, payloadLength + 5, count);
		return length;
	}

	public override void ReleaseResources()
	{
		encryptor.Dispose();
		base.ReleaseResources();
	}
}

using System;
using System.Collections.Generic;
using System.Security.Cryptography;

using Rebex.Security.Cryptography;

/// <summary>
/// Internal base class implementing authenticated encryption.
/// </summary>
internal abstract class GcmTransformBase : IGcmTransform {
  /// <summary>
  /// Block and authentication tag length.
  /// </summary>
  public const int BlockSize = 16;
  /// <summary>
  /// Key length. Currently only 256-bit keys are supported.
  /// </summary>
  public const int KeySize = 32;
  /// <summary>
  /// Nonce length. Currently only 96-bit nonces are supported.
  /// </summary>
  public const int NonceSize = 12;

  /// <summary>
  /// Transformation mode: DECRYPT (operation is decryption) or ENCRYPT (operation is encryption).
  /// </summary>
  protected enum TransformMode {
    /// <summary>
    /// DECRYPT
    /// </summary>
    Decrypt,
    /// <summary>
    /// ENCRYPT
    /// </summary>
    Encrypt
  };

  private readonly TransformMode mode;

  private readonly byte[] key;
  private KeyedBlockHash hash;
  private ChaCha20Transform cipher;

  private byte[] authData;
  private long dataLength;
  private byte[] tag;

  private byte[] nonce;

  protected GcmTransformBase(byte[] key, TransformMode mode) {
    if (key == null) {
      throw new ArgumentNullException("key");
    }
    if (key.Length != KeySize) {
      throw new ArgumentException("Key must be exactly " + KeySize + " bytes long.");
    }

    this.mode = mode;
    // The caller's array is kept, not copied, so Dispose also zeroes the caller's key.
    this.key = key;
  }

  #region IGcmTransform implementation

  public bool CanReuseTransform {
    get {
      return true;
    }
  }

  public bool CanTransformMultipleBlocks {
    get {
        return true;
    }
  }

  /// <summary>
  /// Valid only between the first transform and the next Reset, because Initialize creates cipher
  /// lazily.
  /// </summary>
  public int InputBlockSize {
    get {
      return cipher.InputBlockSize;
    }
  }

  public int OutputBlockSize {
    get {
      return cipher.OutputBlockSize;
    }
  }

  /// <summary>
  /// Clears all sensitive information.
  /// </summary>
  public void Dispose() {
    Reset();
    Array.Clear(key, 0, key.Length);
  }

  /// <summary>
  /// Returns the authentication tag.
  /// </summary>
  /// <returns></returns>
  public byte[] ComputeTag() {
    // Finalizing feeds the length block into the hash, so it must run only once; later calls
    // return the cached tag.
    if (tag == null) {
      tag = FinalizeTag();
    }
    return tag;
  }

  /// <summary>
  /// Resets the transformation state. All counters are reset to zero; keys and settings stay unchanged.
  /// </summary>
  public void Reset() {
    // Dropping hash makes the next transform rebuild hash and cipher from the current key, nonce
    // and auth data, which are all kept.
    hash = null;
    cipher = null;
    dataLength = 0L;

    tag = null;
  }

  /// <summary>
  /// Sets the authenticated data. If unset, empty array is assumed.
  /// </summary>
  /// <param name="data">Authenticated data</param>
  public void SetAuthData(byte[] data) {
    // Auth data is hashed only in Initialize, so changing it discards any transform in progress.
    authData = data;
    Reset();
  }

  /// <summary>
  /// Sets a precalculated IV.
  /// </summary>
  /// <param name="nonce">Nonce bytes, 12 bytes in length</param>
  public void SetIV(byte[] nonce) {
    if (nonce == null) {
      throw new ArgumentNullException("nonce");
    }
    if (nonce.Length != NonceSize) {
      throw new ArgumentException("Nonce length must be exactly " + NonceSize + " bytes", "nonce");
    }

    this.nonce = nonce;
    Reset();
  }

  /// <summary>
  /// Sets IV as a value of concatenation of two byte arrays. If the length of the concenation of both parameters is not equal to the length of the IV (12 bytes), an exception is thrown.
  /// </summary>
  /// <param name="constant">Fixed part of the IV</param>
  /// <param name="iv">IV part</param>
  /// <exception cref="ArgumentNullException">Constant or iv is null.</exception>
  /// <exception cref="ArgumentException">Length of constant and iv is not exactly 12 bytes.</exception>
  public void SetNonce(byte[] constant, byte[] iv) {
    if (constant == null) {
      throw new ArgumentNullException("constant");
    }
    if (iv == null) {
      throw new ArgumentNullException("iv");
    }
    if (constant.Length + iv.Length != NonceSize) {
      throw new ArgumentException("The sum of lengths of both parameters but be equal to " + NonceSize);
    }

    // Example: a 4-byte constant fills bytes 0-3 and an 8-byte iv fills bytes 4-11.
    byte[] nonce = new byte[NonceSize];
    Array.Copy(constant, nonce, constant.Length);
    Array.Copy(iv, 0, nonce, constant.Length, iv.Length);

    SetIV(nonce);
  }

  /// <summary>
  /// Transforms input into an output buffer, doesn't yet finalize processing.
  /// </summary>
  /// <param name="inputBuffer">Input buffer - plaintext or ciphertext</param>
  /// <param name="inputOffset">Input buffer offset</param>
  /// <param name="inputCount">Input length</param>
  /// <param name="outputBuffer">Output buffer - ciphertext or plaintext</param>
  /// <param name="outputOffset">Output buffer offset</param>
  /// <returns>Returns amount of transformed bytes</returns>
  public int TransformBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
    return TransformCore(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
  }

  /// <summary>
  /// Transforms the last data and finalizes processing. Returns transformed data.
  /// </summary>
  /// <param name="inputBuffer">Input buffer - plaintext or ciphertext</param>
  /// <param name="inputOffset">Input buffer offset</param>
  /// <param name="inputCount">Input length</param>
  /// <returns>Returns transformed data</returns>
  public byte[] TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount) {
    byte[] outputBuffer = new byte[inputCount];
    TransformFinalBlock(inputBuffer, inputOffset, inputCount, outputBuffer, 0);
    return outputBuffer;
  }

  /// <summary>
  /// Transforms the last data and finalizes processing.
  /// </summary>
  /// <param name="inputBuffer">Input buffer - plaintext or ciphertext</param>
  /// <param name="inputOffset">Input buffer offset</param>
  /// <param name="inputCount">Input length</param>
  /// <param name="outputBuffer">Output buffer - ciphertext or plaintext</param>
  /// <param name="outputOffset">Output buffer offset</param>
  /// <returns>Returns amount of transformed bytes</returns>
  public int TransformFinalBlock(byte[] inputBuffer, int inputOffset, int inputCount, byte[] outputBuffer, int outputOffset) {
    int processed = TransformCore(inputBuffer, inputOffset, inputCount, outputBuffer, outputOffset);
    // FinalizeTag sets tag before FinishBlock runs, so the decryptor's ComputeTag reuses this
    // value instead of hashing the length block a second time.
    FinalizeTag();
    FinishBlock();
    return processed;
  }

  #endregion /* IGcmTransform implementation */

  protected virtual void FinishBlock() {
  }

  private int TransformCore(byte[] input, int inputOffset, int count, byte[] output, int outputOffset) {
    // A set tag means the transform is finalized. Reset, SetIV, SetNonce or SetAuthData must run
    // before new data is accepted.
    if (tag != null) {
      throw new InvalidOperationException("Encryption has already been finalized");
    }

    Initialize();

    int bytesTransformed;

    // Both modes hash the ciphertext. Decryption hashes its input before deciphering, and
    // encryption hashes its output afterwards. Hashing first also keeps in-place decryption
    // correct, since output may overwrite input.
    switch (mode) {
      case TransformMode.Decrypt:
        HashData(input, inputOffset, count);
        bytesTransformed = cipher.TransformFinalBlock(input, inputOffset, count, output, outputOffset);
        break;
      case TransformMode.Encrypt:
        bytesTransformed = cipher.TransformFinalBlock(input, inputOffset, count, output, outputOffset);
        HashData(output, outputOffset, count);
        break;
      default:
        throw new NotSupportedException();
    }

    dataLength += count;
    return bytesTransformed;
  }

  /// <summary>
  /// Each call pads its own remainder with zeros, so the tag depends on how the data is split.
  /// Encryptor and decryptor must use the same chunk sizes: 20 bytes in one call give one full
  /// block and one padded block, unlike two 10-byte calls.
  /// </summary>
  private void HashData(byte[] buffer, int offset, int count) {
    int blocks = count / BlockSize;

    if (blocks > 0) {
      hash.Process(buffer, offset, blocks * BlockSize);
    }

    int restLength = count % BlockSize;
    if (restLength > 0) {
      byte[] rest = PadToBlock(new Segment<byte>(buffer, offset + blocks * BlockSize, restLength));
      hash.Process(rest, 0, BlockSize);
    }
  }

  protected virtual void Initialize() {
    if (hash == null) {
      // The hash key depends on both key and nonce, so every new nonce gives a new hash key.
      byte[] polyKey = ChaCha20Transform.GeneratePolyKey(key, nonce);

      hash = new KeyedBlockHash(polyKey);
      hash.Initialize();

      // Null auth data is hashed as nothing and counted as length 0 in the final length block.
      if (authData != null) {
        byte[] padded = PadToBlock(authData);
        for (int i = 0; i < padded.Length; i += BlockSize) {
          hash.Process(padded, i, BlockSize);
        }
      }

      cipher = new ChaCha20Transform(key, nonce, 1);
    }
  }

  private byte[] FinalizeTag() {
    // Lengths are in bytes. With 13 bytes of auth data and 40 bytes of data, bytes 0-7 hold 13 and
    // bytes 8-15 hold 40.
    byte[] lenBlock = new byte[BlockSize];
    ByteWriter2.WriteUInt64(lenBlock, 0, (authData != null ? (ulong)authData.Length : 0));
    ByteWriter2.WriteUInt64(lenBlock, 8, (ulong)dataLength);
    hash.Process(lenBlock, 0, BlockSize);
        
    tag = hash.GetHash();

    return tag;
  }

  /// <summary>
  /// Example: 20 bytes become a 32-byte array with bytes 20-31 zero. Input whose length is a
  /// multiple of 16, including empty input, gets no padding.
  /// </summary>
  private static byte[] PadToBlock(Segment<byte> data) {
    int rest = data.Count % BlockSize;
    if(rest == 0){
      return data.GetArray();
    }

    byte[] tmp = new byte[(data.Count / BlockSize + 1) * BlockSize];
    data.CopyTo(tmp);
    return tmp;
  }
}

/// <summary>
/// Decryptor
/// </summary>
internal class GcmDecryptor : GcmTransformBase, IGcmDecryptor {
  private byte[] expectedTag;

  public GcmDecryptor(byte[] key) : base(key, TransformMode.Decrypt) {
  }

  /// <summary>
  /// Sets authentication tag. Authentication tag length must be exactly 16 bytes long.
  /// </summary>
  /// <param name="buffer">Authentication tag buffer</param>
  /// <param name="offset">Authentication tag offset</param>
  /// <param name="count">Authentication tag length. Must be <see cref="GcmTransformBase.BlockSize"/></param>
  /// <exception cref="ArgumentException">Count is not exactly 16.</exception>
  public void SetAuthTag(byte[] buffer, int offset, int count) {
    ArgumentChecks.CheckBuffer(buffer, "buffer", offset, "offset", count, "count");
    if (count != BlockSize) {
      throw new ArgumentException("Authentication tag must be exactly " + BlockSize + " bytes long.");
    }
    // The tag is copied, so later changes to buffer do not affect the check.
    expectedTag = new Segment<byte>(buffer, offset, count).ToArray();
  }

  protected override void Initialize() {
    base.Initialize();

    // Checked on the first transform, so the tag must be set before any data is passed.
    if (expectedTag == null) {
      throw new InvalidOperationException("Authentication tag is not set.");
    }
  }

  /// <summary>
  /// Output has already been written when this throws, so callers must discard it on failure.
  /// </summary>
  protected override void FinishBlock() {
    byte[] computedTag = ComputeTag();
    if (!ByteWriter2.AreEqual(computedTag, 0, expectedTag, 0, computedTag.Length)) {
      throw new CryptographicException("Authentication tag check failed.");
    }
  }
}

/// <summary>
/// Encryptor
/// </summary>
internal class GcmEncryptor : GcmTransformBase, IGcmEncryptor {

  public GcmEncryptor(byte[] key) : base(key, TransformMode.Encrypt) {
  }

  /// <summary>
  /// Copies authentication tag into a buffer.
  /// </summary>
  /// <param name="buffer">Byte array to copy authentication to.</param>
  /// <param name="offset">Offset input array.</param>
  /// <returns>Returns amount of bytes written into the buffer.</returns>
  public int CopyAuthTagTo(byte[] buffer, int offset) {
    // Calling this before TransformFinalBlock finalizes over the data so far, and further
    // transforms then throw.
    byte[] tag = ComputeTag();
    Array.Copy(tag, 0, buffer, offset, tag.Length);
    return tag.Length;
  }
}

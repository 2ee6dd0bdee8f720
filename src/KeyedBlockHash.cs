/// <summary>
/// Computes a 16-byte keyed tag over data taken in 16-byte blocks, using the key's first half,
/// masked, as a multiplier and adding its second half once at the end. Each block, with a marker
/// bit above its last byte, is added to an accumulator, which is then multiplied by the multiplier
/// and reduced modulo a fixed prime. Process feeds data, and CopyHashTo or GetHash finish the tag.
/// After that, Process throws until Reset creates a fresh accumulator.
/// </summary>
internal class KeyedBlockHash : System.Security.Cryptography.KeyedHashAlgorithm, Rebex.Security.Cryptography.IHashTransform, System.IDisposable
{
    public const int KeyLength = 32;
    private const int HashSizeBits = 128;
    public const int BlockLength = 16;
    public const int TagLength = 16;
    private static readonly MultiPrecisionInt Prime;
    private static readonly MultiPrecisionInt ClampMask;
    private readonly MultiPrecisionInt keyR;
    private readonly MultiPrecisionInt keyS;
    private MultiPrecisionInt accumulator;
    private bool finalized;
    public KeyedBlockHash(byte[] key)
    {
        if (key == null)
        {
            throw new System.ArgumentNullException("key");
        }
        if (key.Length != KeyLength)
        {
            throw new System.ArgumentException("Key must have " + KeyLength + " bytes", "key");
        }
        // The multiplier is masked with ClampMask right after loading, so every block step
        // multiplies by the masked value.
        keyR = MultiPrecisionInt.CreateFromBytes(HashSizeBits, new Segment<byte>(key, 0, 16));
        BigNumberMath.And(keyR, ClampMask);
        keyS = MultiPrecisionInt.CreateFromBytes(HashSizeBits, new Segment<byte>(key, 16, 16));
        Reset();
        HashSizeValue = HashSizeBits;
    }
    internal MultiPrecisionInt Accumulator
    {
        get
        {
            return accumulator;
        }
    }
    internal MultiPrecisionInt KeyR
    {
        get
        {
            return keyR;
        }
    }
    internal MultiPrecisionInt KeyS
    {
        get
        {
            return keyS;
        }
    }
    public override int InputBlockSize
    {
        get
        {
            return BlockLength;
        }
    }
    public byte[] GetHash()
    {
        byte[] hash = new byte[TagLength];
        CopyHashTo(hash, 0);
        return hash;
    }
    /// <summary>
    /// Does nothing; only Reset clears the accumulator and the finished flag.
    /// </summary>
    public override void Initialize()
    {
    }
    public void Process(byte[] buffer, int offset, int count)
    {
        HashCore(buffer, offset, count);
    }
    public void Reset()
    {
        accumulator = MultiPrecisionInt.Create(384);
        finalized = false;
    }
    /// <summary>
    /// The second key half is added on the first call only, so repeated calls return the same tag.
    /// </summary>
    public void CopyHashTo(byte[] output, int offset)
    {
        FinishHash();
        accumulator.CopyBytesTo(output, offset, TagLength);
    }
    protected override void HashCore(byte[] array, int offset, int count)
    {
        if (!(finalized))
        {
            // Each call cuts its own range into 16-byte pieces, so any call whose count is not a
            // multiple of 16 ends in a short piece. For example, 20 bytes give blocks of 16 and 4,
            // so splitting the same data differently across calls changes the tag.
            for (int a = offset; a < offset + count; a = a + InputBlockSize)
            {
                ProcessBlock(array, a, System.Math.Min(InputBlockSize, offset + count - a));
            }
            return;
        }
        throw new System.InvalidOperationException("HashFinal has already been called");
    }
    protected override byte[] HashFinal()
    {
        if (finalized)
        {
            throw new System.InvalidOperationException("HashFinal has already been called");
        }
        // GetHash reaches FinishHash again, which returns at once because the flag is already set.
        FinishHash();
        return GetHash();
    }
    private void FinishHash()
    {
        if (finalized)
        {
            return;
        }
        BigNumberMath.Add(accumulator, keyS);
        finalized = true;
    }
    private void ProcessBlock(byte[] data, int offset, int count)
    {
        MultiPrecisionInt block = MultiPrecisionInt.CreateFromBytes(192, new Segment<byte>(data, offset, count));
        // Sets the bit just above the data, bit 128 for a full block or bit 40 for 5 bytes, so
        // trailing zero bytes still change the block's value.
        block.SetBit(count * 8);
        BigNumberMath.Add(accumulator, block);
        accumulator = BigNumberMath.Multiply(accumulator, keyR, accumulator.BitLength);
        accumulator = BigNumberMath.Modulo(accumulator, Prime, accumulator.BitLength);
    }
    static KeyedBlockHash()
    {
        Prime = new MultiPrecisionInt(new ulong[]
        {
            18446744073709551611ul,
            18446744073709551615ul,
            3ul
        });
        ulong[] a = new ulong[2];
        a[0] = 1152921487695413247ul;
        a[1] = 1152921487695413244ul;
        ClampMask = new MultiPrecisionInt(a);
    }
}

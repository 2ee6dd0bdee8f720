/// <summary>
/// Stretches a password and salt into any number of bytes by chaining hash blocks. Each block
/// hashes the previous block followed by the password and salt, then rehashes the result until the
/// iteration count is reached. GetBytes hands out whole blocks and keeps the unused tail of the
/// last one for the next call. Changing the salt or the iteration count, or calling Reset, wipes
/// the chain and the buffer, so output restarts from the first block.
/// </summary>
internal class PasswordKeyDerivation : System.Security.Cryptography.DeriveBytes
{
    private Rebex.Security.Cryptography.IHashTransform hashTransform;
    private int hashSize;
    private byte[] password;
    private int iterationCount;
    private byte[] salt;
    private byte[] state;
    private int bufferStart;
    private int bufferEnd;
    private byte[] buffer;
    private static byte[] GetPasswordBytes(string password)
    {
        if (password == null)
        {
            throw new System.ArgumentNullException("password");
        }
        return System.Text.Encoding.UTF8.GetBytes(password);
    }
    public PasswordKeyDerivation(Rebex.Security.Cryptography.HashingAlgorithmId algorithm, string password, byte[] salt, int iterations)
        : this(algorithm, GetPasswordBytes(password), salt, iterations)
    {
    }
    /// <summary>
    /// The password array is kept by reference, while the Salt setter clones the salt; the hash
    /// size in bytes comes from the transform's size in bits.
    /// </summary>
    public PasswordKeyDerivation(Rebex.Security.Cryptography.HashingAlgorithmId algorithm, byte[] password, byte[] salt, int iterations)
    {
        if (password == null)
        {
            throw new System.ArgumentNullException("password");
        }
        hashTransform = new Rebex.Security.Cryptography.HashingAlgorithm(algorithm).CreateTransform();
        hashSize = hashTransform.HashSize / 8;
        this.password = password;
        Salt = salt;
        IterationCount = iterations;
        ResetState();
    }
    private byte[] ComputeBlock()
    {
        // The first block starts from an empty state, so it hashes the password and then the salt;
        // later blocks put the previous block's bytes in front.
        byte[] input = new byte[state.Length + password.Length + salt.Length];
        state.CopyTo(input, 0);
        password.CopyTo(input, state.Length);
        salt.CopyTo(input, state.Length + password.Length);
        state = input;
        // Each round hashes the whole state, then resets the transform so the next round starts
        // from a clean hash.
        for (int i = 0; i < iterationCount; i++)
        {
            hashTransform.Process(state, 0, state.Length);
            state = hashTransform.GetHash();
            hashTransform.Reset();
        }
        return state;
    }
    private void ResetState()
    {
        if (buffer != null)
        {
            System.Array.Clear(buffer, 0, buffer.Length);
        }
        buffer = new byte[hashSize];
        if (state != null)
        {
            System.Array.Clear(state, 0, state.Length);
        }
        state = new byte[0];
        bufferStart = 0;
        bufferEnd = 0;
    }
    public override void Reset()
    {
        ResetState();
    }
    public override byte[] GetBytes(int cb)
    {
        if (cb <= 0)
        {
            throw new System.ArgumentOutOfRangeException("cb");
        }
        byte[] result = new byte[cb];
        int available = bufferEnd - bufferStart;
        int copied = 0;
        if (available > 0)
        {
            // The request is served entirely from the buffer only when it asks for fewer bytes
            // than the buffer holds; an equal request drains the buffer and skips the loop below.
            if (cb < available)
            {
                System.Array.Copy(buffer, bufferStart, result, 0, cb);
                bufferStart = bufferStart + cb;
                return result;
            }
            System.Array.Copy(buffer, bufferStart, result, 0, available);
            copied = copied + available;
            bufferStart = 0;
            bufferEnd = 0;
        }
        while (copied < cb)
        {
            byte[] block = ComputeBlock();
            available = cb - copied;
            // Here bufferStart is always 0, because the buffer was either drained above or already
            // empty. With a 32-byte hash, GetBytes(40) takes 32 bytes from one block and 8 from
            // the next, then buffers that second block's other 24 bytes.
            if (available <= hashSize)
            {
                System.Array.Copy(block, 0, result, copied, available);
                copied = copied + available;
                System.Array.Copy(block, available, buffer, bufferStart, hashSize - available);
                bufferEnd = bufferEnd + hashSize - available;
                return result;
            }
            System.Array.Copy(block, 0, result, copied, hashSize);
            copied = copied + hashSize;
        }
        return result;
    }
    public int IterationCount
    {
        get
        {
            return iterationCount;
        }
        set
        {
            if (value <= 0)
            {
                throw new System.ArgumentOutOfRangeException("value");
            }
            iterationCount = value;
            ResetState();
        }
    }
    public byte[] Salt
    {
        get
        {
            return (byte[])salt.Clone();
        }
        set
        {
            if (value == null)
            {
                throw new System.ArgumentNullException("value");
            }
            // Salts shorter than 8 bytes are refused; the stored copy is separate from the
            // caller's array, and the getter also returns a copy.
            if (value.Length < 8)
            {
                throw new System.ArgumentException("Not enough data.", "value");
            }
            salt = (byte[])value.Clone();
            ResetState();
        }
    }
}

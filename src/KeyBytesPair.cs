/// <summary>
/// Pairs the bytes of a public key with the bytes of its private key.
/// </summary>
internal struct KeyBytesPair
{
    public byte[] PublicKeyBytes;
    public byte[] PrivateKeyBytes;
    public KeyBytesPair(byte[] publicKeyBytes, byte[] privateKeyBytes)
    {
        PublicKeyBytes = publicKeyBytes;
        PrivateKeyBytes = privateKeyBytes;
    }
}

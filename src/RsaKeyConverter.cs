/// <summary>
/// Converts an RSA private key between a PrivateKeyInfo and a flat byte sequence of six fields:
/// modulus, exponent, D, InverseQ, P and Q, in that order.
/// </summary>
internal class RsaKeyConverter : KeyConverterBase
{
    public Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo ToPrivateKeyInfo(ByteWriter reader, string comment)
    {
        // DP and DQ are never read, so they stay null in the parameters passed to PrivateKeyInfo.
        System.Security.Cryptography.RSAParameters parameters = default(System.Security.Cryptography.RSAParameters);
        parameters.Modulus = reader.ReadBytes();
        parameters.Exponent = reader.ReadBytes();
        parameters.D = reader.ReadBytes();
        parameters.InverseQ = reader.ReadBytes();
        parameters.P = reader.ReadBytes();
        parameters.Q = reader.ReadBytes();
        return new Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo(parameters);
    }
    public KeyBytesPair ToKeyBytesPair(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKey)
    {
        System.Security.Cryptography.RSAParameters parameters = privateKey.GetRSAParameters();
        ByteWriter writer = new ByteWriter();
        writer.WriteBytes(parameters.Modulus);
        writer.WriteBytes(parameters.Exponent);
        writer.WriteBytes(parameters.D);
        writer.WriteBytes(parameters.InverseQ);
        writer.WriteBytes(parameters.P);
        writer.WriteBytes(parameters.Q);
        // The private bytes follow the same field order that ToPrivateKeyInfo reads, so the two
        // methods must change together.
        return new KeyBytesPair(privateKey.GetPublicKey().ToBytes(), writer.ToArray());
    }
}

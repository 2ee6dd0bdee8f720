internal class RsaKeyConverter : KeyConverterBase
{
    /// <summary>
    /// Reads the six RSA fields in exactly the order ToKeyBytesPair writes them. Changing either
    /// order breaks round trips.
    /// </summary>
    public Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo ToPrivateKeyInfo(ByteWriter reader, string comment)
    {
        System.Security.Cryptography.RSAParameters parameters = default(System.Security.Cryptography.RSAParameters);
        parameters.Modulus = reader.hjxb();
        parameters.Exponent = reader.hjxb();
        parameters.D = reader.hjxb();
        parameters.InverseQ = reader.hjxb();
        parameters.P = reader.hjxb();
        parameters.Q = reader.hjxb();
        return new Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo(parameters);
    }
    /// <summary>
    /// Public bytes come from PrivateKeyInfo. Private bytes hold only the six fields below, so DP
    /// and DQ are not stored.
    /// </summary>
    public KeyBytesPair ToKeyBytesPair(Rebex.Security.Cryptography.Pkcs.PrivateKeyInfo privateKey)
    {
        System.Security.Cryptography.RSAParameters parameters = privateKey.GetRSAParameters();
        ByteWriter writer = new ByteWriter();
        writer.hjwe(parameters.Modulus);
        writer.hjwe(parameters.Exponent);
        writer.hjwe(parameters.D);
        writer.hjwe(parameters.InverseQ);
        writer.hjwe(parameters.P);
        writer.hjwe(parameters.Q);
        return new KeyBytesPair(privateKey.GetPublicKey().ToBytes(), writer.hjvd());
    }
}

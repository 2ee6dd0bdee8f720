using Rebex.Security.Certificates;

/// <summary>
/// Holds two optional certificate chains.
/// </summary>
internal class CertificateChains
{
    /// <summary>
    /// Ctor
    /// </summary>
    public CertificateChains(Optional<CertificateChain> firstChain, Optional<CertificateChain> secondChain)
    {
        // A null argument is normalized to None, so both properties are never null after
        // construction.
        this.FirstChain = firstChain ?? Optional<CertificateChain>.None;
        this.SecondChain = secondChain ?? Optional<CertificateChain>.None;
    }

    /// <summary>
    /// Gets the first certificate chain.
    /// </summary>
    public Optional<CertificateChain> FirstChain { get; private set; }

    /// <summary>
    /// Gets the second certificate chain.
    /// </summary>
    public Optional<CertificateChain> SecondChain { get; private set; }
}

/*
 * Builds and parses the certificate messages of a TLS 1.3 handshake and creates and checks
 * CertificateVerify signatures. Outgoing chains are cut down to the entries the chain mode asks
 * for and wrapped in a CertificateMessage. Incoming entries are turned back into a
 * CertificateChain. Signing and verifying both put a fixed, role-specific prefix in front of the
 * transcript hash, and they derive the signature format, hash and padding from the signature
 * scheme. Every public operation except IsSchemeSupported and LeafSupportsScheme first checks that
 * the instance has not been disposed.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using Rebex.Net;
using Rebex.Net.Tls13;
using Rebex.Security.Cryptography;
using Rebex.Security.Certificates;

/// <summary>
/// Handles the certificates and CertificateVerify signatures of a TLS 1.3 handshake.
/// </summary>
internal class CertificateHandler : HandshakeHandlerBase, IDisposable
{
    /// <summary>
    /// Messages for the exceptions thrown below; the transcript-hash message is shared by signing
    /// and verifying.
    /// </summary>
    private const string ErrorNoSignature = "No signature given.";
    private const string ErrorNoTranscriptHash = "No transcript hash given.";
    private const string ErrorNoPrivateKey = "The certificate has no associated private key.";
    private const string ErrorChainParsingFailed = "Cannot parse given certificate chain.";
    private const string ErrorNoVerifier = "Certificate verifier was not specified.";
    private const string ErrorNoSignatureAlgorithms = "Server and client have no common signature algorithm for CertificateVerify.";

    /// <summary>
    /// Set only by Dispose() and read by EnsureNotDisposed, so once it is set every guarded public
    /// method throws.
    /// </summary>
    private bool disposed;

    /// <summary>
    /// The set that IsSchemeSupported checks against. It is separate from the per-key lists below,
    /// which decide what a given certificate can sign with.
    /// </summary>
    private static readonly SignatureScheme[] SupportedSignatureSchemas =
    {
        SignatureScheme.EcDsaSecp256R1Sha256,
        SignatureScheme.EcDsaSecp384R1Sha384,
        SignatureScheme.EcDsaSecp521R1Sha512,
        SignatureScheme.RsaPssRsaeSha256,
        SignatureScheme.RsaPssRsaeSha384,
        SignatureScheme.RsaPssRsaeSha512,
        SignatureScheme.RsaPssPssSha256,
        SignatureScheme.RsaPssPssSha384,
        SignatureScheme.RsaPssPssSha512,
        SignatureScheme.Ed25519,
        SignatureScheme.Ed448
    };

    /// <summary>
    /// Per-key scheme lists returned by GetSupportedSignatureAlgorithms. Their order is the
    /// preference order, because SignCertificateVerify keeps the first entry the peer also offered.
    /// </summary>
    private static readonly SignatureScheme[] DefaultRsaSignatureSchemas =
    {
        SignatureScheme.RsaPssRsaeSha256,
        SignatureScheme.RsaPssRsaeSha384,
        SignatureScheme.RsaPssRsaeSha512
    };

    private static readonly SignatureScheme[] DefaultRsaPssSignatureSchemas =
    {
        SignatureScheme.RsaPssPssSha256,
        SignatureScheme.RsaPssPssSha384,
        SignatureScheme.RsaPssPssSha512
    };

    private static readonly SignatureScheme[] DefaultEcDsaSignatureSchemas =
    {
        SignatureScheme.EcDsaSecp256R1Sha256,
        SignatureScheme.EcDsaSecp384R1Sha384,
        SignatureScheme.EcDsaSecp521R1Sha512
    };

    private static readonly SignatureScheme[] DefaultEdDsaSignatureSchemas =
    {
        SignatureScheme.Ed25519
    };

    /// <summary>
    /// A single element holding the enum's default value. It is returned for unmatched key types,
    /// and SignCertificateVerify treats that value as having no common scheme.
    /// </summary>
    static readonly SignatureScheme[] DefaultSignatureSchemas = new SignatureScheme[1];

    /// <summary>
    /// Placed before the transcript hash when the server signs, and when a client verifies the
    /// server's signature.
    /// </summary>
    private static readonly byte[] ServerSignatureContextPrefix = new byte[]
    {
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x54, 0x4C, 0x53, 0x20, 0x31, 0x2E, 0x33, 0x2C,
        0x20, 0x73, 0x65, 0x72, 0x76, 0x65, 0x72, 0x20,
        0x43, 0x65, 0x72, 0x74, 0x69, 0x66, 0x69, 0x63,
        0x61, 0x74, 0x65, 0x56, 0x65, 0x72, 0x69, 0x66,
        0x79, 0x00
    };

    /// <summary>
    /// Placed before the transcript hash when the client signs, and when a server verifies the
    /// client's signature.
    /// </summary>
    private static readonly byte[] ClientSignatureContextPrefix = new byte[]
    {
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20, 0x20,
        0x54, 0x4C, 0x53, 0x20, 0x31, 0x2E, 0x33, 0x2C,
        0x20, 0x63, 0x6C, 0x69, 0x65, 0x6E, 0x74, 0x20,
        0x43, 0x65, 0x72, 0x74, 0x69, 0x66, 0x69, 0x63,
        0x61, 0x74, 0x65, 0x56, 0x65, 0x72, 0x69, 0x66,
        0x79, 0x00
    };

    /// <summary>
    /// Wraps the entries chosen by SelectChainEntries in a CertificateMessage together with the
    /// given request context.
    /// </summary>
    public virtual CertificateMessage BuildCertificateMessage(
        CertificateChain chain,
        CertificateChainMode chainMode,
        ConnectionRole role,
        Segment<byte> certificateRequestContext)
    {
        EnsureNotDisposed();

        // A server must send an empty request context, so only the server branch checks it. A
        // client passes its context through unchanged, and any other role is rejected.
        switch (role)
        {
            case ConnectionRole.Client:
                break;
            case ConnectionRole.Server:
                if (!certificateRequestContext.IsEmpty)
                    throw new ArgumentException(nameof(certificateRequestContext));
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(role));
        }

        var certificateEntryList = SelectChainEntries(chain, chainMode);
        var result = new CertificateMessage(certificateRequestContext, (Segment<CertificateEntry>)certificateEntryList.Copy());
        return result;
    }

    /// <summary>
    /// Turns the first certificatesCount certificates of the chain into X509 entries. How many are
    /// taken depends on the chain mode, and the chain must have a leaf.
    /// </summary>
    public virtual Segment<CertificateEntry> SelectChainEntries(CertificateChain chain, CertificateChainMode chainMode)
    {
        EnsureNotDisposed();

        if (chain == null)
            throw new ArgumentNullException(nameof(chain));

        if (chain.LeafCertificate == null)
            throw new Tls13SemanticException("Chain doesn't contain Leaf certificate.");

        int certificatesCount;
        switch (chainMode)
        {
            case CertificateChainMode.LeafToInterCa:
                // When a root is present the last certificate is left out, but at least one is
                // kept. With a root, a chain of 3 gives 2 entries and a chain of 1 gives 1.
                // Without a root, all certificates are used.
                certificatesCount = (chain.RootCertificate != null) ? Math.Max(1, chain.Count - 1) : chain.Count;
                break;
            case CertificateChainMode.LeafOnly:
                certificatesCount = 1;
                break;
            case CertificateChainMode.FullChain:
                certificatesCount = chain.Count;
                break;
            case CertificateChainMode.LeafToRootCa:
                // Only this mode demands a root. FullChain sends every certificate whether or not
                // there is a root.
                if (chain.RootCertificate == null)
                    throw new Tls13SemanticException("Chain doesn't contain Root certificate.");

                certificatesCount = chain.Count;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(chainMode));
        }
        
        var result = new List<CertificateEntry>();
        // Entries are taken from index 0 upward, so every mode yields a leading run of the chain
        // in chain order.
        for (var i = 0; i < certificatesCount; i++)
        {
            var certificate = chain[i];
            var entry = CreateCertificateEntry(certificate);
            result.Add(entry);
        }

        return result.ToArray();
    }

    /// <summary>
    /// Picks a scheme that both this certificate's key and the peer support. It then signs the
    /// role's prefix followed by the transcript hash with the certificate's private key.
    /// </summary>
    public virtual CertificateVerifyMessage SignCertificateVerify(Certificate cert, IEnumerable<SignatureScheme> signatureAlgorithms, Segment<byte> transcriptHash, ConnectionRole role)
    {
        EnsureNotDisposed();

        if (cert == null)
            throw new ArgumentNullException(nameof(cert));
        if (transcriptHash.IsEmpty)
            throw new Tls13SemanticException(ErrorNoTranscriptHash);
        // Checked before a scheme is chosen, so a certificate without a private key fails with
        // ErrorNoPrivateKey even if no scheme would match.
        if (!cert.HasPrivateKey())
            throw new Tls13SemanticException(ErrorNoPrivateKey);

        // Intersect keeps the order of the certificate's own list. Take an RSA certificate whose
        // peer offers [RsaPssRsaeSha512, RsaPssRsaeSha256]: the result is RsaPssRsaeSha256,
        // because it comes first in DefaultRsaSignatureSchemas.
        var chosenSignatureAlgorithm = GetSupportedSignatureAlgorithms(cert).Intersect(signatureAlgorithms).FirstOrDefault();
        // FirstOrDefault returns the enum default on an empty intersection, so that value counts
        // as no match, as does the default element that unknown key types yield.
        if (chosenSignatureAlgorithm == default(SignatureScheme))
            throw new Tls13SemanticException(ErrorNoSignatureAlgorithms);

        byte[] signatureContextPrefix;
        // Here role is the local side, which is the signer, so it selects its own prefix.
        switch (role)
        {
            case ConnectionRole.Client:
                // client's CertificateVerify handling
                signatureContextPrefix = ClientSignatureContextPrefix;
                break;
            case ConnectionRole.Server:
                // server's CertificateVerify handling
                signatureContextPrefix = ServerSignatureContextPrefix;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(role));
        }

        // Both prefixes are 98 bytes long, so a 32-byte SHA-256 transcript hash gives a 130-byte
        // context.
        var signatureContext = new byte[signatureContextPrefix.Length + transcriptHash.Length];
        Buffer.BlockCopy(signatureContextPrefix, 0, signatureContext, 0, signatureContextPrefix.Length);
        Buffer.BlockCopy(transcriptHash.Array, transcriptHash.Offset, signatureContext, signatureContextPrefix.Length, transcriptHash.Length);

        // Format, hash and padding all come from the chosen scheme through the three mapping
        // helpers.
        var signatureParameters = new SignatureParameters
        {
            Format = GetSignatureFormat(chosenSignatureAlgorithm),
            HashAlgorithm = GetHashAlgorithm(chosenSignatureAlgorithm),
            PaddingScheme = GetPaddingScheme(chosenSignatureAlgorithm)
        };

        var signature = cert.SignMessage(signatureContext, signatureParameters);
        return new CertificateVerifyMessage(signature, chosenSignatureAlgorithm);
    }

    /// <summary>
    /// Rebuilds a chain from received entries in their received order. Only X509 entries are
    /// accepted.
    /// </summary>
    public virtual Optional<CertificateChain> ParseCertificateChain(Segment<CertificateEntry> certificateEntries)
    {
        EnsureNotDisposed();

        // An empty entry list gives None, not an empty chain.
        if (certificateEntries.IsEmpty)
            return Optional<CertificateChain>.None;

        var chain = new CertificateChain();
        foreach (var certificateEntry in certificateEntries)
        {
            switch (certificateEntry.Type)
            {
                case CertificateEntryType.X509:
                    try
                    {
                        var certData = certificateEntry.CertData.ToArray();
                        var cert = new Certificate(certData);
                        chain.Add(cert);
                    }
                    catch (CertificateException)
                    {
                        // A certificate the library rejects drops the whole chain rather than just
                        // that entry, so the caller gets the same result as for an empty list.
                        return Optional<CertificateChain>.None;
                    }
                    catch (Exception e)
                    {
                        // Any other failure is wrapped as a syntax error, keeping the original
                        // exception as the inner one.
                        throw new Tls13SyntaxException(ErrorChainParsingFailed, e);
                    }

                    break;
                case CertificateEntryType.RawPublicKey:
                    // Raw public keys end the handshake with a fatal UnsupportedCertificate alert.
                    throw CreateHandshakeException("Raw public key format is not supported.", AlertDescription.UnsupportedCertificate);
                default:
                    throw new ArgumentOutOfRangeException("CertificateEntry.Type");
            }
        }

        return chain;
    }

    /// <summary>
    /// Rebuilds the peer's signed context and checks the signature against the certificate's public
    /// key, returning the library's result.
    /// </summary>
    public virtual bool VerifyCertificateVerify(Certificate cert, Segment<byte> certificateSignature, SignatureScheme signatureAlgorithm, Segment<byte> transcriptHash, ConnectionRole role)
    {
        EnsureNotDisposed();

        if (cert == null)
            throw new ArgumentNullException(nameof(cert));
        if (certificateSignature.IsEmpty)
            throw new Tls13SemanticException(ErrorNoSignature);
        if (transcriptHash.IsEmpty)
            throw new Tls13SemanticException(ErrorNoTranscriptHash);

        byte[] contextPrefix;
        // Here role is the local side, which is the verifier, so it uses the peer's prefix: a
        // client checks the server's signature and a server checks the client's.
        switch (role)
        {
            case ConnectionRole.Client:
                // client CertificateVerify handling
                contextPrefix = ServerSignatureContextPrefix;
                break;
            case ConnectionRole.Server:
                // server CertificateVerify handling
                contextPrefix = ClientSignatureContextPrefix;
                break;
            default:
                throw new ArgumentOutOfRangeException(nameof(role));
        }

        // Built the same way as in SignCertificateVerify, so both sides produce identical bytes
        // for the same transcript hash.
        var context = new byte[contextPrefix.Length + transcriptHash.Length];
        Buffer.BlockCopy(contextPrefix, 0, context, 0, contextPrefix.Length);
        Buffer.BlockCopy(transcriptHash.Array, transcriptHash.Offset, context, contextPrefix.Length, transcriptHash.Length);

        // Determine signature format
        var signatureParameters = new SignatureParameters
        {
            Format = GetSignatureFormat(signatureAlgorithm),
            HashAlgorithm = GetHashAlgorithm(signatureAlgorithm),
            PaddingScheme = GetPaddingScheme(signatureAlgorithm)
        };

        // Ed448 and unrecognised schemes never get here, because the mapping helpers above throw
        // for them first.
        var result = cert.VerifyMessage(context, certificateSignature.ToArray(), signatureParameters);
        return result;
    }

    /// <summary>
    /// The base implementation offers no client chain and returns null. Derived handlers can
    /// override it to choose a chain.
    /// </summary>
    public virtual CertificateChain GetClientCertificateChain(Segment<DistinguishedName> receivedCertificateAuthorities, ConnectionRole role)
    {
        EnsureNotDisposed();
        return null;
    }

    /// <summary>
    /// The base implementation has no verifier and always throws, so accepting a peer chain needs
    /// an override.
    /// </summary>
    public virtual TlsCertificateAcceptance AcceptCertificateChain(CertificateChain chain, HostName hostName)
    {
        EnsureNotDisposed();
        throw new InvalidOperationException(ErrorNoVerifier);
    }

    /// <summary>
    /// Checks only membership in SupportedSignatureSchemas, not whether any particular key can
    /// produce the scheme.
    /// </summary>
    public virtual bool IsSchemeSupported(SignatureScheme schemaValue)
    {
        return SupportedSignatureSchemas.Any(x => x == schemaValue);
    }

    /// <summary>
    /// Answers from the leaf's key type through GetSupportedSignatureAlgorithms. It throws a
    /// handshake failure for the two key types that method rejects.
    /// </summary>
    public virtual bool LeafSupportsScheme(CertificateChain chain, SignatureScheme schemaValue)
    {
        return GetSupportedSignatureAlgorithms(chain.LeafCertificate).Any(x => x == schemaValue);
    }

    /// <summary>
    /// Repeated calls do nothing. The flag is set after the Dispose(bool) hook runs.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;

        Dispose(true);
        disposed = true;
    }

    /// <summary>
    /// Every RSA and ECDSA scheme listed here maps to Pkcs, and Ed25519 maps to Raw.
    /// </summary>
    private static SignatureFormat GetSignatureFormat(SignatureScheme algorithm)
    {
        switch (algorithm)
        {
            case SignatureScheme.RsaPkcs1Sha1:
            case SignatureScheme.EcDsaSha1:
            case SignatureScheme.RsaPkcs1Sha256:
            case SignatureScheme.EcDsaSecp256R1Sha256:
            case SignatureScheme.RsaPkcs1Sha384:
            case SignatureScheme.EcDsaSecp384R1Sha384:
            case SignatureScheme.RsaPkcs1Sha512:
            case SignatureScheme.EcDsaSecp521R1Sha512:
            case SignatureScheme.RsaPssRsaeSha256:
            case SignatureScheme.RsaPssRsaeSha384:
            case SignatureScheme.RsaPssRsaeSha512:
            case SignatureScheme.RsaPssPssSha256:
            case SignatureScheme.RsaPssPssSha384:
            case SignatureScheme.RsaPssPssSha512:
                return SignatureFormat.Pkcs;
            case SignatureScheme.Ed25519:
                return SignatureFormat.Raw;
            case SignatureScheme.Ed448:
                // Ed448 is rejected with the same handshake failure in all three mapping helpers,
                // and any other value gets ArgumentOutOfRangeException.
                throw CreateHandshakeFailure("ED448 algorithm is not supported.");
            default:
                throw new ArgumentOutOfRangeException(nameof(algorithm));
        }
    }

    /// <summary>
    /// The RSA schemes listed map to Pss. The ECDSA schemes and Ed25519 map to Default.
    /// </summary>
    private static SignaturePaddingScheme GetPaddingScheme(SignatureScheme algorithm)
    {
        switch (algorithm)
        {
            case SignatureScheme.RsaPkcs1Sha1:
            case SignatureScheme.RsaPkcs1Sha256:
            case SignatureScheme.RsaPkcs1Sha384:
            case SignatureScheme.RsaPkcs1Sha512:
            case SignatureScheme.RsaPssRsaeSha256:
            case SignatureScheme.RsaPssRsaeSha384:
            case SignatureScheme.RsaPssRsaeSha512:
            case SignatureScheme.RsaPssPssSha256:
            case SignatureScheme.RsaPssPssSha384:
            case SignatureScheme.RsaPssPssSha512:
                return SignaturePaddingScheme.Pss;
            case SignatureScheme.EcDsaSha1:
            case SignatureScheme.EcDsaSecp256R1Sha256:
            case SignatureScheme.EcDsaSecp384R1Sha384:
            case SignatureScheme.EcDsaSecp521R1Sha512:
            case SignatureScheme.Ed25519:
                return SignaturePaddingScheme.Default;
            case SignatureScheme.Ed448:
                throw CreateHandshakeFailure("ED448 algorithm is not supported.");
            default:
                throw new ArgumentOutOfRangeException(nameof(algorithm));
        }
    }

    /// <summary>
    /// The hash follows the scheme's name suffix. Ed25519 is mapped to SHA512.
    /// </summary>
    private static HashingAlgorithmId GetHashAlgorithm(SignatureScheme algorithm)
    {
        switch (algorithm)
        {
            case SignatureScheme.RsaPkcs1Sha1:
            case SignatureScheme.EcDsaSha1:
                return HashingAlgorithmId.SHA1;
            case SignatureScheme.RsaPkcs1Sha256:
            case SignatureScheme.EcDsaSecp256R1Sha256:
            case SignatureScheme.RsaPssRsaeSha256:
            case SignatureScheme.RsaPssPssSha256:
                return HashingAlgorithmId.SHA256;
            case SignatureScheme.RsaPkcs1Sha384:
            case SignatureScheme.EcDsaSecp384R1Sha384:
            case SignatureScheme.RsaPssRsaeSha384:
            case SignatureScheme.RsaPssPssSha384:
                return HashingAlgorithmId.SHA384;
            case SignatureScheme.RsaPkcs1Sha512:
            case SignatureScheme.EcDsaSecp521R1Sha512:
            case SignatureScheme.RsaPssRsaeSha512:
            case SignatureScheme.RsaPssPssSha512:
            case SignatureScheme.Ed25519:
                return HashingAlgorithmId.SHA512;
            case SignatureScheme.Ed448:
                throw CreateHandshakeFailure("ED448 algorithm is not supported.");
            default:
                throw new ArgumentOutOfRangeException(nameof(algorithm));
        }
    }

    /// <summary>
    /// Called at the start of guarded operations. Once disposed, it throws through ErrorLogger for
    /// the runtime type.
    /// </summary>
    protected void EnsureNotDisposed()
    {
        if (disposed)
            ErrorLogger.ThrowObjectDisposed(GetType());
    }

    /// <summary>
    /// Empty hook that Dispose() calls with true; derived types override it to release their own
    /// resources.
    /// </summary>
    protected virtual void Dispose(bool disposing)
    {
    }

    /// <summary>
    /// Builds an X509 entry from the certificate's raw encoding, with empty segments for the other
    /// byte field and for the extensions.
    /// </summary>
    private static CertificateEntry CreateCertificateEntry(Certificate cert)
    {
        return new CertificateEntry(CertificateEntryType.X509, Segment<byte>.Empty, cert.GetRawCertData(), Segment<CertificateExtension>.Empty);
    }

    private static string GetLeafCertificateKeyType(Certificate cert)
    {
        return cert.GetKeyAlgorithm().Oid.Value;
    }

    /// <summary>
    /// Maps the key algorithm OID to the list of schemes this side can sign with.
    /// </summary>
    private static SignatureScheme[] GetSupportedSignatureAlgorithms(Certificate cert)
    {
        var keyTypeOid = GetLeafCertificateKeyType(cert);
        // Two fixed OIDs return the RSA and ECDSA lists, two others throw handshake failures, and
        // any other OID falls through to DefaultSignatureSchemas.
        switch (keyTypeOid)
        {
            case "1.2.840.113549.1.1.1":
                return DefaultRsaSignatureSchemas;
            case "1.2.840.113549.1.1.10":
                throw CreateHandshakeFailure("Certificate has RSASSA-PSS key, which is not supported yet.");
            case "1.2.840.10045.2.1":
                return DefaultEcDsaSignatureSchemas;
            case "1.3.101.112":
                throw CreateHandshakeFailure("Certificate has ed25519 key, which is not supported yet.");
        }

        return DefaultSignatureSchemas;
    }

    private static Tls13HandshakeException CreateHandshakeFailure(string message)
    {
        return CreateHandshakeException(message, AlertDescription.HandshakeFailure);
    }

    /// <summary>
    /// Every handshake exception created here carries a fatal alert with the given description.
    /// </summary>
    private static Tls13HandshakeException CreateHandshakeException(string message, AlertDescription error)
    {
        return new Tls13HandshakeException(message, new AlertContent(AlertLevel.Fatal, error));
    }
}

/*
 * Builds a client hello that carries both TLS 1.3 and older-format settings. ApplyParameters first
 * builds an older-format hello record from the TLS parameters, then ApplyClientHello merges it
 * with the TLS 1.3 hello. During the merge, MergeSupportedGroups adds the older groups into the
 * single TLS 1.3 supported-groups extension. The remaining helpers add an application protocol
 * extension and wrap raw bytes in a hello record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Rebex.Net;
using Rebex.Net.Tls13.HandshakeProtocol.Extensions;

internal static partial class ClientHelloExtensions
{
    private static readonly global::Segment<ushort> RenegotiationInfoScsv = new global::Segment<ushort>(new ushort[] { 255 });

    public static global::ClientHello ApplyClientHello(this global::ClientHello tls13ClientHello, global::ClientHelloRecord tls12ClientHello)
    {
        if (tls13ClientHello == null)
        {
            throw new global::System.ArgumentNullException("tls13ClientHello");
        }
        if (tls12ClientHello == null)
        {
            throw new global::System.ArgumentNullException("tls12ClientHello");
        }
        // The random value and session ID come from the older record, unless its value is empty.
        // In that case the TLS 1.3 hello's value is kept.
        global::Segment<byte> tls12Random = global::BufferSegments.FromArray<byte>(tls12ClientHello.Random);
        global::Segment<byte> random = (tls12Random.IsEmpty ? tls13ClientHello.Random : (global::Segment<byte>)tls12ClientHello.Random);
        global::Segment<byte> tls12SessionId = global::BufferSegments.FromArray<byte>(tls12ClientHello.SessionId);
        global::Segment<byte> sessionId = (tls12SessionId.IsEmpty ? tls13ClientHello.SessionId : (global::Segment<byte>)tls12ClientHello.SessionId);
        // The older suites are placed first and the TLS 1.3 suites after them. Concat keeps any
        // suite that appears in both lists.
        global::Segment<ushort> tls12CipherSuites = global::ClientHelloExtensions.GetCipherSuites(tls12ClientHello);
        ushort[] cipherSuites = global::System.Linq.Enumerable.ToArray<ushort>(global::System.Linq.Enumerable.Concat<ushort>(tls12CipherSuites, tls13ClientHello.CipherSuites));
        // The older record's extensions are read once into an array. The array is used both for
        // the group merge and for the filter below.
        global::CertificateExtension[] array = global::System.Linq.Enumerable.ToArray<global::CertificateExtension>(global::ExtensionReader.ReadExtensions(tls12ClientHello));
        global::Segment<global::CertificateExtension> mergedExtensions = global::ClientHelloExtensions.MergeSupportedGroups((global::Segment<global::CertificateExtension>)array, tls13ClientHello.Extensions);
        // Only the older extensions not marked IsTls13Specific, and of a type that the merged newer
        // ones lack, are kept, placed ahead of the merged newer ones.
        global::Segment<global::CertificateExtension> extensions = global::SegmentExtensions.Combine<global::CertificateExtension>(global::BufferSegments.FromArray<global::CertificateExtension>(global::System.Linq.Enumerable.ToArray<global::CertificateExtension>(global::System.Linq.Enumerable.Where<global::CertificateExtension>(array, (global::CertificateExtension extension) => !extension.IsTls13Specific && !global::System.Linq.Enumerable.Any<global::CertificateExtension>((global::System.Collections.Generic.IEnumerable<global::CertificateExtension>)mergedExtensions, (global::CertificateExtension merged) => merged.Type == extension.Type)))), mergedExtensions);
        // The merged hello always states version Tls12. Compression methods and extra data are
        // taken unchanged from the TLS 1.3 hello.
        global::ClientHello result = new global::ClientHello(global::ProtocolVersion.Tls12, random, sessionId, (global::Segment<ushort>)cipherSuites, tls13ClientHello.CompressionMethods, extensions, tls13ClientHello.ExtraData);
        return result;
    }

    /// <summary>
    /// Returns the TLS 1.3 extensions, with the supported-groups extension extended by any groups
    /// that appear only in the older list. When the older list is empty, has no groups extension,
    /// or adds no new group, the TLS 1.3 extensions come back unchanged.
    /// </summary>
    private static global::Segment<global::CertificateExtension> MergeSupportedGroups(global::Segment<global::CertificateExtension> tls12Extensions, global::Segment<global::CertificateExtension> tls13Extensions)
    {
        if (tls12Extensions.IsEmpty)
        {
            return tls13Extensions;
        }
        // Single throws unless the TLS 1.3 list has exactly one supported-groups extension. This
        // check runs only after the older list is known to be non-empty.
        global::CertificateExtension tls13GroupsExtension = global::System.Linq.Enumerable.Single<global::CertificateExtension>((global::System.Collections.Generic.IEnumerable<global::CertificateExtension>)tls13Extensions, (global::CertificateExtension extension) => extension.Type == global::Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups);
        global::NamedGroupsExtension tls13Groups = tls13GroupsExtension.As<global::NamedGroupsExtension>();
        // SingleOrDefault gives null when the older list has no groups extension. It throws if the
        // list has more than one.
        global::CertificateExtension tls12GroupsExtension = global::System.Linq.Enumerable.SingleOrDefault<global::CertificateExtension>((global::System.Collections.Generic.IEnumerable<global::CertificateExtension>)tls12Extensions, (global::CertificateExtension extension) => extension.Type == global::Rebex.Net.Tls13.HandshakeProtocol.Extensions.ExtensionType.SupportedGroups);
        if (tls12GroupsExtension == null)
        {
            return tls13Extensions;
        }
        global::NamedGroupsExtension tls12Groups = tls12GroupsExtension.As<global::NamedGroupsExtension>();
        // Except keeps only the distinct older groups that are absent from the TLS 1.3 list. For
        // example, TLS 1.3 groups [A, B] and older groups [B, C, C] give [C].
        global::NamedGroup[] array = global::System.Linq.Enumerable.ToArray<global::NamedGroup>(global::System.Linq.Enumerable.Except<global::NamedGroup>((global::System.Collections.Generic.IEnumerable<global::NamedGroup>)tls12Groups.Groups, (global::System.Collections.Generic.IEnumerable<global::NamedGroup>)tls13Groups.Groups));
        if (!global::System.Linq.Enumerable.Any<global::NamedGroup>((global::System.Collections.Generic.IEnumerable<global::NamedGroup>)array))
        {
            return tls13Extensions;
        }
        // The TLS 1.3 groups keep their order and lead the list, so the example becomes [A, B, C].
        global::NamedGroupsExtension item = new global::NamedGroupsExtension(global::SegmentExtensions.Combine<global::NamedGroup>(tls13Groups.Groups, (global::Segment<global::NamedGroup>)array));
        // The new extension goes in at the same position as the one it replaces, so the order of
        // the extensions stays the same.
        int index = global::System.Array.IndexOf<global::CertificateExtension>(tls13Extensions.ToArray(), tls13GroupsExtension);
        tls13Extensions[index] = item;
        return tls13Extensions;
    }

    public static global::ClientHello ApplyParameters(this global::ClientHello tls13ClientHello, global::Rebex.Net.TlsParameters parameters)
    {
        if (tls13ClientHello == null)
        {
            throw new global::System.ArgumentNullException("tls13ClientHello");
        }
        if (parameters == null)
        {
            throw new global::System.ArgumentNullException("parameters");
        }
        // Unless ParameterBuilder.HasVersion matches TlsVersion.Any for these parameters, no
        // older-format record is built and the TLS 1.3 hello is returned as is.
        if (!global::ParameterBuilder.HasVersion(parameters, global::Rebex.Net.TlsVersion.Any))
        {
            return tls13ClientHello;
        }
        // The record is built from the same parameters. It then supplies the random value, session
        // ID, cipher suites and extensions for the merge.
        global::ClientHelloRecord tls12ClientHello = global::ClientHelloFactory.Create(parameters, true, null, null, false, null);
        return global::ClientHelloExtensions.ApplyClientHello(tls13ClientHello, tls12ClientHello);
    }

    public static void AddApplicationProtocols(global::Rebex.Net.TlsParameters parameters, global::System.Collections.Generic.List<global::CertificateExtension> extensions)
    {
        global::ClientHelloExtensions.AddApplicationProtocolExtension(parameters, extensions);
    }

    private static void AddApplicationProtocolExtension(global::Rebex.Net.TlsParameters parameters, global::System.Collections.Generic.List<global::CertificateExtension> extensions)
    {
        string[] applicationLayerProtocols = parameters.GetApplicationLayerProtocols();
        // A null or empty protocol list adds nothing, so no application protocol extension is
        // sent.
        if (applicationLayerProtocols == null || applicationLayerProtocols.Length == 0)
        {
            return;
        }
        global::ApplicationProtocolExtension item = new global::ApplicationProtocolExtension((global::Segment<string>)applicationLayerProtocols, global::ProtocolSelectionType.ClientOffer);
        extensions.Add(item);
    }

    public static global::ClientHelloRecord CreateClientHelloRecord(global::Segment<byte> rawData)
    {
        // An empty segment is rejected with an ArgumentException.
        if (rawData.IsEmpty)
        {
            throw new global::System.ArgumentException("rawData");
        }
        // The record is given the segment's own buffer, offset and count, so it covers just that
        // range of the buffer.
        return new global::ClientHelloRecord(rawData.GetBuffer(), rawData.Offset, rawData.Count);
    }

    /// <summary>
    /// Casts the suite identifier to its 16-bit code.
    /// </summary>
    private static ushort ToCipherSuiteCode(global::Rebex.Net.TlsCipherSuiteId cipherSuite)
    {
        return (ushort)cipherSuite;
    }
}

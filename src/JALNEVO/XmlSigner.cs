/*
 * Loads the SOAP text, makes sure it has a Header and a wsu:Id on its Body, and builds the
 * wsse:Security element with the certificate token. SignedXml then signs the Body, and the
 * resulting ds:Signature is appended to that Security element before the whole document is
 * returned as text. The Body's Id must be set before ComputeSignature, because the reference is
 * resolved through WsuSignedXml and the digest covers that attribute.
 */
using System;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Xml;

/// <summary>
/// Signs an EET SOAP message with WS-Security: a BinarySecurityToken holding the certificate and
/// an XML signature (exclusive c14n, RSA-SHA256) of the Body, referenced by its wsu:Id.
/// </summary>
internal static class XmlSigner
{
    private const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    private const string WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    private const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    private const string X509v3 = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-x509-token-profile-1.0#X509v3";
    private const string Base64Binary = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-soap-message-security-1.0#Base64Binary";

    public static string SignXml(string xml, X509Certificate2 cert)
    {
        XmlDocument doc = new XmlDocument();
        // Keeps whitespace as loaded, so the returned text keeps the caller's formatting and the
        // Body digest is taken over that same whitespace.
        doc.PreserveWhitespace = true;
        doc.LoadXml(xml);
        XmlElement envelope = doc.DocumentElement;
        XmlNamespaceManager ns = new XmlNamespaceManager(doc.NameTable);
        ns.AddNamespace("soap", SoapNs);
        // The envelope needs a soap:Body child: without one, body is null and GetAttribute below
        // throws.
        XmlElement body = (XmlElement)envelope.SelectSingleNode("soap:Body", ns);
        XmlElement header = (XmlElement)envelope.SelectSingleNode("soap:Header", ns);
        if (header == null)
        {
            header = doc.CreateElement(envelope.Prefix, "Header", SoapNs);
            envelope.InsertBefore(header, body);
        }

        // GetAttribute gives an empty string when the attribute is missing, so an existing wsu:Id
        // is reused and only a missing one gets a fresh GUID id.
        string bodyId = body.GetAttribute("Id", WsuNs);
        if (bodyId.Length == 0)
        {
            bodyId = "Body-" + Guid.NewGuid().ToString();
            body.SetAttributeNode(doc.CreateAttribute("wsu", "Id", WsuNs)).Value = bodyId;
        }
        // A fresh token id is made on each call, and the SecurityTokenReference built below points
        // at it as "#" + tokenId.
        string tokenId = "X509-" + Guid.NewGuid().ToString();

        XmlElement security = doc.CreateElement("wsse", "Security", WsseNs);
        security.SetAttributeNode(doc.CreateAttribute(envelope.Prefix, "mustUnderstand", SoapNs)).Value = "1";
        XmlElement token = doc.CreateElement("wsse", "BinarySecurityToken", WsseNs);
        token.SetAttribute("EncodingType", Base64Binary);
        token.SetAttribute("ValueType", X509v3);
        token.SetAttributeNode(doc.CreateAttribute("wsu", "Id", WsuNs)).Value = tokenId;
        token.InnerText = Convert.ToBase64String(cert.RawData);
        security.AppendChild(token);
        header.AppendChild(security);

        SignedXml signedXml = new WsuSignedXml(doc);
        signedXml.SigningKey = cert.GetRSAPrivateKey();
        signedXml.SignedInfo.CanonicalizationMethod = SignedXml.XmlDsigExcC14NTransformUrl;
        signedXml.SignedInfo.SignatureMethod = SignedXml.XmlDsigRSASHA256Url;
        Reference reference = new Reference("#" + bodyId);
        reference.DigestMethod = SignedXml.XmlDsigSHA256Url;
        // Exclusive c14n leaves out namespace declarations inherited from the Envelope that the
        // Body doesn't use, so the digest depends on the Body alone.
        reference.AddTransform(new XmlDsigExcC14NTransform());
        signedXml.AddReference(reference);

        XmlElement tokenReference = doc.CreateElement("wsse", "SecurityTokenReference", WsseNs);
        XmlElement tokenLink = doc.CreateElement("wsse", "Reference", WsseNs);
        tokenLink.SetAttribute("URI", "#" + tokenId);
        tokenLink.SetAttribute("ValueType", X509v3);
        tokenReference.AppendChild(tokenLink);
        // KeyInfo points to the BinarySecurityToken by id instead of holding the certificate a
        // second time.
        signedXml.KeyInfo.AddClause(new KeyInfoNode(tokenReference));

        signedXml.ComputeSignature();
        // The signature element is imported into doc before it is appended after the token;
        // appending it to the Header leaves the signed Body unchanged.
        security.AppendChild(doc.ImportNode(signedXml.GetXml(), true));
        return doc.OuterXml;
    }

    /// <summary>
    /// SignedXml finds only unqualified Id attributes; the Body carries wsu:Id.
    /// </summary>
    private sealed class WsuSignedXml : SignedXml
    {
        public WsuSignedXml(XmlDocument document) : base(document)
        {
        }

        public override XmlElement GetIdElement(XmlDocument document, string idValue)
        {
            XmlElement element = base.GetIdElement(document, idValue);
            if (element != null)
                return element;
            XmlNamespaceManager ns = new XmlNamespaceManager(document.NameTable);
            ns.AddNamespace("wsu", WsuNs);
            // Used when the base finds no unqualified Id: returns the first element in document
            // order whose wsu:Id equals idValue, or null.
            return (XmlElement)document.SelectSingleNode("//*[@wsu:Id='" + idValue + "']", ns);
        }
    }
}

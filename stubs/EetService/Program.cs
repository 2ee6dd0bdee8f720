// Stand-in for the EET service, which has been shut down and can't be had here. It listens with
// HTTPS on loopback (usage: EetService PORT CERT.pfx [PASSWORD]) and, for each POST of a Trzba
// message, checks the WS-Security signature with the BinarySecurityToken's certificate, the PKP
// and the BKP, and answers the EET Odpoved: Potvrzeni with a FIK made for that message, or Chyba.
// Chyba codes: 2 unreadable message, 3 message not as the schema asks, 4 invalid signature,
// 5 invalid BKP, 6 invalid PKP.
using System.Security;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Cryptography.Xml;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;

int port = int.Parse(args[0]);
X509Certificate2 serverCert = X509CertificateLoader.LoadPkcs12FromFile(args[1], args.Length > 2 ? args[2] : "");
var builder = WebApplication.CreateSlimBuilder();
builder.WebHost.ConfigureKestrel(kestrel => kestrel.ListenLocalhost(port, listen => listen.UseHttps(serverCert)));
var app = builder.Build();
app.MapPost("/{**path}", async (HttpRequest request) =>
{
    string message = await new StreamReader(request.Body, Encoding.UTF8).ReadToEndAsync();
    return Results.Content(Eet.Answer(message), "text/xml; charset=utf-8");
});
app.Run();

static class Eet
{
    const string SoapNs = "http://schemas.xmlsoap.org/soap/envelope/";
    const string WsseNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-secext-1.0.xsd";
    const string WsuNs = "http://docs.oasis-open.org/wss/2004/01/oasis-200401-wss-wssecurity-utility-1.0.xsd";
    const string EetNs = "http://fs.mfcr.cz/eet/schema/v3";
    static readonly string[] PkpFields = { "dic_popl", "id_provoz", "id_pokl", "porad_cis", "dat_trzby", "celk_trzba" };

    public static string Answer(string message)
    {
        string uuid = "", bkp = "";
        try
        {
            var doc = new XmlDocument { PreserveWhitespace = true, XmlResolver = null };
            doc.LoadXml(message);
            var ns = new XmlNamespaceManager(doc.NameTable);
            ns.AddNamespace("soap", SoapNs);
            ns.AddNamespace("wsse", WsseNs);
            ns.AddNamespace("ds", SignedXml.XmlDsigNamespaceUrl);
            ns.AddNamespace("eet", EetNs);
            var body = doc.SelectSingleNode("/soap:Envelope/soap:Body", ns) as XmlElement;
            var head = body?.SelectSingleNode("eet:Trzba/eet:Hlavicka", ns) as XmlElement;
            var data = body?.SelectSingleNode("eet:Trzba/eet:Data", ns) as XmlElement;
            var pkpElement = body?.SelectSingleNode("eet:Trzba/eet:KontrolniKody/eet:pkp", ns);
            var bkpElement = body?.SelectSingleNode("eet:Trzba/eet:KontrolniKody/eet:bkp", ns);
            if (body == null || head == null || data == null || pkpElement == null || bkpElement == null)
                return Chyba(uuid, bkp, 3, "Zprava neobsahuje Trzba s Hlavicka, Data a KontrolniKody");
            uuid = head.GetAttribute("uuid_zpravy");
            bkp = bkpElement.InnerText;
            if (!Guid.TryParse(uuid, out _))
                return Chyba(uuid, bkp, 3, "Neplatne uuid_zpravy");

            var token = doc.SelectSingleNode("/soap:Envelope/soap:Header/wsse:Security/wsse:BinarySecurityToken", ns);
            var signature = doc.SelectSingleNode("/soap:Envelope/soap:Header/wsse:Security/ds:Signature", ns) as XmlElement;
            if (token == null || signature == null)
                return Chyba(uuid, bkp, 4, "Zprava neni podepsana");
            X509Certificate2 cert = X509CertificateLoader.LoadCertificate(Convert.FromBase64String(token.InnerText));
            var signedXml = new WsuSignedXml(doc);
            signedXml.LoadXml(signature);
            string bodyId = body.GetAttribute("Id", WsuNs);
            bool coversBody = bodyId.Length > 0 && signedXml.SignedInfo!.References.Count == 1
                && ((Reference)signedXml.SignedInfo.References[0]!).Uri == "#" + bodyId;
            // The signature is checked only against the certificate the message itself carries;
            // the real service accepted only certificates from its own certification authority.
            if (!coversBody || !signedXml.CheckSignature(cert, true))
                return Chyba(uuid, bkp, 4, "Neplatny podpis SOAP zpravy");

            foreach (string date in new[] { head.GetAttribute("dat_odesl"), data.GetAttribute("dat_trzby") })
                if (!Regex.IsMatch(date, @"^\d{4}-\d\d-\d\dT\d\d:\d\d:\d\d[+-]\d\d:\d\d$"))
                    return Chyba(uuid, bkp, 3, "Datum bez casove zony: " + date);
            string plain = string.Join("|", PkpFields.Select(data.GetAttribute));
            byte[] pkp = Convert.FromBase64String(pkpElement.InnerText);
            using RSA rsa = cert.GetRSAPublicKey() ?? throw new CryptographicException("Certifikat nema klic RSA");
            if (!rsa.VerifyData(Encoding.UTF8.GetBytes(plain), pkp, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
                return Chyba(uuid, bkp, 6, "Neplatny podpisovy kod poplatnika (PKP)");
            string hex = Convert.ToHexStringLower(SHA1.HashData(pkp));
            string expected = string.Join("-", Enumerable.Range(0, 5).Select(i => hex.Substring(i * 8, 8)));
            if (!string.Equals(bkp, expected, StringComparison.OrdinalIgnoreCase))
                return Chyba(uuid, bkp, 5, "Neplatny bezpecnostni kod poplatnika (BKP)");

            // The FIK is a hash of uuid, BKP and plain text, so resending a message gives the same
            // FIK; the real service issued its own.
            string fikHex = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(uuid + "|" + bkp + "|" + plain)));
            string fik = $"{fikHex[..8]}-{fikHex[8..12]}-{fikHex[12..16]}-{fikHex[16..20]}-{fikHex[20..32]}-{fikHex[32..34]}";
            return Envelope($"<eet:Hlavicka uuid_zpravy=\"{Esc(uuid)}\" bkp=\"{Esc(bkp)}\" dat_prij=\"{Now()}\"/><eet:Potvrzeni fik=\"{fik}\"/>");
        }
        catch (Exception e) when (e is XmlException or FormatException or CryptographicException)
        {
            return Chyba(uuid, bkp, 2, e.Message);
        }
    }

    static string Chyba(string uuid, string bkp, int code, string reason) =>
        Envelope($"<eet:Hlavicka uuid_zpravy=\"{Esc(uuid)}\" bkp=\"{Esc(bkp)}\" dat_odmit=\"{Now()}\"/><eet:Chyba kod=\"{code}\">{Esc(reason)}</eet:Chyba>");

    static string Envelope(string answer) =>
        "<?xml version=\"1.0\" encoding=\"UTF-8\"?><soapenv:Envelope xmlns:soapenv=\"" + SoapNs + "\"><soapenv:Body>"
        + "<eet:Odpoved xmlns:eet=\"" + EetNs + "\">" + answer + "</eet:Odpoved></soapenv:Body></soapenv:Envelope>";

    static string Now() => DateTimeOffset.Now.ToString("yyyy-MM-dd'T'HH:mm:sszzz");

    static string Esc(string text) => SecurityElement.Escape(text) ?? "";

    // SignedXml finds only unqualified Id attributes; the Body carries wsu:Id.
    sealed class WsuSignedXml(XmlDocument document) : SignedXml(document)
    {
        public override XmlElement? GetIdElement(XmlDocument? document, string idValue)
        {
            if (base.GetIdElement(document, idValue) is XmlElement element)
                return element;
            var ns = new XmlNamespaceManager(document!.NameTable);
            ns.AddNamespace("wsu", WsuNs);
            return document.SelectSingleNode("//*[@wsu:Id='" + idValue.Replace("'", "") + "']", ns) as XmlElement;
        }
    }
}

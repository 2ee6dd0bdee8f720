/*
 * Reads a prepared XML sales message, fills in its control codes, send date, sale date and message
 * id, signs it with the key from a PKCS#12 certificate, posts it over HTTPS and writes the
 * server's reply to an output file. Main reads settings from the command line and then from
 * Config.txt, which overrides them, and loads the certificate. It then calls ZpracujEET once for a
 * single file, or in automat mode repeatedly for every file in an input directory. All state is
 * shared through static fields that ZpracujEET and GetPKPPlain read and overwrite for each
 * message. Every failure ends as an XML error reply written through Vystup, falling back to
 * Výstup.xml in the working directory.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Xml;

using Microsoft.VisualBasic;
using Microsoft.VisualBasic.CompilerServices;
     
namespace JALNEVO
{
    internal static class JALNEVO
    {
        /// <summary>
        /// Raw RSA-SHA256 signature of bData; its Base64 form is the PKP and its SHA-1 hash gives
        /// the BKP.
        /// </summary>
        public static byte[] bVysl;
        /// <summary>
        /// UTF-8 bytes of lData, the exact input that gets signed.
        /// </summary>
        public static byte[] bData;
        public static string _version;
        public static string _certb64;
        public static X509Certificate2 cert;
        public static string _bkp;
        public static string _pkp;
        /// <summary>
        /// Message id written into an empty uuid_zpravy attribute; regenerated for each file in
        /// automat mode.
        /// </summary>
        public static string _uuid;
        /// <summary>
        /// Request timeout in milliseconds; 5000 unless Config.txt sets TIMEOUT.
        /// </summary>
        public static int _TimeOut;
        public static string _ProxyStr;
        public static string _ProxyUser;
        public static string _ProxyPwd;
        public static WebProxy _Proxy;
        public static bool _DefCred;
        /// <summary>
        /// Holds a copy of the certificate's private key and computes the PKP signature; the key it
        /// is created with is replaced by ImportParameters in Main.
        /// </summary>
        public static RSACryptoServiceProvider rsa256;
        public static X509Certificate2 X509;
        public static SHA1CryptoServiceProvider sha1Obj;
        /// <summary>
        /// Pipe-separated text that is signed for the PKP, or "-" to have GetPKPPlain build it from
        /// the input file.
        /// </summary>
        public static string lData;
        public static string CertCesta;
        public static string CertHeslo;
        public static string UloXml;
        public static string XMLVstup;
        /// <summary>
        /// Input message text, patched step by step in ZpracujEET and GetPKPPlain before signing.
        /// </summary>
        public static string LineIn;
        /// <summary>
        /// The text returned by XmlSigner.SignXml, which is saved as a copy and posted.
        /// </summary>
        public static string LineOut;
        public static string lAdr;
        public static string UloZprava;
        /// <summary>
        /// Fields ending in D hold directory paths with a trailing separator in automat mode; the
        /// same names without D then hold the current file's full path.
        /// </summary>
        public static string UloXmlD;
        public static string XMLVstupD;
        public static string UloZpravaD;
        public static WebRequest request;
        /// <summary>
        /// Set once, when the type is initialised, from whether auto.mat exists in the working
        /// directory; it selects directory mode over single-file mode.
        /// </summary>
        public static bool Automat;
        public static string _Now;
        public static bool _test;
        public static string XmlErr;
        public static string XmlErrConst;
        public static string XmlInfo;
        private static Rebex.Net.HttpRequestCreator creator;

        static JALNEVO()
        {
            _version = "9.00 (c) 2016-" + Math.Max(2019, Microsoft.VisualBasic.DateAndTime.Year(DateAndTime.Now)).ToString() + " GARMERIA";
            _bkp = "";
            _pkp = "";
            _uuid = "";
            _TimeOut = 5000;
            _ProxyStr = "";
            _ProxyUser = "";
            _ProxyPwd = "";
            _DefCred = false;
            rsa256 = new RSACryptoServiceProvider();
            X509 = new X509Certificate2();
            sha1Obj = new SHA1CryptoServiceProvider();
            Automat = File.Exists("auto.mat");
            _Now = "";
            _test = false;
            XmlErr = "";
            // Error reply template; *err*, *pkp* and *bkp* are filled by string Replace, so XmlErr
            // is reset from this constant before each run or file, because a filled placeholder
            // cannot be filled again.
            XmlErrConst = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Odpoved>\r\n  <Zprava Id=\"1\">*err*</Zprava>\r\n  <KontrolniKody>\r\n    <bkp>*bkp*</bkp>\r\n    <pkp>*pkp*</pkp>\r\n  </KontrolniKody>\r\n</Odpoved>";
            // Usage text written to Výstup.xml when fewer than six arguments are given.
            XmlInfo = "<?xml version=\"1.0\" encoding=\"UTF-8\"?>\r\n<Info>\r\n  <Verze>JALNEVO " + _version + "</Verze>\r\n    <Vzor>\r\n         JALNEVO.exe   PKPplain   Certifikat   Heslo   Vstupni.xml   Vystupni.xml   URL_sluzby   Zprava.xml (nepovinne)\r\n    </Vzor>\r\n    <Bat>\r\n        JALNEVO.exe   CZ00000019|273|/5546/RO24|0/6460/ZQ42|2016-09-19T190637+01:00|34113.00   C:\\eet\\EET_CA1_Playground-CZ00000019.p12   eet   C:\\eet\\vstup.xml   C:\\eet\\vystup.xml   https://pg.eet.cz:443/eet/services/EETServiceSOAP/v3\r\n    </Bat>\r\n    <Bat>\r\n        JALNEVO.exe   -   C:\\eetEET_CA1_Playground-CZ00000019.p12   eet   C:\\eet\\vstup.xml   C:\\eet\\vystup.xml   https://pg.eet.cz:443/eet/services/EETServiceSOAP/v3\r\n    </Bat>\r\n    <PKPplain>\r\n        dic_popl | id_provoz | id_pokl | porad_cis | dat_trzby | celk_trzba\r\n    </PKPplain>\r\n    <Vzor>\r\n         JALNEVO.exe   -   Certifikat   Heslo   Vstup_dir   Vystup_dir   URL_sluzby   Zprava_dir (nepovinne)\r\n    </Vzor>\r\n    \r\n</Info>";
        }

        [STAThread]
        public static void Main(string[] args)
        {
            // The factory is configured here, before any request exists, so TLS and proxy settings
            // reach every later connection.
            JALNEVO.creator = new Rebex.Net.HttpRequestCreator();
            // Only TLS 1.2 and 1.3 are offered to the server.
            JALNEVO.creator.Settings.SslAllowedVersions = Rebex.Net.TlsVersion.TLS12 | Rebex.Net.TlsVersion.TLS13;
            if (File.Exists("log.on"))
            {
                JALNEVO.creator.LogWriter = new Rebex.FileLogWriter("log.txt");
                JALNEVO.LogXP("WebRequest factory.");
            }
            // Registers EllipticCurveAlgorithm.Create as an asymmetric key factory with Rebex
            // before any connection is opened.
            Rebex.Security.Cryptography.AsymmetricKeyAlgorithm.Register(new Func<string, object>(Rebex.Security.Cryptography.EllipticCurveAlgorithm.Create));
            // Six arguments are required: PKP plain text or "-", certificate path, password,
            // input, output and service URL.
            if (args.Length < 6)
            {
                string Kam = "Výstup.xml";
                JALNEVO.Vystup(ref Kam, ref JALNEVO.XmlInfo);
            }
            else
            {
                // Test logging is switched on only on this path, so the usage branch above never
                // writes Test.txt.
                JALNEVO._test = File.Exists("Test.on");
                JALNEVO.lData = args[0];
                JALNEVO.CertCesta = args[1];
                JALNEVO.CertHeslo = args[2];
                JALNEVO.XMLVstup = args[3];
                JALNEVO.UloXml = args[4];
                JALNEVO.lAdr = args[5];
                JALNEVO.UloZprava = "";
                JALNEVO.UloZpravaD = "";
                // The copy path is taken only when exactly seven arguments are given; any other
                // count leaves it empty.
                if (args.Length == 7)
                    JALNEVO.UloZprava = args[6];
                // Config.txt is read after the arguments, so each key found there overrides the
                // matching argument.
                if (File.Exists("Config.txt"))
                {
                    JALNEVO.TestTisk(" Načteni Config.txt");
                    StreamReader streamReader = new StreamReader("Config.txt", Encoding.Default);
                    string line = streamReader.ReadLine();
                    while (line != null)
                    {
                        int index = line.IndexOf("=");
                        string upperLine = line.ToUpper();
                        // Password lines are masked in the log: for "CERTPWD=abc" index is 7, and
                        // Left(line, 8) gives "CERTPWD=", logged as "CERTPWD=***".
                        JALNEVO.TestTisk(" Config.txt: " + (index > 0 && (upperLine.StartsWith("PROXYPWD") || upperLine.StartsWith("CERTPWD")) ? Strings.Left(line, index + 1) + "***" : line));
                        // A line without "=", or one starting with it (index 0), counts as an
                        // unknown parameter.
                        if (index > 0)
                        {
                            string key = Strings.Left(line, index).ToUpper();
                            string value = Strings.Right(line, line.Length - index - 1);
                            switch (key)
                            {
                                case "TIMEOUT":
                                    // Conversion.Val reads the leading number, so "8000 ms" gives
                                    // 8000, and text with no leading number gives 0.
                                    JALNEVO._TimeOut = checked((int)Math.Round(Conversion.Val(value)));
                                    JALNEVO.TestTisk(" Nastavení TimeOut na " + value);
                                    break;
                                case "PROXYURL":
                                    JALNEVO._ProxyStr = value;
                                    if (!string.IsNullOrEmpty(JALNEVO._ProxyStr))
                                    {
                                        // The proxy is set up at the moment PROXYURL is read,
                                        // using whatever CREDENTIALS, PROXYUSER and PROXYPWD have
                                        // been read so far, so those lines must come before
                                        // PROXYURL.
                                        JALNEVO.creator.Proxy.Host = JALNEVO._ProxyStr;
                                        JALNEVO.creator.Proxy.ProxyType = Rebex.Net.ProxyType.HttpConnect;
                                        if (JALNEVO._DefCred)
                                            JALNEVO.creator.Proxy.AuthenticationMethod = Rebex.Net.ProxyAuthentication.Ntlm;
                                        else
                                        {
                                            JALNEVO.creator.Proxy.Password = JALNEVO._ProxyPwd;
                                            JALNEVO.creator.Proxy.UserName = JALNEVO._ProxyUser;
                                        }
                                    }
                                    JALNEVO.TestTisk(" Nastavení proxy URI na " + value);
                                    break;
                                case "CREDENTIALS":
                                    JALNEVO._DefCred = true;
                                    JALNEVO.TestTisk(" Nastavení Credentials na Default");
                                    break;
                                case "PROXYUSER":
                                    JALNEVO._ProxyUser = value;
                                    JALNEVO.TestTisk(" Nastavení proxy uživatel na " + value);
                                    break;
                                case "PROXYPWD":
                                    JALNEVO._ProxyPwd = value;
                                    JALNEVO.TestTisk(" Nastavení proxy heslo na ***");
                                    break;
                                case "CERTPATH":
                                    JALNEVO.CertCesta = value;
                                    JALNEVO.TestTisk(" Nastavení cesty k certifikátu na " + value);
                                    break;
                                case "CERTPWD":
                                    JALNEVO.CertHeslo = value;
                                    JALNEVO.TestTisk(" Nastavení hesla k certifikátu na ***");
                                    break;
                                case "IN":
                                    JALNEVO.XMLVstup = value;
                                    JALNEVO.TestTisk(" Nastavení vstupního souboru/adresáře na " + value);
                                    break;
                                case "OUT":
                                    JALNEVO.UloXml = value;
                                    JALNEVO.TestTisk(" Nastavení výstupního souboru/adresáře na " + value);
                                    break;
                                case "COPY":
                                    JALNEVO.UloZprava = value;
                                    JALNEVO.TestTisk(" Nastavení souboru/adresáře pro kopii na " + value);
                                    break;
                                case "URL":
                                    JALNEVO.lAdr = value;
                                    JALNEVO.TestTisk(" Nastavení URI EET na " + value);
                                    break;
                                default:
                                    JALNEVO.TestTisk(" Neznámý parametr. ");
                                    break;
                            }
                        }
                        else
                            JALNEVO.TestTisk(" Neznámý parametr. ");
                        line = streamReader.ReadLine();
                    }
                    streamReader.Close();
                }
                // Automat mode needs directory paths and single mode needs file paths: a path that
                // exists as the other kind rejects the run, and an error is written to Výstup.xml.
                if (JALNEVO.Automat && (File.Exists(JALNEVO.XMLVstup) || File.Exists(JALNEVO.UloXml) || !string.IsNullOrEmpty(JALNEVO.UloZprava) && File.Exists(JALNEVO.UloZprava)) || !JALNEVO.Automat && (Directory.Exists(JALNEVO.XMLVstup) || Directory.Exists(JALNEVO.UloXml) || !string.IsNullOrEmpty(JALNEVO.UloZprava) && Directory.Exists(JALNEVO.UloZprava)))
                {
                    JALNEVO.XmlErr = JALNEVO.XmlErrConst.Replace("*err*", "Chyba v parametrech soubor/cesta");
                    string Kam = "Výstup.xml";
                    JALNEVO.Vystup(ref Kam, ref JALNEVO.XmlErr);
                }
                else
                {
                    JALNEVO.TestTisk(" Kontrola parametrů OK.");
                    if (JALNEVO.Automat)
                    {
                        // In automat mode the PKP plain text always comes from each input file.
                        JALNEVO.lData = "-";
                        if (!Directory.Exists(JALNEVO.XMLVstup))
                        {
                            JALNEVO.TestTisk(" Vytváření adresáře " + JALNEVO.XMLVstup);
                            Directory.CreateDirectory(JALNEVO.XMLVstup);
                            JALNEVO.TestTisk(" Vytvoření vstupního adresáře.");
                        }
                        // Directory paths get a trailing separator so that file names can be
                        // appended directly; the single-file variables are cleared and refilled
                        // per file inside the loop.
                        JALNEVO.XMLVstupD = JALNEVO.XMLVstup + (JALNEVO.XMLVstup.EndsWith(Path.DirectorySeparatorChar.ToString()) ? "" : Path.DirectorySeparatorChar.ToString());
                        JALNEVO.XMLVstup = "";
                        if (!Directory.Exists(JALNEVO.UloXml))
                        {
                            JALNEVO.TestTisk(" Vytváření adresáře " + JALNEVO.UloXml);
                            Directory.CreateDirectory(JALNEVO.UloXml);
                            JALNEVO.TestTisk(" Vytvoření výstupního adresáře.");
                        }
                        JALNEVO.UloXmlD = JALNEVO.UloXml + (JALNEVO.UloXml.EndsWith(Path.DirectorySeparatorChar.ToString()) ? "" : Path.DirectorySeparatorChar.ToString());
                        JALNEVO.UloXml = "";
                        if (!string.IsNullOrEmpty(JALNEVO.UloZprava))
                        {
                            if (!Directory.Exists(JALNEVO.UloZprava))
                            {
                                JALNEVO.TestTisk(" Vytváření adresáře " + JALNEVO.UloZprava);
                                Directory.CreateDirectory(JALNEVO.UloZprava);
                                JALNEVO.TestTisk(" Vytvoření adresáře pro kopie zpráv.");
                            }
                            JALNEVO.UloZpravaD = JALNEVO.UloZprava + (JALNEVO.UloZprava.EndsWith(Path.DirectorySeparatorChar.ToString()) ? "" : Path.DirectorySeparatorChar.ToString());
                            JALNEVO.UloZprava = "";
                        }
                    }
                    try
                    {
                        JALNEVO.TestTisk(" Načítání Https knihovny.");
                        JALNEVO.creator.Register();
                        JALNEVO.TestTisk(" Knihovna načtena.");

                        // Starts from a clean template so that the *err* placeholder is still
                        // present for the handlers below.
                        JALNEVO.XmlErr = JALNEVO.XmlErrConst;
                        JALNEVO.TestTisk(" Načítání CryptoServiceProvider.");
                        // Exportable is needed so that ExportParameters(true) below can read the
                        // private key; a wrong password or a non-RSA key throws and ends in the
                        // general handler.
                        JALNEVO.cert = new X509Certificate2(JALNEVO.CertCesta, JALNEVO.CertHeslo, X509KeyStorageFlags.Exportable | X509KeyStorageFlags.PersistKeySet);
                        JALNEVO._certb64 = Convert.ToBase64String(JALNEVO.cert.RawData);
                        RSACryptoServiceProvider privateKey = (RSACryptoServiceProvider)JALNEVO.cert.PrivateKey;
                        JALNEVO.rsa256.ImportParameters(privateKey.ExportParameters(true));
                        JALNEVO.TestTisk(" Načtení CryptoServiceProvider.");
                        JALNEVO._uuid = Guid.NewGuid().ToString();

                        if (JALNEVO.Automat)
                        {
                            JALNEVO.TestTisk(" Režim Automat.");
                        
                            // Polls the input directory until auto.mat is removed, with a 250 ms
                            // pause between passes.
                            while (true)
                            {
                                foreach (string filePath in Directory.GetFiles(JALNEVO.XMLVstupD))
                                {
                                    // Each file gets a fresh error template and message id, so
                                    // codes from an earlier file never leak into its reply.
                                    JALNEVO.XmlErr = JALNEVO.XmlErrConst;
                                    JALNEVO._uuid = Guid.NewGuid().ToString();

                                    JALNEVO.TestTisk(" Zpracování souboru " + filePath);
                                    string fName = Path.GetFileName(filePath);
                                    JALNEVO.UloXml = JALNEVO.UloXmlD + fName;
                                    JALNEVO.XMLVstup = JALNEVO.XMLVstupD + fName;
                                    if (!string.IsNullOrEmpty(JALNEVO.UloZpravaD))
                                        JALNEVO.UloZprava = JALNEVO.UloZpravaD + fName;
                                    // lData was replaced with the computed plain text by the
                                    // previous file's ZpracujEET, so it is set back to "-" for
                                    // each file.
                                    JALNEVO.lData = "-";
                                    try
                                    {
                                        JALNEVO.TestTisk(" Volání procedury ZPracujEET.");
                                        JALNEVO.ZpracujEET();
                                        // The input is deleted only after ZpracujEET returns
                                        // normally; after a failure it stays in place and is
                                        // picked up again on the next pass.
                                        File.Delete(JALNEVO.XMLVstup);
                                        JALNEVO.TestTisk(" Odstranění vstupního souboru.");
                                    }
                                    catch (Exception ex)
                                    {
                                        // The message goes into a local copy, so XmlErr keeps the
                                        // control codes but its *err* placeholder is never filled
                                        // here.
                                        string Retez = JALNEVO.XmlErr.Replace("*err*", JALNEVO.RemoveAsc(ex.Message.Replace("\r\n", "")));
                                        JALNEVO.Vystup(ref JALNEVO.UloXml, ref Retez);
                                    }
                                }
                                if (File.Exists("auto.mat"))
                                    System.Threading.Thread.Sleep(250);
                                else
                                    break;
                            }
                        }
                        else
                        {
                            JALNEVO.TestTisk(" Jenorázová zpracování souboru " + JALNEVO.XMLVstup);
                            JALNEVO.ZpracujEET();
                        }
                    }
                    catch (WebException ex)
                    {
                        // A timeout of the request is reported as the single word TimeOut; other
                        // network errors carry the message text without diacritics.
                        if (ex.Status == WebExceptionStatus.Timeout || ex.Status == WebExceptionStatus.RequestCanceled)
                        {
                            JALNEVO.XmlErr = JALNEVO.XmlErr.Replace("*err*", "TimeOut");
                            JALNEVO.Vystup(ref JALNEVO.UloXml, ref JALNEVO.XmlErr);
                        }
                        else
                        {
                            JALNEVO.XmlErr = JALNEVO.XmlErr.Replace("*err*", "Communication Error: " + JALNEVO.RemoveAsc(ex.Message.Replace("\r\n", "")));
                            JALNEVO.Vystup(ref JALNEVO.UloXml, ref JALNEVO.XmlErr);
                        }
                        return;
                    }
                    catch (Exception ex)
                    {
                        JALNEVO.XmlErr = JALNEVO.XmlErr.Replace("*err*", JALNEVO.RemoveAsc(ex.Message.Replace("\r\n", "")));
                        // UloXml is empty when the failure happens before any file is assigned,
                        // e.g. while loading the certificate in automat mode, so Výstup.xml is
                        // used instead.
                        string Kam = string.IsNullOrEmpty(JALNEVO.UloXml) ? "Výstup.xml" : JALNEVO.UloXml;
                        JALNEVO.Vystup(ref Kam, ref JALNEVO.XmlErr);
                        return;
                    }
                }
            }
        }

        private static void ZpracujEET()
        {
            // Steps run in a fixed order: _Now must be set before GetPKPPlain, which may use it
            // for an empty dat_trzby, and LineIn must be read first because GetPKPPlain may
            // rewrite it.
            JALNEVO.TestTisk(" Načtení vstupního souboru.");
            JALNEVO.LineIn = File.ReadAllText(JALNEVO.XMLVstup);
            // Produces e.g. "2016-09-19T19:06:37+02:00"; the T is copied literally and zzz is the
            // local UTC offset.
            JALNEVO._Now = DateAndTime.Now.ToString("yyyy-MM-ddTHH:mm:sszzz");
            if (JALNEVO.lData == "-")
            {
                JALNEVO.lData = JALNEVO.GetPKPPlain(JALNEVO.XMLVstup);
                JALNEVO.TestTisk(" Zpracování PKPPlain.");
            }
            JALNEVO.bData = Encoding.UTF8.GetBytes(JALNEVO.lData);
            // The PKP is the RSA signature of the plain text with SHA-256, Base64-encoded.
            JALNEVO.bVysl = JALNEVO.rsa256.SignData(JALNEVO.bData, "SHA256");
            JALNEVO._pkp = Convert.ToBase64String(JALNEVO.bVysl);
            JALNEVO.TestTisk(" Výpočet PKP.");
            // The BKP is the SHA-1 hash of the raw signature: 20 bytes give 40 lowercase hex
            // digits.
            byte[] hash = JALNEVO.sha1Obj.ComputeHash(JALNEVO.bVysl);
            string hex = "";
            foreach (byte b in hash)
                hex += b.ToString("x2");
            // The 40 digits are split into five groups of eight, e.g. "0a1b2c3d4e..." becomes
            // "0a1b2c3d-4e...", which needs the full 40 characters that SHA-1 always yields.
            JALNEVO._bkp = Strings.Left(hex, 8) + "-" + hex.Substring(8, 8) + "-" + hex.Substring(16, 8) + "-" + hex.Substring(24, 8) + "-" + hex.Substring(32, 8);
            JALNEVO.TestTisk(" Výpočet BKP.");
            // Only empty attributes and elements are filled, so values already in the input are
            // kept; an empty dat_trzby gets the same _Now that GetPKPPlain signed.
            JALNEVO.LineIn = JALNEVO.LineIn.Replace("dat_odesl=\"\"", "dat_odesl=\"" + JALNEVO._Now + "\"");
            JALNEVO.LineIn = JALNEVO.LineIn.Replace("dat_trzby=\"\"", "dat_trzby=\"" + JALNEVO._Now + "\"");
            // Matches an empty pkp element whose start tag ends just before its closing tag.
            JALNEVO.LineIn = JALNEVO.LineIn.Replace("></pkp>", ">" + JALNEVO._pkp + "</pkp>");
            JALNEVO.LineIn = JALNEVO.LineIn.Replace("></bkp>", ">" + JALNEVO._bkp + "</bkp>");
            JALNEVO.LineIn = JALNEVO.LineIn.Replace("uuid_zpravy=\"\"", "uuid_zpravy=\"" + JALNEVO._uuid + "\"");
            // The error template receives the codes too, so an error reply written after this
            // point still carries PKP and BKP.
            JALNEVO.XmlErr = JALNEVO.XmlErr.Replace("*pkp*", JALNEVO._pkp);
            JALNEVO.XmlErr = JALNEVO.XmlErr.Replace("*bkp*", JALNEVO._bkp);
            JALNEVO.TestTisk(" Doplnění UUID, PKP, BKP, dat_trzby a dat_odesl.");
            JALNEVO.LineOut = XmlSigner.SignXml(JALNEVO.LineIn, JALNEVO.cert);
            JALNEVO.TestTisk(" Vytvoření podpisu zprávy.");
            // The copy is written before sending, so it exists even if the request then fails.
            if (JALNEVO.UloZprava != "")
            {
                JALNEVO.Vystup(ref JALNEVO.UloZprava, ref JALNEVO.LineOut);
                JALNEVO.TestTisk(" Uložení odesílané zprávy.");
            }
            // The URL's scheme decides which registered factory creates the request; the one
            // registered in Main carries the TLS and proxy settings.
            JALNEVO.request = WebRequest.Create(JALNEVO.lAdr);
            JALNEVO.request.Method = "POST";
            JALNEVO.request.Timeout = JALNEVO._TimeOut;
            JALNEVO.request.ContentType = "application/x-www-form-urlencoded";
            byte[] bytes = Encoding.UTF8.GetBytes(JALNEVO.LineOut);
            JALNEVO.request.ContentLength = bytes.Length;
            Stream requestStream = JALNEVO.request.GetRequestStream();
            requestStream.Write(bytes, 0, bytes.Length);
            requestStream.Close();
            JALNEVO.TestTisk(" Odesláno.");
            // GetResponse throws WebException on timeout or on a failed connection, which the
            // callers turn into an error reply.
            WebResponse response = JALNEVO.request.GetResponse();
            Stream responseStream = response.GetResponseStream();
            StreamReader responseReader = new StreamReader(responseStream);
            string responseText = responseReader.ReadToEnd();
            response.Close();
            JALNEVO.TestTisk(" Odpověď.");
            JALNEVO.TestTisk(" Uložení odpovědi.");
            // The reply text is written to the output path exactly as received.
            JALNEVO.Vystup(ref JALNEVO.UloXml, ref responseText);
        }

        /// <summary>
        /// Decomposes to FormD and drops the non-spacing marks, so "č" becomes "c" followed by a
        /// caron, and only "c" is kept.
        /// </summary>
        private static string RemoveAsc(string lStr)
        {
            StringBuilder stringBuilder = new StringBuilder();
            foreach (char ch in lStr.Normalize(NormalizationForm.FormD))
            {
                if (System.Globalization.CharUnicodeInfo.GetUnicodeCategory(ch) != System.Globalization.UnicodeCategory.NonSpacingMark)
                    stringBuilder.Append(ch);
            }
            return stringBuilder.ToString();
        }

        /// <summary>
        /// On a write failure the error is written to Výstup.xml instead; if Výstup.xml itself
        /// can't be written, nothing more is tried.
        /// </summary>
        private static void Vystup(ref string Kam, ref string Retez)
        {
            try
            {
                File.WriteAllText(Kam, Retez);
            }
            catch (Exception ex)
            {
                // If *err* was already filled, Replace changes nothing and the earlier message is
                // written unchanged.
                JALNEVO.XmlErr = JALNEVO.XmlErr.Replace("*err*", ex.Message);
                string Kam1 = "Výstup.xml";
                // Comparing with Výstup.xml stops the recursion after one fallback attempt.
                if (Kam != Kam1)
                    JALNEVO.Vystup(ref Kam1, ref JALNEVO.XmlErr);
            }
        }

        private static void TestTisk(string ltext)
        {
            if (!JALNEVO._test)
                return;
            // Each line starts with a timestamp to the millisecond and is written in Windows-1250
            // encoding; the messages begin with a space to separate them from the timestamp.
            File.AppendAllText("Test.txt", DateAndTime.Now.ToString("dd.MM.yyyy HH:mm:ss.fff") + ltext + "\r\n", Encoding.GetEncoding(1250));
        }

        /// <summary>
        /// Builds "dic_popl|id_provoz|id_pokl|porad_cis|dat_trzby|celk_trzba" from the first Data
        /// element's attributes, in that fixed order whatever their order in the file; a missing
        /// attribute leaves an empty field, while a missing Data element or a read error, such as
        /// an unparsable dat_trzby, is thrown, so that no partial string is signed.
        /// </summary>
        private static string GetPKPPlain(string Zdroj)
        {
            string dicPopl = "";
            string idProvoz = "";
            string idPokl = "";
            string poradCis = "";
            string datTrzby = "";
            string celkTrzba = "";
            int found = 0;
            XmlTextReader xmlTextReader = new XmlTextReader(Zdroj);
            // With no resolver, DTDs and external entities in the input are not fetched.
            xmlTextReader.XmlResolver = null;
            try
            {
                if (!xmlTextReader.ReadToFollowing("Data"))
                    throw new XmlException("Ve vstupním souboru chybí element Data.");
                // If Data has no attributes, the reader stays on the element, no name matches, and
                // the result is "|||||".
                xmlTextReader.MoveToFirstAttribute();
                while (true)
                {
                    string name = xmlTextReader.Name;
                    if (name == "dic_popl")
                    {
                        dicPopl = xmlTextReader.Value;
                        ++found;
                        JALNEVO.TestTisk(" PKPPlain - dic_popl.");
                    }
                    else if (name == "id_provoz")
                    {
                        idProvoz = xmlTextReader.Value;
                        ++found;
                        JALNEVO.TestTisk(" PKPPlain - id_provoz.");
                    }
                    else if (name == "id_pokl")
                    {
                        idPokl = xmlTextReader.Value;
                        ++found;
                        JALNEVO.TestTisk(" PKPPlain - id_pokl.");
                    }
                    else if (name == "porad_cis")
                    {
                        poradCis = xmlTextReader.Value;
                        ++found;
                        JALNEVO.TestTisk(" PKPPlain - porad_cis.");
                    }
                    else if (name == "dat_trzby")
                    {
                        datTrzby = xmlTextReader.Value;
                        if (string.IsNullOrEmpty(datTrzby))
                        {
                            datTrzby = JALNEVO._Now;
                        }
                        else
                        {
                            // Shorter values are taken as dates without a UTC offset; e.g.
                            // "2016-09-19 19:06:37" (19 characters) is parsed and rewritten as
                            // "2016-09-19T19:06:37+02:00" with the local offset.
                            if (datTrzby.Length < 20)
                            {
                                DateTime dateTime = Conversions.ToDate(datTrzby);
                                string original = datTrzby;
                                datTrzby = dateTime.ToString("yyyy-MM-ddTHH:mm:sszzz");
                                if (original != datTrzby)
                                {
                                    // The rewritten date is also put into LineIn, so the sent
                                    // message carries the same value that is signed.
                                    JALNEVO.LineIn = JALNEVO.LineIn.Replace("dat_trzby=\"" + original + "\"", "dat_trzby=\"" + datTrzby + "\"");
                                    JALNEVO.TestTisk(" PKPPlain - dat_trzby.");
                                }
                            }
                        }
                        ++found;
                        JALNEVO.TestTisk(" PKPPlain - dat_trzby.");
                    }
                    else if (name == "celk_trzba")
                    {
                        celkTrzba = xmlTextReader.Value;
                        ++found;
                        JALNEVO.TestTisk(" PKPPlain - celk_trzba.");
                    }
                    // Stops when the attributes run out or once all six fields have been found.
                    if (!xmlTextReader.MoveToNextAttribute() || found >= 6)
                        break;
                }
            }
            finally
            {
                xmlTextReader.Close();
            }
            return dicPopl + "|" + idProvoz + "|" + idPokl + "|" + poradCis + "|" + datTrzby + "|" + celkTrzba;
        }

        private static void LogXP(string message)
        {
            // The log writer is set only when log.on exists, so without it nothing is logged.
            Rebex.ILogWriter logWriter = JALNEVO.creator.LogWriter;
            if (logWriter == null)
                return;
            logWriter.Write(Rebex.LogLevel.Debug, null, 0, "EET", message);
        }
    }
}

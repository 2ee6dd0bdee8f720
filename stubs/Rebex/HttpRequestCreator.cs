// Stand-in for the library's HTTP request factory, which can't be had here: the framework's
// HttpWebRequest does the work, with the proxy and the allowed TLS versions set here.
using System;
using System.Net;

namespace Rebex.Net
{
    [Flags]
    public enum TlsVersion
    {
        TLS12 = 1,
        TLS13 = 2,
    }

    public enum ProxyType
    {
        HttpConnect = 1,
    }

    public enum ProxyAuthentication
    {
        Ntlm = 1,
    }

    public class TlsSettings
    {
        public TlsVersion SslAllowedVersions { get; set; }
    }

    public class Proxy
    {
        public string Host { get; set; }
        public ProxyType ProxyType { get; set; }
        public ProxyAuthentication AuthenticationMethod { get; set; }
        public string UserName { get; set; }
        public string Password { get; set; }
    }

    public class HttpRequestCreator : IWebRequestCreate
    {
        private readonly TlsSettings _settings = new TlsSettings();
        private readonly Proxy _proxy = new Proxy();

        public TlsSettings Settings
        {
            get { return _settings; }
        }

        public Proxy Proxy
        {
            get { return _proxy; }
        }

        public ILogWriter LogWriter { get; set; }

        public void Register()
        {
            WebRequest.RegisterPrefix("http://", this);
            WebRequest.RegisterPrefix("https://", this);
        }

        public WebRequest Create(Uri uri)
        {
            SecurityProtocolType protocols = 0;
            if ((_settings.SslAllowedVersions & TlsVersion.TLS12) != 0)
                protocols |= SecurityProtocolType.Tls12;
            if ((_settings.SslAllowedVersions & TlsVersion.TLS13) != 0)
                protocols |= SecurityProtocolType.Tls13;
            // This sets the TLS versions for the whole process through ServicePointManager, unlike
            // the library, which negotiates TLS with its own code and leaves the framework's
            // setting alone.
            ServicePointManager.SecurityProtocol = protocols;

            HttpWebRequest request = WebRequest.CreateHttp(uri);
            bool viaProxy = _proxy.ProxyType == ProxyType.HttpConnect && !string.IsNullOrEmpty(_proxy.Host);
            if (viaProxy)
            {
                WebProxy webProxy = new WebProxy(_proxy.Host);
                if (_proxy.AuthenticationMethod == ProxyAuthentication.Ntlm)
                    webProxy.Credentials = CredentialCache.DefaultCredentials;
                else if (!string.IsNullOrEmpty(_proxy.UserName))
                    webProxy.Credentials = new NetworkCredential(_proxy.UserName, _proxy.Password);
                request.Proxy = webProxy;
            }
            if (LogWriter != null)
                LogWriter.Write(LogLevel.Debug, typeof(HttpRequestCreator), request.GetHashCode(), "HTTP", "Creating request for " + uri + (viaProxy ? " through proxy " + _proxy.Host : "") + ".");
            return request;
        }
    }
}

// Stand-in for the MIBEVIA scheme operator's web site (an outside server that can't be had
// here): GET manifest.xml (the scheme manifest) and services.xml (the service directory: the
// portal endpoints and the services' certificates), and POST ServiceRegistration.ashx, which
// accepts every well-formed registration, adds the service's certificate to the directory and,
// for a minter, has the scheme authority publish its group membership certificate.

using System.Net;
using System.Text;
using System.Xml;
using Common;
using MIBEVIA.Configuration;
using MIBEVIA.Data.Network;
using MIBEVIA.Data.Services;
using MIBEVIA.Network.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

namespace MibeviaHost
{
    /// <summary>
    /// The scheme's web site on the scheme URI.
    /// </summary>
    public class SchemeSite : IDisposable
    {
        private readonly HttpListener _listener = new HttpListener();
        private readonly SemaphoreSlim _lock = new SemaphoreSlim(1);
        private readonly SchemeManifestDocument _directory = new SchemeManifestDocument();
        private readonly SchemeAuthority _authority;

        /// <summary>
        /// The manifest names the issuer's account as the bailment account and services.xml as
        /// the directory; the directory starts with the portals and the authority, which acts for
        /// the minter group.
        /// </summary>
        public SchemeSite(VxConfigurationParameters settings, ICredential authority, byte[] issuer)
        {
            Manifest = new SchemeManifestDocument();
            var root = Manifest.CreateElement("SchemeManifest", SchemeManager.NamespaceURI);
            Manifest.AppendChild(root);
            void Add(string name, string value, string id = null)
            {
                var e = Manifest.CreateElement(name, SchemeManager.NamespaceURI);
                if (id != null)
                {
                    e.SetAttribute("ID", id);
                }
                else
                {
                    e.InnerText = value;
                }
                root.AppendChild(e);
            }
            Add("SchemeURI", settings.SchemeURI);
            Add("CoinRepositoryURI", settings.CoinRepository);
            Add("CubeNetServiceName", settings.NetworkServiceName);
            Add("MinterGroupName", settings.NetworkName);
            Add("UnitSupported", "CHF");
            Add("UnitSupported", "EUR");
            Add("MaximumDenominator", "10000");
            Add("BailmentAccount", null, issuer.ToHex());
            Add("ServiceDirectory", "services.xml");

            _directory.BuildServiceDirectory();
            _directory.AddNetworkEndpoints(settings.NetworkPortals.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries));
            _directory.AddCredential(authority);

            _authority = new SchemeAuthority { Signer = authority, Manifest = Manifest };
            _listener.Prefixes.Add(settings.SchemeURI);
        }

        public SchemeManifestDocument Manifest { get; }

        public void Start()
        {
            _listener.Start();
            Task.Run(Listen);
        }

        public void Dispose()
        {
            if (_listener.IsListening)
            {
                _listener.Stop();
            }
            _listener.Close();
        }

        private async Task Listen()
        {
            while (_listener.IsListening)
            {
                HttpListenerContext context;
                try
                {
                    context = await _listener.GetContextAsync();
                }
                catch (Exception)
                {
                    return;
                }
                _ = Task.Run(() => Answer(context));
            }
        }

        private async Task Answer(HttpListenerContext context)
        {
            var status = 200;
            string reply;
            var request = context.Request;
            var path = request.Url.AbsolutePath.Substring(_listener.Prefixes.Select(p => new Uri(p).AbsolutePath).First().Length);
            try
            {
                if (request.HttpMethod == "GET" && path == "manifest.xml")
                {
                    reply = Manifest.OuterXml;
                }
                else if (request.HttpMethod == "GET" && path == "services.xml")
                {
                    await _lock.WaitAsync();
                    try
                    {
                        reply = _directory.OuterXml;
                    }
                    finally
                    {
                        _lock.Release();
                    }
                }
                else if (request.HttpMethod == "POST" && path == "ServiceRegistration.ashx")
                {
                    reply = await Register(request.InputStream);
                }
                else
                {
                    status = 404;
                    reply = "E5375-01: no such scheme document " + request.Url.AbsolutePath + ".";
                }
            }
            catch (Exception x) when (x is XmlException || x is FormatException || x is ArgumentException || x is System.Security.Cryptography.CryptographicException)
            {
                status = 400;
                reply = "E5375-02: registration not understood: " + x.Message;
            }
            catch (Exception x)
            {
                status = 500;
                reply = "E5375-03: registration failed: " + x.Message;
                Log.CreateWarning().WithHeader(reply).WithExceptionData(x).Submit();
            }
            try
            {
                var bytes = Encoding.UTF8.GetBytes(reply);
                context.Response.StatusCode = status;
                context.Response.ContentType = status == 200 ? "text/xml; charset=utf-8" : "text/plain; charset=utf-8";
                context.Response.ContentLength64 = bytes.Length;
                await context.Response.OutputStream.WriteAsync(bytes);
                context.Response.Close();
            }
            catch (Exception)
            {
                context.Response.Abort();
            }
        }

        /// <summary>
        /// A ServiceRegistrationRequest (Kind, Certificate): the certificate joins the directory,
        /// a minter gets its group membership certificate; the answer is Accepted for 7 days.
        /// </summary>
        private async Task<string> Register(Stream body)
        {
            var document = new XmlDocument();
            document.Load(body);
            var root = document.DocumentElement;
            if (root == null || root.LocalName != "ServiceRegistrationRequest" || root.NamespaceURI != SchemeManager.NamespaceURI)
            {
                throw new ArgumentException("E5375-04: a ServiceRegistrationRequest was expected.");
            }
            var kind = Enum.Parse<ServiceKind>(root.GetAttribute("Kind"), true);
            var certificate = root.GetElementsByTagName("Certificate", SchemeManager.NamespaceURI).Cast<XmlElement>().FirstOrDefault()
                ?? throw new ArgumentException("E5375-05: the registration names no certificate.");
            var credential = X509Credential.LoadCertificate(Convert.FromBase64String(certificate.InnerText), kind);
            await _lock.WaitAsync();
            try
            {
                _directory.AddCredential(credential);
                if ((kind & ServiceKind.minter) != 0)
                {
                    await _authority.PublishGMC(credential);
                }
            }
            finally
            {
                _lock.Release();
            }
            Log.Create(LogSeverity.information).WithHeader("M5375-06: " + kind + " " + credential.DisplayName + " registered.").Submit();
            var response = new SchemeManifestDocument();
            response.BuildServiceResponse(ServiceDisposition.Accepted, DateTime.UtcNow.AddDays(7));
            return response.OuterXml;
        }
    }
}

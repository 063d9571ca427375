// Stand-in for the MIBEVIA VNODE host and the scheme operator's servers, which nothing in the
// project starts: the credentials of the authority, the nodes and the issuer, the scheme's web
// site, the network portal, one validator and one minter node of the project's own classes, and
// the issuer's bailment account, the only source of vouchers. Tests start it in-process.

using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using BRIVOTEC.Network;
using BRIVOTEC.Network.Sockets;
using Common;
using MIBEVIA.Configuration;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Network;
using MIBEVIA.Network;
using MIBEVIA.Network.Services;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

namespace MibeviaHost
{
    /// <summary>
    /// The host: Start brings up the site, the portal, the nodes and the issuer's account, in
    /// that order; Dispose takes them down.
    /// </summary>
    public class SchemeHost : IDisposable
    {
        private readonly List<IDisposable> _disposals = new List<IDisposable>();

        public SchemeHost(VxConfigurationParameters settings)
        {
            Settings = settings;
        }

        public VxConfigurationParameters Settings { get; }

        public MinterNetworkNode Minter { get; private set; }

        public HostAccount Issuer { get; private set; }

        public async Task Start()
        {
            var schemeuri = new Uri(Settings.SchemeURI).ToString();
            Directory.CreateDirectory(Settings.HostDirectory);
            var authority = OpenCredential("authority", ServiceKind.minter);
            var minter = OpenCredential("minter", ServiceKind.minter);
            var validator = OpenCredential("validator", ServiceKind.validator);
            var issuer = OpenCredential("issuer", ServiceKind.unspecified);
            var issuerid = AccountComputations.ComputeAccountIdentifier(schemeuri, issuer, Settings.AccountLabel);

            var site = new SchemeSite(Settings, authority, issuerid);
            _disposals.Add(site);
            site.Start();

            var portal = new InternetNetworkAdapter();
            _disposals.Add(portal);
            portal.Start();
            portal.Bind(Settings.NetworkIPBinding + ":" + Settings.NetworkPort, BindAction.Bind);

            var adapter = new InternetNetworkAdapter();
            _disposals.Add(adapter);
            adapter.Start();
            var node = new ValidatorNetworkNode(adapter, schemeuri, validator);
            _disposals.Add(node);
            await node.Start();
            await node.BindToNetwork();

            adapter = new InternetNetworkAdapter();
            _disposals.Add(adapter);
            adapter.Start();
            Minter = new MinterNetworkNode(adapter, schemeuri, minter);
            _disposals.Add(Minter);
            await Minter.Start();
            await Minter.BindToNetwork();
            // The nodes' publications reach the portal on their own connections.
            for (int i = 0; i < 200 && (await portal.Lookup(Settings.NetworkServiceName)).Length < 2; i++)
            {
                await Task.Delay(50);
            }

            var client = await VxClientFactory.CreateClient(new SchemeManager(schemeuri));
            _disposals.Add(client);
            Issuer = new HostAccount(client.GetSchemeService(), Path.Combine(Settings.HostDirectory, "issuer.vxb"))
            {
                Credential = issuer,
                Label = Settings.AccountLabel,
            };
            _disposals.Add(Issuer);
            await Issuer.Open();
            Log.Create(LogSeverity.information).WithHeader("M5375-07: scheme " + schemeuri + " ready, issuer account " + Issuer.AccountIdentifier.ToHex() + ".").Submit();
        }

        /// <summary>
        /// Issues the amount from the bailment account: the coin as a link a wallet receives.
        /// </summary>
        public async Task<string> Transfer(string amount, string unit, string reference = null)
        {
            var references = reference == null ? null : new[] { new ReferenceElement { TypeID = ReferenceElement.RefText, TextContent = reference } };
            var message = await Issuer.Transfer(references, new[] { AmountConverter.ParseWithUnit(unit, amount) });
            return TransferDecoder.EncodeBrowserURI(Issuer.SchemeURI, "coin", message.Coin);
        }

        public string Balance => Issuer.Balance.ToAmountString();

        public void Dispose()
        {
            for (int i = _disposals.Count - 1; i >= 0; i--)
            {
                _disposals[i].Dispose();
            }
            _disposals.Clear();
        }

        /// <summary>
        /// HostDirectory/name.pfx, made once as a self-signed RSA-2048 certificate.
        /// </summary>
        private ICredential OpenCredential(string name, ServiceKind kind)
        {
            var filename = Path.Combine(Settings.HostDirectory, name + ".pfx");
            X509Certificate2 certificate;
            if (File.Exists(filename))
            {
                certificate = X509CertificateLoader.LoadPkcs12FromFile(filename, null, X509KeyStorageFlags.Exportable);
            }
            else
            {
                var request = new CertificateRequest("CN=mibevia-" + name, RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(5));
                File.WriteAllBytes(filename, certificate.Export(X509ContentType.Pfx));
            }
            return X509Credential.OpenCertificate(certificate, kind);
        }
    }
}

/*
 * Wraps an X509Certificate2 as a credential that exposes its subject, validity dates, raw bytes, a
 * key identifier and a service kind. The key identifier and service kind are each computed on
 * first access and then cached. The static loaders go from base64 text to bytes, then to a
 * certificate, then to this wrapper.
 */
using Common;
using System;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using static Common.StringExtensions;
using MIBEVIA.Schemes;
using MIBEVIA.Data.Network;
using MIBEVIA.Converters;
using MIBEVIA.Data;

namespace MIBEVIA.Security
{
    /// <summary>
    /// Wraps the RFC/ITU X.509 certificate to provide a key identifier and support for serverice kind.
    /// </summary>
    public class X509Credential : ICredential, ICredentialX509
    {
        private readonly Lazy<byte[]> _keyid;
        public X509Certificate2 Certificate { get; }
        public byte[] KeyIdentifier => this._keyid.Value;
        public string DisplayName => this.Certificate.Subject;
        public DateTime NotBefore => this.Certificate.NotBefore;
        public DateTime NotAfter => this.Certificate.NotAfter;
        public byte[] RawData => Certificate.RawData;
        private readonly Lazy<ServiceKind> _servicekind;
        private readonly ServiceKind _givenkind;
        public ServiceKind ServiceKind => this._servicekind.Value;
        protected X509Credential(X509Certificate2 c, ServiceKind kind)
        {
            Certificate = c ?? throw new ArgumentNullException(nameof(c));
            _givenkind = kind;
            // Computed on first use through GetKeyIdentifier and reused afterward, for example as
            // the dictionary key in SchemeManager.
            _keyid = new Lazy<byte[]>(() => c.GetKeyIdentifier());
            _servicekind = new Lazy<ServiceKind>(() =>
            {
                // A service-kind extension in the certificate takes precedence over the kind
                // passed in. Credentials from LoadCredential pass unspecified, so their kind comes
                // only from the extension.
                return c.GetServiceKindExtension()?.ServiceKind ?? _givenkind;
            });
        }
        public override string ToString() => GetType().Name + "(" + DisplayName + ")";
        public static ICredential OpenCertificate(X509Certificate2 c, ServiceKind kind = ServiceKind.unspecified)
        {
            return new X509Credential(c, kind);
        }
        public static ICredential LoadCertificate(byte[] encoded, ServiceKind kind = ServiceKind.unspecified)
        {
            return OpenCertificate(new X509Certificate2(encoded), kind);
        }
        public static ICredential LoadCredential(string ctext64)
        {
            // Invalid base64 makes Convert.FromBase64String throw FormatException;
            // SchemeManifestDocument.GetCredentials catches it and skips the entry.
            return LoadCertificate(Convert.FromBase64String(ctext64), ServiceKind.unspecified);
        }
    }
}

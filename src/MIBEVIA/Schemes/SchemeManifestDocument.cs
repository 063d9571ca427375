/*
 * Reads and builds the XML documents of a scheme in the SchemeManager namespace, bound to prefix
 * "u". A loaded manifest exposes single properties as trimmed text of root children, plus lists of
 * directories, units and credentials. A document built with BuildServiceDirectory receives
 * certificates and endpoints through the Add methods, which skip entries already present.
 * BuildServiceResponse creates a registration response root instead.
 */
using Common;
using System;
using System.Linq;
using System.Xml;
using System.Collections;
using System.Net.Http;
using System.Linq.Expressions;
using System.Collections.Generic;
using static Common.LogMessageExtensions;
using static Common.StringExtensions;
using MIBEVIA.Exceptions;
using MIBEVIA.Security;
using MIBEVIA.Data;
using MIBEVIA.Data.Services;
using System.Data.SqlClient;
using MIBEVIA.Converters;
using MIBEVIA.Data.Network;
using System.Xml.Linq;
using static MIBEVIA.Converters.SecurityConverter;

namespace MIBEVIA.Schemes
{
    /// <summary>
    /// Represents the VX scheme manifest in YP form. The scheme manifest is the top-level means of managing a VX scheme. 
    /// </summary>
    public class SchemeManifestDocument: XmlDocument, ISchemeManifest
    {
        public string SchemeURI => ReadProperty("SchemeURI");
        public string CoinRepositoryURI => ReadProperty("CoinRepositoryURI");
        /// <summary>
        /// Every XPath here uses the "u" prefix. Unprefixed XPath names would match only elements
        /// with no namespace.
        /// </summary>
        public XmlNamespaceManager NM { get; }
        public string NSURI => SchemeManager.NamespaceURI;
        public string CubeNetServiceName => ReadProperty("CubeNetServiceName");
        public string MinterGroupName => ReadProperty("MinterGroupName");

        public SchemeManifestDocument()
        {
            NM = new XmlNamespaceManager(NameTable);
            NM.AddNamespace("u", NSURI);
        }
        /// <summary>
        /// Finds the first direct child of the root with the given local name in the namespace. A
        /// missing element or whitespace text gives null; any other value is trimmed.
        /// </summary>
        public string ReadProperty(string propname)
        {
            string value = null;
            XmlElement prop;
            prop = DocumentElement.SelectSingleNode("u:" + propname, NM) as XmlElement;
            if (prop != null) value = prop.InnerText;
            value = NormalizeString(value);
            return value;
        }
        /// <summary>
        /// Valid only on a ServiceDirectory root and only for X509Credential with a specified
        /// service kind. Returns false when a Certificate with the same KeyID already exists,
        /// leaving that entry untouched.
        /// </summary>
        public bool AddCredential(ICredential credential)
        {
            string id, xpath;
            bool added = false;
            if (DocumentElement.LocalName != "ServiceDirectory") throw new InvalidOperationException("E5063-18: not a service-directory.");
            if (!(credential is X509Credential)) throw new ArgumentException("E5063-20: X.509 credential required.");
            var certificate = SecurityConverter.GetCertificate(credential);
            if (credential.ServiceKind == ServiceKind.unspecified) throw new ArgumentException("E5087-07: service kind not specified (" + certificate.Subject + ").");
            id = DigestFormatter.To20String(credential.KeyIdentifier);
            // The KeyID attribute value also serves as the duplicate key in this query.
            xpath = "u:Certificate[@KeyID=" + id.Quote() + "]";
            XmlElement cert = DocumentElement.SelectSingleNode(xpath, NM) as XmlElement;
            if(cert == null)
            {
                cert = CreateElement("Certificate", NSURI);
                cert.SetAttribute("KeyID", DigestFormatter.To20String(credential.KeyIdentifier));
                cert.SetAttribute("DisplayName", credential.DisplayName);
                cert.SetAttribute("CertHash", certificate.GetCertHashString());
                cert.SetAttribute("ServiceKind", credential.ServiceKind.ToString());
                // The surrounding newlines are harmless on reading, because GetInnerTextsOf trims
                // the text.
                cert.InnerText = "\n" + SecurityConverter.ToBase64(credential) + "\n";
                DocumentElement.AppendChild(cert);
                added = true;
            }
            return added;
        }
        public void AddCredentials(IEnumerable<ICredential> credentials)
        {
            // Null means nothing to add. An exception from one credential stops the loop, and
            // earlier credentials stay appended.
            if(credentials != null)
            {
                foreach (var cred in credentials) AddCredential(cred);
            }
        }
        public void AddNetworkEndpoints(IEnumerable<string> endpoints)
        {
            // A null sequence counts as empty. An endpoint is skipped when an existing element's
            // whitespace-normalized text equals it.
            if (DocumentElement.LocalName != "ServiceDirectory") throw new InvalidOperationException("E5063-18: not a service-directory.");
            foreach (var uri in endpoints ?? Enumerable.Empty<string>())
            {
                string xpath = "u:NetworkEndpoint[normalize-space(text())=" + uri.Quote() + "]";
                XmlElement uriel = DocumentElement.SelectSingleNode(xpath, NM) as XmlElement;
                if(uriel == null)
                {
                    uriel = CreateElement("NetworkEndpoint", NSURI);
                    uriel.InnerText = uri;
                    DocumentElement.AppendChild(uriel);
                }
            }
        }
        public void BuildServiceResponse(ServiceDisposition disposition, DateTime expires)
        {
            // Appends a root element, so the document must be empty; XmlDocument rejects a second
            // document element.
            XmlElement response = CreateElement("ServiceRegistrationResponse", NSURI);
            response.SetAttribute("Disposition", disposition.ToString());
            response.SetAttribute("ExpirationTime", expires.ToString("O"));
            this.AppendChild(response);
        }
        public void BuildServiceDirectory()
        {
            XmlElement directory;
            // Both times use UTC and round-trip "O" format; the directory expires seven days after
            // creation.
            DateTime now = DateTime.UtcNow;
            directory = CreateElement("ServiceDirectory", NSURI);
            directory.SetAttribute("CreationTime", now.ToString("O"));
            directory.SetAttribute("ExpirationTime", now.AddDays(7).ToString("O"));
            this.AppendChild(directory);
        }
        public IEnumerable<ICredential> GetCredentials()
        {
            // Lazy: each certificate is decoded as enumeration reaches it, and unreadable ones are
            // logged and skipped.
            foreach (var c in GetInnerTextsOf("u:Certificate"))
            {
                ICredential cred;
                try
                {
                    cred = X509Credential.LoadCredential(c);
                }
                catch(Exception x) 
                {
                    Log.CreateWarning().WithHeader("W5084-01: service directory certificate not be loaded:").WithExceptionData(x).Submit();
                    continue; 
                }
                yield return cred;
            }
        }
        public IEnumerable<string> GetInnerTextsOf(string xpath)
        {
            string value;
            // The XPath is evaluated relative to the root element; empty or whitespace texts are
            // dropped and the rest trimmed.
            foreach (XmlElement e in this.DocumentElement.SelectNodes(xpath, NM))
            {
                value = NormalizeString(e.InnerText); if (value == null) continue;
                yield return value;
            }
        }
        public IEnumerable<string> GetServiceDirectories() => GetInnerTextsOf("u:ServiceDirectory");
        public IEnumerable<string> GetSupportedUnits() => GetInnerTextsOf("u:UnitSupported");
        public bool IsBailmentAccount(byte[] accountidentifier)
        {
            // The absolute path matches only under a SchemeManifest root. The ID attribute must
            // equal the ToHex text exactly.
            string id = accountidentifier.ToHex();
            string xpath = "/u:SchemeManifest/u:BailmentAccount[@ID=" + id.Quote() + "]";
            return this.SelectSingleNode(xpath, NM) != null;
        }
        private string NormalizeString(string s) => string.IsNullOrWhiteSpace(s) ? null : s.Trim();
    }
}

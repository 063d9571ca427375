/*
 * Builds a publication's manifest.xml, and for user manifests a certificate.cer, and places them
 * in a ChangeSet. The With* methods chain and collect four inputs: a template name, an author
 * security context, a property object and publication results. WriteTo then calls
 * WriteManifestXML, which creates the XML from the template, applies the properties and
 * publications, validates the schema and streams the result out; WriteFile wraps each finished
 * stream as a file change. Properties must be set before WriteTo, since ApplyProperties reads its
 * type without a null check.
 */
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.FileSystems;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using DORLERIA.Streams;
using Applications.Chat.Data;
using Common;
using Security;
using Security.Context;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace Applications.Chat.Manifest
{
    public class ManifestGenerator
    {
        /// <summary>
        /// Publication results gathered by WithPublication; null results are skipped there, so the
        /// list never holds null entries.
        /// </summary>
        private readonly List<PublicationResult> _presults;
        public string ManifestTemplate { get; private set; }
        public ISecurityContext Author { get; set; }
        public object Properties { get; set; }
        /// <summary>
        /// Yields null rather than an empty sequence, so "no publications added" is tested as PR ==
        /// null.
        /// </summary>
        protected IEnumerable<PublicationResult> PR => 0 < _presults.Count ? _presults : null;
        public ManifestGenerator()
        {
            _presults = new List<PublicationResult>();
        }
        /// <summary>
        /// Constant false, so every Warning call gated on it is suppressed.
        /// </summary>
        protected bool ShowWarnings => false;
        public override string ToString()
        {
            return this.GetType().Name;
        }
        /// <summary>
        /// Logs only when condition is true; the header left-aligns this generator's type name
        /// (from ToString) in a 30-character column before the message.
        /// </summary>
        protected void Trace(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data).Submit();
        }
        protected void Warning(bool condition, string message, params object[] data)
        {
            if (condition)
                Log.CreateWarning().WithHeader("[{0,-30}] {1}", this, message)
                    .WithData(data).Submit();
        }
        /// <summary>
        /// Each fluent setter returns this, so a generator can be configured in one chained
        /// expression before WriteTo.
        /// </summary>
        public ManifestGenerator WithAuthor(ISecurityContext security)
        {
            this.Author = security;
            return this;
        }
        public ManifestGenerator WithTemplate(string template)
        {
            ManifestTemplate = template;
            return this;
        }
        public ManifestGenerator WithProperties(object properties)
        {
            Properties = properties;
            return this;
        }
        /// <summary>
        /// A null result is ignored, so callers can pass a lookup result without checking it first.
        /// </summary>
        public ManifestGenerator WithPublication(PublicationResult pr)
        {
            if (pr != null)
                this._presults.Add(pr);
            return this;
        }
        /// <summary>
        /// WriteFile reads the stream's PersistedLocator, so each file is handed over only after
        /// its content has been written into the stream.
        /// </summary>
        public void WriteTo(ChangeSet cset)
        {
            using (var content = new DORLERIAStream())
            {
                WriteManifestXML(content);
                WriteFile(cset, "manifest.xml", content);
            }

            var certificate = Author?.GetX509Certificate2();
            // The certificate file is written only when all three hold: the author yields a
            // certificate, the template is exactly "UserManifest", and no publication was added; a
            // UserManifest with one WithPublication call gets no certificate.cer.
            if (certificate != null && ManifestTemplate == "UserManifest" && PR == null)
                using (var content = new DORLERIAStream())
                {
                    content.Write(certificate.RawData);
                    WriteFile(cset, "certificate.cer", content);
                }
        }
        private object ReadProperty(string name)
        {
            // Finds the named data member on the Properties object by reflection; the value is
            // null when Properties is null or no such member exists.
            var value = Properties?.GetType().GetDataMember(name)?.GetValue(Properties);
            Trace(true, "M4382-18: property " + name.Quote() + ": " + value?.ToString());
            return value;
        }
        private void WriteFile(ChangeSet cset, string filename, DORLERIAStream content)
        {
            // Wraps the stream's persisted locator as file content and passes the named file
            // change to the change set through ReplaceElement.
            var locator = content.PersistedLocator;
            var ioc = new DORLERIA4260Content(null, locator);
            var file = ChangeSetFactory.File(filename, ioc);
            cset.ReplaceElement(file);
        }
        private void WriteManifestXML(Stream stream)
        {
            // Validation runs only after the properties and publications are applied, so it checks
            // the finished document rather than the bare template.
            var edited = XmlManifestFactory.Create(this.ManifestTemplate);
            ApplyProperties(edited, this.Properties);
            ApplyPublications(edited);
            edited.ValidateSchema();
            // The XML is saved to a MemoryStream first so its length and text can be traced before
            // it is copied to the output stream.
            using (var edit = new MemoryStream())
            {
                edited.Save(edit);
                edit.Position = 0;
                Trace(true, "M4382-16: generated 'manifest.xml' [" + ManifestTemplate + "] " + edit.Length + " bytes:", new StreamReader(edit).ReadToEnd());
                // Rewound a second time because the StreamReader used for the trace left the
                // position at the end.
                edit.Position = 0;
                edit.CopyTo(stream);
            }
        }
        private void ApplyProperties(IPublicationManifestTemplate edited, object argument)
        {
            // Each data member is handled by its runtime value: strings become property text,
            // access control collections become permissions, null values are skipped silently, and
            // any other value only raises a gated warning.
            foreach (var member in argument.GetType().GetDataMembers())
            {
                var value = member.GetValue(argument);
                if (value is string s)
                    edited.SetPropertyText(member.Name, s, false);

                else if (value is AccessControlCollection acl)
                {
                    if (acl.Entries != null)
                        foreach (var entry in acl.Entries)
                        {
                            // The permission text is matched to PublicationPermission ignoring
                            // case; any text that does not parse throws ArgumentException and
                            // aborts the whole manifest.
                            if (Enum.TryParse<PublicationPermission>(entry.Permission, true, out var permission))
                                edited.SetPermission(entry.UserName, permission);
                            else
                                throw new ArgumentException("E4436-16: access permission " + entry.Permission.Quote() + " was not accepted.");
                        }
                }
                else if (value != null)
                    Warning(ShowWarnings, "W4435-12: member " + member.Name.Quote() + " was not applied.");
            }
        }
        private void ApplyPublications(IPublicationManifestTemplate dom)
        {
            // All collected results are passed, even when the list is empty.
            dom.SetPublications(_presults, null);
        }
    }
}

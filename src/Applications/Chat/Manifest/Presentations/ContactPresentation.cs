/*
 * Presents a contact publication, turning its manifest properties into a ContactRecord. The
 * display name falls back through a chain of manifest properties. The security context is loaded
 * lazily through the certificate loader, and only for user manifests whose parent offers a
 * collection manager. A failed load is logged and leaves Security null. Contact rendering
 * templates are listed before the inherited ones.
 */
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Manifest;
using DORLERIA.Security;
using Applications.Chat.Converters;
using Applications.Chat.Data;
using Common;
using Security.Context;

namespace Applications.Chat.Manifest.Presentations
{
    class ContactPresentation : PublicationPresentation
    {
        /// <summary>
        /// Lazy, so the blocking certificate load happens only when Security is first read, as
        /// GetContactProperties does.
        /// </summary>
        private readonly Lazy<ISecurityContext> _security;
        protected override Type DefaultPropertyType => typeof(ContactRecord);
        public ISecurityContext Security => _security.Value;
        public string UPN => Manifest.GetPropertyText("UPN");
        public ContactPresentation(IManifestEntry entry)
            : base(entry)
        {
            _security = new Lazy<ISecurityContext>(this.ValidateSecurity);
        }
        private ISecurityContext ValidateSecurity()
        {
            ISecurityContext security = null;
            // Both a collection manager service on the parent and a UserManifest template are
            // required; otherwise no load is attempted and Security stays null, as it does for
            // group manifests.
            if (Entry.Parent.TryGetService<ICollectionManager>() is ICollectionManager cm)
                if (this.Manifest.Template == DORLERIA.Manifest.ManifestKind.UserManifest)
                    try
                    {
                        // Blocks on the asynchronous load; any exception from it is caught below,
                        // so Security becomes null instead of throwing.
                        security = DORLERIACertificateLoader.LoadCertificate(cm, this.Entry).Result;
                    }
                    catch (Exception error)
                    {
                        Warning(Verbose, "W5045-08: certificate not available " + Entry.Path.ToRootedPath().Quote() + ":", error);
                    }
            return security;
        }
        protected override string ValidateDisplayName()
        {
            // Fallback order is display name, then first and last name joined with a space, then
            // company name, then common name; OfType drops missing parts, so FirstName "Ada" with
            // no LastName gives "Ada", and an empty join falls through.
            var dn = this.Manifest.DisplayName;
            if (dn == null)
            {
                dn = new[] { this.Manifest.GetPropertyText("FirstName"), this.Manifest.GetPropertyText("LastName") }.OfType<string>().ToSeparatorList(" ");
                dn = string.IsNullOrEmpty(dn) ? null : dn;
            }
            if (dn == null)
                dn = this.Manifest.GetPropertyText("CompanyName");
            if (dn == null)
                dn = this.Manifest.CommonName;
            return dn;
        }
        /// <summary>
        /// Contact-specific templates come first, ahead of those inherited from the base.
        /// </summary>
        protected override IEnumerable<string> GetRenderingTemplates()
        {
            yield return "contact";
            yield return "contact-messages";
            foreach (var t in base.GetRenderingTemplates())
                yield return t;
        }
        public override object GetProperties(Type format)
        {
            // A null format means the default ContactRecord; any other type is left to the base.
            format = format ?? DefaultPropertyType;
            if (format == DefaultPropertyType)
                return GetContactProperties();
            return base.GetProperties(format);
        }
        protected virtual ContactRecord GetContactProperties()
        {
            var record = new ContactRecord();
            CopyProperties(PublicationProperties, record);
            record.UPN = this.Manifest.GetPropertyText("UPN");
            record.FirstName = this.Manifest.GetPropertyText("FirstName");
            record.LastName = this.Manifest.GetPropertyText("LastName");
            record.StreetAddress = this.Manifest.GetPropertyText("StreetAddress");
            // The key identifier is the UPN segment after the first '/', so "alice/K1/x" gives
            // "K1", while a UPN with no '/' gives null.
            record.KeyIdentifier = record.UPN?.Split('/')?.Skip(1)?.FirstOrDefault();
            // Reading Security here triggers the lazy certificate load; certificates are listed
            // only if it succeeded.
            if (null != Security)
                record.Certificates = ChatCertificateConverter.GetCertificateList(Security);
            record.Actions = ChatMenuFactory.GetActions(this, false).ToList();
            return record;
        }
    }
}

/*
 * Contact presentation for user manifests whose certificate context holds a private key; it marks
 * the contact record as having a private key and gives it the credential icon.
 */
using DORLERIA.Manifest;
using Applications.Chat.Data;
using Security.Context;

namespace Applications.Chat.Manifest.Presentations
{
    class CredentialPresentation : ContactPresentation
    {
        public CredentialPresentation(IManifestEntry entry, ISecurityContext credential)
            : base(entry)
        {
        }
        protected override ContactRecord GetContactProperties()
        {
            var record = base.GetContactProperties();
            record.HasPrivateKey = true;
            record.IconRID = "{CHAT.R.Credential.Icon}";
            return record;
        }
    }
}

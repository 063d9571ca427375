/*
 * Contact presentation for group manifests, where the record's UPN falls back to its common name.
 */
using DORLERIA.Manifest;
using Applications.Chat.Data;

namespace Applications.Chat.Manifest.Presentations
{
    class GroupPresentation : ContactPresentation
    {
        public GroupPresentation(IManifestEntry entry)
            : base(entry)
        {
        }
        protected override ContactRecord GetContactProperties()
        {
            var record = base.GetContactProperties();
            // KeyIdentifier was already derived from the original UPN in the base, so it stays
            // null when the common name is substituted.
            record.UPN = record.UPN ?? record.CommonName;
            return record;
        }
    }
}

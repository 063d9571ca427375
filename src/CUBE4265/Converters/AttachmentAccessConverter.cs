using CUBE4265.Data;

namespace CUBE4265.Converters
{
    public static class AttachmentAccessConverter
    {
        /// <summary>
        /// Appends an entry and gives back the same access control.
        /// </summary>
        public static AttachmentAccessControl WithEntry(AttachmentAccessControl acl, string principal, AccessPrivilege privilege)
        {
            acl.Entries.Add(new AttachmentAccessEntry { Principal = principal, Privilege = privilege });
            return acl;
        }
    }
}

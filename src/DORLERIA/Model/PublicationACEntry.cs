using DORLERIA.Publications;

namespace DORLERIA.Model
{
    /// <summary>
    /// One user, by UPN, and the permission the manifest grants that user.
    /// </summary>
    public class PublicationACEntry
    {
        public string UPN;

        public PublicationPermission Permission;
    }
}

using DORLERIA.Publications.Data;

namespace DORLERIA.Publications
{
    /// <summary>
    /// Immutable; the manifest stores UserName and the Role member name as attributes.
    /// </summary>
    public class SharingParticipant
    {
        public string UserName { get; }

        public SharingRole Role { get; }

        public SharingParticipant(string userName, SharingRole role)
        {
            UserName = userName;
            Role = role;
        }
    }
}

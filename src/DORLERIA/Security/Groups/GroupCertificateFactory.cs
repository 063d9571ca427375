using DORLERIA.Publications.Data;
using Security.Context;

namespace DORLERIA.Security.Groups
{
    /// <summary>
    /// A group's membership certificate: its members with their roles, signed by the group's
    /// signer.
    /// </summary>
    public class GroupCertificateFactory
    {
        private readonly Dictionary<string, SharingRole> _members = new Dictionary<string, SharingRole>();

        private ISecurityContext _signer;

        public GroupCertificateFactory(string group, ICertificateResolver resolver)
        {
            Group = group;
            Resolver = resolver;
        }

        private string Group { get; }

        private ICertificateResolver Resolver { get; }

        public GroupCertificateFactory WithMember(string user, SharingRole role)
        {
            _members[user] = role;
            return this;
        }

        public GroupCertificateFactory WithSigner(ISecurityContext signer)
        {
            _signer = signer;
            return this;
        }

        public byte[] EncodedCertificate => throw new NotSupportedException("E5399-01: GroupCertificateFactory.EncodedCertificate not yet joined.");
    }
}

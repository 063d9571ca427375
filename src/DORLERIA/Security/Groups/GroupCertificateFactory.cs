using System.Security.Cryptography.Pkcs;
using System.Text;
using DORLERIA.Publications.Data;
using Newtonsoft.Json;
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

        /// <summary>
        /// The group and its members with their roles (JSON), signed by the signer as CMS signed
        /// data that carries the signer's certificate.
        /// </summary>
        public byte[] EncodedCertificate
        {
            get
            {
                byte[] content = Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(new { Group, Members = _members.ToDictionary(m => m.Key, m => m.Value.ToString()) }));
                SignedCms cms = new SignedCms(new ContentInfo(content));
                cms.ComputeSignature(new CmsSigner(_signer.GetX509Certificate2(true)));
                return cms.Encode();
            }
        }
    }
}

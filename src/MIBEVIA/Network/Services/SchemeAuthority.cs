/*
 * Issues group membership certificates for minter services and publishes them to the consensus
 * store. Manifest and Signer are settable, but the consensus system is created once on the first
 * read of Consensus and takes their values at that moment, so both must be set before then. That
 * consensus system does not require membership. PublishGMC checks for an existing membership
 * attachment at the service's anchor and only creates, signs and attaches a new certificate when
 * none is found, returning whether it wrote one.
 */
using Common;
using System;
using System.Threading.Tasks;
using MIBEVIA.Schemes;
using MIBEVIA.Security;

namespace MIBEVIA.Network.Services
{
    public class SchemeAuthority
    {
        private readonly Lazy<IConsensusSystem> _consensus;

        #region Properties
        public DORLERIA.Security.ICertificateResolver Resolver { get; }
        public DORLERIA.Security.PfxProtectionService Protection { get; }

        public ICredential Signer { get; set; }

        public IConsensusSystem Consensus { get { return _consensus.Value; } }

        public ISchemeManifest Manifest { get; set; }
        #endregion

        #region Constructor
        public SchemeAuthority(DORLERIA.Security.PfxProtectionService protection = null)
        {
            this.Protection = protection ?? new DORLERIA.Security.PfxProtectionService();
            // Deferred so that Manifest and Signer can be assigned after construction and before
            // the consensus system is first used.
            this._consensus = new Lazy<IConsensusSystem>(this.ValidateConsensus);
        }

        protected virtual Boolean Verbose { get { return ClassTrace.IsTraceEnabled(typeof(SchemeAuthority)); } }

        public override string ToString()
        {
            return GetType().Name;
        }
        #endregion

        #region Helpers
        protected void Trace(Boolean condition, LogSeverity severity, string message, params object[] data)
        {
            if (condition) { Log.Create(severity).WithHeader("[{0,-30}] {1}", this, message).WithData(data).WithData(Log.GetStackTrace()).Submit(); }
        }
        #endregion

        #region Initialization
        private IConsensusSystem ValidateConsensus()
        {
            // Passing false means the authority's own queries never wait for membership
            // registration.
            return new CubeConsensusSystem(this.Manifest, this.Signer, false);
        }
        #endregion

        #region Public
        /// <summary>
        /// Both Signer and service must be X.509 credentials, or the casts throw. Returns true only
        /// when a new certificate was attached.
        /// </summary>
        public async Task<Boolean> PublishGMC(ICredential service)
        {
            var _groupname = this.Manifest.MinterGroupName;
            var _signer = this.OpenCredential(this.Signer);
            var _member = this.Protection.OpenCredential(((ICredentialX509)service).Certificate);
            var _keyid = service.KeyIdentifier.To20String();

            //
            // Determine whether or not a registration currently exists for the service
            // being discussed.  If the service include registration attachment then
            // do nothing or store a new registration attachment.
            //
            var _anchor = SchemeComputations.GetServiceMembershipConsensusKey(this.Manifest, _member.UserName, "minter");
            // The lookup returns null unless an attachment at this anchor has at least one
            // verifying signature, so an unverifiable existing entry leads to a new certificate.
            var _registration = await this.Consensus.QueryServiceMembership(_anchor);
            if (_registration != null)
            {
                Trace(Verbose, LogSeverity.debug, "M5081-26: service " + _keyid + " membership certificate exists.");
                // False tells the caller that nothing was written.
                return false;
            }
            else
            {
                Trace(Verbose, LogSeverity.debug, "M5081-27: service " + _keyid + " membership certificate creating ...");
                // The certificate names the service's user as a Contributor in the minter group
                // and is signed through the Signer's security context.
                var _certificate = new DORLERIA.Security.Groups.GroupCertificateFactory(_groupname, this.Resolver)
                    .WithMember(_member.UserName, DORLERIA.Publications.Data.SharingRole.Contributor)
                    .WithSigner(_signer)
                    .EncodedCertificate;

                var _membership = new MIBEVIA.Data.Consensus.ServiceMembership
                {
                    CertificateData = _certificate
                };
                // Passing the member's user name as reader grants that user read access instead of
                // the minter group.
                await this.Consensus.Attach(_anchor, _membership, default(DateTime), _member.UserName);
                return true;
            }
        }

        private global::Security.Context.ISecurityContext OpenCredential(ICredential credential)
        {
            // Rejects a null credential before the cast, so a missing Signer throws
            // ArgumentNullException rather than NullReferenceException.
            _ = credential ?? throw new ArgumentNullException("credential");
            return this.Protection.OpenCredential(((ICredentialX509)credential).Certificate);
        }
        #endregion
    }
}

/*
 * Hosts a minter service as a network node. The service is built from the scheme URI and
 * credential. The label and status report identify the node as a minter and carry its credential
 * data. Join, mint and melt requests go to the service, and every other request goes to the base
 * node.
 */
using System;
using System.Threading.Tasks;
using Common;
using BRIVOTEC.Network;
using MIBEVIA.Network.Abstract;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Messages;
using MIBEVIA.Security;
using MIBEVIA.Data.Network;

namespace MIBEVIA.Network.Services
{
    public class MinterNetworkNode : ServiceNode<VxMinterService>
    {
        public override VxMinterService Service { get; }

        #region Constructor
        public MinterNetworkNode(INetworkAdapter adapter, String schemeuri, ICredential credential, NetworkAddress address = null) : base(adapter, address)
        {
            this.Credential = credential;

            this.Service = new VxMinterService(schemeuri, credential);
        }
        #endregion

        #region Abstract Implementation
        protected override String ValidateLabel()
        {
            // The label combines a fixed prefix with the To7String form of the key identifier from
            // the service's credential.
            return "VX-Minter-" + this.Service.Credential.KeyIdentifier.To7String();
        }

        protected override ServiceStatusResponse GetServiceStatus()
        {
            var _response = base.GetServiceStatus();
            _response.Kind = ServiceKind.minter;
            _response.Credential = Converters.SecurityConverter.GetCredentialData(this.Credential);
            return _response;
        }

        protected override async Task<ServiceResponse> Transact(ServiceRequest request)
        {
            switch (request)
            {
                // Cases are tested in order and the first matching request type wins. Unmatched
                // requests fall through to the base handler.
                case JoinRequest _request: return await this.Service.Join(_request);
                case MintRequest _request: return await this.Service.Mint(_request);
                case MeltRequest _request: return await this.Service.Melt(_request);
                default: return await base.Transact(request);
            }
        }
        #endregion
    }
}

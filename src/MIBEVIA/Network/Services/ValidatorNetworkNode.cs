/*
 * Hosts a validator service as a network node. The constructor builds the service from the scheme
 * URI and credential and initializes it immediately. The label and status report mark the node as
 * a validator and carry its credential data. Validation requests go to the service, and all other
 * requests go to the base node.
 */
using System;
using System.Threading.Tasks;
using Common;
using BRIVOTEC.Network;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Network.Abstract;
using MIBEVIA.Messages;
using MIBEVIA.Security;
using MIBEVIA.Data.Network;

namespace MIBEVIA.Network.Services
{
    public class ValidatorNetworkNode : ServiceNode<VxValidatorService>
    {
        public override VxValidatorService Service { get; }

        #region Constructor
        public ValidatorNetworkNode(INetworkAdapter adapter, String schemeuri, ICredential credential, NetworkAddress address = null) : base(adapter, address)
        {
            this.Credential = credential;

            this.Service = new VxValidatorService(schemeuri, credential);
            // Initialize runs inside the constructor, so the service is set up before the node can
            // handle any request.
            this.Service.Initialize();
        }
        #endregion

        #region Abstract Implementation
        protected override String ValidateLabel()
        {
            return "VX-Validator-" + this.Service.Credential.KeyIdentifier.To7String();
        }

        protected override ServiceStatusResponse GetServiceStatus()
        {
            var _response = base.GetServiceStatus();
            _response.Kind = ServiceKind.validator;
            _response.Credential = Converters.SecurityConverter.GetCredentialData(this.Credential);
            return _response;
        }

        protected override async Task<ServiceResponse> Transact(ServiceRequest request)
        {
            switch (request)
            {
                // Only ValidationRequest is handled here; every other request type falls through
                // to the base node's handler.
                case ValidationRequest _request: return await this.Service.Validate(_request);
                default: return await base.Transact(request);
            }
        }
        #endregion
    }
}

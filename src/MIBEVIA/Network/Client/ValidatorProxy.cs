/*
 * Implements IValidatorService by forwarding each validation request to one fixed service address
 * through the manager's client node, awaiting the typed ValidationResponse.
 */
using System.Threading.Tasks;
using MIBEVIA.Messages;

namespace MIBEVIA.Network.Client
    {
    internal class ValidatorProxy : IValidatorService
        {
        private ClientServiceManager Manager { get; }
        public BRIVOTEC.Network.NetworkAddress ServiceAddress { get; }

        public ValidatorProxy(ClientServiceManager manager, BRIVOTEC.Network.NetworkAddress sa)
            {
            Manager = manager;
            ServiceAddress = sa;
            }

        /// <summary>
        /// Any failure from Node.Transact passes through to the caller unchanged.
        /// </summary>
        public async Task<ValidationResponse> Validate(ValidationRequest request)
            => await Manager.Node.Transact<ValidationRequest, ValidationResponse>(request, ServiceAddress);
        }
    }

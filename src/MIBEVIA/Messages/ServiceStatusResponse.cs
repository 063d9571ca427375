/*
 * Answers a status request with the service's kind flags and credential data.
 */
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Network;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Serialization;

namespace MIBEVIA.Messages
    {
    public class ServiceStatusResponse : ServiceResponse
        {
        public ServiceKind Kind;
        public CredentialData Credential;
        }
    }

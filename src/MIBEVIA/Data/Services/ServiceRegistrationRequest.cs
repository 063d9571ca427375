/*
 * Request to register a service, holding its kind, machine name and endpoints. It also carries the
 * credential, assembly name, command line and activation token as strings.
 */
using System.Collections.Generic;
using MIBEVIA.Data.Network;

namespace MIBEVIA.Data.Services
{
    public class ServiceRegistrationRequest
    {
        public ServiceKind Kind;
        public string MachineName;
        public List<string> Endpoints;

        public string Credential;
        public string ProgramAssemblyName;
        public string ProgramCommandLine;
        public string ActivationToken;
    }
}

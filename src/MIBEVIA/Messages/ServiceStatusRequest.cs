/*
 * The status request; it can name a scheme by SchemeURI.
 */
using MIBEVIA.Messages.Abstract;

namespace MIBEVIA.Messages
    {
    public class ServiceStatusRequest : ServiceRequest
        {
        public string SchemeURI;
        }
    }

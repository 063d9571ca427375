/*
 * Result of a registration attempt: success flag, error, disposition, message, registration time
 * and expiry.
 */
using System;

namespace MIBEVIA.Data.Services
{
    public class ServiceRegistrationResponse
    {
        public bool Success;
        public Exception Error;
        public ServiceDisposition Disposition;
        public string Message;
        public DateTime RegisteredAt;
        public DateTime ExpirationTime;
    }
}

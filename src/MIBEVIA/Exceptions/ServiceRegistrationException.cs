/*
 * Defines ServiceRegistrationException, created bare or with a message and the inner exception
 * that caused it.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class ServiceRegistrationException : Exception
        {
        public ServiceRegistrationException()
            {
            }

        public ServiceRegistrationException(string message, Exception innerException)
            : base(message, innerException)
            {
            }
        }
    }

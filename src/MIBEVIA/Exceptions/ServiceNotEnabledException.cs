/*
 * Defines ServiceNotEnabledException; its message constructor takes an optional inner exception
 * that defaults to null.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class ServiceNotEnabledException : System.Exception
        {
        public ServiceNotEnabledException()
            {
            }

        public ServiceNotEnabledException(string message, System.Exception inner = null)
            : base(message, inner)
            {
            }
        }
    }

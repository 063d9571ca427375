/*
 * Defines SignatureException, which can be created without arguments or with a message only.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class SignatureException : Exception
        {
        public SignatureException()
            {
            }

        public SignatureException(string message)
            : base(message)
            {
            }
        }
    }

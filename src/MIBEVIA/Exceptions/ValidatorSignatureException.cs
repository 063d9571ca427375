/*
 * Defines ValidatorSignatureException, which has no parameterless constructor and must be given a
 * message.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class ValidatorSignatureException : Exception
        {
        public ValidatorSignatureException(string message)
            : base(message)
            {
            }
        }
    }

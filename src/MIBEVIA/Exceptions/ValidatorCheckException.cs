/*
 * Defines ValidatorCheckException, which can be created without arguments or with a message only.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class ValidatorCheckException : Exception
        {
        public ValidatorCheckException()
            {
            }

        public ValidatorCheckException(string message)
            : base(message)
            {
            }
        }
    }

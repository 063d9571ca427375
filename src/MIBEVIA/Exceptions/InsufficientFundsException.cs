/*
 * Defines InsufficientFundsException, which can be created without arguments or with a message
 * only.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class InsufficientFundsException : Exception
        {
        public InsufficientFundsException()
            {
            }

        public InsufficientFundsException(string message)
            : base(message)
            {
            }
        }
    }

/*
 * Defines AccountLoadingException, raised either bare or with a message and an inner exception
 * kept as its cause.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class AccountLoadingException : Exception
        {
        public AccountLoadingException()
            {
            }

        public AccountLoadingException(string message, Exception inner)
            : base(message, inner)
            {
            }
        }
    }

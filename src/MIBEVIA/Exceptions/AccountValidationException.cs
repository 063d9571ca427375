/*
 * Defines AccountValidationException, built with a message alone or with a message and the
 * exception that caused it.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class AccountValidationException : System.Exception
        {
        public AccountValidationException(string message) : base(message)
            {
            }
        public AccountValidationException(string message, Exception ex) : base(message, ex)
            {
            }
        }
    }

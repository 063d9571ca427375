/*
 * Defines MembershipException with an empty constructor and one taking a message.
 */
using System;

namespace MIBEVIA.Exceptions
    {
    public class MembershipException : Exception
        {
        public MembershipException() { }
        public MembershipException(string message) : base(message) { }
        }
    }

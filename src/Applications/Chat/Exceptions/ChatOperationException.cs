/*
 * Defines an exception for failed chat operations that carries a message and an optional inner
 * cause.
 */
using System;

namespace Applications.Chat.Exceptions
{
    public class ChatOperationException : ApplicationException
    {
        public ChatOperationException(string message, Exception inner = null) : base(message, inner)
        {
        }
    }
}

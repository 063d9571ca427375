/*
 * Defines an empty attachment result type and a chat error record whose message comes from a
 * string, from an exception's message, or is left unset.
 */
using System;

namespace Applications.Chat.Data
{
    public class ChatAttachmentResult
    {
    }

    public class ChatErrorInfo : CFS.Commands.Errors.ErrorInfo
    {
        public ChatErrorInfo()
        {
        }

        public ChatErrorInfo(Exception error)
        {
            Message = error.Message;
        }

        public ChatErrorInfo(string message)
        {
            Message = message;
        }
    }
}

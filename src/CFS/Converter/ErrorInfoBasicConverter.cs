using CFS.Commands.Errors;

namespace CFS.Converter
{
    public static class ErrorInfoBasicConverter
    {
        /// <summary>
        /// Null in gives null out; only the message is kept, not the exception type or stack trace.
        /// </summary>
        public static ErrorInfo GetErrorInfo(Exception error)
        {
            return error == null ? null : new ExceptionErrorInfo { Message = error.Message };
        }
    }
}

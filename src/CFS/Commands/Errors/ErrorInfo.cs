namespace CFS.Commands.Errors
{
    /// <summary>
    /// Only the message is carried; the converter builds ExceptionErrorInfo as the concrete type.
    /// </summary>
    public class ErrorInfo
    {
        public string Message;
    }
}

namespace CFS.Commands.Errors
{
    /// <summary>
    /// The error of an exception.
    /// </summary>
    public class ExceptionErrorInfo : ErrorInfo
    {
    }
}

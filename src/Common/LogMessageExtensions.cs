namespace Common
{
    public static class LogMessageExtensions
    {
        public static LogMessage WithExceptionData(this LogMessage message, Exception x)
        {
            // Adds the whole exception text, stack included. A null exception adds nothing.
            return x == null ? message : message.WithData(x.ToString());
        }
    }
}

using System.Diagnostics;
using Common.Logging;

namespace Common
{
    /// <summary>
    /// Entry point of the logging core: each Create* starts a message that Submit hands to the
    /// followers of LogContext.Default.
    /// </summary>
    public static class Log
    {
        public static LogPrinterFormat DefaultFormat { get; set; }

        public static LogMessage Create(LogSeverity severity)
        {
            return new LogMessage(severity);
        }

        public static LogMessage CreateDebug()
        {
            return Create(LogSeverity.debug);
        }

        public static LogMessage CreateWarning()
        {
            return Create(LogSeverity.warning);
        }

        public static LogMessage CreateError()
        {
            return Create(LogSeverity.error);
        }

        public static void Warning(string header)
        {
            CreateWarning().WithHeader(header).Submit();
        }

        /// <summary>
        /// A reminder of work left to do, logged at the highlight level.
        /// </summary>
        public static void Restraint(string format, params object[] args)
        {
            Create(LogSeverity.highlight).WithHeader(format, args).Submit();
        }

        public static string GetStackTrace()
        {
            return new StackTrace(1, true).ToString();
        }
    }
}

using System.Diagnostics;
using Common.Logging;

namespace Common
{
    /// <summary>
    /// A log message and its builder: the With* members fill it, Submit hands it to
    /// LogContext.Default.
    /// </summary>
    public class LogMessage : ILogMessage, ILogMessageIdentification
    {
        private static long _sequence;

        private readonly List<ILogMessageContent> _body = new List<ILogMessageContent>();

        public string Header { get; private set; }

        public string Key { get; private set; }

        public string EventCode { get; private set; }

        public string Application { get; private set; }

        public string Source { get; private set; }

        public string Origin { get; private set; }

        public string MachineName { get; private set; }

        public string ProcessIdentifier { get; private set; }

        public string ThreadIdentifier { get; private set; }

        public DateTime EventTime { get; private set; }

        public LogSeverity Severity { get; private set; }

        public long Sequence { get; private set; }

        public ILogMessageContent[] Body => _body.ToArray();

        public object[] Context => new object[0];

        public LogMessage(LogSeverity severity)
        {
            Severity = severity;
            Key = Guid.NewGuid().ToString("N");
            EventTime = UniqueTimeSource.GetUniqueTime();
            Sequence = Interlocked.Increment(ref _sequence);
            Application = AppDomain.CurrentDomain.FriendlyName;
            MachineName = Environment.MachineName;
            ProcessIdentifier = Environment.ProcessId.ToString();
            ThreadIdentifier = Environment.CurrentManagedThreadId.ToString();
        }

        public override string ToString()
        {
            return Header;
        }

        /// <summary>
        /// The header is formatted only when arguments are given, so a header that holds braces
        /// of its own (an exception text, say) is taken as it is.
        /// </summary>
        public LogMessage WithHeader(string header, params object[] args)
        {
            Header = args == null || args.Length == 0 ? header : string.Format(header, args);
            return this;
        }

        public LogMessage WithData(params object[] data)
        {
            foreach (object item in data ?? new object[0])
            {
                if (item != null)
                {
                    _body.Add(item as ILogMessageContent ?? new LogMessageTextContent(item.ToString()));
                }
            }
            return this;
        }

        /// <summary>
        /// Adds the object's public state as indented JSON.
        /// </summary>
        public LogMessage WithFormattedData(object data)
        {
            return WithData(data.ToDebugString());
        }

        public LogMessage WithStackTrace()
        {
            return WithData(new StackTrace(1, true).ToString());
        }

        public void Submit()
        {
            LogContext.Default.Submit(this);
        }
    }
}

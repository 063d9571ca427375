using System.Reflection;
using System.Runtime.ExceptionServices;

namespace Common
{
    public static class ExceptionExtensions
    {
        /// <summary>
        /// Throws the exception again with its original stack trace; callers write
        /// <c>throw x.PreserveStackTrace();</c>, whose own throw is never reached.
        /// </summary>
        public static Exception PreserveStackTrace(this Exception x)
        {
            ExceptionDispatchInfo.Capture(x).Throw();
            return x;
        }

        /// <summary>
        /// Strips the wrappers that only carry one inner exception (aggregate, reflection).
        /// </summary>
        public static Exception PruneToSignificant(this Exception x)
        {
            while (x.InnerException != null
                && (x is TargetInvocationException || (x is AggregateException a && a.InnerExceptions.Count == 1)))
            {
                x = x.InnerException;
            }
            return x;
        }

        /// <summary>
        /// The message of the exception and of each inner one, a line each.
        /// </summary>
        public static string ToSummaryString(this Exception x)
        {
            List<string> lines = new List<string>();
            for (; x != null; x = x.InnerException)
            {
                lines.Add(x.Message);
            }
            return string.Join(Environment.NewLine, lines);
        }

        /// <summary>
        /// The exception's message, followed by the summary, over the lines of a ToSummaryString
        /// text from elsewhere (one inner exception a line), as an ApplicationException.
        /// </summary>
        public static Exception ParseSummaryErrorMessage(this Exception x, string summary)
        {
            Exception inner = null;
            string[] lines = (summary ?? string.Empty).Split('\n').Select(l => l.TrimEnd('\r')).ToArray();
            foreach (string line in Enumerable.Reverse(lines))
            {
                inner = new ApplicationException(line, inner);
            }
            return new ApplicationException(x.Message + " " + string.Join(" ", lines), inner);
        }
    }
}

namespace Common
{
    public static class EnumerableExtensions
    {
        /// <summary>
        /// The single item of the sequence; none or several throw.
        /// </summary>
        public static T TheOneAndOnly<T>(this IEnumerable<T> items)
        {
            T[] all = items.Take(2).ToArray();
            if (all.Length != 1)
            {
                throw new InvalidOperationException("E5306-04: exactly one item was expected, found " + (all.Length == 0 ? "none" : "several") + ".");
            }
            return all[0];
        }

        /// <summary>
        /// Null when there is no error, the error itself when there is one, else all of them
        /// together.
        /// </summary>
        public static Exception CombineToOne(this IEnumerable<Exception> errors)
        {
            Exception[] all = errors?.Where(e => e != null).ToArray() ?? new Exception[0];
            return all.Length == 0 ? null : all.Length == 1 ? all[0] : new AggregateException(all);
        }

        public static void Then(this bool condition, Action action)
        {
            if (condition)
            {
                action();
            }
        }
    }
}

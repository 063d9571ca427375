namespace Common
{
    /// <summary>
    /// UTC time stamps that never repeat within the process: a call in the same tick as the one
    /// before gets the next tick.
    /// </summary>
    public static class UniqueTimeSource
    {
        private static readonly object _lock = new object();

        private static DateTime _last;

        public static DateTime StartTime { get; } = DateTime.UtcNow;

        public static DateTime GetUniqueTime()
        {
            lock (_lock)
            {
                DateTime now = DateTime.UtcNow;
                _last = now > _last ? now : _last.AddTicks(1);
                return _last;
            }
        }
    }
}

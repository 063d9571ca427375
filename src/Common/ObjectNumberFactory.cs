namespace Common
{
    /// <summary>
    /// Numbers for objects to tell them apart in traces, unique in the process.
    /// </summary>
    public static class ObjectNumberFactory
    {
        private static int _last;

        public static int GetNextID()
        {
            return Interlocked.Increment(ref _last);
        }
    }
}

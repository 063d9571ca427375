namespace Common
{
    public static class RuntimeChecking
    {
        public static void Check(bool condition, string message)
        {
            if (!condition)
            {
                // A null message falls back to a generic one.
                throw new InvalidOperationException(message ?? "E5306-05: runtime check failed.");
            }
        }
    }
}

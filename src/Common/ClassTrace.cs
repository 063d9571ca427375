namespace Common
{
    /// <summary>
    /// The trace flags that are switched on. A flag is a type: enabling it also enables the
    /// checks made with any type derived from it.
    /// </summary>
    public static class ClassTrace
    {
        private static readonly HashSet<Type> _enabled = new HashSet<Type>();

        public static bool IsTraceEnabled(Type type)
        {
            lock (_enabled)
            {
                for (Type t = type; t != null; t = t.BaseType)
                {
                    if (_enabled.Contains(t))
                    {
                        return true;
                    }
                }
                return false;
            }
        }

        public static void SetTraceEnabled(Type type, bool enable)
        {
            lock (_enabled)
            {
                if (enable)
                {
                    _enabled.Add(type);
                }
                else
                {
                    _enabled.Remove(type);
                }
            }
        }
    }
}

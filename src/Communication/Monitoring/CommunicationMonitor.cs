namespace Communication.Monitoring
{
    /// <summary>
    /// Keeps the last outcome of each (protocol, address), so a caller warns once when a peer
    /// starts failing instead of on every failed call.
    /// </summary>
    public static class CommunicationMonitor
    {
        private static readonly Dictionary<(string, string), CommunicationMonitorEventCode> _last = new Dictionary<(string, string), CommunicationMonitorEventCode>();

        /// <summary>
        /// Returns true for the first error after a success (or none yet).
        /// </summary>
        public static bool Report(CommunicationMonitorEventCode code, string protocol, string address, string keyid, Exception error)
        {
            lock (_last)
            {
                _last.TryGetValue((protocol, address), out var previous);
                _last[(protocol, address)] = code;
                return code == CommunicationMonitorEventCode.Error && previous != CommunicationMonitorEventCode.Error;
            }
        }
    }
}

namespace Communication.Monitoring
{
    /// <summary>
    /// What a communication report tells; callers pass 0 for success.
    /// </summary>
    public enum CommunicationMonitorEventCode
    {
        Error = 1,
    }
}

namespace Security.Interfaces
{
    /// <summary>
    /// One side of a security protocol: each Process takes the other side's message (null for the
    /// first step) and gives the next one to send.
    /// </summary>
    public interface ISecurityProtocolTerminal
    {
        object Process(object input);

        SecurityProtocolDisposition Disposition { get; }

        object GetResult(string name);

        void SetParameter(string name, object value);
    }

    public enum SecurityProtocolDisposition
    {
        pending,
        ready,
        failed
    }
}

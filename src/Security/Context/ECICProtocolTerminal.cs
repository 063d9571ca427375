using Security.Interfaces;

namespace Security.Context
{
    /// <summary>
    /// The device's side of the ECIC exchange: a challenge, then the reply that proves the remote
    /// identity by the key of the pairing code's commitment.
    /// </summary>
    public class ECICProtocolTerminal : ISecurityProtocolTerminal
    {
        public SecurityProtocolDisposition Disposition { get; private set; }

        public object Process(object input)
        {
            throw new NotSupportedException("E5399-01: ECICProtocolTerminal.Process not yet joined.");
        }

        public object GetResult(string name)
        {
            throw new NotSupportedException("E5399-01: ECICProtocolTerminal.GetResult not yet joined.");
        }

        public void SetParameter(string name, object value)
        {
            throw new NotSupportedException("E5399-01: ECICProtocolTerminal.SetParameter not yet joined.");
        }
    }
}

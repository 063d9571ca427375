namespace Security.Interfaces
{
    public interface ISecurityProtocolServerFactory
    {
        ISecurityProtocolTerminal CreateServer();
    }
}

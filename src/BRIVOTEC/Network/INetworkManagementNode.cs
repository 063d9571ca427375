namespace BRIVOTEC.Network
{
    /// <summary>
    /// A node that shows itself under a label.
    /// </summary>
    public interface INetworkManagementNode
    {
        string Label { get; }
    }
}

namespace BRIVOTEC.Network
{
    /// <summary>
    /// Connect opens an outgoing TCP connection to "ip:port"; Bind listens on "ip:port", or, for a
    /// service endpoint, records its route.
    /// </summary>
    public enum BindAction
    {
        Connect,
        Bind,
    }
}

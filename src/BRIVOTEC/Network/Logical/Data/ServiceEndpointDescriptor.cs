namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// Only ServiceAddress is read here; the TCP adapter's Bind routes it to the first outgoing
    /// connection.
    /// </summary>
    public class ServiceEndpointDescriptor
    {
        public NetworkAddress ServiceAddress { get; set; }
    }
}

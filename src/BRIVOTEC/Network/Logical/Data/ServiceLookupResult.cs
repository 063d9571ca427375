namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// Endpoints starts null; nothing here gives it an empty default.
    /// </summary>
    public class ServiceLookupResult
    {
        public IEnumerable<ServiceEndpointDescriptor> Endpoints { get; set; }
    }
}

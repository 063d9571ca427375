namespace BRIVOTEC.Network.Logical.Data
{
    /// <summary>
    /// A plain carrier; nothing here checks ServiceName or Depth.
    /// </summary>
    public class ServiceLookupParameters
    {
        public string ServiceName { get; set; }

        public int Depth { get; set; }
    }
}

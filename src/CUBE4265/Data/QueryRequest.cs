namespace CUBE4265.Data
{
    /// <summary>
    /// Posted as is to {Location}/query by CubeHttpClient.Query.
    /// </summary>
    public class QueryRequest
    {
        public byte[] AnchorKey;

        public bool WantContent;

        public QueryParameters Parameters;
    }
}

namespace Applications.Chat.Services.DIGID
{
    /// <summary>
    /// A user's records in a DIGID credential store, by key.
    /// </summary>
    public interface ICredentialStoreClient : IDisposable
    {
        string AccessToken { get; set; }

        string ServiceName { get; set; }

        Uri Location { get; set; }

        string URI { get; }

        /// <summary>
        /// The record, or null when the store has none.
        /// </summary>
        Task<byte[]> ReadRecord(string key);

        Task WriteRecord(string key, byte[] data);
    }
}

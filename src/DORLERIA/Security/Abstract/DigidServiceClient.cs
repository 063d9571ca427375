using System.Net.Http.Headers;
using Common;

namespace DORLERIA.Security.Abstract
{
    /// <summary>
    /// A client of a DIGID service at Location; its one HttpClient carries the access token as
    /// a bearer token.
    /// </summary>
    public abstract class DigidServiceClient : IDisposable
    {
        /// <summary>
        /// Made on first use and shared by every request of this client until Dispose.
        /// </summary>
        private HttpClient _client;

        public Uri Location { get; set; }

        public string AccessToken { get; set; }

        public string URI => Location?.ToString();

        public virtual bool Verbose => ClassTrace.IsTraceEnabled(GetType());

        protected HttpClient CreateHttpClient()
        {
            if (_client == null)
            {
                _client = new HttpClient();
                // AccessToken is read only when the client is first made; a token set later does
                // not reach an existing client.
                if (AccessToken != null)
                {
                    _client.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", AccessToken);
                }
            }
            return _client;
        }

        protected void Trace(bool condition, string message)
        {
            if (condition)
            {
                // The client's ToString is padded to 30 characters so the messages line up in the
                // log.
                Log.CreateDebug().WithHeader("[{0,-30}] {1}", this, message).Submit();
            }
        }

        public void Dispose()
        {
            _client?.Dispose();
            // Cleared so that a later CreateHttpClient builds a new client instead of using a
            // disposed one.
            _client = null;
        }
    }
}

using System.Net.Http;
using System.Net.Http.Headers;
using Common;
using CUBE4265.Data;
using CUBE4265.Factory;
using CUBE4265.Serialization;
using Newtonsoft.Json.Linq;
using Security.Context;

namespace CUBE4265.Network
{
    /// <summary>
    /// CUBE4365 over HTTP: each call POSTs its request as JSON to <c>{Location}/status</c>,
    /// <c>/manifest</c>, <c>/attach</c> or <c>/query</c>, and the user it speaks for goes in the
    /// <c>X-Cube-User</c> header. A reply that is not a success becomes an ApplicationException
    /// with the reply's <c>Error</c>.
    /// </summary>
    public class CubeHttpClient : ICubeHttpClient
    {
        /// <summary>
        /// One HttpClient shared by all instances, so calls reuse connections instead of opening a
        /// socket each.
        /// </summary>
        private static readonly HttpClient Http = new HttpClient();

        private readonly ICUBEBinarySerializer _serializer = CUBE4265Factory.GetSerializer();

        public string Location { get; set; }

        public object Credential { get; set; }

        public override string ToString()
        {
            return GetType().Name + " " + Location;
        }

        public Task<StatusResponse> Status(object parameters)
        {
            // A null argument becomes an empty object so there is still a body to serialize.
            return Post<StatusResponse>("status", parameters ?? new object());
        }

        public Task<ManifestResponse> Manifest(ManifestRequest request)
        {
            return Post<ManifestResponse>("manifest", request);
        }

        public Task<AttachResponse> Attach(byte[] anchor, AttachParameters[] attachments)
        {
            return Post<AttachResponse>("attach", new { AnchorKey = anchor, Attachments = attachments });
        }

        public Task<QueryResponse> Query(QueryRequest request)
        {
            return Post<QueryResponse>("query", request);
        }

        private async Task<T> Post<T>(string verb, object body)
        {
            using (HttpRequestMessage request = new HttpRequestMessage(HttpMethod.Post, Location.TrimEnd('/') + "/" + verb))
            {
                request.Content = new ByteArrayContent(_serializer.SerializeToArray(body));
                request.Content.Headers.ContentType = new MediaTypeHeaderValue("application/json") { CharSet = "utf-8" };
                // The header is sent only when Credential is an ISecurityContext whose UserName is
                // not null.
                if ((Credential as ISecurityContext)?.UserName is string user)
                {
                    request.Headers.Add("X-Cube-User", user);
                }
                using (HttpResponseMessage response = await Http.SendAsync(request))
                {
                    // The body is read before the status check because an error's text comes from
                    // it.
                    byte[] reply = await response.Content.ReadAsByteArrayAsync();
                    if (!response.IsSuccessStatusCode)
                    {
                        string error = null;
                        try
                        {
                            // A body that is not JSON is ignored here, so the message falls back
                            // to the reason phrase.
                            error = _serializer.DeserializeFromBuffer<JObject>(reply)?.Value<string>("Error");
                        }
                        catch (Newtonsoft.Json.JsonException)
                        {
                        }
                        // For example a 404 without an Error field reads "... query failed (404):
                        // Not Found".
                        throw new ApplicationException("E5311-02: repository " + Location.Quote() + " " + verb + " failed (" + (int)response.StatusCode + "): " + (error ?? response.ReasonPhrase));
                    }
                    return _serializer.DeserializeFromBuffer<T>(reply);
                }
            }
        }
    }
}

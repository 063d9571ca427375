using DORLERIA.Security.Abstract;
using Common;
using Newtonsoft.Json;
using System;
using System.Collections.Specialized;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using Applications.Chat.Diagnostics;
using static Applications.Chat.Diagnostics.ChatScmClientTraceFlag;

namespace Applications.Chat.Services.DIGID
{
    /// <summary>
    /// Provides the credential-store client specific to the HSM4653 DIGID service.
    /// </summary>

    public class P4653CredentialStoreClient
        : DigidServiceClient,
        ICredentialStoreClient
    {
        /// <summary>
        /// Declares the service name.
        /// </summary>
        /// <remarks>
        /// If not specified the SCM implementation attempts to rely on its configured default.
        /// </remarks>

        public string ServiceName { get; set; }

        /// <summary>
        /// Creates a new instance of the CredentialStoreClient.
        /// </summary>

        public P4653CredentialStoreClient() { }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// True to declare verbose.
        /// </summary>
        public override bool Verbose => base.Verbose || ClassTrace.IsTraceEnabled(typeof(ChatScmClientTraceFlag));

        /// <summary>
        /// Invoke to read the store for the specified key.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>

        public async Task<byte[]> ReadRecord(string key)
        {
            byte[] result = null;
            Exception error = null;

            var qs = BuildQueryString(key);

            // With a null Location the request URI is only the query string.
            string uristr = this.Location?.ToString() + "?" + qs;

            try
            {
                // Create client and submit GET-request for the requested object:

                HttpClient client = CreateHttpClient();

                var response = await client.GetAsync(uristr);

                // A 404 becomes a null result rather than an error. Any other non-success status
                // throws from EnsureSuccessStatusCode.
                if (HttpStatusCode.NotFound == response.StatusCode)
                {
                    result = null;
                }
                else
                {
                    response.EnsureSuccessStatusCode();

                    result = await response.Content.ReadAsByteArrayAsync();
                }
            }
            catch (Exception ex)
            {
                // Mask not-found as empty result:

                var wex = ex as WebException;

                // Only a WebException that carries a 404 response is swallowed. Every other
                // exception is recorded for the log and rethrown.
                if (wex != null)
                {
                    var r = wex.Response as HttpWebResponse;

                    if (r != null && r.StatusCode == HttpStatusCode.NotFound)
                    {
                        result = null;
                    }
                    else
                    {
                        error = ex;
                        // throw; rethrows with the original stack trace intact.
                        throw;
                    }
                }
                else
                {
                    error = ex;
                    throw;
                }
            }
            finally
            {
                // Runs on success and failure alike: severity 400 on error, 300 when not found,
                // 180 when found.
                if (Verbose)
                {
                    Log.Create(
                        error == null ? result == null ? (LogSeverity)300 : (LogSeverity)180
                        : (LogSeverity)400)
                        .WithHeader($"M4657-03: SCM client {this.Location.ToString().Quote()} read {key.Quote()} => {(result == null ? "not found" : "found")}")
                        .WithExceptionData(error)
                        .Submit();
                }
            }

            return result;
        }

        /// <summary>
        /// Invoke to write the credential store.
        /// </summary>
        /// <param name="key"></param>
        /// <param name="data"></param>
        /// <returns></returns>
        ///
        /// <remarks>
        /// Authentication method initiates with a GET-request
        /// having no content to establish challenge w/ server and subsequently
        /// relay with a POST-request having the content data.  This is required for
        /// cases where IIS returns 401 on POST-request w/ bodies due to bug in
        /// authentication module.
        /// </remarks>

        public async Task WriteRecord(string key, byte[] data)
        {
            byte[] result = null;
            Exception error = null;

            var qs = BuildQueryString(key);

            string uristr = this.Location?.ToString() + "?" + qs;

            HttpClient client = CreateHttpClient();

            // Pass 1 is the bodiless GET and pass 2 the POST. An exception in either pass leaves
            // the method, so a failed GET means no POST is sent.
            for (int state = 1; state <= 2 && error == null; state++)
            {
                try
                {
                    Trace(Verbose, $"M4660-15: credential data write state {state} ...");

                    HttpResponseMessage response = null;

                    if (1 == state)
                    {
                        // The GET status is not checked, so a 401 or 404 here still lets the POST
                        // run.
                        response = await client.GetAsync(uristr);
                    }
                    else
                    {
                        response = await client.PostAsync(uristr, new ByteArrayContent(data));
                        // Only the POST has to succeed; any other status throws and ends the
                        // write.
                        response.EnsureSuccessStatusCode();
                    }

                    // The body is read only to pick the log severity, since WriteRecord returns
                    // nothing.
                    result = await response.Content.ReadAsByteArrayAsync();
                }
                catch (Exception ex)
                {
                    // Mask not-found as empty result:

                    var wex = ex as WebException;

                    if (wex != null)
                    {
                        var r = wex.Response as HttpWebResponse;

                        if (r != null && r.StatusCode == HttpStatusCode.NotFound)
                        {
                            result = null;
                        }
                        else
                        {
                            error = ex;
                            throw;
                        }
                    }
                    else
                    {
                        error = ex;
                        throw;
                    }
                }
                finally
                {
                    if (Verbose)
                    {
                        // Severity 400 on error, 300 for an empty or missing body, 181 otherwise.
                        // The header says read for pass 1 and write for pass 2.
                        Log.Create(
                            error == null ? result == null ? (LogSeverity)300 : (LogSeverity)181
                            : (LogSeverity)400)
                            .WithHeader($"M4657-03: SCM client {this.Location.ToString().Quote()} {(1 == state ? "read" : "write")} {key.Quote()}.")
                            .WithExceptionData(error)
                            .Submit();
                    }
                }
            }
        }

        /// <summary>
        /// Invoke to build the request query-string.
        /// </summary>
        /// <param name="key"></param>
        /// <returns></returns>

        protected string BuildQueryString(string key)
        {
            var qs = new NameValueCollection();

            // Null or blank keys are rejected before any request is sent.
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new ArgumentException("E4680-13: key required.");
            }

            // The key travels as Base32 of its UTF-8 bytes, so the query value holds only Base32
            // characters whatever the key contains.
            qs["key"] = Base32Encoding.GetString(key.ToUTF8());

            // A blank ServiceName sends no service parameter at all.
            if (!string.IsNullOrWhiteSpace(this.ServiceName))
            {
                qs["service"] = this.ServiceName;
            }

            return qs.EncodeQueryString();
        }
    }
}

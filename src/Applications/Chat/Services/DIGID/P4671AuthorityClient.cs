using System.Collections.Specialized;
using System.Net;
using System.Security.Cryptography.X509Certificates;
using Common;
using DORLERIA.Security.Abstract;

namespace Applications.Chat.Services.DIGID
{
    /// <summary>
    /// The client of the P4671 DIGID authority: certificates for signing requests, and the
    /// manifests of its domains.
    /// </summary>
    public class P4671AuthorityClient : DigidServiceClient
    {
        public string DomainName { get; set; }

        public override string ToString()
        {
            return GetType().Name;
        }

        /// <summary>
        /// Sends the signing request; the authority answers the issued certificate and its chain
        /// as PEM.
        /// </summary>
        public async Task<X509Certificate2Collection> RequestCertificate(CertificateRequest request)
        {
            var qs = new NameValueCollection();
            qs["kind"] = "certificate";

            var response = await CreateHttpClient().PostAsync(Location + "?" + qs.EncodeQueryString(), new ByteArrayContent(request.CreateSigningRequest()));
            await EnsureSuccess(response);

            var result = new X509Certificate2Collection();
            result.ImportFromPem(await response.Content.ReadAsStringAsync());
            Trace(Verbose, $"M5362-01: certificate of {result.Count} member(s) received from {URI.Quote()}.");
            return result;
        }

        /// <summary>
        /// The named manifest of the domain; FileNotFoundException when the authority has none.
        /// </summary>
        public async Task<byte[]> GetDomainManifest(string name)
        {
            var qs = new NameValueCollection();
            qs["kind"] = "manifest";
            qs["domain"] = DomainName;
            qs["name"] = name;

            var response = await CreateHttpClient().GetAsync(Location + "?" + qs.EncodeQueryString());
            if (response.StatusCode == HttpStatusCode.NotFound)
            {
                throw new FileNotFoundException($"E5362-02: domain {DomainName.Quote()} manifest {name.Quote()} not found at {URI.Quote()}.");
            }
            await EnsureSuccess(response);
            return await response.Content.ReadAsByteArrayAsync();
        }

        /// <summary>
        /// A refused request fails with the authority's reply text.
        /// </summary>
        private static async Task EnsureSuccess(HttpResponseMessage response)
        {
            if (!response.IsSuccessStatusCode)
            {
                var text = await response.Content.ReadAsStringAsync();
                throw new HttpRequestException($"E5362-03: authority request failed ({(int)response.StatusCode}): {text}", null, response.StatusCode);
            }
        }
    }
}

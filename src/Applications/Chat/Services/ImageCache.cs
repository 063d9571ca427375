using DORLERIA;
using DORLERIA.Manifest;
using DORLERIA.Streams;
using DORLERIA.Streams.Abstract;
using Common;
using Security;
using Security.Interfaces;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Web;

namespace Applications.Chat.Services
{
    //    191             -   image cache.
    /*a!immgc1 M4872-03: image cache (file cache implementation).*/
    internal class ImageCache : Common.Stateful.StatefulObject
    {
        /// <summary>
        /// One entry per address. The Lazy delays the download until the content key is first
        /// requested, and concurrent requests share the one download.
        /// </summary>
        class Entry
        {
            readonly/*a!lir1 M4872-20: install-result.*/ Lazy<Task<DORLERIA.Streams.Data.CacheInstallResult>>
                _installresult/*^lir1*/;
            public Uri URI { get; }
            public/*a!initializer2 M4872-19: initializer.*/ Entry(ImageCache parent, Uri uri)/*^initializer2*/
            {
                // Lazy's default thread-safety mode runs this factory at most once, even when
                // threads race.
                _installresult = new(/*a!fcn1 M4872-21: a retrieval task for image.*/ () => parent.GetFileToCache(uri));
            }//^Entry1.
            /// <summary>
            /// Awaiting a failed download rethrows its exception to every caller sharing this
            /// entry.
            /// </summary>
            public async Task<byte[]> GetContentKey() => (await _installresult.Value).StreamKey;
            //  True when the retrieval failed: the entry is then made anew, so the address is fetched again.
            public bool Failed => _installresult.IsValueCreated && (_installresult.Value.IsFaulted || _installresult.Value.IsCanceled);
        }//^Entry.

        /// <summary>
        /// Keyed by the URI string. Entries are never removed; only failed ones are replaced.
        /// </summary>
        readonly Dictionary<string, Entry>/*a!mae1 M4872-07: module-to-asset map.*/ _entries;
        public ILocalStreamRepository/*a!lsr1 M4872-08: local stream repository.*/ LSR { get; }
        public/*a!initializer1 M4872-06: initialize fields.*/ ImageCache(ILocalStreamRepository lsr)/*^initializer1*/
        {
            LSR = lsr ?? throw new ArgumentNullException(nameof(lsr));
            _entries = new();
        }//^ImageCache1.

        public async Task /*a!fcn1 M4872-09: generate handler response.*/ GetHandler(HttpContextBase context)
        {
            HttpRequestBase request = context.Request;
            HttpResponseBase response = context.Response;
            // Only an absolute URI is accepted. A missing or relative value throws
            // ArgumentException before anything is fetched.
            if (!Uri.TryCreate(request.QueryString["uri"], UriKind.Absolute, out var uri))
            {
                throw new ArgumentException("E4872-12: image-cache was missing URI parameter.");
            }//?
            Trace(true, "M4872-12: IC-GET " + Common.UriConverter.GetDisplayUrl(uri).Quote() + " ...");
            /*a!key1 M4872-18: retrieve file to cache, get key-service.*/ byte[] key/*^key1*/ = await GetEntry(uri).GetContentKey();
            /*a!addheader1 M4872-26: add response header.*/ response.Headers.Add("Cache-Control", "public, max-age=3600")/*^addheader1*/;
            using (Stream lsrstream = LSR.ReadFile(key))
                await lsrstream.CopyToAsync(response.OutputStream);
        }//^GetHandler1.

        private Entry /*a!fcn2 M4872-18: retrieve entry from map.*/ GetEntry/*^fcn2*/(Uri uri) {
            Entry entry;
            string key = uri.ToString();
            // The lookup and insertion are both held under the lock so that two requests cannot
            // start two downloads. The download itself runs outside the lock, because the Lazy is
            // not evaluated here.
            lock (_entries) {
                if (!_entries.TryGetValue(key, out entry) || entry.Failed) {
                    //  Create a new entry, also in place of one whose retrieval failed.
                    entry = new Entry(this, /*a!uri1 M4817-18: address of asset.*/ uri/*^uri1*/);
                    _entries[key] = entry;
                }//^if.
            }//^using.
            return entry;
        }//^GetEntry1.

        private async Task<DORLERIA.Streams.Data.CacheInstallResult> /*a!fcn1 M4872-22: open server stream from uri to cache.*/ GetFileToCache/*^fcn1*/(Uri uri)
        {
            Trace(true, "M4872-12: IC-PUT " + Common.UriConverter.GetDisplayUrl(uri).Quote() + " ...");
            using (HttpClientHandler handler/*a!hcHandler1 M4917-00: input custom-validation.*/ = new HttpClientHandler { ServerCertificateCustomValidationCallback = ValidateServerCertificate })
            using (HttpClient client = new HttpClient(/*a!handler1 M4917-03: input client custom-validation.*/ handler/*^handler1*/))
            using (HttpResponseMessage message = await client.GetAsync(/*a!uri1 M4872-18: address of asset.*/ uri/*^uri1*/, HttpCompletionOption.ResponseHeadersRead))
            {
                // A non-success status throws, leaving the entry faulted so the next request
                // fetches again.
                message.EnsureSuccessStatusCode();
                //  Only an image is kept and relayed.
                if (message.Content.Headers.ContentType?.MediaType?.StartsWith("image/", StringComparison.OrdinalIgnoreCase) != true)
                {
                    // A response with no content type is rejected as well as one of a non-image
                    // type.
                    throw new InvalidDataException("E5307-01: image-cache address " + Common.UriConverter.GetDisplayUrl(uri).Quote() + " did not give an image.");
                }//?
                using (Stream serverstream = await message.Content.ReadAsStreamAsync())
                    return await /*a!result1 M4872-23: cache-install operation result.*/ LSR.InstallStreamAsync(serverstream)/*^result1*/;
            }
        }//^GetFileToCache1.

        private static/*a!bool1 M4917-17: client-server security-contract custom-validation.*/ bool ValidateServerCertificate(
            HttpRequestMessage message, X509Certificate2? certificate, X509Chain? chain, System.Net.Security.SslPolicyErrors errors)
        {
            // Only a certificate with no policy errors of any kind is accepted.
            return errors == System.Net.Security.SslPolicyErrors.None;
        }//^ValidateServerCertificate1.
    }//^ImageCache.
}//^Applications.Chat.Services.

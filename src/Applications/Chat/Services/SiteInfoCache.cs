using Common;
using Applications.Chat.Data;
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Presentation.PHTML;
using DORLERIA.Extensions;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;

namespace Applications.Chat.Services
{
    /*a!cscic1 M5105-11: cache collection of site-infos.*/
    internal class SiteInfoCache
    {
        //                ENTRIES.
        abstract class Entry
        {
            public Uri URI { get; }/*a!URI1 M5105-18: URI of site-info associated with this entry.*/
            public abstract Task<SiteInfo> Info { get; }
            public Entry(Uri? uri)
            {
                // Every entry needs an address, and the base rejects null.
                URI = uri ?? throw new ArgumentNullException(nameof(uri));
            }//^Entry1.
        }//^Entry.

        class HttpEntry : Entry
        {
            private Lazy<Task<SiteInfo>> _info;
            public override Task<SiteInfo> Info => _info.Value;
            public HttpEntry(Uri /*HttpEntry.uri2 M5105-37: http(s) site uri.*/ uri)/*^HttpEntry.uri2*/ : base(uri)
            {
                // The fetch is deferred until Info is first read; after that, every caller shares
                // the same task.
                _info = new Lazy<Task<SiteInfo>>(() => SiteInfoReader.GetSiteInfo(URI));
            }//^HttpEntry1.

        }//^HttpEntry1.

        class PubIdEntry : Entry
        {
            private Lazy<Task<SiteInfo>> _info;
            public override Task<SiteInfo> Info => _info.Value;
            SiteInfoCache Parent { get; }
            public PubIdEntry(SiteInfoCache parent, Uri uri) : base(uri)
            {
                Parent = parent;
                /*a!vl1 M5105-32: validate site info from persistent record.*/
                InvalidateSiteInfo();
            }//^PubIdEntry.
            void /*a!fcn2 M5105-32: invalidate site info.*/ InvalidateSiteInfo/*^fcn2*/()
            {
                // Replacing the Lazy makes the next read look the record up again. In this class
                // only the constructor calls it.
                _info = new Lazy<Task<SiteInfo>>(ValidateSiteInfo);
            }//^InvalidateSiteInfo.

            private async Task<SiteInfo> /*a!fcn1 M5105-28: synchronous validate implementation.*/ ValidateSiteInfo()
            {
                SiteInfo result = new()
                {
                    url = URI.ToString()
                };
                // The URI string is the search key. When no record is found, a placeholder info is
                // returned instead of an exception.
                PublicationStatusRecord? record = await Parent.PM.Search(URI.ToString());
                if (record != null)
                {
                    /*R5105-33 sync status.*/
                    result = new SiteInfo
                    {
                        url = URI.ToString(),
                        type = "dorleria:psr:" + record.ManifestKind.ToString(),
                        title = record.DisplayName,
                        description = record.Description,
                        Elements = new List<object> { record },
                    };
                }
                else
                {
                    /*R 5105-31 An html basic content with unknown site information is not found in Content Addressed Data Store*/
                    result.site_name = "Unknown site or resource";
                    result.title = "Unknown site or resource";
                }//^if-!record.
                return result;
                //^fcn1.
            }//^ValidateSiteInfo.
            //^PubIdEntry.
        }//^PubIdEntry.

        class WalletEntry : Entry
        {
            private Lazy<Task<SiteInfo>> _info;
            public override Task<SiteInfo> Info => _info.Value;
            SiteInfoCache Parent { get; }
            public WalletEntry(SiteInfoCache parent, Uri /*WalletEntry.uri2 M5105-37: wallet uri.*/ uri)/*WalletEntry.uri2*/ : base(uri)
            {
                /*a!vl1 M5109-09: validate site info from persistent record.*/
                InvalidateSiteInfo();
            }//^WalletEntry1.
            void /*a!fcn1 M5109-33: invalidate site info.*/ InvalidateSiteInfo/*^fcn1*/()
            {
                _info = new Lazy<Task<SiteInfo>>(ValidateSiteInfo);
            }//^InvalidateSiteInfo.

            private Task<SiteInfo> /*a!fcn1 M5109-31: synchronous validate implementation.*/ ValidateSiteInfo()
            {
                // Returns a fixed placeholder info with no lookup.
                return Task.FromResult(new SiteInfo { url = URI.ToString(), title = "R5105-17: TODO: WalletEntry" });
            }//^ValidateSiteInfo.
        }//^WalletEntry.

        readonly Dictionary<string, Entry>
            /*a!entry2 M5105-17: stored site info.*/ _entries;
        public IPublicationManager/*a!PM1 M5105-30: publication manager.*/ PM { get; }
        public SiteInfoCache(IPublicationManager pm)
        {
            PM = pm ?? throw new ArgumentNullException(nameof(pm));
            _entries = /*a!edict1 M5105-16: dictionary.*/ new Dictionary<string, Entry> /*^edict1.*/();
        }//^SiteInfoCache1.

        public Task<SiteInfo>
            /*a!fcn1 M5105-18: get site-info by uri.*/ GetSiteInfo(Uri /*a!param1 M5105-19: arguments.*/ uri)/*^param1*/
        {
            return GetEntry(uri).Info;
        }//^GetSiteInfo1.
        private Entry /*a!entry1 M5105-17: create entry from cached site info.*/ GetEntry/*^entry1*/(Uri /*E4921.0: source-uri*/ uri)
        {
            // Entries are keyed by the URI string, so forms that render differently are cached
            // separately.
            string key = uri.ToString();
            Entry entry;
            // The check and the insert happen under one lock. A faulted or canceled entry is
            // replaced, so its address is looked up again.
            lock (_entries)
            {
                //  An entry whose lookup failed is made anew, so the address is looked up again.
                if (!_entries.TryGetValue(key, out entry!) || entry.Info.IsFaulted || entry.Info.IsCanceled)
                {
                    // System.Uri lowercases the scheme, so these cases match in any input case. An
                    // unknown scheme throws, and nothing is stored.
                    switch (uri.Scheme)
                    {
                        case "http":
                        case "https":
                            /*HttpEntry E5102 external link cached site information.*/
                            entry = new HttpEntry(/*initializer2 M5106-01: arg2.*/ uri/*^initializer2*/);
                            break;
                        case "cfs":
                            /*E5102 cfs link cached site information.*/
                            entry = CreateCfsEntry(/*M5116-13*/ uri);
                            break;
                        case "urn":
                            /*PubIdEntry E5102 publication site information.*/
                            entry = new PubIdEntry/*initializer1 M5105-22: initialize [uri,heads].*/(this, uri);/*^initializer1*/
                            break;
                        case "wallet":
                            /*WalletEntry E5105 wallet site.*/
                            entry = new WalletEntry(this, uri);
                            break;
                        default:
                            throw new NotSupportedException("E5105-06: URI scheme " + uri.Scheme.Quote() + " was not supported.");
                    }//^switch.


                    _entries[key] = entry;
                }//^if!TryGetValue.
            }//^lock.
            return entry;
        }//^GetEntry1.

        /*a!cfse1 M5116-08: cfs collection, handle special cfs entries.*/
        private Entry CreateCfsEntry(Uri uri)
        {
            Log.Restraint("R5116-06: TODO: @CreateCfsEntry {0}.", uri);
            // cfs addresses are resolved like publication ids, and each one is logged as a
            // restraint.
            return new PubIdEntry(this, uri);
        }//^CreateCfsEntry.
    }//^SiteInfoCache.
}//^Applications.Chat.Services.

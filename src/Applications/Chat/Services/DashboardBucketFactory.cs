using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Dashboard;
using DORLERIA.Extensions;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using Applications.Chat.Converters;
using Applications.Chat.Data.Abstract;
using Applications.Chat.Data.Dashboard;
using Common;
using System;
using System.Threading.Tasks;
using System.Linq;
using System.Text;
using System.IO;
using System.Collections.Generic;

namespace Applications.Chat.Services
{
    // 190 -   module database support (new dashboard).

    /*a!dbktf1 M4573-01: dashboard bucket factory.*/
    internal static class DashboardBucketFactory
    {
        /// <summary>
        /// A static class has no instance to print, so the header uses a fixed name.
        /// </summary>
        private static void/*M5109-14 cf {c66951086}+08*/ Trace(bool condition, LogSeverity severity,
            string message, params object[] data) {
            if (condition) Log.Create(severity).WithHeader("[{0,-30}] {1}", "DashboardBucketFactory", message)
                .WithData(data).Submit();
        }//^Trace.
        private static void Warning(string /*a!msg1 M5109-09: warning message.*/ message) => Trace(true, LogSeverity.warning, message);

        private static void/*M5109-13 cf {c66951086}+06*/ Trace(/*a!msg1 M8478-27: trace message contents.*/ string /*a!msg1*/ message)
            => Trace(true, LogSeverity.debug, message);

        /// <summary>
        /// The bucket type is chosen from the manifest template; entries without a manifest get the
        /// generic bucket. The entry returned by the cache is dereferenced without a null check.
        /// </summary>
        public static async Task</*a!task2 M4573-08: asynchronous.*/DashboardBucket/*^task2*/>
            CreateBucket(this /* M4573-09: extends collection manager.*/ ICollectionManager collections, /*a!item1 M4573-07: dash item.*/ DashboardItemStatus dashitem)
        {
            /*a!mipub1 M4573-27: associated manifest payload.*/ IPublicationManifest manifest/*^mipub1*/ = null;
            /*a!ws1 M4573-13: segments from item URI.*/
            PathElements segments = PathBuilder.Parse(/*a!URI1 M4573-14: URI from dash item at hand.*/ dashitem.WorkspaceURI);
            /*a!mentry1 M4573-15: await manifest cache.*/ IManifestEntry mentry/*^mentry1*/ = await collections.ManifestCache.GetEntry(segments);
            //  Create bucket by manifest kind.
            /*a!pmen1 M4573-16: manifest payload.*/ IPublicationManifest? mpayload/*^pmen1*/ = mentry.Manifest;
            /*a!assign2 M4573-52: assign properties.*/ DashboardBucket bucket/*^assign2*/;
            if (mpayload != null)
            {
                //  See M4556-01:25.18 pattern.
                manifest = mpayload;
                /*a!if1 M4573-17: test by kind.*/
                switch (manifest.Template)
                {
                    /*a!wscol1 M4573-18: working space record.*/
                    case ManifestKind.ChatConversation: //"Dorleria.Chat.Conversation": /* {c54446189} F5009-06.*/
                    /*a!colman1 M4573-19: collection manager.*/
                    case ManifestKind.SharedFolder: //"CFS.DORLERIA.Collection.Manifest": /*ManifestFileTemplate,*/
                    /*a!nup1 M4947-3: application frame of module.*/
                    case ManifestKind.PublicationFrame://"NUP.DORLERIA.Frame.Manifest":
                        // Conversations, shared folders and publication frames all share the
                        // collection bucket.
                        bucket = new CollectionBucket();
                        break;
                    /*a!conman1 M4573-21: contact manager.*/
                    case ManifestKind.UserManifest: //"Dorleria.MI.UserManifest": /*Dorleria.ManifestFile.# UserManifestTemplate,*/
                        bucket = new ContactBucket();
                        break;
                    /*a!maipos1 M4573-25: postings.*/
                    case ManifestKind.Posting:// "Dorleria.Chat.Posting": /*ManifestFileTemplate,*/
                        bucket = new PostingBucket();
                        break;
                    /*a!pchat1 M4573-23: peer-to-peer chatting.*/
                    case ManifestKind.Message://"Dorleria.Chat.ChMessage": /*ManifestFileTemplate,*/
                        bucket = new MessageBucket();
                        break;
                    default: //  Please (meer alleen) ignore ... maybe an aggregate.
                        // An unknown template does not fail the dashboard. It logs a warning and
                        // falls back to the generic bucket.
                        Warning("W5109-08: using default bucket for " + manifest.Template.ToString() + ".");
                        bucket = new SomeDashboardBucket(); //  See R4573-08.
                        break;
                }//^switch.
            }
            else
            {
                // Without a manifest the bucket keeps only the item's own fields, and its icon is
                // later taken from the entry's own kind.
                bucket = new SomeDashboardBucket(); //  See R4573-08.
            }//^if.

            //  The bucket is able to mention workspace URI.
            bucket!.URI = dashitem.WorkspaceURI;
            bucket!.LastAccess = dashitem.LastAccess;
            bucket!.FirstSeen = dashitem.FirstSeen;
            //  File name property.
            bucket!.FileName = /*a!leaf1 M4573-53: leaf segment.*/ segments.LastOrDefault()/*^leaf1*/;
            //  Use manifest properties in case we have an explicit one.
            if (manifest != null)
            {
                /*a!properties1 M4573-50: properties from payload.*/
                bucket!.Kind = manifest.ManifestKindText;
                // These manifest properties are applied only when a manifest exists; otherwise
                // they keep the bucket's defaults.
                bucket!.DisplayName = manifest.DisplayName;
                bucket!.Description = manifest.Description;
                bucket!.LogoURI = manifest.GetPropertyText("LogoURI");
                bucket!.MainContentURI = manifest.MainContentURI;
                bucket!.ManifestKind = manifest.ManifestKindText;
                bucket!.Author = manifest.Author;
                // The icon resource id is built from the kind; for example, kind "X" gives
                // "{CHAT.R.X.Icon}". Kind and ManifestKind both come from ManifestKindText.
                bucket!.IconRID = "{CHAT.R." + bucket!.Kind + ".Icon}";//^properties1.
            }
            else
            {
                //  Anonymou file - file-name-based icon assignment.
                bucket!.IconRID = "{CHAT.R.Icon." + mentry.Self.Kind.ToString() + "}";
            }//^if.
            //  Proceed to some more fields.
            /*a!if2 M4573-29: content summary.*/
            if (bucket is PostingBucket || bucket is MessageBucket)
            {
                // Only postings and messages carry a content summary, which requires opening and
                // reading their content.
                bucket!.ContentSummary = await GetContentSummary(/*R8078-01:primary-entry*/ mentry);
            }//^if!.

            return bucket;
        }//^CreateBucket.

        /// <summary>
        /// The candidate list always holds exactly one name: the manifest's MainContentURI or else
        /// the configured body file name. The result is null when that change is not present in the
        /// entry.
        /// </summary>
        private static async Task<string?> GetContentSummary(IManifestEntry /*a!mentry1 M4573-30: access to manifest entry of file at hand.*/ mentry)
        {
            string? result = null;
            List<string>? summarycontent = new();
            IPublicationManifest? mipub = mentry!.Manifest;
            if (mipub != null && mipub.MainContentURI != null) summarycontent.Add(mipub.MainContentURI);
            if (!summarycontent.Any()) summarycontent.Add(DORLERIA.Configuration.DORLERIAConfiguration.BodyFileName);
            foreach (string? summaryfile in summarycontent)
            {
                /*a!if1 M4573-33: if there is a summary file.*/
                Change? summarychange = mentry!.Self.ExtractChange(summaryfile);
                if (summarychange != null)
                {
                    Trace("M5109-10: content summary from " + mentry!.Path.Append(summarychange.Name).ToRootedPath() + " ...");
                    // The content is decoded as UTF-8 and read whole into memory before it is
                    // summarised.
                    using (Stream chs = await /*hsw1 M4573-34: open summary source.*/ mentry!.ReadContent(summarychange.Name)/*^hsw1*/)
                    using (StreamReader hsr = new StreamReader(chs, Encoding.UTF8))
                        result = /*hsr1 M4573-36: get summary from content.*/ new Presentation.PHTML.SummaryBuilder()
                            .WithContent(hsr.ReadToEnd())
                            .GetSummary/*^hsr1*/();
                }//^if1.
            }//^for.
            return result;
        }//^GetContentSummary1.
    }//^DashboardBucketFactory.
}//^Applications.Chat.Services.

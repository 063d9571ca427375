/*
 * Builds a ContactCollection from a workspace path. If the path names a contact, that single entry
 * is used. Otherwise the container is read three levels deep, and each entry that holds a
 * manifest.xml is loaded from the manifest cache. Each entry becomes a ContactRecord, is kept only
 * if it passes the combined filter, and is sorted so group manifests come before everything else.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using DORLERIA;
using DORLERIA.Changes;
using DORLERIA.Collections;
using DORLERIA.Extensions;
using DORLERIA.Interfaces;
using DORLERIA.Manifest;
using DORLERIA.Publications;
using DORLERIA.Publications.Data;
using DORLERIA.Security;
using Common;
using Applications.Chat.Data;
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Manifest
{
    ///////////////////////////////////////////////////////////////////////// 

    internal class ContactCollectionFactory
    {
        ////////////////////////////////////////////////////////////////////// 

        public static async Task<ContactCollection> GetContacts(
            ICollectionManager workspace, 
            IEnumerable<string> containerpath,
            RecordSetFilteringParameters filteringparameters = null,
            Func<ContactRecord,bool> filtercallback = null)
            {
            var mlist = new List<IManifestEntry>();
            // With no callback the base filter accepts every record, so only ServiceKind filters,
            // if any, narrow the result.
            var basefilter = filtercallback ?? 
                (r => true);
            // The filter is built before anything is read, so an unsupported filtering property
            // throws before the workspace is touched.
            var filter = 
                ApplyFilterParameters(filteringparameters, basefilter);
            var result = new ContactCollection();
            result.Records = new List<ContactRecord>();
            var me = await workspace.ManifestCache.GetEntry(containerpath);
            if (me.IsContact())
                {
                //
                // DWIM: you gave us a path to a CONTACT: just return it...
                //
                mlist.Add(me);
                }
            else
                {
                var cs = ReadContainerContents(workspace, containerpath);
                var pathlist = new List<string[]>();
                // This lambda is run for its side effect: every change whose elements include a
                // manifest.xml adds a full path to pathlist, which is the container path followed
                // by the change's relative path.
                cs.Filter(f =>
                    {
                    if (f.Change.Elements.Any(e => e.Name == "manifest.xml"))
                        {
                        pathlist.Add(
                            containerpath
                            .Concat(f.Path)
                            .ToArray());
                        return false;
                        }
                    else
                        {
                        return true;
                        }
                    }, false);
                // Task.WhenAll runs the cache lookups at the same time and returns them in
                // pathlist order.
                mlist.AddRange(
                    await Task.WhenAll(
                        pathlist.Select(p =>
                            workspace.ManifestCache.GetEntry(p))));
                }
            // OfType drops nulls and any property object that is not a ContactRecord, so entries
            // that do not describe a contact disappear instead of failing the filter.
            result.Records = 
                mlist
                .Select(m => GetContactRecord(m))
                .OfType<ContactRecord>()
                .Where(filter)
                .OrderBy(r => GetOrderingKey(r))
                .ToList();
            return result;
            }

        private static Func<ContactRecord,bool> ApplyFilterParameters(
            RecordSetFilteringParameters filtering,
            Func<ContactRecord,bool> basefilter)
            {
            var result = basefilter;
            if (filtering != null)
                {
                // With several ServiceKind filters a contact must offer every listed kind, not
                // just one of them.
                foreach (var m in filtering.Filters)
                    {
                    if (m.Property == "ServiceKind")
                        {
                        // Each filter wraps the filter so far, so several ServiceKind filters all
                        // apply.
                        var previous = result;
                        result = c => previous(c) && SupportsService(c, m.Condition);
                        }
                    else
                        {
                        // Any property other than ServiceKind, compared case-sensitively, makes
                        // the whole request fail.
                        throw new ArgumentException("E4953-04: contact filtering property " + m.Property.Quote() + " was not supported.");
                        }
                    }
                }
            return result;
            }

        private static bool SupportsService(ContactRecord c, string kind)
            {
            // A contact with no Services, or with Services but null Entries, never matches.
            // Otherwise a match needs an entry whose ServiceKind equals kind exactly.
            var result = false;
            var services = c.Services?.Entries;
            if (services != null)
                {
                result = services.Any(s => s.ServiceKind == kind);
                }
            return result;
            }

        public static ContactRecord GetContactRecord(IManifestEntry mentry)
            {
            var presentation = PresentationFactory.GetPresentation(mentry);
            // A direct cast, so a non-null result of another type throws InvalidCastException,
            // while null passes through and is later removed by OfType.
            return 
                (ContactRecord)presentation.GetProperties(typeof(ContactRecord));
            }

        private static bool IsUserOrGroupManifest(string argument)
            {
            // Only these two exact, case-sensitive strings count.
            if (argument == "UserManifest" ||
                argument == "GroupManifest")
                { 
                return true; 
                }
            return false;
            }

        private static string GetOrderingKey(ContactRecord record)
            {
            // A group gets prefix 1 and all other kinds get 5, so "1:Team" sorts ahead of
            // "5:Alice". Within each prefix, records sort by DisplayName.
            var q = 5;
            if (record.Kind == "GroupManifest")
                { q = 1; }
            return $"{q}:" + record.DisplayName;
            }

        private static ChangeSet ReadContainerContents(
            ICollectionManager workspace,
            IEnumerable<string> path)
            {
            var options = new ReadOptions(path);
            // A depth of 3 lists the container's direct children (the common names), the key
            // identifier folders inside them and their entries, where each manifest.xml is found.
            options.MaximumDepth = 3;
            return workspace.Read(options);
            }

        //////////////////////////////////////////////////////////////////// 
        }

    //////////////////////////////////////////////////////////////////////////
    }

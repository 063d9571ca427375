/*
 * Turns publication access-control entries into AccessControlCollection objects and merges a
 * requested collection into a current one. FromPublicationManifest maps each manifest entry
 * through ConvertACLEntry, keeping UPN as UserName and the permission's ToString text.
 * CombineRequested reads both inputs through GetEntries, builds new entries keyed by UserName and
 * marks each with a status string. WithParticipant forwards the security context's UserName to
 * another WithParticipant overload.
 */
using Applications.Chat.Data;
using DORLERIA;
using DORLERIA.Model;
using DORLERIA.Publications;
using System.Collections.Generic;
using System.Linq;

namespace Applications.Chat.Converters
{
    public static class AccessControlOperations
    {
        public static AccessControlCollection FromPublicationManifest(IPublicationManifest manifest)
        {
            IEnumerable<PublicationACEntry> entries = manifest?.AccessControl?.Entries;
            // Gives null rather than an empty collection when the manifest, its AccessControl or
            // its Entries is null or holds no entries.
            return entries != null && entries.Any()
                ? new AccessControlCollection { Entries = entries.Select(ConvertACLEntry).ToList() }
                : null;
        }

        /// <summary>
        /// Within current, a later entry with the same UserName replaces an earlier one, and a null
        /// UserName makes the dictionary throw. Example: current {alice: read} and requested
        /// {alice: write, bob: read} give alice with Permission write and status update, plus a new
        /// bob entry with status insert. Requesting read for alice would give keep instead.
        /// </summary>
        public static AccessControlCollection CombineRequested(this AccessControlCollection current, AccessControlCollection requested)
        {
            Dictionary<string, AccessControlEntry> result = new Dictionary<string, AccessControlEntry>();
            HashSet<string> missing = new HashSet<string>(result.Keys);

            foreach (AccessControlEntry entry in GetEntries(current))
            {
                AccessControlEntry copy = new AccessControlEntry(entry);
                copy.Status = "manifest";
                result[copy.UserName] = copy;
            }

            foreach (AccessControlEntry entry in GetEntries(requested))
            {
                AccessControlEntry copy;

                if (result.TryGetValue(entry.UserName, out copy))
                {
                    missing.Remove(entry.UserName);
                    if (copy.Permission != entry.Permission)
                    {
                        copy.Permission = entry.Permission;
                        copy.Status = "update";
                    }
                    else
                    {
                        copy.Status = "keep";
                    }
                    continue;
                }
                copy = new AccessControlEntry(entry);
                copy.Status = "insert";
                result[copy.UserName] = copy;
            }

            foreach (string key in missing)
            {
                result.Remove(key);
            }

            return new AccessControlCollection { Entries = result.Values.ToList() };
        }

        public static AccessControlCollection WithParticipant(this AccessControlCollection current, Security.Context.ISecurityContext security, string permission)
        {
            current.WithParticipant(security.UserName, permission);
            return current;
        }

        private static IEnumerable<AccessControlEntry> GetEntries(AccessControlCollection current)
        {
            List<AccessControlEntry> entries = current?.Entries;
            return entries != null ? entries : new List<AccessControlEntry>();
        }

        static AccessControlEntry ConvertACLEntry(PublicationACEntry argument)
        {
            return new AccessControlEntry
            {
                UserName = argument.UPN,
                Permission = argument.Permission.ToString()
            };
        }
    }
}

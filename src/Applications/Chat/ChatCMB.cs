/*
 * Resolves change statistics for a path in the chat collections. Paths whose first segment is "~"
 * are looked up in the manifest cache by their longest matching prefix, and all other paths use
 * the inherited lookup.
 */
namespace Applications.Chat
{
   using DORLERIA.Changes;
   using DORLERIA.Collections;
   using DORLERIA.Extensions;
   using DORLERIA.Manifest;
   using DORLERIA.Web.DAV;
   using System.Linq;

   // ----------------------------------------------------------------------------

   internal class ChatCMB : DAVWebCMB
   {
      public ChatServer Server
      {
         get;
      }

      public ChatCMB(
         ChatServer server)
         : base(server.Collections, null)
      {
         Server = server;
         return;
      }
      protected override Change GetStats(
         out ICollectionManagerEntry collection,
         string[] path)
      {
         Change change;
         if (@"~" == path.FirstOrDefault())
         {
            change = null;
            // The "~" branch never reports a collection.
            collection = null;
            int upperb = path.Length;
            // Tries prefixes from the full path down to two segments. For ["~","a","b","c"] it
            // tries four, three, then two segments, and an entry at ["~","a"] extracts the change
            // for ["b","c"]. If no prefix matches, the change stays null.
            while (2 <= upperb)
            {
               // Blocks synchronously on the cache lookup.
               IManifestEntry mentry = Server.Collections.ManifestCache.GetEntry(path.Take(upperb)).Result;
               if (null != mentry)
               {
                  change = mentry.Self.ExtractChange(path.Skip(upperb));
                  break;
               }
               upperb--;
            }
         }
         else
         {
            change = base.GetStats(out collection, path);
         }
         return change;
      }

   }
}

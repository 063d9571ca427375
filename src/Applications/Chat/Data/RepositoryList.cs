/*
 * WithLocations creates the list when it is null, appends each given URI in order with duplicates
 * included, and returns the same instance for chaining.
 */
using System.Collections.Generic;

namespace Applications.Chat.Data
{
    public class RepositoryList
    {
        public List<string> Locations;

        public RepositoryList WithLocations(IEnumerable<string> uris)
        {
            Locations = Locations ?? new List<string>();
            foreach (string location in uris)
            {
                Locations.Add(location);
            }
            return this;
        }
    }
}

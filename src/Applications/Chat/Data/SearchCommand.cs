/*
 * ChatCommand subclass pairing a search text and location with a RecordSetFilteringParameters
 * object.
 */
using System;
using DORLERIA.Publications;
using CFS.Commands.Database.Parameters;
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data
{
    public class SearchCommand : ChatCommand
    {
        public string Action;
        public string SearchText;
        public RecordSetFilteringParameters Filtering;
        public string Location;
    }
}

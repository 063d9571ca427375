/*
 * ChatCommand subclass of plain string fields; capacity and quota requests travel as strings, not
 * numbers.
 */
using System;
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data
{
    public class RepositoryVoucherCommand : ChatCommand
    {
        public string Action;
        public string ActorUserName;
        public String Location;
        public String CapacityRequested;
        public String QuotaRequested;
        public string VoucherCode;
    }
}

/*
 * ChatCommand subclass made only of string fields; each one stays null unless a sender sets it.
 */
using System;
using Applications.Chat.Data.Abstract;

namespace Applications.Chat.Data
{
    public class SecurityCommand : ChatCommand
    {
        public String Action;
        public string UserName;
        public string Password;
        public string LogicalPath;
        public string TransferCode;
        public string Repository;
    }
}

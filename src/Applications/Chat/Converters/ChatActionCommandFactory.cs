using System.Collections.Generic;
using System.Linq;
using Applications.Chat.Data;
using CFS.Commands.Database;
using CFS.Commands.Workspace;
using Common;

namespace Applications.Chat.Converters
{
    /// <summary>
    /// Class that houses factory methods to create action command id lists and descriptors
    /// based on chat command ids.
    /// </summary>
    static class ChatActionCommandFactory
    {
        /// <summary>
        /// Uses the enum member's name as the command identifier.
        /// </summary>
        public static ActionCommandDescriptor CreateActionCommand(ChatCommandID id, string tag = null)
        {
            return CreateActionCommand(id.ToString(), tag);
        }

        public static ActionCommandDescriptor CreateActionCommand (string key, string tag = null)
        {
           return new ActionCommandDescriptor { Identifier = key, DebugTag = tag };
        }

        /// <summary>
        /// Joins the ids with spaces and writes Separator as "-". Example: [Open, Separator,
        /// Delete] gives "Open - Delete".
        /// </summary>
        public static ActionCommandIDList CreateActionCommandIDList(IEnumerable<ChatCommandID> actions)
        {
            return new ActionCommandIDList { SList = actions.Select(e => e == ChatCommandID.Separator ? "-" : e.ToString()).ToSeparatorList(" ") };
        }
    }
}

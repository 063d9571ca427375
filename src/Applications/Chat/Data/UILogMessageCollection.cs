/*
 * Holds UILogMessage items in a list that starts out null.
 */
using System.Collections.Generic;

namespace Applications.Chat.Data
{
    public class UILogMessageCollection
    {
        public List<UILogMessage> Messages;
    }
}

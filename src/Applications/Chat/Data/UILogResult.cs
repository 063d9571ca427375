/*
 * Fieldless type whose only member is an empty public constructor.
 */
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data
{
    public class UILogResult
    {
        public UILogResult()
        {
        }
    }
}

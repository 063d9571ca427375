/*
 * Two bool flags, both false unless the producer sets them.
 */
using CFS.Commands.Database.Parameters;

namespace Applications.Chat.Data
{
    public class WalletStatusResult
    {
        public bool IsInstalled;
        public bool IsAccountAvailable;
    }
}

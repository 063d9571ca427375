/*
 * Parameter record of account strings, a CreateIf flag that defaults to false, and an
 * ISecurityContext reference.
 */
using Security.Context;

namespace Applications.Chat.Data.Wallet
{
    public class AccountOpenParameters
    {
        public string AccountURI;
        public string AccountLabel;
        public bool CreateIf;
        public string SchemeURI;
        public ISecurityContext Security;
        public string VoucherUnit;
        public string FilePath;
    }
}

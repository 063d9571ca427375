/*
 * Notification record holding a kind string, an untyped actions list, a VoucherAmount and transfer
 * text, with no logic.
 */
using System.Collections.Generic;

namespace Applications.Chat.Data.Wallet
{
    public class VxUriNotification
    {
        public string Kind;
        public List<object> Actions;
        public VoucherAmount Amount;
        public string TransferText;
    }
}

/*
 * Holds one byte array, TransferMessage, which is null until assigned.
 */
namespace Applications.Chat.Data.Wallet
{
    public class ReceiveParameters
    {
        public byte[] TransferMessage;
    }
}

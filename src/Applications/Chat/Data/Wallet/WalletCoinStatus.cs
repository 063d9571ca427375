/*
 * WalletElement reporting a coin's TransferDisposition and a timestamp that defaults to
 * DateTime.MinValue.
 */
using System;
using Applications.Chat.Data.Wallet.Abstract;

namespace Applications.Chat.Data.Wallet
{
    public class WalletCoinStatus : WalletElement
    {
        public string Coin;
        public TransferDisposition Disposition;
        public DateTime Timestamp;
    }
}

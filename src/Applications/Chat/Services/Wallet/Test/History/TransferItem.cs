/*
 * Transaction history entry of kind Transfer, carrying the inherited amount, coin and reference
 * text.
 */
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.Data;

namespace Applications.Chat.Services.Wallet.Test.History
{
	internal class TransferItem: TransactionItem
	{
		public override ItemKind Kind => ItemKind.Transfer;
	}
}

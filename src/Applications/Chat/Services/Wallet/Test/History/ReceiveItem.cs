/*
 * Transaction history entry of kind Receive; amount, coin and reference come from TransactionItem.
 */
using Applications.Chat.Services.Wallet.Test.Data;

namespace Applications.Chat.Services.Wallet.Test.History
{
	internal class ReceiveItem: TransactionItem
	{
		public override ItemKind Kind => ItemKind.Receive;
	}
}

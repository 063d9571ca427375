/*
 * History entry of kind Manifest that records a nonce, scheme URI and unit, along with the chain
 * fields inherited from HistoryItem.
 */
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.Data;
using System;

namespace Applications.Chat.Services.Wallet.Test.History
{
	internal class ManifestItem: HistoryItem
	{
		public String   Nonce;
        public String   SchemeURI;
        public String   Unit;

		public override ItemKind Kind => ItemKind.Manifest;
	}
}

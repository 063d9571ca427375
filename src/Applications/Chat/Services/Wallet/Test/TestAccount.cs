using System;
using System.Threading.Tasks;
using System.Xml;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;

namespace Applications.Chat.Services.Wallet.Test
{
	/// <summary>
	/// An account of the TS4590 test scheme: its history items live in the account file, its
	/// coins are minted and consumed by the test scheme's minter.
	/// </summary>
	internal class TestAccount : Account
	{
		/// <summary>
		/// The key of the last block in the history; the next transfer links to it.
		/// </summary>
		internal string LastBlockKey { get; private set; }

		public TestAccount(IAccountEntry entry, AccountOpenParameters parameters)
			: base(entry, parameters)
		{
		}

		protected override Task<bool> RegistrationCheck()
			=> throw new NotSupportedException("E5399-01: TestAccount.RegistrationCheck not yet joined.");

		protected override Task RegistrationWrite()
			=> throw new NotSupportedException("E5399-01: TestAccount.RegistrationWrite not yet joined.");

		protected override Task LoadHistoryElement(XmlElement root)
			=> throw new NotSupportedException("E5399-01: TestAccount.LoadHistoryElement not yet joined.");

		protected override Task LoadWalletElement(WalletElement element, XmlElement root)
			=> throw new NotSupportedException("E5399-01: TestAccount.LoadWalletElement not yet joined.");

		protected override Task<TransferResult> TransferWork(TransferParameters parameters)
			=> throw new NotSupportedException("E5399-01: TestAccount.TransferWork not yet joined.");

		protected override Task<ReceiveResult> ReceiveWork(ReceiveParameters parameters)
			=> throw new NotSupportedException("E5399-01: TestAccount.ReceiveWork not yet joined.");

		protected override Task<AccountHistoryCollection> ReadHistoryWork(WalletHistoryParameters parameters)
			=> throw new NotSupportedException("E5399-01: TestAccount.ReadHistoryWork not yet joined.");

		protected override AccountHistoryRecord ReadBlockWork(string blockkey)
			=> throw new NotSupportedException("E5399-01: TestAccount.ReadBlockWork not yet joined.");

		protected override Task<TransferInquiryResult> ReadCoinWork(TransferInquiryRequest parameters)
			=> throw new NotSupportedException("E5399-01: TestAccount.ReadCoinWork not yet joined.");
	}
}

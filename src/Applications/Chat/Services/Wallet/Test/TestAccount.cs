using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Xml;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Data.Wallet.Abstract;
using Applications.Chat.Services.Wallet.Converters;
using Applications.Chat.Services.Wallet.Test.Data;
using Applications.Chat.Services.Wallet.Test.History;
using Common;
using Common.Xml;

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

		/// <summary>
		/// Items are kept in chain order, and each item's Index is its position. Apply and the
		/// readers lock this list.
		/// </summary>
		private readonly List<HistoryItem> _items;

		/// <summary>
		/// Keyed by coin text. An entry is made on the first transfer or receive of its coin.
		/// </summary>
		private readonly Dictionary<string, CoinStatus> _coins;

		/// <summary>
		/// Scheme must implement ITS4590Minter; the cast throws otherwise.
		/// </summary>
		private ITS4590Minter Minter => (ITS4590Minter)Scheme;

		public TestAccount(IAccountEntry entry, AccountOpenParameters parameters)
			: base(entry, parameters)
		{
			_items = new List<HistoryItem>();
			_coins = new Dictionary<string, CoinStatus>();
		}

		#region Support methods

		/// <summary>
		/// The key chains the item to its predecessor: SHA-256 over its index, previous key, kind,
		/// coin, unit, amount and time.
		/// </summary>
		private static string ComputeBlockKey(HistoryItem item)
		{
			// For a manifest item the transaction is null, so coin and amount join as empty text
			// and the unit comes from the manifest.
			var transaction = item as TransactionItem;
			var unit = transaction?.Amount?.Unit ?? (item as ManifestItem)?.Unit;
			// The field order, the ":" separator and the "O" time format make up the key. Changing
			// any of them makes stored keys no longer match.
			var text = String.Join(":", item.Index, item.PreviousBlockKey, item.Kind, transaction?.Coin, unit,
				transaction?.Amount?.AmountText, item.TransactionTime.ToString("O"));

			// SHA-256 gives 32 bytes, so the key is 64 hex characters.
			return text.ToSHA256().ToHex();
		}

		private XmlElement Serialize(HistoryItem item)
		{
			// The element name is the kind's enum name; Deserialize parses it back, so kind names
			// must not change.
			var root = new XmlDocument().CreateElement(item.Kind.ToString(), Scheme.SchemeURI);

			root.WriteAttributeString("BlockKey", item.BlockKey, false);
			root.WriteAttributeString("Index", item.Index.ToString(), false);
			root.WriteAttributeString("PreviousBlockKey", item.PreviousBlockKey, true);
			root.WriteAttributeDateTime("TransactionTime", item.TransactionTime);

			if (item is ManifestItem manifest)
			{
				root.WriteAttributeString("Nonce", manifest.Nonce, false);
				root.WriteAttributeString("SchemeURI", manifest.SchemeURI, false);
				root.WriteAttributeString("Unit", manifest.Unit, false);
			}
			else if (item is TransactionItem transaction)
			{
				root.WriteAttributeString("Coin", transaction.Coin, false);
				// A transaction item must have its Amount set before it is written.
				root.WriteAttributeString("AmountText", transaction.Amount.AmountText, false);
				root.WriteAttributeString("Unit", transaction.Amount.Unit, false);
				root.WriteAttributeString("ReferenceText", transaction.ReferenceText, true);
			}

			foreach (var signature in item.Signatures ?? new List<TS4590Signature>())
			{
				var element = root.OwnerDocument.CreateElement("Signature", Scheme.SchemeURI);
				element.WriteAttributeString("Signer", signature.Signer, true);
				element.WriteAttributeString("Kind", signature.Kind, true);
				// A null signature is stored as empty text.
				element.InnerText = signature.Signature ?? "";
				root.AppendChild(element);
			}

			return root;
		}

		/// <summary>
		/// The element name is the item kind; an unknown name stops the load.
		/// </summary>
		private HistoryItem Deserialize(XmlElement root)
		{
			HistoryItem item;

			switch (Enum.Parse<ItemKind>(root.LocalName))
			{
				case ItemKind.Manifest:
					item = new ManifestItem
					{
						Nonce = root.ReadAttributeString("Nonce"),
						SchemeURI = root.ReadAttributeString("SchemeURI"),
						Unit = root.ReadAttributeString("Unit"),
					};
					break;
				case ItemKind.Transfer:
					item = new TransferItem();
					break;
				// Any kind other than Manifest and Transfer reads as a receive.
				default:
					item = new ReceiveItem();
					break;
			}

			if (item is TransactionItem transaction)
			{
				transaction.Coin = root.ReadAttributeString("Coin", false);
				transaction.Amount = new VoucherAmount { AmountText = root.ReadAttributeString("AmountText"), Unit = root.ReadAttributeString("Unit") };
				transaction.ReferenceText = root.ReadAttributeString("ReferenceText");
			}

			item.BlockKey = root.ReadAttributeString("BlockKey", false);
			// Index must be present and a whole number; the parse throws otherwise.
			item.Index = Int32.Parse(root.ReadAttributeString("Index", false));
			item.PreviousBlockKey = root.ReadAttributeString("PreviousBlockKey");
			item.TransactionTime = root.ReadAttributeDateTime("TransactionTime");

			foreach (var element in root.ChildNodes.OfType<XmlElement>().Where(e => e.LocalName == "Signature"))
			{
				item.AddSignature(new TS4590Signature { Signer = element.ReadAttributeString("Signer"), Kind = element.ReadAttributeString("Kind"), Signature = element.InnerText });
			}

			return item;
		}

		/// <summary>
		/// Applies a stored item to the history, the balance and its coin's status.
		/// </summary>
		private void Apply(HistoryItem item)
		{
			lock (_items)
			{
				// The predecessor is whatever item was applied before, in load order.
				item.PreviousItem = _items.LastOrDefault();
				_items.Add(item);
				// The last applied item sets the key, so a transfer after a load continues the
				// chain.
				LastBlockKey = item.BlockKey;

				switch (item)
				{
					case ManifestItem manifest:
						UpdateBalance(1, VoucherAmountOperations.FromDecimal(0, manifest.Unit), true);
						break;
					case TransferItem transfer:
						UpdateBalance(-1, transfer.Amount);
						GetCoinStatus(transfer.Coin, true).Attach(transfer);
						break;
					case ReceiveItem receive:
						UpdateBalance(1, receive.Amount);
						GetCoinStatus(receive.Coin, true).Attach(receive);
						break;
				}
			}
		}

		private CoinStatus GetCoinStatus(string coin, bool createif = false)
		{
			lock (_coins)
			{
				// Without createif an unknown coin gives null, and callers test for it.
				if (!_coins.TryGetValue(coin ?? "", out var status) && createif)
				{
					_coins.Add(coin, status = new CoinStatus(coin));
				}

				return status;
			}
		}

		/// <summary>
		/// A new transaction item follows the last one; it is written, then applied as on load.
		/// </summary>
		private async Task<T> AppendTransaction<T>(T item, string coin, VoucherAmount amount, string reference) where T : TransactionItem
		{
			// Index follows the count: after a manifest and two transfers, the next index is 3.
			item.Index = _items.Count;
			item.PreviousBlockKey = LastBlockKey;
			item.Coin = coin;
			item.Amount = amount;
			item.ReferenceText = reference;
			item.TransactionTime = DateTime.UtcNow;
			// The key is computed last, once every field it covers is set.
			item.BlockKey = ComputeBlockKey(item);

			// The item is written before it is applied, so a failed write leaves the in-memory
			// history unchanged.
			await Document.WriteAsync(Serialize(item));
			Apply(item);

			return item;
		}

		private string EncodeTransfer(TransactionItem item)
		{
			return TS4590Converter.EncodeTransferMessage(new TS4590TransferData
			{
				Scheme = Scheme.SchemeURI,
				Unit = item.Amount.Unit,
				AmountText = item.Amount.AmountText,
				Coin = item.Coin,
				ReferenceText = item.ReferenceText,
			});
		}

		private AccountHistoryRecord ToHistoryRecord(HistoryItem item)
		{
			var result = new AccountHistoryRecord();
			var transaction = item as TransactionItem;

			result.AccountURI = URI;
			result.Sequence = item.Index;
			result.BlockKey = item.BlockKey;
			result.RecordType = item.Kind.ToString();
			result.TransactionTime = item.TransactionTime;
			result.TransactionAmount = transaction?.Amount;
			result.VoucherUnit = transaction?.Amount?.Unit ?? VoucherUnit;
			result.ReferenceText = transaction?.ReferenceText;
			result.Coin = transaction?.Coin;
			result.IsTransfer = item is TransferItem;
			result.IsReceive = item is ReceiveItem;

			if (transaction != null)
			{
				// A coin with no status reads as Unspecified.
				result.CoinDisposition = GetCoinStatus(transaction.Coin)?.Disposition ?? TransferDisposition.Unspecified;
			}

			if (result.IsTransfer)
			{
				result.Transfer = new TransferResult { BlockKey = item.BlockKey, Coin = transaction.Coin, TransferText = EncodeTransfer(transaction) };
			}

			return result;
		}

		#endregion
		#region Overrides

		protected override Task<bool> RegistrationCheck()
		{
			return ((TestScheme)Scheme).RegistrationCheck(this);
		}

		/// <summary>
		/// Registers the account with the minter and writes its manifest item; the reload that
		/// follows creation applies it.
		/// </summary>
		protected override async Task RegistrationWrite()
		{
			// The minter registers the account first, so a failed registration writes no manifest.
			await Minter.RegisterAccount(this);

			var manifest = new ManifestItem
			{
				Index = 0,
				Nonce = RandomNumberGenerator.GetBytes(16).ToHex(),
				SchemeURI = Scheme.SchemeURI,
				Unit = VoucherUnit,
				TransactionTime = DateTime.UtcNow,
			};
			manifest.BlockKey = ComputeBlockKey(manifest);

			await Document.WriteAsync(Serialize(manifest));
		}

		protected override Task LoadHistoryElement(XmlElement root)
		{
			Apply(Deserialize(root));

			// A completed task; there is nothing to await.
			return Task.FromResult(0);
		}

		/// <summary>
		/// Coin statuses and transfer reports go to the status of their coin; others to the base.
		/// </summary>
		protected override Task LoadWalletElement(WalletElement element, XmlElement root)
		{
			switch (element)
			{
				// Statuses and reports of coins not in the history go to the base class.
				case WalletCoinStatus cstat when GetCoinStatus(cstat.Coin) is CoinStatus status:
					status.Attach(cstat);
					break;
				case WalletTransferReport report when GetCoinStatus(report.Coin) is CoinStatus status:
					status.Attach(report);
					break;
				default:
					return base.LoadWalletElement(element, root);
			}

			return Task.FromResult(0);
		}

		/// <summary>
		/// The minter makes the coin; the transfer item records it, and the coin text carries it.
		/// </summary>
		protected override async Task<TransferResult> TransferWork(TransferParameters parameters)
		{
			var minted = await Minter.Mint(this, parameters.Amount);
			var item = new TransferItem();

			// The minter's signature is stored with the item but is not covered by the block key.
			item.AddSignature(minted.Signature);
			await AppendTransaction(item, minted.Coin, parameters.Amount, parameters.ReferenceText);

			return new TransferResult { BlockKey = item.BlockKey, Coin = item.Coin, TransferText = EncodeTransfer(item) };
		}

		/// <summary>
		/// The coin must be in the account's unit; the minter consumes it once and gives the
		/// amount it was minted with.
		/// </summary>
		protected override async Task<ReceiveResult> ReceiveWork(ReceiveParameters parameters)
		{
			var data = TS4590Converter.DecodeTransferMessage(parameters.TransferMessage);

			// The unit is checked before the minter is asked, so a coin in another unit is never
			// consumed.
			Check(data.Unit == VoucherUnit, "E5377-01: coin unit " + data.Unit.Quote() + " is not the account's unit " + VoucherUnit.Quote() + ".");

			var consumed = await Minter.ConsumeCoin(this, data.Coin);
			var item = await AppendTransaction(new ReceiveItem(), data.Coin,
				new VoucherAmount { AmountText = consumed.AmountText, Unit = consumed.Unit }, data.ReferenceText);

			return new ReceiveResult { Amount = item.Amount, Info = Info };
		}

		protected override Task<AccountHistoryCollection> ReadHistoryWork(WalletHistoryParameters parameters)
		{
			IEnumerable<HistoryItem> items;

			lock (_items)
			{
				// The list is copied under the lock, so paging runs without holding it.
				items = _items.ToList();
			}

			// TotalCount counts every item, before offset and fetch.
			var result = new AccountHistoryCollection { TotalCount = items.Count() };

			if (parameters.Descending)
			{
				items = items.Reverse();
			}

			items = items.Skip(parameters.Offset);

			// Fetch of 0 or less takes all items from Offset on: Offset 5 of 12 items gives items
			// 5 to 11.
			if (0 < parameters.Fetch)
			{
				items = items.Take(parameters.Fetch);
			}

			result.Records = items.Select(ToHistoryRecord).ToList();

			return Task.FromResult(result);
		}

		protected override AccountHistoryRecord ReadBlockWork(string blockkey)
		{
			HistoryItem item;

			lock (_items)
			{
				// Keys are matched with case ignored, so hex in either case finds the block.
				item = _items.FirstOrDefault(i => String.Equals(i.BlockKey, blockkey, StringComparison.OrdinalIgnoreCase));
			}

			return ToHistoryRecord(item ?? throw new ApplicationException("E5377-02: block " + blockkey.Quote() + " was not found."));
		}

		/// <summary>
		/// The minter's answer (Minted, Melted, NotFound) reads as InFlight, Consumed or NotFound;
		/// it updates the coin's status in memory only.
		/// </summary>
		protected override async Task<TransferInquiryResult> ReadCoinWork(TransferInquiryRequest parameters)
		{
			var inquiry = await Minter.InquireCoin(this, parameters.Coin);
			var result = new TransferInquiryResult { Coin = parameters.Coin, Timestamp = DateTime.UtcNow };

			switch (inquiry.Disposition)
			{
				case TransferDisposition.Minted: result.Disposition = TransferDisposition.InFlight; break;
				case TransferDisposition.Melted: result.Disposition = TransferDisposition.Consumed; break;
				// Any other answer reads as NotFound.
				default: result.Disposition = TransferDisposition.NotFound; break;
			}

			// Only coins already in the history keep the answer; others keep no status.
			if (GetCoinStatus(parameters.Coin) is CoinStatus status)
			{
				status.Attach(result);
				result.Reports = status.Forwards.ToList();
			}

			return result;
		}

		#endregion
	}
}

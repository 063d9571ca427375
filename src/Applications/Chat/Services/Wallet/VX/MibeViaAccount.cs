/*
 * Adapts a VX account to the wallet's Account base. On first use it lazily builds the VX account
 * and its credential; LoadFile must set the credential and label before the account is opened.
 * Blocks from the VX account are turned into history records and transfer results, and transfers
 * and receives go through the VX account. Raw blocks and coin-consumed statuses are stored as XML
 * elements in the account document. Coin statuses land in a case-insensitive, locked map, filled
 * both while loading and by SetCoinConsumed, and the history mapping reads that map to decide
 * whether a sent coin is Consumed or still InFlight.
 */
using Common;

using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

#pragma warning disable CS8632
using Newtonsoft.Json.Linq;

using MIBEVIA.Data;
using MIBEVIA.Network;
using MIBEVIA.Security;
using MIBEVIA;
using MIBEVIA.Messages;

using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test.History;
using Applications.Chat.Data.Wallet.Abstract;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Network;
using MIBEVIA.Converters;
using Applications.Chat.Diagnostics;
using MIBEVIA.Services;
using MIBEVIA.Data.Accounts;
using MIBEVIA.Data.Abstract;
using System.Numerics;
using Applications.Chat.Data;
using MIBEVIA.Serialization;

namespace Applications.Chat.Services.Wallet.VX
{
    internal class MibeViaAccount : Account
    {
        public VxClientNode Node { get; }

        public VxAccount5066 VA => _va.Value;

        #region Privates

        /// <summary>
        /// Created on first access to VA, which calls the node's scheme service, so nothing is
        /// built for an account that is never loaded or queried.
        /// </summary>
        private readonly Lazy<VxAccount5066> _va;

        private readonly Lazy<ICredential> _credential;

        ICredential Credential => _credential.Value;

        /// <summary>
        /// Keyed by the coin's hex text, ignoring case. The value is the latest status seen for
        /// that coin. Access is locked because history mapping and status loading both use it.
        /// </summary>
        private readonly Dictionary<string, WalletCoinStatus> _coinsconsumed;

        /// <summary>
        /// Raw block bytes read from "Block" history elements, in document order; ReadVxBlocks
        /// hands this same list out.
        /// </summary>
        private readonly List<byte[]> _blocksloaded;

        #endregion
        #region Initialization

        /// <summary>
        /// A null node throws at once. The VX account and credential are deferred, since
        /// Parameters.Security and the label are only checked by RegistrationCheck and used later.
        /// </summary>
        public MibeViaAccount(VxClientNode node, IAccountEntry entry, Applications.Chat.Data.Wallet.AccountOpenParameters parameters)
          : base(entry, parameters)
        {
            this.Node = node ?? throw new ArgumentNullException(nameof(node));
            _va = new Lazy<VxAccount5066>(ValidateVA);
            _credential = new Lazy<ICredential>(ValidateCredential);
            _blocksloaded = new List<byte[]>();
            _coinsconsumed = new Dictionary<string, WalletCoinStatus>(StringComparer.InvariantCultureIgnoreCase);
        }

        #region Overrides

        protected override bool Verbose => ClassTrace.IsTraceEnabled(typeof(MibeViaAccountVerboseTraceFlag));

        protected override bool ShowEvents => base.ShowEvents || ClassTrace.IsTraceEnabled(typeof(MibeViaAccountEventsTraceFlag));

        #endregion
        #region Support methods

        private VxAccount5066 ValidateVA()
        {
            var result = new VxAccount5066(Node.GetSchemeService(), Entry, this);

            Trace(Verbose, "M5069-04: using [" + result + "].");

            return result;
        }

        private ICredential ValidateCredential()
        {
            var result = new VxCredentialAdapter(Parameters.Security);

            Trace(Verbose, "R5069-07: using [" + result + "].");

            return result;
        }

        private string BuildCoinBrowserURL(byte[] cointoken)
        {
            return Scheme.SchemeURI + "?coin=" + UriConverter.Base64Encode(cointoken);
        }

        /// <summary>
        /// Encodes the transfer as DER bytes and renders them as line-wrapped Base64 between begin
        /// and end marker lines, giving the text a receiver passes back to
        /// TryDecodeTransferMessage.
        /// </summary>
        private string BuildTransferBase64Text(TransferMessage transfermessage)
        {
            var binary = VxDerSerializer.EncodeTransfer(transfermessage).GetOuterBytes();
            var result = "-- BEGIN TRANSFER --\n" + Convert.ToBase64String(binary, Base64FormattingOptions.InsertLineBreaks) + "\n-- END TRANSFER";

            return result;
        }

        private TransferResult Vx2VaTransferResult(TransferParameters parameters, TransferMessage transfermessage)
        {
            var result = new TransferResult();

            result.BlockKey = transfermessage.BlockIdentifier?.ToHex();
            result.Coin = transfermessage.Coin.ToHex();
            result.TransferText = BuildTransferBase64Text(transfermessage);
            result.BrowserURL = BuildCoinBrowserURL(transfermessage.Coin);

            return result;
        }

        /// <summary>
        /// Rebuilds a transfer message from a stored block: the coin comes from the block's first
        /// TransferCoin attribute and the vouchers from the transaction info. If that attribute or
        /// its coin is missing, it warns and returns null. VxBlock2History then marks the record
        /// InFlight with no transfer text.
        /// </summary>
        private TransferResult Vx2VaTransferResult(IBlockInfo binfo, AccountTransactionInfo xinfo)
        {
            TransferResult result;
            TransferMessage tm;
            var xfercoin = binfo.GetAttributes<TransferCoin>().FirstOrDefault();

            if (xfercoin?.Coin != null)
            {
                tm = new TransferMessage();
                tm.Coin = xfercoin.Coin;
                tm.BlockIdentifier = binfo.ID;
                tm.Vouchers = xinfo.Vouchers.ToList();

                result = new TransferResult();
                result.BlockKey = tm.BlockIdentifier?.ToHex();
                result.Coin = xfercoin.Coin.ToHex();
                result.TransferText = BuildTransferBase64Text(tm);
                result.BrowserURL = TransferDecoder.EncodeBrowserURI(Scheme.SchemeURI, "coin", xfercoin.Coin);
            }
            else
            {
                Warning(true, "W5070-22: transfer coin attribute unavailable.");

                result = null;
            }

            return result;
        }

        /// <summary>
        /// Maps one VX block to a history record. Only the first voucher gives the amount; extra
        /// vouchers are reported and ignored.
        /// </summary>
        private AccountHistoryRecord VxBlock2History(IBlockInfo binfo)
        {
            var result = new AccountHistoryRecord();

            var xinfo = BlockConverter.GetTransactionInfo(binfo);

            result.AccountURI = Parameters.AccountURI;
            result.BlockKey = binfo.ID.ToHex();
            result.Sequence = binfo.Block.Sequence;
            result.RecordType = xinfo.RecordType;

            var vouchers = xinfo.Vouchers;

            if (vouchers != null && 0 < vouchers.Count)
            {
                result.TransactionAmount = ChatVxConverter.Vx2VaAmount(vouchers.First());

                if (1 < vouchers.Count)
                {
                    Warning(true, "W5096-04: found multiple amounts, using only first one.");
                }
            }

            result.IsReceive = xinfo.WasReceived;

            if (result.IsReceive)
            {
                result.CoinDisposition = TransferDisposition.Received;
            }

            // When a block is both a receive and a transfer, the transfer branch runs later and
            // its disposition replaces Received.
            result.IsTransfer = xinfo.WasTransferred;

            if (result.IsTransfer)
            {
                result.Transfer = Vx2VaTransferResult(binfo, xinfo);

                var coin = result.Transfer?.Coin;

                if (coin != null)
                {
                    lock (_coinsconsumed)
                    {
                        // A sent coin counts as Consumed only once a consumed status for its hex
                        // coin has been stored or loaded; otherwise it stays InFlight.
                        result.CoinDisposition = _coinsconsumed.ContainsKey(coin) ? TransferDisposition.Consumed : TransferDisposition.InFlight;
                    }
                }
                else
                {
                    result.CoinDisposition = TransferDisposition.InFlight;
                }
            }

            // The time is taken from the first account-kind signature, or the DateTime default
            // when there is none.
            result.TransactionTime = binfo.Block.Signatures
              .Where(s => s.Kind == SignatureKind.Account)
              .Select(s => s.Timestamp)
              .FirstOrDefault();

            // Reference elements are gathered across all financial records that have references. A
            // later element of the same type overwrites an earlier one, and other type IDs are
            // skipped.
            foreach (var element in binfo.Records.OfType<FinancialRecord>().Select(r => r.References).OfType<IEnumerable<ReferenceElement>>().SelectMany(r => r))
            {
                switch (element.TypeID)
                {
                    case "urn:mibevia.net:reftext":
                        result.ReferenceText = element.TextContent;
                        break;
                    case "urn:mibevia.net:refuri":
                        result.ReferenceURI = element.TextContent;
                        break;
                }
            }

            return result;
        }

        #endregion
        #region Overrides

        /// <summary>
        /// Both checks guard later steps: the security context feeds the credential adapter and the
        /// label is copied onto the VX account in LoadFile.
        /// </summary>
        protected override Task<bool> RegistrationCheck()
        {
            if (Parameters.Security == null)
            {
                throw new ArgumentException("E5069-08: account security parameter required.");
            }

            if (Parameters.AccountLabel == null)
            {
                throw new ArgumentException("E5069-10: account label parameter required.");
            }

            Trace(Verbose, LogSeverity.network, "R5068-21: @RegistrationCheck");

            return Task.FromResult(true);
        }

        protected override Task RegistrationWrite()
        {
            Trace(Verbose, LogSeverity.network, "R5069-03: @RegistrationWrite");

            return base.RegistrationWrite();
        }

        /// <summary>
        /// Order matters: the base file load comes first, then the credential and label are set,
        /// then the VX account is opened, and only then is the balance read from it.
        /// </summary>
        protected override async Task LoadFile()
        {
            await base.LoadFile();

            VA.Credential = Credential;
            VA.Label = Parameters.AccountLabel;

            await VA.Open();

            this.UpdateBalanceFromVa();
        }

        /// <summary>
        /// Only "Block" elements are accepted. Their Base64 text is decoded as written by
        /// WriteVxBlocks, where the decoder skips the inserted line breaks. Any other element name
        /// makes the load fail.
        /// </summary>
        protected override Task LoadHistoryElement(XmlElement root)
        {
            switch (root.Name)
            {
                case "Block":
                    _blocksloaded.Add(Convert.FromBase64String(root.InnerText));
                    break;
                default:
                    throw new NotSupportedException("E5069-16: account element " + root.Name.Quote() + " was not supported.");
            }

            return Task.FromResult(0);
        }

        /// <summary>
        /// A coin status with a coin replaces any earlier entry for that coin, so the last one in
        /// the document wins. Everything else, including a status without a coin, goes to the base
        /// class.
        /// </summary>
        protected override Task LoadWalletElement(WalletElement element, XmlElement root)
        {
            Task result;

            if (element is WalletCoinStatus wcstat && wcstat.Coin != null)
            {
                lock (_coinsconsumed)
                {
                    _coinsconsumed[wcstat.Coin] = wcstat;
                }

                result = Task.FromResult(0);
            }
            else
            {
                result = base.LoadWalletElement(element, root);
            }

            return result;
        }

        /// <summary>
        /// Paging is applied after the optional reversal, and TotalCount counts every block before
        /// paging. Example: with 10 blocks, Descending, Offset 2 and Fetch 3, the reversed list
        /// skips the two newest and returns the 8th, 7th and 6th. A Fetch of zero or less returns
        /// everything after the offset.
        /// </summary>
        protected override Task<AccountHistoryCollection> ReadHistoryWork(WalletHistoryParameters parameters)
        {
            var blocks = this.VA.GetBlocks(null);

            if (parameters.Descending)
            {
                blocks = blocks.Reverse();
            }

            var result = new AccountHistoryCollection { TotalCount = blocks.Count() };

            blocks = blocks.Skip(parameters.Offset);

            if (0 < parameters.Fetch)
            {
                blocks = blocks.Take(parameters.Fetch);
            }

            result.Records = blocks.Select(VxBlock2History).ToList();

            return Task.FromResult(result);
        }

        /// <summary>
        /// The hex key is turned into bytes and compared with each block ID, where 0 means equal.
        /// The first match is mapped, and having no match throws.
        /// </summary>
        protected override AccountHistoryRecord ReadBlockWork(string blockkey)
        {
            AccountHistoryRecord result;
            var key = HexEncoding.GetBytes(blockkey);
            var block = VA.GetBlocks(j => 0 == ByteArrayComparer.CompareS(key, j.ID)).FirstOrDefault();

            if (block != null)
            {
                result = VxBlock2History(block);
            }
            else
            {
                throw new ApplicationException("E5070-18: block " + blockkey.Quote() + " was not found.");
            }

            return result;
        }

        protected override async Task<TransferInquiryResult> ReadCoinWork(TransferInquiryRequest parameters)
        {
            // The VX inquiry takes the coin as bytes, while the stored status keeps the hex text
            // from the request.
            var binary = HexEncoding.GetBytes(parameters.Coin);
            var result = new TransferInquiryResult();

            // Only the consumed answer is persisted, with the document open (an inquiry runs
            // outside a transaction). An in-flight answer is returned without writing anything.
            if ((await VA.InquireCoin(binary)).WasConsumed)
            {
                var handle = await this.OpenDocument();
                try
                {
                    result.Disposition = await this.SetCoinConsumed(parameters.Coin);
                }
                finally
                {
                    await this.CloseDocument(handle);
                }
            }
            else
            {
                result.Disposition = TransferDisposition.InFlight;
            }

            return result;
        }

        /// <summary>
        /// The decoded transfer is received into the VX account, its coin is marked consumed, and
        /// the result amount is the first voucher of the transfer the VX account returns. First
        /// throws when it has no vouchers.
        /// </summary>
        protected override async Task<ReceiveResult> ReceiveWork(ReceiveParameters parameters)
        {
            var result = new ReceiveResult();
            var tm = TransferDecoder.TryDecodeTransferMessage(parameters.TransferMessage);

            tm = await VA.Receive(tm, false);

            await SetCoinConsumed(tm.Coin.ToHex());

            result.Amount = tm.Vouchers.Select(ChatVxConverter.Vx2VaAmount).First();
            result.Info = this.Info;

            return result;
        }

        /// <summary>
        /// A missing amount throws before anything is sent. Reference elements are added only for
        /// non-blank values, so erefs stays null when all three are blank.
        /// </summary>
        protected override async Task<TransferResult> TransferWork(TransferParameters parameters)
        {
            List<ReferenceElement> erefs = null;
            MIBEVIA.Data.Amount vxamount;
            TransferMessage transfer;
            var vaamount = parameters.Amount ?? throw new ArgumentException("E5069-18: voucher amount parameter required.");

            // The amount goes as plain invariant digits: the "N" text's thousands separator would
            // end the number at the comma.
            vxamount = AmountConverter.ParseWithUnit(vaamount.Unit, VoucherAmountOperations.ToDecimal(vaamount).ToString(System.Globalization.CultureInfo.InvariantCulture));

            AddReferenceElement(ref erefs, "urn:mibevia.net:reftext", parameters.ReferenceText);
            AddReferenceElement(ref erefs, "urn:mibevia.net:refuri", parameters.ReferenceURI);
            AddReferenceElement(ref erefs, "urn:mibevia.net:sender", parameters.SenderQN);

            // The transfer always carries exactly one amount.
            transfer = await VA.Transfer(erefs, new List<MIBEVIA.Data.Amount> { vxamount });

            return Vx2VaTransferResult(parameters, transfer);
        }

        #endregion
        #region VX methods

        /// <summary>
        /// Each block becomes a "Block" element in the scheme namespace, written synchronously one
        /// by one. The balance is refreshed once at the end.
        /// </summary>
        internal void WriteVxBlocks(IEnumerable<byte[]> blocks)
        {
            foreach (var block in blocks)
            {
                var document = new XmlDocument();
                var element = document.CreateElement(/*prefix*/ string.Empty, "Block", Scheme.SchemeURI);
                element.InnerText = Convert.ToBase64String(block, Base64FormattingOptions.InsertLineBreaks);
                this.Document.WriteAsync(element).Wait();
            }

            this.UpdateBalanceFromVa();
        }

        internal IEnumerable<byte[]> ReadVxBlocks()
        {
            return _blocksloaded;
        }

        private void UpdateBalanceFromVa()
        {
            // With no balance entry, an empty amount is converted, so the balance still gets set.
            var vxamount = VA.Balance.FirstOrDefault() ?? new MIBEVIA.Data.Amount();
            var vaamount = ChatVxConverter.Vx2VaAmount(vxamount);

            // The VA's balance is the account's whole balance, so it replaces the total.
            this.UpdateBalance(1, vaamount, true);
        }

        /// <summary>
        /// Blank or whitespace-only values add nothing. The list is created on first use, and the
        /// stored text is trimmed.
        /// </summary>
        private void AddReferenceElement(ref List<ReferenceElement> erefs, string typeid, string argument)
        {
            if (!string.IsNullOrWhiteSpace(argument))
            {
                erefs = erefs ?? new List<ReferenceElement>();

                argument = argument.Trim();
                erefs.Add(new ReferenceElement { TypeID = typeid, TextContent = argument });
            }
        }

        /// <summary>
        /// Writes a consumed status stamped with UTC time to the document. It then passes the
        /// status through LoadWalletElement so the in-memory map matches what a later load of the
        /// file would build. The result is always Consumed.
        /// </summary>
        private async Task<TransferDisposition> SetCoinConsumed(string coin)
        {
            TransferDisposition result = TransferDisposition.Consumed;
            var coinstat = new WalletCoinStatus
            {
                Coin = coin,
                Disposition = TransferDisposition.Consumed,
                Timestamp = DateTime.UtcNow,
            };
            var xroot = WalletXmlSerializer.Serialize(coinstat);

            await this.Document.WriteAsync(xroot);
            await this.LoadWalletElement(coinstat, xroot);

            return result;
        }

        #endregion
        #endregion
    }
}

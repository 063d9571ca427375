/*
 * Backs a voucher scheme with a MIBEVIA scheme manager built from the given URI. It offers a
 * single CHF voucher kind, derives account URIs and opens MibeViaAccount instances on one shared
 * client node, connected on first use. Received transfer text is decoded and then checked with a
 * minter through a melt request; that fills in the vouchers, references, sender block key and
 * consumed flag before the receive preview is built.
 */
using Applications.Chat.Data.Wallet;
using Applications.Chat.Diagnostics;

using Common;

using System.Net.Http;
using System.Numerics;
using System.Security.Cryptography;
using System.Text;
using System.Xml.Schema;

using MIBEVIA.Converters;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Network;
using MIBEVIA.Messages;
using MIBEVIA.Network;
using MIBEVIA.Security;

namespace Applications.Chat.Services.Wallet.VX
{
    internal class MibeViaScheme : Scheme
    {
        public static string DefaultSchemeRID => "{CHAT.R.VoucherScheme.MIBEVIA.Title}";

        public const string DefaultSchemeURI = "https://mibevia.example/";

        public override string HeaderRID => DefaultSchemeRID;

        public override string SchemeURI => this.Scheme.SchemeURI;

        public MIBEVIA.ISchemeManager Scheme { get; }

        public Task<VxClientNode> Client => _client.Value;

        /// <summary>
        /// The Lazy holds the connect task itself, so the first access starts the connection and
        /// every later await shares that one task, including a failed one.
        /// </summary>
        private readonly Lazy<Task<VxClientNode>> _client;

        #region Initialization

        public MibeViaScheme(string schemeuri)
          : base()
        {
            this.Scheme = new MIBEVIA.Schemes.SchemeManager(schemeuri);
            _client = new Lazy<Task<VxClientNode>>(this.ValidateClient);
        }

        #region Overrides

        protected override bool ShowVerbose => base.ShowVerbose || ClassTrace.IsTraceEnabled(typeof(MibeViaScheme));

        private async Task<VxClientNode> ValidateClient()
        {
            Trace(ShowVerbose, "M5066-13: connecting client ...");

            return await VxClientFactory.CreateClient(Scheme, null, false, false);
        }

        protected override VoucherUnitCollection ValidateVoucherKinds()
        {
            var result = new VoucherUnitCollection
            {
                Kinds = new List<VoucherUnitDescriptor>(),
            };

            result.Kinds.Add(new VoucherUnitDescriptor { Unit = "CHF", HeaderRID = "{CHAT.R.VoucherKind.CHF}" });

            return result;
        }

        /// <summary>
        /// Passes the scheme URI, the owner's key identifier, the owner's common name and the
        /// label, in that order, to ToSeparatorList with ":".
        /// </summary>
        protected override string DeriveAccountURI(Security.Context.ISecurityContext owner, string label)
        {
            return (new string[] { SchemeURI, owner.KeyIdentifier, owner.CommonName, label }).ToSeparatorList(":");
        }

        protected override async Task<Account> TryOpenAccount(IAccountEntry entry, AccountOpenParameters p)
        {
            var node = await this.Client;
            var service = node.GetSchemeService();

            return new MibeViaAccount(node, entry, p);
        }

        /// <summary>
        /// A byte array is decoded as is; a string is trimmed and ASCII-encoded first. Null and any
        /// other type throw. The coin is always inquired before the result is built, so WasConsumed
        /// reflects the minter's answer, while CanReceive is set to true in every case.
        /// </summary>
        public override async Task<ReceiveDecodeResult> TryDecodeReceive(object argument)
        {
            byte[] binary;
            TransferMessage tmessage;
            ReceiveDecodeResult result = null;

            switch (argument)
            {
                case byte[] v: binary = v; break;
                case string s: binary = Encoding.ASCII.GetBytes(s.Trim()); break;
                case null: throw new ArgumentNullException(nameof(argument));
                default: throw new NotSupportedException("E5094-15: argument type [" + argument.GetType().Name + "] not supported.");
            }

            tmessage = TransferDecoder.TryDecodeTransferMessage(binary);
            tmessage = await this.TryInquireCoin(tmessage);
            result = new ReceiveDecodeResult();
            result.CanReceive = true;
            result.WasConsumed = tmessage.WasConsumed;
            result.SchemeURI = this.SchemeURI;

            // Vouchers come from the decrypted payload and must be present; missing references are
            // treated as empty.
            this.Check(tmessage.Vouchers != null, "E5095-14: transfer voucher amount required.");
            result.TransactionAmount = tmessage.Vouchers.Select(ChatVxConverter.Vx2VaAmount).TheOneAndOnly();

            foreach (var elem in tmessage.References ?? Enumerable.Empty<MIBEVIA.Data.ReferenceElement>())
            {
                switch (elem.TypeID)
                {
                    case "urn:mibevia.net:reftext":
                        result.ReferenceText = elem.TextContent;
                        break;
                    case "urn:mibevia.net:refuri":
                        result.ReferenceURI = elem.TextContent;
                        break;
                }
            }

            return result;
        }

        /// <summary>
        /// Decodes the transfer token from the coin, sends its minter token to the selected minter,
        /// and decrypts the returned payload with the sender secret and the returned block key. The
        /// passed transfer object is changed in place and also returned.
        /// </summary>
        private async Task<TransferMessage> TryInquireCoin(TransferMessage transfer)
        {
            CoinTransferToken token = CoinComputations.DecodeTransferCoin(transfer.Coin);

            var node = await this.Client;
            var schemeservice = node.GetSchemeService();
            var meltservice = await schemeservice.SelectMinter();
            var meltrequest = new MeltRequest
            {
                MinterToken = token.MinterToken,
            };
            var meltresponse = await meltservice.Melt(meltrequest);
            var payload = CoinComputations.DecryptCoinPayload(token.SenderSecret, meltresponse.SenderBlockKey, meltresponse.Payload);

            Trace(this.ShowVerbose, "M5095-13: coin inquiry result:",
              meltresponse.ToDebugString(),
              payload.ToDebugString());

            transfer.Vouchers = payload.Vouchers;
            transfer.References = payload.References;
            transfer.BlockIdentifier = meltresponse.SenderBlockKey;
            transfer.WasConsumed = meltresponse.WasConsumed;

            return transfer;
        }

        #endregion
        #endregion
    }
}

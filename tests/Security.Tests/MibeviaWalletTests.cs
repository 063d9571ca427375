using Applications.Chat.Data.Wallet;
using DORLERIA.Notifications;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    /// <summary>
    /// The wallet's MibeVia accounts through the Chat server, over the MIBEVIA network to the
    /// host stand-in and the repository stand-in.
    /// </summary>
    public class MibeviaWalletTests : IClassFixture<MibeviaHostFixture>
    {
        private readonly MibeviaHostFixture _fixture;

        private readonly ChatProgram _program = new ChatProgram();

        public MibeviaWalletTests(MibeviaHostFixture fixture)
        {
            _fixture = fixture;
        }

        /// <summary>
        /// With failed set, the post is expected to fail and the returned object carries the error
        /// info.
        /// </summary>
        private Task<JObject> Wallet(object command, bool failed = false)
        {
            return _program.Post("ChatWalletCommand", command, failed);
        }

        /// <summary>
        /// Reads the balance as its formatted text, for example "15.00", not as a number.
        /// </summary>
        private async Task<string> Balance(string account)
        {
            return (string)ChatProgram.Item(await Wallet(new { Action = "account-status", AccountURI = account }), "AccountInfo")["Balance"]["AmountText"];
        }

        private static string Message(JObject failed)
        {
            return (string)ChatProgram.Item(failed, "ChatErrorInfo")["Message"];
        }

        [Fact]
        public async Task MibeviaAccountsReceiveTransferInquireRevertAndDecodeANotifiedCoin()
        {
            await _program.Run(async () =>
            {
                await TestSchemeTests.Login(_program);
                // Exactly one voucher scheme is listed: the one the fixture's host offers.
                Assert.Single(ChatProgram.Item(await Wallet(new { Action = "scheme-listing" }), "VoucherSchemeInfoCollection")["Schemes"]);
                JToken created = ChatProgram.Item(await Wallet(new { Action = "account-create", SchemeURI = _fixture.SchemeURI, AccountLabel = "main" }), "AccountInfo");
                // A new account starts active, at 0.00, in the scheme's currency.
                Assert.Equal(("{CHAT.R.AccountDisposition.Active}", "0.00", "CHF"), ((string)created["DispositionRID"], (string)created["Balance"]["AmountText"], (string)created["VoucherKind"]));
                string a = (string)created["AccountURI"];

                string gift = await _fixture.Host.Transfer("25", "CHF", "gift");
                JToken receive = ChatProgram.Item(await Wallet(new { Action = "voucher-receive-validate", TransferText = gift }), "ReceiveStatus");
                // Validation reports the normalised amount ("25" becomes "25.00") and the account
                // it would credit, before anything is received.
                Assert.Equal(("25.00", "gift", a), ((string)receive["TransactionAmount"]["AmountText"], (string)receive["ReferenceText"], (string)receive["AccountURI"]));
                await Wallet(new { Action = "voucher-receive-effectuate", AccountURI = a, TransferText = gift });
                Assert.Equal("25.00", await Balance(a));
                // The same transfer text is refused when it is received a second time.
                Assert.Contains("E5077-10", Message(await Wallet(new { Action = "voucher-receive-effectuate", AccountURI = a, TransferText = gift }, failed: true)));

                // 25.00 less 10 leaves 15.00.
                JToken transfer = ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-effectuate", AccountURI = a, TransactionAmount = new { AmountText = "10" }, ReferenceText = "lunch" }), "TransferStatus")["Transfer"];
                string text = (string)transfer["TransferText"], block = (string)transfer["BlockKey"];
                Assert.StartsWith("-- BEGIN TRANSFER --", text);
                Assert.Equal("15.00", await Balance(a));
                // 1000 exceeds the 15.00 left, so the transfer is refused.
                Assert.Contains("E2054-17", Message(await Wallet(new { Action = "voucher-transfer-effectuate", AccountURI = a, TransactionAmount = new { AmountText = "1000" } }, failed: true)));

                string b = (string)ChatProgram.Item(await Wallet(new { Action = "account-create", SchemeURI = _fixture.SchemeURI, AccountLabel = "second" }), "AccountInfo")["AccountURI"];
                // The second account receives the text the first one sent out.
                Assert.Equal("10.00", (string)ChatProgram.Item(await Wallet(new { Action = "voucher-receive-effectuate", AccountURI = b, TransferText = text }), "ReceiveResult")["Amount"]["AmountText"]);
                Assert.Equal("10.00", await Balance(b));
                // Status still reports InFlight after the second account received the transfer.
                // Only the inquiry below reports it Consumed.
                Assert.Equal(TransferDisposition.InFlight, (TransferDisposition)(int)ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-status", AccountURI = a, BlockKey = block }), "TransferStatus")["Disposition"]);
                Assert.Equal(TransferDisposition.Consumed, (TransferDisposition)(int)ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-inquire", AccountURI = a, BlockKey = block }), "TransferStatus")["Disposition"]);

                // 15.00 less 3 leaves 12.00. Reverting the unreceived transfer brings it back to
                // 15.00.
                string back = (string)ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-effectuate", AccountURI = a, TransactionAmount = new { AmountText = "3" } }), "TransferStatus")["Transfer"]["TransferText"];
                Assert.Equal("12.00", await Balance(a));
                await Wallet(new { Action = "voucher-transfer-revert", AccountURI = a, TransferText = back });
                Assert.Equal("15.00", await Balance(a));

                JObject history = await Wallet(new { Action = "account-history-listing", AccountURI = a, Pagination = new { Top = 10 } });
                // Five records fall into only three types. Distinct keeps first-seen order, so the
                // history starts with its Manifest record.
                Assert.Equal(5, (int)ChatProgram.Item(history, "RecordSetPaginationResult")["Total"]);
                Assert.Equal(new[] { "Manifest", "Receive", "Transfer" }, ChatProgram.Item(history, "AccountHistoryCollection")["Records"].Select(r => (string)r["RecordType"]).Distinct());

                string coin = await _fixture.Host.Transfer("5", "CHF");
                // A coin raised under the "mibevia" kind shows up as a notification offering
                // AccountReceive.
                await NotificationDispatcher.Raise("mibevia", coin);
                JToken notified = ChatProgram.Item(await _program.Post("ChatReadCommand", new { LogicalPath = "/", Action = "notification-listing" }), "NotificationCollection")["Indications"]
                    .Single(n => (string)n["Kind"] == "mibevia");
                Assert.Equal((coin, "AccountReceive"), ((string)notified["Instance"], (string)notified["Actions"][0]["SList"]));
            });
        }
    }
}

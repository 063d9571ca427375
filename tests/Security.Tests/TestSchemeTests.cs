using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Converters;
using Applications.Chat.Services.Wallet.Test;
using Applications.Chat.Services.Wallet.Test.Data;
using Newtonsoft.Json.Linq;
using Xunit;

namespace Security.Tests
{
    public class TestSchemeTests
    {
        /// <summary>
        /// Each test instance drives its own ChatProgram. Both Run calls in one test share it, so
        /// stored state survives the restart.
        /// </summary>
        private readonly ChatProgram _program = new ChatProgram();

        /// <summary>
        /// failed marks calls expected to answer with a ChatErrorInfo.
        /// </summary>
        private Task<JObject> Wallet(object command, bool failed = false)
        {
            return _program.Post("ChatWalletCommand", command, failed);
        }

        private static string Balance(JObject result)
        {
            return (string)ChatProgram.Item(result, "AccountInfo")["Balance"]["AmountText"];
        }

        /// <summary>
        /// Logs the user in as the Chat client does (its credential created or opened) with the
        /// inventory mounted.
        /// </summary>
        internal static async Task Login(ChatProgram program, bool create = true)
        {
            await program.Post("ChatStatusCommand", new { Action = create ? "pfx-create" : "pfx-open", UserName = "alice", Password = "pw" });
            await program.Post("ChatStatusCommand", new { Action = "session-login", UserName = "alice", Repository = "http://127.0.0.1:1/" });
            // The inventory is mounted only when the credential is first created. A later login
            // reuses it.
            if (create)
            {
                await program.Post("ChatStatusCommand", new { Action = "inventory-mount" });
            }
        }

        private async Task<string> Create(string label)
        {
            JObject created = await Wallet(new { Action = "account-create", SchemeURI = "testscheme.local", AccountLabel = label });
            // A new account starts active at a balance of 0.00.
            Assert.Equal(("{CHAT.R.AccountDisposition.Active}", "0.00"), ((string)ChatProgram.Item(created, "AccountInfo")["DispositionRID"], Balance(created)));
            return (string)ChatProgram.Item(created, "AccountInfo")["AccountURI"];
        }

        [Fact]
        public async Task TestSchemeAccountsTransferReceiveInquireAndListAfterARestart()
        {
            // Kept outside the first Run so the listing after the restart can look for it.
            string t1 = null;
            await _program.Run(async () =>
            {
                await Login(_program);
                t1 = await Create("t1");
                string t2 = await Create("t2");
                // Opening a label that was never created does not fail. It answers with a
                // disposition value instead.
                Assert.Equal(2, (int)ChatProgram.Item(await Wallet(new { Action = "account-open", SchemeURI = "testscheme.local", AccountLabel = "none" }), "AccountInfo")["Disposition"]);
                Assert.Equal("0.00", Balance(await Wallet(new { Action = "account-status", AccountURI = t1 })));

                var amount = new { AmountText = "5" };
                // Validation gives back the amount normalised from "5" to "5.00". The balance
                // check after effectuate shows validation debits nothing.
                Assert.Equal("5.00", (string)ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-validate", AccountURI = t1, TransactionAmount = amount }), "TransferStatus")["TransactionAmount"]["AmountText"]);
                JToken transfer = ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-effectuate", AccountURI = t1, TransactionAmount = amount, ReferenceText = "lunch" }), "TransferStatus")["Transfer"];
                string text = (string)transfer["TransferText"], block = (string)transfer["BlockKey"];
                Assert.StartsWith("-- BEGIN COIN", text);
                // The test account may go negative: 0.00 less 5.00 is -5.00.
                Assert.Equal("-5.00", Balance(await Wallet(new { Action = "account-status", AccountURI = t1 })));

                JToken receive = ChatProgram.Item(await Wallet(new { Action = "voucher-receive-validate", AccountURI = t2, TransferText = text }), "ReceiveStatus");
                Assert.Equal(("5.00", "lunch", t2), ((string)receive["TransactionAmount"]["AmountText"], (string)receive["ReferenceText"], (string)receive["AccountURI"]));
                Assert.Equal("5.00", (string)ChatProgram.Item(await Wallet(new { Action = "voucher-receive-effectuate", AccountURI = t2, TransferText = text }), "ReceiveResult")["Amount"]["AmountText"]);
                Assert.Equal("5.00", Balance(await Wallet(new { Action = "account-status", AccountURI = t2 })));
                // The same transfer text cannot be received twice. The coin is consumed once only.
                JObject again = await Wallet(new { Action = "voucher-receive-effectuate", AccountURI = t2, TransferText = text }, failed: true);
                Assert.Contains("E4596-17", (string)ChatProgram.Item(again, "ChatErrorInfo")["Message"]);

                // Status stays InFlight after the receive. Only the inquiry afterwards reports
                // Consumed, together with the report sent to bob.
                Assert.Equal("InFlight", ((TransferDisposition)(int)ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-status", AccountURI = t1, BlockKey = block }), "TransferStatus")["Disposition"]).ToString());
                await Wallet(new { Action = "voucher-transfer-send-report", AccountURI = t1, BlockKey = block, Recipient = "bob" });
                JToken inquiry = ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-inquire", AccountURI = t1, BlockKey = block }), "TransferStatus");
                Assert.Equal(TransferDisposition.Consumed, (TransferDisposition)(int)inquiry["Disposition"]);
                Assert.Equal("bob", (string)inquiry["Forwards"]["Reports"].Single()["Recipient"]);

                JObject history = await Wallet(new { Action = "account-history-listing", AccountURI = t1, Pagination = new { Top = 10 } });
                // Two records: the manifest from creation and the transfer. The later transfer of
                // 2 is not yet made.
                Assert.Equal(2, (int)ChatProgram.Item(history, "RecordSetPaginationResult")["Total"]);
                Assert.Equal(new[] { "Manifest", "Transfer" }, ChatProgram.Item(history, "AccountHistoryCollection")["Records"].Select(r => (string)r["RecordType"]));
                JToken raw = ChatProgram.Item(await Wallet(new { Action = "account-history-listing-raw", AccountURI = t2 }), "AccountHistoryCollection");
                // In the raw listing the second record of t2 is the receive, with no
                // RecordTypeRID.
                Assert.Equal((2, "Receive", null), ((int)raw["TotalCount"], (string)raw["Records"][1]["RecordType"], (string)raw["Records"][1]["RecordTypeRID"]));

                string back = (string)ChatProgram.Item(await Wallet(new { Action = "voucher-transfer-effectuate", AccountURI = t1, TransactionAmount = new { AmountText = "2" } }), "TransferStatus")["Transfer"]["TransferText"];
                await Wallet(new { Action = "voucher-transfer-revert", AccountURI = t1, TransferText = back });
                // Reverting the transfer of 2 brings the balance back to -5.00.
                Assert.Equal("-5.00", Balance(await Wallet(new { Action = "account-status", AccountURI = t1 })));
                JToken export = ChatProgram.Item(await Wallet(new { Action = "account-export", AccountURI = t1 }), "MessageAttachment");
                Assert.EndsWith(".adf", (string)export["FileName"]);
                // The export content is base64 of an XML account book.
                Assert.Contains("<AccountBook", System.Text.Encoding.UTF8.GetString(Convert.FromBase64String((string)export["Content"])));
            });
            await _program.Run(async () =>
            {
                // create: false opens the existing credential and skips the mount, so the accounts
                // come from storage.
                await Login(_program, create: false);
                JToken listing = ChatProgram.Item(await Wallet(new { Action = "default" }), "AccountInfoCollection");
                // Ordered by label, t1 then t2: -5.00 sent and 5.00 received.
                Assert.Equal(new[] { "-5.00", "5.00" }, listing["Infos"].OrderBy(i => (string)i["AccountLabel"]).Select(i => (string)i["Balance"]["AmountText"]));
                JToken report = ChatProgram.Item(await Wallet(new { Action = "account-listing" }), "AccountInfoCollection");
                Assert.Contains(report["Infos"], i => (string)i["AccountURI"] == t1);
            });
        }

        [Fact]
        public async Task TestAccountRefusesOtherUnitsAndForeignCoinsAndPagesPastTheEndAreEmpty()
        {
            await _program.Run(async () =>
            {
                await Login(_program);
                string t1 = await Create("t1");

                // The test scheme refuses any unit but its own, and the hand-built coin below in
                // EUR is refused on receive too.
                JObject euros = await Wallet(new { Action = "voucher-transfer-effectuate", AccountURI = t1, TransactionAmount = new { AmountText = "5", Unit = "EUR" } }, failed: true);
                Assert.Contains("E4602-14", (string)ChatProgram.Item(euros, "ChatErrorInfo")["Message"]);
                string coin = TS4590Converter.EncodeTransferMessage(new TS4590TransferData { Scheme = "testscheme.local", Unit = "EUR", AmountText = "5.00", Coin = "100000" });
                JObject eurocoin = await Wallet(new { Action = "voucher-receive-effectuate", AccountURI = t1, TransferText = coin }, failed: true);
                Assert.Contains("E5377-01", (string)ChatProgram.Item(eurocoin, "ChatErrorInfo")["Message"]);

                // Text that is not in the coin format is refused, as is a well-formed coin of
                // another scheme.
                JObject foreign = await Wallet(new { Action = "voucher-receive-validate", TransferText = "-- BEGIN TRANSFER --\nAAEC\n-- END TRANSFER" }, failed: true);
                Assert.Contains("E4595-03", (string)ChatProgram.Item(foreign, "ChatErrorInfo")["Message"]);
                string other = TS4590Converter.EncodeTransferMessage(new TS4590TransferData { Scheme = "other.local", Unit = "CHF", AmountText = "5.00", Coin = "100000" });
                JObject otherscheme = await Wallet(new { Action = "voucher-receive-validate", TransferText = other }, failed: true);
                Assert.Contains("E5378-01", (string)ChatProgram.Item(otherscheme, "ChatErrorInfo")["Message"]);

                JObject page = await Wallet(new { Action = "account-history-listing", AccountURI = t1, Pagination = new { Top = 10, Skip = 10 } });
                // A skip past the end gives an empty page while Total still counts the one
                // manifest record.
                Assert.Equal(1, (int)ChatProgram.Item(page, "RecordSetPaginationResult")["Total"]);
                Assert.Empty(ChatProgram.Item(page, "AccountHistoryCollection")["Records"]);
                // An unknown block key is refused rather than reported as not found.
                JObject block = await Wallet(new { Action = "voucher-transfer-status", AccountURI = t1, BlockKey = "00" }, failed: true);
                Assert.Contains("E5377-02", (string)ChatProgram.Item(block, "ChatErrorInfo")["Message"]);
            });
        }

        [Fact]
        public async Task MinterSideMintsInquiresAndConsumesACoinOnce()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            TestSchemeRepository repository = new TestSchemeRepository(folder);
            TS4590MintResult minted = await repository.Mint(new TS4590MintParameters
            {
                AccountURI = "ts4590:Ann Lee",
                Amount = new VoucherAmount { AmountText = "12.50", Unit = "EUR" }
            });
            // A minted coin is six digits.
            Assert.Matches("^[0-9]{6}$", minted.Coin);
            Assert.Equal(TransferDisposition.Minted, (await repository.InquireCoin(new TS4590CoinParameters("ts4590:bob", minted.Coin))).Disposition);

            TS4590CoinConsumeResult consumed = await repository.ConsumeCoin(new TS4590CoinParameters("ts4590:bob", minted.Coin));
            Assert.Equal("12.50", consumed.AmountText);
            Assert.Equal("EUR", consumed.Unit);
            Exception again = await Assert.ThrowsAnyAsync<Exception>(() => repository.ConsumeCoin(new TS4590CoinParameters("ts4590:bob", minted.Coin)));
            // The code may arrive wrapped, so the inner message is checked first.
            Assert.Contains("E4596-17", again.InnerException?.Message ?? again.Message);
            // A coin that was never minted cannot be consumed either.
            await Assert.ThrowsAnyAsync<Exception>(() => repository.ConsumeCoin(new TS4590CoinParameters("ts4590:bob", "1")));

            // A second repository on the same folder reads the history back: the coin stays spent.
            TestSchemeRepository reloaded = new TestSchemeRepository(folder);
            Assert.Equal(TransferDisposition.Melted, (await reloaded.InquireCoin(new TS4590CoinParameters("ts4590:bob", minted.Coin))).Disposition);
            Assert.Equal(TransferDisposition.NotFound, (await reloaded.InquireCoin(new TS4590CoinParameters("ts4590:bob", "2"))).Disposition);

            // A history that cannot be written fails the mint instead of handing out an unrecorded coin.
            string blocked = Directory.CreateTempSubdirectory().FullName;
            // A directory under the history file's name makes the history write fail.
            Directory.CreateDirectory(Path.Combine(blocked, "scheme-history.txt"));
            await Assert.ThrowsAnyAsync<Exception>(() => new TestSchemeRepository(blocked).Mint(new TS4590MintParameters
            {
                AccountURI = "ts4590:bob",
                Amount = new VoucherAmount { AmountText = "1.00", Unit = "EUR" }
            }));
        }
    }
}

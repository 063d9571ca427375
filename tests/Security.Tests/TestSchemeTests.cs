using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Test;
using Applications.Chat.Services.Wallet.Test.Data;
using Xunit;

namespace Security.Tests
{
    public class TestSchemeTests
    {
        [Fact]
        public async Task MinterSideMintsInquiresAndConsumesACoinOnce()
        {
            string folder = Directory.CreateTempSubdirectory().FullName;
            TestSchemeRepository repository = new TestSchemeRepository(folder);
            TS4590MintResult minted = await repository.Mint(new TS4590MintParameters
            {
                AccountURI = "ts4590:alice",
                Amount = new VoucherAmount { AmountText = "12.50", Unit = "EUR" }
            });
            Assert.Matches("^[0-9]{6}$", minted.Coin);
            Assert.Equal(TransferDisposition.Minted, (await repository.InquireCoin(new TS4590CoinParameters("ts4590:bob", minted.Coin))).Disposition);

            TS4590CoinConsumeResult consumed = await repository.ConsumeCoin(new TS4590CoinParameters("ts4590:bob", minted.Coin));
            Assert.Equal("12.50", consumed.AmountText);
            Assert.Equal("EUR", consumed.Unit);
            Exception again = await Assert.ThrowsAnyAsync<Exception>(() => repository.ConsumeCoin(new TS4590CoinParameters("ts4590:bob", minted.Coin)));
            Assert.Contains("E4596-17", again.InnerException?.Message ?? again.Message);
            await Assert.ThrowsAnyAsync<Exception>(() => repository.ConsumeCoin(new TS4590CoinParameters("ts4590:bob", "1")));

            // A second repository on the same folder reads the history back: the coin stays spent.
            TestSchemeRepository reloaded = new TestSchemeRepository(folder);
            Assert.Equal(TransferDisposition.Melted, (await reloaded.InquireCoin(new TS4590CoinParameters("ts4590:bob", minted.Coin))).Disposition);
            Assert.Equal(TransferDisposition.NotFound, (await reloaded.InquireCoin(new TS4590CoinParameters("ts4590:bob", "2"))).Disposition);
        }
    }
}

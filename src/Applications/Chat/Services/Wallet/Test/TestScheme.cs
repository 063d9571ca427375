/*
 * Implements a local test voucher scheme under "testscheme.local" whose data lives in a
 * "testscheme" folder in the temporary directory. An account counts as registered when a
 * ".regstat" file for it exists, and that file is accessed through a file system projector.
 * Minting, consuming and inquiring coins are forwarded to a TestSchemeRepository over the same
 * folder. The projector and the repository are both created lazily on first use, and the
 * projector's factory creates the folder if it is absent. TryDecodeReceive takes a string or byte
 * array and reports a decoding failure on the result instead of throwing.
 */
using DORLERIA.FileSystems;
using Applications.Chat.Data.Wallet;
using Applications.Chat.Services.Wallet.Converters;
using Applications.Chat.Services.Wallet.Test.Data;
using Common;
using Common.Logging;
using Security;
using Security.Context;
using Serialization.BER;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;

namespace Applications.Chat.Services.Wallet.Test
{
	public class TestScheme: Scheme, ITS4590Minter
	{
		public const string DefaultSchemeURI = "testscheme.local";
		public static readonly string StoragePath = Path.Combine(Path.GetTempPath(), "testscheme");

		private readonly Lazy<IFileSystemProjector>   _projector;
        private readonly Lazy<TestSchemeRepository>    _repository;

		public static string
			DefaultSchemeRID => "{CHAT.R.VoucherScheme.TestScheme.Title}";

		public override string
			HeaderRID => DefaultSchemeRID;

        public override string
			SchemeURI => DefaultSchemeURI;

		protected IFileSystemProjector
			Projector => _projector.Value;

		internal TestSchemeRepository Repository => _repository.Value;

		public TestScheme()
		{
			_projector = new Lazy<IFileSystemProjector>(ValidateProjector);
            _repository = new Lazy<TestSchemeRepository>(ValidateRepository);
        }

		private IFileSystemProjector ValidateProjector()
		{
			if (!Directory.Exists(StoragePath))
			{
				Directory.CreateDirectory(StoragePath);
			}

			return new LocalFileSystemProjector(StoragePath);
		}

        private TestSchemeRepository ValidateRepository()
        {
            return new TestSchemeRepository(StoragePath);
        }

        protected override string DeriveAccountURI(ISecurityContext owner, string label)
		{
			// Joins with colons, e.g. key id "K1", common name "CN" and label "main" give
			// "testscheme.local:K1:CN:main".
			return String.Join(":", SchemeURI, owner.KeyIdentifier, owner.CommonName, label);
		}

		protected override Task<Account> TryOpenAccount(IAccountEntry entry, AccountOpenParameters p)
		{
			return Task.FromResult<Account>(new TestAccount(entry, p));
		}

		public override Task<ReceiveDecodeResult> TryDecodeReceive(object transfer)
		{
			var result = default(ReceiveDecodeResult);

            // A string is turned into UTF-8 bytes; any other object is cast to byte[] inside the
            // try, so a failing cast is reported like a decoding error.
            if (transfer is String literal) transfer = literal.ToUTF8();

            try
            {
                result = TS4590Converter.TryDecodeReceive(this, (byte[])transfer);
            }
            catch (Exception e)
			{
				Warning(true, "W5069-22: transfer decoding error: " + e.Message, e);

                result = new ReceiveDecodeResult();
                result.Error = e;
            }

			return Task.FromResult(result);
		}

		internal Task<bool> RegistrationCheck(TestAccount account)
		{
            // Registration is judged only by whether Stats finds the ".regstat" file.
            return Task.FromResult(Projector.Stats(GetAccountFileName(account)) != null);
        }

        Task ITS4590Minter.RegisterAccount(TestAccount account)
		{
			using (var stream = Projector.OpenFile(GetAccountFileName(account), FileMode.OpenOrCreate, FileAccess.ReadWrite))
			{
				// Only an empty file gets the "created" line, so registering an account again
				// leaves its file as it is.
				if (stream.Length == 0)
				{
					using (var writer = new StreamWriter(stream))
					{
                        writer.WriteLine("created: " + "#####");
                    }
				}
			}

            return Task.FromResult(0);
		}

		Task<TS4590MintResult> ITS4590Minter.Mint(TestAccount account, VoucherAmount amount)
		{
			var p = new TS4590MintParameters();

			p.AccountURI = account.URI;
			// The account's LastBlockKey becomes the previous block key of the mint request.
			p.PreviousBlockKey = account.LastBlockKey;
			p.Amount = amount;

			return Repository.Mint(p);
		}

		Task<TS4590CoinConsumeResult> ITS4590Minter.ConsumeCoin(TestAccount account, String coin)
		{
			var p = new TS4590CoinParameters(account.URI, coin);

			return Repository.ConsumeCoin(p);
		}

		Task<TS4590CoinInquiryResult> ITS4590Minter.InquireCoin(TestAccount account, String coin)
		{
			var p = new TS4590CoinParameters(account.URI, coin);

			return Repository.InquireCoin(p);
		}

		private String GetAccountFileName(TestAccount account)
		{
			return account.FileName + ".regstat";
        }
	}
}

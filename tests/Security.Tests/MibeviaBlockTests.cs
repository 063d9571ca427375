using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using Common;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Data.Network;
using MIBEVIA.Exceptions;
using MIBEVIA.Security;
using MIBEVIA.Serialization;
using Serialization.BER;
using Xunit;

namespace Security.Tests
{
    using ICredential = MIBEVIA.Security.ICredential;

    public class MibeviaBlockTests
    {
        /// <summary>
        /// Built once for the class; the service certificate carries both minter and validator
        /// kinds.
        /// </summary>
        private static readonly X509Certificate2 AliceCertificate = TestCertificates.Create("CN=alice");
        private static readonly X509Certificate2 ServiceCertificate = TestCertificates.Create("CN=node", ServiceKind.minter | ServiceKind.validator);
        /// <summary>
        /// The account selector is the 32-byte SHA-256 digest of "main".
        /// </summary>
        private static readonly byte[] Selector = "main".ToSHA256();

        private static ICredential Alice => X509Credential.OpenCertificate(AliceCertificate);
        private static ICredential Service => X509Credential.OpenCertificate(ServiceCertificate);

        /// <summary>
        /// Amounts are fractions: Chf(25, 2) is 12.5 CHF.
        /// </summary>
        private static Amount Chf(long numerator, long denominator = 1)
            => new Amount { Unit = "CHF", Numerator = numerator, Denominator = denominator };

        /// <summary>
        /// Each call builds a new, equal block, so digests of separate calls can be compared and
        /// one can be changed without touching another.
        /// </summary>
        private static Block TransferBlock()
            => new Block { Sequence = 4, Previous = Enumerable.Repeat((byte)7, 32).ToArray() }
                .WithRecord(new TransferRecord
                {
                    Vouchers = new List<Amount> { Chf(25, 2) },
                    References = new List<ReferenceElement> { new ReferenceElement { TypeID = ReferenceElement.RefText, TextContent = "lunch" } },
                });

        [Fact]
        public void BlockWithEveryRecordKindRoundTripsThroughDer()
        {
            // Sequence 0 with no Previous; after the round trip Previous is null, not an empty
            // array.
            Block block = new Block { Sequence = 0 }
                .WithRecord(new ManifestRecord
                {
                    PublicKey = Alice.GetSubjectKeyIdentifier(),
                    AccountSelector = Selector,
                    ManifestItems = new List<ManifestItem>
                    {
                        new BailmentDeclaration { AccountNumber = "CH93 0076", AccountOwnerName = "Alice", Institute = "Bank" },
                        new UnitRestriction { SupportedUnits = new List<string> { "CHF", "EUR" } },
                    },
                })
                .WithRecord(TransferBlock().Records[0])
                .WithRecord(new ReceiveRecord
                {
                    Vouchers = new List<Amount> { Chf(10), new Amount { Unit = "EUR", Numerator = 1, Denominator = 3 } },
                    References = new List<ReferenceElement> { new ReferenceElement { TypeID = "1.2.840.113549", BinaryContent = new byte[] { 1, 2, 3 } } },
                })
                .WithSignature(new SignatureFormatter().WithBlockKey(new byte[32]).WithAccountSelector(Selector)
                    .WithSignerCertificate(true).WithTimestamp(DateTime.UtcNow).ComputeSignature(Alice, SignatureKind.Account))
                .WithAttribute(new TransferCoin { Coin = new byte[] { 0x30, 0x00 } });

            byte[] der = BlockSerializerDER.SerializeToArray(block);
            Block back = BlockSerializerDER.DeserializeFromArray(der);
            // Serializing the read-back block must give the same bytes, which checks every field
            // at once.
            Assert.Equal(der, BlockSerializerDER.SerializeToArray(back));

            Assert.Null(back.Previous);
            ManifestRecord manifest = Assert.IsType<ManifestRecord>(back.Records[0]);
            Assert.Equal(Alice.KeyIdentifier, Assert.IsType<SubjectKeyIdentifierData>(manifest.PublicKey).KeyIdentifier);
            Assert.Equal(Selector, manifest.AccountSelector);
            Assert.Equal("Alice", Assert.IsType<BailmentDeclaration>(manifest.ManifestItems[0]).AccountOwnerName);
            Assert.Equal(new[] { "CHF", "EUR" }, Assert.IsType<UnitRestriction>(manifest.ManifestItems[1]).SupportedUnits);
            TransferRecord transfer = Assert.IsType<TransferRecord>(back.Records[1]);
            Assert.Equal((25L, 2L), (transfer.Vouchers[0].Numerator, transfer.Vouchers[0].Denominator));
            Assert.Equal("lunch", transfer.References[0].TextContent);
            ReceiveRecord receive = Assert.IsType<ReceiveRecord>(back.Records[2]);
            Assert.Equal(new[] { "CHF", "EUR" }, receive.Vouchers.Select(a => a.Unit));
            Assert.Equal("1.2.840.113549", receive.References[0].TypeID);
            Assert.Equal(new byte[] { 1, 2, 3 }, receive.References[0].BinaryContent);
            Signature signature = Assert.Single(back.Signatures);
            Assert.Equal(SignatureKind.Account, signature.Kind);
            // With WithSignerCertificate(true) the signature carries the whole certificate rather
            // than its key identifier.
            Assert.Equal(AliceCertificate.RawData, Assert.IsType<X509CredentialData>(signature.SignerPublicKey).Content);
            Assert.Equal(block.Signatures[0].VerifyData, signature.VerifyData);
            Assert.Equal(new byte[] { 0x30, 0x00 }, back.GetAttribute<TransferCoin>().Coin);

            // Blocks stored one after the other read back one at a time.
            MemoryStream stream = new MemoryStream();
            BinaryWriter writer = new BinaryWriter(stream);
            BlockSerializerDER.SerializeToWriter(writer, block);
            BlockSerializerDER.SerializeToWriter(writer, TransferBlock());
            stream.Position = 0;
            BinaryReader reader = new BinaryReader(stream);
            Assert.Equal(der, BlockSerializerDER.SerializeToArray(BlockSerializerDER.DeserializeFromReader(reader)));
            Assert.Equal(4, BlockSerializerDER.DeserializeFromReader(reader).Sequence);
            // The reader stops exactly at the end of the second block, so nothing trailing is left
            // or read past.
            Assert.Equal(stream.Length, stream.Position);

            // A record with an unknown kind is refused.
            BERNode node = VxDerSerializer.EncodeBlock(TransferBlock());
            // Replaces the integer the reader takes as the record kind with 9, which matches no
            // kind.
            node.Nodes[2].Nodes[0].Nodes[0] = BERNode.CreateSignedInteger(9);
            Assert.Throws<BlockSerializerException>(() => BlockSerializerDER.DeserializeFromArray(node.GetOuterBytes()));
        }

        [Fact]
        public void BlockKeyIsTheDigestOfItsSignedPart()
        {
            Block block = TransferBlock();
            byte[] key = block.GetBlockTBSHash();
            // The key equals SHA-256 over the DER of a block that has no signatures or attributes.
            Assert.Equal(SHA256.HashData(BlockSerializerDER.SerializeToArray(TransferBlock())), key);

            // Signatures and attributes are not signed; sequence, previous and records are.
            block.WithSignature(new Signature { Kind = SignatureKind.Validator, SignerPublicKey = Alice.GetSubjectKeyIdentifier(), Timestamp = DateTime.UtcNow, VerifyData = new byte[1] })
                .WithAttribute(new TransferCoin { Coin = new byte[1] });
            Assert.Equal(key, block.GetBlockTBSHash());
            Assert.Equal(key, SecurityConverter.GetBlockTBSHash(block));
            // Extra records enter the digest, not the block.
            var extra = new ReceiveRecord { Vouchers = new List<Amount> { Chf(1) } };
            Assert.NotEqual(key, block.GetBlockTBSHash(extra));
            // Digesting with an extra record is repeatable.
            Assert.Equal(block.GetBlockTBSHash(extra), block.GetBlockTBSHash(extra));
            // The extra record was not added to the block.
            Assert.Equal(key, block.GetBlockTBSHash());
            block.Sequence = 5;
            Assert.NotEqual(key, block.GetBlockTBSHash());
            Block other = TransferBlock();
            ((TransferRecord)other.Records[0]).Vouchers[0].Numerator = 26;
            Assert.NotEqual(key, other.GetBlockTBSHash());
        }

        [Fact]
        public void SignatureVerifiesAfterItsDerRoundTripAndOnlyForWhatWasSigned()
        {
            Block block = TransferBlock();
            Signature signature = new SignatureFormatter().WithBlock(block).WithAccountSelector(Selector)
                .WithTimestamp(DateTime.Now).ComputeSignature(Alice, SignatureKind.Account);
            // Without WithSignerCertificate the signer is named by its key identifier.
            Assert.IsType<SubjectKeyIdentifierData>(signature.SignerPublicKey);
            // Verified after a DER round trip so encoding the signature cannot alter what it
            // covers.
            Signature back = VxDerSerializer.DecodeSignature(BERNode.Parse(VxDerSerializer.EncodeSignature(signature).GetOuterBytes()));

            Assert.True(new SignatureFormatter().WithBlock(block).WithAccountSelector(Selector).VerifySignature(Alice, back));
            // A different selector, a different signer and a changed block each make verification
            // fail.
            Assert.False(new SignatureFormatter().WithBlock(block).WithAccountSelector("other".ToSHA256()).VerifySignature(Alice, back));
            Assert.False(new SignatureFormatter().WithBlock(block).WithAccountSelector(Selector).VerifySignature(Service, back));
            block.Sequence = 5;
            Assert.False(new SignatureFormatter().WithBlock(block).WithAccountSelector(Selector).VerifySignature(Alice, back));

            // Validator signatures commit to the balance, transition signatures to the vouchers.
            List<Amount> balance = new List<Amount> { Chf(3) };
            Signature validator = new SignatureFormatter().WithBlockKey(new byte[32]).WithBalanceAmounts(balance)
                .WithTimestamp(DateTime.UtcNow).ComputeSignature(Service, SignatureKind.Validator);
            Assert.True(new SignatureFormatter().WithBlockKey(new byte[32]).WithBalanceAmounts(balance).VerifySignature(Service, validator));
            Assert.False(new SignatureFormatter().WithBlockKey(new byte[32]).WithBalanceAmounts(new[] { Chf(4) }).VerifySignature(Service, validator));
            // A transition signature cannot be formed without vouchers.
            Assert.Throws<ArgumentException>(() => new SignatureFormatter().WithBlockKey(new byte[32])
                .WithTimestamp(DateTime.UtcNow).ComputeSignature(Service, SignatureKind.MinterTransition));

            // A minter coin signature cannot be formed without a timestamp.
            Assert.Throws<ArgumentException>(() => new SignatureFormatter().WithBlock(block).ComputeSignature(Alice, SignatureKind.MinterCoin));
            Signature late = new SignatureFormatter().WithBlock(block).WithTimestamp(DateTime.UtcNow.AddYears(2)).ComputeSignature(Alice, SignatureKind.MinterCoin);
            // A signing time two years ahead makes verification throw rather than return false.
            Assert.Throws<SignatureException>(() => new SignatureFormatter().WithBlock(block).VerifySignature(Alice, late));
        }

        [Fact]
        public void SigningTimeIsCheckedInUtcOnHostsAheadOfUtc()
        {
            // TZ is set for the run and restored; ClearCachedData makes TimeZoneInfo read the new
            // zone.
            string tz = Environment.GetEnvironmentVariable("TZ");
            try
            {
                Environment.SetEnvironmentVariable("TZ", "Asia/Tokyo");
                TimeZoneInfo.ClearCachedData();
                // A certificate made just now signs at once; its local NotBefore is 9 hours ahead.
                CertificateRequest request = new CertificateRequest("CN=fresh", RSA.Create(2048), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
                // NotBefore lies two seconds back in UTC; compared in local time it would fall
                // after the UTC signing time and verification would fail.
                ICredential fresh = X509Credential.OpenCertificate(request.CreateSelfSigned(DateTimeOffset.UtcNow.AddSeconds(-2), DateTimeOffset.UtcNow.AddDays(1)));
                Signature signature = new SignatureFormatter().WithBlockKey(new byte[32]).WithTimestamp(DateTime.UtcNow).ComputeSignature(fresh, SignatureKind.MinterCoin);
                Signature back = VxDerSerializer.DecodeSignature(BERNode.Parse(VxDerSerializer.EncodeSignature(signature).GetOuterBytes()));
                Assert.True(new SignatureFormatter().WithBlockKey(new byte[32]).VerifySignature(fresh, back));
            }
            finally
            {
                Environment.SetEnvironmentVariable("TZ", tz);
                TimeZoneInfo.ClearCachedData();
            }
        }

        /// <summary>
        /// A selector is given only for account signatures.
        /// </summary>
        private static Signature Sign(Block block, SignatureKind kind, ICredential signer, IEnumerable<Amount> balance = null)
            => new SignatureFormatter().WithBlock(block).WithAccountSelector(kind == SignatureKind.Account ? Selector : null)
                .WithBalanceAmounts(balance).WithTimestamp(DateTime.UtcNow).ComputeSignature(signer, kind);

        /// <summary>
        /// The lookup turns a signature's key data into a credential; Alice is supplied as the
        /// account owner.
        /// </summary>
        private static Task<BlockSignatureStatus> Check(Block block, BlockValidationMode mode, IEnumerable<Amount> balance = null)
            => new BlockSignatureValidator(c => Task.FromResult(c.GetCredential()), mode)
                .WithCredential(Alice)
                .WithBalanceAmounts(balance)
                .WithBlock(block)
                .VerifySignatures();

        [Fact]
        public async Task BlockSignatureSetIsCheckedAgainstTheRulesOfItsRecords()
        {
            List<Amount> balance = new List<Amount> { Chf(20) };
            Block block = TransferBlock();
            Signature account = Sign(block, SignatureKind.Account, Alice);
            // Services sign with their certificate in the signature, found through the lookup.
            Signature validator = new SignatureFormatter().WithBlock(block).WithBalanceAmounts(balance).WithSignerCertificate(true)
                .WithTimestamp(DateTime.UtcNow).ComputeSignature(Service, SignatureKind.Validator);
            Signature minter = new SignatureFormatter().WithBlock(block).WithSignerCertificate(true)
                .WithTimestamp(DateTime.UtcNow).ComputeSignature(Service, SignatureKind.MinterCoin);

            block.WithSignatures(new[] { account, validator, minter });
            BlockSignatureStatus accepted = await Check(block, BlockValidationMode.AccountBook, balance);
            Assert.True(accepted.IsValid);
            Assert.Null(accepted.Error);
            // One account, one validator and one minter coin signature are counted.
            Assert.Equal((true, 1, 1), (accepted.IsAccountSignaturePresent, accepted.NumberOfValidatorSignatures, accepted.GetSignerCount(SignatureKind.MinterCoin)));

            // Without the minter's signature the transfer is refused, except to a validator, who
            // signs before the minter does.
            Block unminted = TransferBlock().WithSignatures(new[] { account, validator });
            BlockSignatureStatus rejected = await Check(unminted, BlockValidationMode.AccountBook, balance);
            Assert.False(rejected.IsValid);
            Assert.Contains("E5064-30", rejected.Error.Message);
            // With only the account signature, LAST mode accepts the block and VALIDATION mode
            // refuses it.
            Assert.True((await Check(TransferBlock().WithSignature(account), BlockValidationMode.LAST)).IsValid);
            Assert.False((await Check(TransferBlock().WithSignature(account), BlockValidationMode.VALIDATION)).IsValid);

            // A signature over another balance does not count, and the account signature is always required.
            BlockSignatureStatus wrongbalance = await Check(block, BlockValidationMode.AccountBook, new[] { Chf(1) });
            // The validator signed a balance of 20 CHF, so against 1 CHF it is not counted.
            Assert.Equal((false, 0), (wrongbalance.IsValid, wrongbalance.NumberOfValidatorSignatures));
            Block manifest = new Block { Sequence = 0 }.WithRecord(new ManifestRecord { PublicKey = Alice.GetSubjectKeyIdentifier(), AccountSelector = Selector });
            manifest.WithSignature(new SignatureFormatter().WithBlock(manifest).WithSignerCertificate(true).WithTimestamp(DateTime.UtcNow)
                .ComputeSignature(Service, SignatureKind.MinterAccountRegistration));
            // A registration signed only by the minter is refused for the missing account
            // signature.
            BlockSignatureStatus unsigned = await Check(manifest, BlockValidationMode.AccountBook);
            Assert.False(unsigned.IsValid);
            Assert.Contains("E5064-32", unsigned.Error.Message);
            manifest.WithSignature(Sign(manifest, SignatureKind.Account, Alice));
            Assert.True((await Check(manifest, BlockValidationMode.AccountBook)).IsValid);
        }
    }
}

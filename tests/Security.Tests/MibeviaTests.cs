using System.Formats.Asn1;
using System.Globalization;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Common;
using MIBEVIA.Converters;
using MIBEVIA.Data;
using MIBEVIA.Data.Abstract;
using MIBEVIA.Data.Coins;
using MIBEVIA.Data.Consensus;
using MIBEVIA.Data.Credentials;
using MIBEVIA.Data.Manifest;
using MIBEVIA.Data.Network;
using MIBEVIA.Messages;
using MIBEVIA.Messages.Abstract;
using MIBEVIA.Security;
using MIBEVIA.Serialization;
using MIBEVIA.Services;
using Serialization.BER;
using Xunit;
using Record = MIBEVIA.Data.Abstract.Record;

namespace Security.Tests
{
    using ICredential = MIBEVIA.Security.ICredential;

    public class MibeviaTests
    {
        /// <summary>
        /// The certificates are static, so their key identifiers stay the same across the tests of
        /// this class.
        /// </summary>
        private static readonly X509Certificate2 AliceCertificate = TestCertificates.Create("CN=alice");
        private static readonly X509Certificate2 ValidatorCertificate = TestCertificates.Create("CN=validator", ServiceKind.validator);
        private const string SchemeURI = "https://mibevia.example/";

        /// <summary>
        /// The denominator defaults to 1 for whole amounts.
        /// </summary>
        private static Amount Chf(long numerator, long denominator = 1)
            => new Amount { Unit = "CHF", Numerator = numerator, Denominator = denominator };

        [Fact]
        public void CredentialsCarryKeyIdentifierAndServiceKind()
        {
            ICredential alice = X509Credential.OpenCertificate(AliceCertificate);
            // Key identifier = SHA-1 of the DER SubjectPublicKeyInfo.
            Assert.Equal(SHA1.HashData(AliceCertificate.PublicKey.ExportSubjectPublicKeyInfo()), alice.KeyIdentifier);
            Assert.Equal(("CN=alice", ServiceKind.unspecified), (alice.DisplayName, alice.ServiceKind));
            Assert.Equal(ServiceKind.minter, X509Credential.OpenCertificate(AliceCertificate, ServiceKind.minter).ServiceKind);
            // The certificate's extension wins over the kind given.
            ICredential validator = X509Credential.LoadCredential(X509Credential.OpenCertificate(ValidatorCertificate).ToBase64());
            Assert.Equal(ServiceKind.validator, validator.ServiceKind);
            // The certificate's extension overrides the minter kind passed in.
            Assert.Equal(ServiceKind.validator, X509Credential.OpenCertificate(ValidatorCertificate, ServiceKind.minter).ServiceKind);
            Assert.Null(AliceCertificate.GetServiceKindExtension());
            Assert.Equal(ServiceKind.validator, ValidatorCertificate.GetServiceKindExtension().ServiceKind);

            // Credential data: the whole certificate or its key identifier, both matching.
            CredentialData full = alice.GetCredentialData();
            Assert.Equal(AliceCertificate.RawData, Assert.IsType<X509CredentialData>(full).Content);
            SubjectKeyIdentifierData keyid = alice.GetSubjectKeyIdentifier();
            Assert.Equal(alice.KeyIdentifier, keyid.KeyIdentifier);
            Assert.Equal(alice.KeyIdentifier, full.GetKeyIdentifier());
            Assert.Equal(alice.KeyIdentifier, full.GetCredential().KeyIdentifier);
            Assert.True(alice.Match(full) && alice.Match(keyid));
            // The validator has a different key, so neither form matches.
            Assert.False(validator.Match(full) || validator.Match(keyid));
            Assert.Same(AliceCertificate, alice.GetCertificate());
            // A key identifier alone cannot rebuild a credential.
            Assert.Throws<NotSupportedException>(() => keyid.GetCredential());

            // The extension holds the kind's name as a DER UTF8String, read without regard to case.
            Assert.Equal(BERNode.CreateUTF8String("validator").GetOuterBytes(), new ServiceKindExtension(ServiceKind.validator, false).RawData);
            Assert.Equal(ServiceKind.minter, new ServiceKindExtension(BERNode.CreateUTF8String("MINTER").GetOuterBytes(), false).ServiceKind);
            // An unknown name maps to unspecified rather than throwing.
            Assert.Equal(ServiceKind.unspecified, new ServiceKindExtension(BERNode.CreateUTF8String("broker").GetOuterBytes(), false).ServiceKind);
        }

        [Fact]
        public void CoinTokenAndPayloadAndAccountIdentifiers()
        {
            byte[] secret = SecurityConverter.CreateRandomBytes(32);
            byte[] senderblockkey = SecurityConverter.CreateRandomBytes(32);
            byte[] mintertoken = SecurityConverter.CreateRandomBytes(32);

            // The coin token is SEQUENCE { OCTET STRING sender secret, OCTET STRING minter token }.
            byte[] coin = CoinComputations.EncodeTransferCoin(secret, mintertoken);
            AsnReader token = new AsnReader(coin, AsnEncodingRules.DER).ReadSequence();
            Assert.Equal(secret, token.ReadOctetString());
            Assert.Equal(mintertoken, token.ReadOctetString());
            CoinTransferToken decoded = CoinComputations.DecodeTransferCoin(coin);
            Assert.Equal(secret, decoded.SenderSecret);
            Assert.Equal(mintertoken, decoded.MinterToken);

            TransferRecord record = new TransferRecord
            {
                Vouchers = new List<Amount> { Chf(5, 2) },
                References = new List<ReferenceElement> { new ReferenceElement { TypeID = ReferenceElement.RefText, TextContent = "gift" } },
            };
            byte[] payload = CoinComputations.EncryptCoinPayload(secret, senderblockkey, record);
            CoinPayload back = CoinComputations.DecryptCoinPayload(secret, senderblockkey, payload);
            Assert.Equal((5L, 2L), (back.Vouchers[0].Numerator, back.Vouchers[0].Denominator));
            Assert.Equal("gift", back.References[0].TextContent);
            // Decrypting with a different block key throws.
            Assert.ThrowsAny<Exception>(() => CoinComputations.DecryptCoinPayload(secret, mintertoken, payload));

            byte[] digest = record.Vouchers.ComputeDigestOfAmounts();
            byte[] sendertoken = CoinComputations.GetSenderCoinToken(secret, senderblockkey, digest);
            // Token = SHA-256("coin:stoken:" ‖ secret ‖ sender block key ‖ amount digest).
            Assert.Equal(SHA256.HashData("coin:stoken:".ToUTF8().Concat(secret, senderblockkey, digest)), sendertoken);
            // A different amount digest gives a different token, which ties the token to the
            // amounts.
            Assert.NotEqual(sendertoken, CoinComputations.GetSenderCoinToken(secret, senderblockkey, new byte[32]));
            Assert.Equal(SHA256.HashData((SchemeURI + ":coin").ToUTF8().Concat(mintertoken)), CoinComputations.GetCoinConsensusKey(SchemeURI, mintertoken));

            // Account id = SHA-256 of SEQUENCE { UTF8String scheme, OCTET STRING key id, OCTET STRING selector }.
            ICredential alice = X509Credential.OpenCertificate(AliceCertificate);
            AsnWriter writer = new AsnWriter(AsnEncodingRules.DER);
            using (writer.PushSequence())
            {
                writer.WriteCharacterString(UniversalTagNumber.UTF8String, SchemeURI);
                writer.WriteOctetString(alice.KeyIdentifier);
                // The selector is the SHA-256 of the label text, not the label itself.
                writer.WriteOctetString(SHA256.HashData("main".ToUTF8()));
            }
            byte[] account = AccountComputations.ComputeAccountIdentifier(SchemeURI, alice, "main");
            Assert.Equal(SHA256.HashData(writer.Encode()), account);
            Assert.NotEqual(account, AccountComputations.ComputeAccountIdentifier(SchemeURI, alice, "second"));
            // Key = SHA-256(usage byte ‖ account id), so each usage yields a distinct key for the
            // same account.
            Assert.Equal(SHA256.HashData(new byte[] { (byte)ConsensusKeyUsage.Registration }.Concat(account)), account.GetAccountConsensusKey(ConsensusKeyUsage.Registration));
            // Each of these three calls breaks exactly one rule: a 19-byte key identifier, a
            // 33-byte selector, a null scheme.
            Assert.Throws<ArgumentException>(() => AccountComputations.ComputeAccountIdentifier(SchemeURI, new byte[19], new byte[1]));
            Assert.Throws<ArgumentException>(() => AccountComputations.ComputeAccountIdentifier(SchemeURI, new byte[20], new byte[33]));
            Assert.Throws<ArgumentException>(() => AccountComputations.ComputeAccountIdentifier(null, new byte[20], new byte[1]));
        }

        [Fact]
        public void AmountsParseReduceAndDigestInOrder()
        {
            // The culture is restored in finally so that later code on this thread keeps its
            // culture.
            CultureInfo culture = CultureInfo.CurrentCulture;
            try
            {
                // A comma-decimal culture does not change how the text reads.
                CultureInfo.CurrentCulture = CultureInfo.GetCultureInfo("de-DE");
                Amount amount = AmountConverter.Parse("usd 2.53");
                // "2.53" gives 253/100, and the unit keeps its case.
                Assert.Equal(("usd", 253L, 100L), (amount.Unit, amount.Numerator, amount.Denominator));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
            Amount ten = AmountConverter.ParseWithUnit("CHF", "10");
            Assert.Equal((10L, 1L), (ten.Numerator, ten.Denominator));
            // 2.5 reduces to 5/2, and zero becomes 0/1.
            Assert.Equal((5L, 2L), AmountConverter.DecimalToRational(2.5m));
            Assert.Equal((0L, 1L), AmountConverter.DecimalToRational(0m));
            // 0.0001 is the finest step allowed, so 2.00005 with five decimals is refused.
            Assert.Equal((1L, 10000L), AmountConverter.DecimalToRational(0.0001m));
            Assert.Throws<ArgumentException>(() => AmountConverter.DecimalToRational(2.00005m));
            Assert.Throws<ArgumentException>(() => AmountConverter.Parse("CHF"));
            // A negative amount is refused.
            Assert.Throws<ArgumentException>(() => AmountConverter.Parse("CHF -5"));
            // The result is positive even though one input is negative.
            Assert.Equal(6L, AmountConverter.GCD(-18, 24));

            // The digest is over the SET OF in list order.
            List<Amount> amounts = new List<Amount> { Chf(1), new Amount { Unit = "EUR", Numerator = 1, Denominator = 3 } };
            byte[] digest = amounts.ComputeDigestOfAmounts();
            Assert.Equal(SHA256.HashData(VxDerSerializer.EncodeAmounts(amounts).GetOuterBytes()), digest);
            // List order is kept rather than sorted, so swapping the two amounts changes the
            // digest.
            Assert.NotEqual(digest, new[] { amounts[1], amounts[0] }.ComputeDigestOfAmounts());
            // A clone has the same digest as the original.
            Assert.Equal(digest, amounts.Clone().ComputeDigestOfAmounts());

            // Receives add and transfers subtract, in exact fractions.
            BalanceAccumulator balance = new BalanceAccumulator().WithRecords(new Record[]
            {
                new ReceiveRecord { Vouchers = new List<Amount> { Chf(10) } },
                new TransferRecord { Vouchers = new List<Amount> { Chf(5, 2), Chf(1, 6) } },
                new ManifestRecord(),
            });
            Amount left = Assert.Single(balance.Amounts);
            // 10 − 5/2 − 1/6 = 60/6 − 15/6 − 1/6 = 44/6 = 22/3. The manifest record adds nothing.
            Assert.Equal((22L, 3L), (left.Numerator, left.Denominator));
        }

        [Fact]
        public void TransferDecodesFromEachOfItsForms()
        {
            // 0xFB 0xFF give '+' and '/' in standard Base64, which a link must not carry.
            byte[] coin = CoinComputations.EncodeTransferCoin(new byte[] { 0xFB, 0xFF, 1 }, new byte[32]);
            TransferMessage message = new TransferMessage
            {
                Coin = coin,
                Vouchers = new List<Amount> { Chf(10) },
                References = new List<ReferenceElement> { new ReferenceElement { TypeID = ReferenceElement.RefText, TextContent = "lunch" } },
                BlockIdentifier = Enumerable.Range(0, 32).Select(i => (byte)(0xF0 + i % 16)).ToArray(),
            };
            byte[] der = VxDerSerializer.EncodeTransfer(message).GetOuterBytes();
            // InsertLineBreaks splits the Base64 every 76 characters, so the decoder has to skip
            // the line breaks.
            string text = "-- BEGIN TRANSFER --\n" + Convert.ToBase64String(der, Base64FormattingOptions.InsertLineBreaks) + "\n-- END TRANSFER";
            string link = TransferDecoder.EncodeBrowserURI(SchemeURI, "transfer", der);
            string app = TransferDecoder.EncodeApplicationURI("transfer", der);
            Assert.StartsWith("vx:transfer:", app);
            foreach (byte[] form in new[] { der, text.ToUTF8(), Encoding.ASCII.GetBytes(link), Encoding.ASCII.GetBytes(app) })
            {
                TransferMessage back = TransferDecoder.TryDecodeTransferMessage(form);
                // Each form is re-encoded and compared byte for byte, so every form must yield the
                // same message.
                Assert.Equal(der, VxDerSerializer.EncodeTransfer(back).GetOuterBytes());
                Assert.Equal("lunch", back.References[0].TextContent);
            }

            // A coin link carries the coin token alone.
            string coinlink = TransferDecoder.EncodeBrowserURI(SchemeURI, "coin", coin);
            Assert.StartsWith(SchemeURI + "?coin=", coinlink);
            TransferMessage bycoin = TransferDecoder.TryDecodeTransferMessage(Encoding.ASCII.GetBytes(coinlink));
            Assert.Equal(coin, bycoin.Coin);
            // A coin link carries no vouchers.
            Assert.Null(bycoin.Vouchers);

            Assert.Throws<ArgumentException>(() => TransferDecoder.TryDecodeTransferMessage(new byte[] { 0x30, 0 }));
            Assert.Throws<ArgumentException>(() => TransferDecoder.TryDecodeTransferMessage(Encoding.ASCII.GetBytes("ftp://x/y")));
            Assert.Throws<ArgumentException>(() => TransferDecoder.TryDecodeTransferMessage(Encoding.ASCII.GetBytes(SchemeURI + "?other=AA")));
            Assert.Throws<ArgumentException>(() => TransferDecoder.TryDecodeTransferMessage(Encoding.ASCII.GetBytes("vy:transfer:AA")));
            // This input is refused with ApplicationException, not ArgumentException.
            Assert.Throws<ApplicationException>(() => TransferDecoder.TryDecodeTransferMessage(new byte[] { 0x30, 0x09, 4, 1, 0, 0, 0 }));
        }

        [Fact]
        public async Task EndpointResolvesToAddressAndPort()
        {
            string local = await NetworkConverter.ConvertEndpointURI("cubenet:localhost:4800");
            Assert.EndsWith(":4800", local);
            Assert.True(IPAddress.IsLoopback(IPAddress.Parse(local.Substring(0, local.LastIndexOf(':')))));
            // With no port given, 4713 is used.
            Assert.EndsWith(":4713", await NetworkConverter.ConvertEndpointURI("cubenet:localhost"));
            Assert.Equal("127.0.0.1:4713", await NetworkConverter.ConvertEndpointURI("cubenet:127.0.0.1"));
            await Assert.ThrowsAsync<ApplicationException>(() => NetworkConverter.ConvertEndpointURI("crrp:localhost"));
            // With true passed, a name that cannot be resolved yields null instead of throwing.
            Assert.Null(await NetworkConverter.ConvertEndpointURI("cubenet:local_host", true));
        }

        [Fact]
        public void MessagesAndAttachmentsRoundTripPolymorphically()
        {
            ICredential alice = X509Credential.OpenCertificate(AliceCertificate);
            JoinRequest join = new JoinRequest
            {
                First = new byte[32],
                ManifestItems = new List<ManifestItem> { new UnitRestriction { SupportedUnits = new List<string> { "CHF" } } },
                Signatures = new List<Signature>
                {
                    new SignatureFormatter().WithBlockKey(new byte[32]).WithAccountSelector(new byte[] { 1 })
                        .WithTimestamp(DateTime.UtcNow).ComputeSignature(alice, SignatureKind.Account),
                },
            };
            MemoryStream stream = new MemoryStream();
            MessageSerializer.Instance.SerializeToStream(stream, join);
            stream.Position = 0;
            // The message is read as its base type and comes back as its concrete type.
            JoinRequest back = Assert.IsType<JoinRequest>(MessageSerializer.Instance.DeserializeFromStream<ServiceRequest>(stream));
            Assert.Equal(new[] { "CHF" }, Assert.IsType<UnitRestriction>(back.ManifestItems[0]).SupportedUnits);
            Signature signature = back.Signatures[0];
            // Without WithSignerCertificate, the signer comes back as a key identifier only, not
            // as the whole certificate.
            Assert.Equal(alice.KeyIdentifier, Assert.IsType<SubjectKeyIdentifierData>(signature.SignerPublicKey).KeyIdentifier);
            Assert.Equal(join.Signatures[0].Timestamp, signature.Timestamp);
            // Verification needs the same block key and selector the signature was made with.
            Assert.True(new SignatureFormatter().WithBlockKey(new byte[32]).WithAccountSelector(new byte[] { 1 }).VerifySignature(alice, signature));

            ValidationRequest validation = new ValidationRequest
            {
                Blocks = new List<Block> { new Block { Sequence = 1 }.WithRecord(new ReceiveRecord { Vouchers = new List<Amount> { Chf(3) } }).WithAttribute(new TransferCoin { Coin = new byte[] { 9 } }) },
            };
            ValidationRequest vback = MessageSerializer.Instance.DeserializeFromBuffer<ValidationRequest>(MessageSerializer.Instance.SerializeToArray(validation));
            Assert.Equal(3L, Assert.IsType<ReceiveRecord>(vback.Blocks[0].Records[0]).Vouchers[0].Numerator);
            Assert.Equal(new byte[] { 9 }, vback.Blocks[0].GetAttribute<TransferCoin>().Coin);
            Assert.Equal("E0000-01", Assert.IsType<ErrorIndication>(MessageSerializer.Instance.DeserializeFromBuffer<ServiceResponse>(
                MessageSerializer.Instance.SerializeToArray(new ErrorIndication { ErrorMessage = "E0000-01" }))).ErrorMessage);

            AttachmentSerializer attachments = new AttachmentSerializer();
            CoinInFlight inflight = new CoinInFlight { MinterToken = new byte[] { 1, 2 }, SenderToken = new byte[] { 3 } };
            byte[] bytes = attachments.SerializeToArray(new AccountState { LastBlockSequence = 7, LastMintedCoin = inflight });
            AccountState state = Assert.IsType<AccountState>(attachments.DeserializeFromBuffer<ConsensusAttachment>(bytes));
            Assert.Equal(7L, state.LastBlockSequence);
            Assert.Equal(new byte[] { 1, 2 }, state.LastMintedCoin.MinterToken);
            Assert.IsType<CoinInFlight>(attachments.DeserializeFromBuffer<CoinAttachment>(attachments.SerializeToArray(inflight)));

            // Each serializer refuses the types its map does not list, writing or reading.
            Exception[] refused =
            {
                Xunit.Record.Exception(() => attachments.SerializeToArray(join)),
                Xunit.Record.Exception(() => MessageSerializer.Instance.SerializeToArray(new ClientBindingStatus())),
                Xunit.Record.Exception(() => attachments.DeserializeFromBuffer<object>(MessageSerializer.Instance.SerializeToArray(join))),
                Xunit.Record.Exception(() => MessageSerializer.Instance.DeserializeFromBuffer<ServiceRequest>(bytes)),
            };
            // Some refusals come wrapped, hence InnerException ?? x. The first eight characters
            // are the code: -14 when writing, -15 when reading.
            Assert.Equal(new[] { "E5306-14", "E5306-14", "E5306-15", "E5306-15" }, refused.Select(x => (x.InnerException ?? x).Message.Substring(0, 8)));
        }
    }
}

using System.Formats.Asn1;
using Serialization.BER;
using TagClass = Serialization.BER.TagClass;
using Xunit;

namespace Security.Tests
{
    public class BerTests
    {
        private static (Tag tag, int length) Decode(byte[] data)
        {
            int p = 0;
            return X690Parser.DecodeTagAndLength(() => data[p++]);
        }

        private static byte[] Encode(Tag tag, int length)
        {
            List<byte> output = new List<byte>();
            X690Parser.EncodeTagAndLength(tag, length, output.AddRange);
            return output.ToArray();
        }

        [Fact]
        public void TagAndLengthRoundTripInShortAndLongForm()
        {
            Assert.Equal(new byte[] { 0x30, 0x05 }, Encode(UniversalTags.SEQUENCE, 5));
            Assert.Equal(new byte[] { 0x04, 0x81, 0xC8 }, Encode(UniversalTags.OCTET_STRING, 200));
            Assert.Equal(new byte[] { 0x04, 0x82, 0x01, 0x2C }, Encode(UniversalTags.OCTET_STRING, 300));
            // A tag number above 30 takes base-128 octets after the first.
            X690Tag high = new X690Tag(TagClass.APPLICATION, true, 300);
            Assert.Equal(new byte[] { 0x7F, 0x82, 0x2C, 0x00 }, Encode(high, 0));

            var (tag, length) = Decode(new byte[] { 0x04, 0x82, 0x01, 0x2C });
            Assert.True(tag == UniversalTags.OCTET_STRING);
            Assert.Equal(300, length);
            (tag, length) = Decode(new byte[] { 0x7F, 0x82, 0x2C, 0x81, 0xC8 });
            Assert.True(tag == high);
            Assert.Equal((TagClass.APPLICATION, true, 300), (tag.Class, tag.IsConstructed, tag.Number));
            Assert.Equal(200, length);
            Assert.True(Decode(new byte[] { 0xA1, 0x00 }).tag == UniversalTags.CS1C);
            Assert.False(Decode(new byte[] { 0x81, 0x00 }).tag == UniversalTags.CS1C);
            // The indefinite form is refused.
            Assert.Throws<NotSupportedException>(() => Decode(new byte[] { 0x30, 0x80 }));
        }

        [Fact]
        public void BuiltTreeIsDerAndParsesBack()
        {
            DateTime time = new DateTime(2024, 6, 11, 8, 30, 15, DateTimeKind.Utc).AddTicks(1234500);
            BERNode tree = BERNode.CreateSequence(
                BERNode.CreateSignedInteger(-129),
                BERNode.CreateSignedInteger(128),
                BERNode.CreateUTF8String("Zürich"),
                BERNode.CreateObjectIdentifier("1.3.6.1.4.1.64584.5083.1.4"),
                BERNode.CreateGeneralizedTime(time),
                BERNode.CreateContextSpecificValue(0, new byte[] { 1, 2 }),
                BERNode.CreateContextSpecific(1, BERNode.CreateOctetString(new byte[300])),
                BERNode.CreateSetOf(BERNode.CreateIA5String("b"), BERNode.CreateIA5String("a")));
            byte[] der = tree.GetOuterBytes();

            // An independent DER reader accepts the octets and reads the same values.
            AsnReader seq = new AsnReader(der, AsnEncodingRules.DER).ReadSequence();
            Assert.Equal(-129, (int)seq.ReadInteger());
            Assert.Equal(128, (int)seq.ReadInteger());
            Assert.Equal("Zürich", seq.ReadCharacterString(UniversalTagNumber.UTF8String));
            Assert.Equal("1.3.6.1.4.1.64584.5083.1.4", seq.ReadObjectIdentifier());
            Assert.Equal(time, seq.ReadGeneralizedTime().UtcDateTime);
            Assert.Equal(new byte[] { 1, 2 }, seq.ReadOctetString(new Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 0)));
            Assert.Equal(300, seq.ReadSequence(new Asn1Tag(System.Formats.Asn1.TagClass.ContextSpecific, 1)).ReadOctetString().Length);
            // The SET OF keeps the order it was built in, unsorted.
            AsnReader set = seq.ReadSetOf(skipSortOrderValidation: true);
            Assert.Equal("b", set.ReadCharacterString(UniversalTagNumber.IA5String));

            BERNode parsed = BERNode.Parse(der);
            Assert.True(parsed.Tag == UniversalTags.SEQUENCE);
            Assert.Equal(8, parsed.Nodes.Count);
            Assert.Equal(-129, parsed.Nodes[0].GetInt32());
            Assert.Equal(128L, parsed.Nodes[1].GetInt64());
            Assert.Equal("Zürich", parsed.Nodes[2].GetUTF8String());
            Assert.Equal("1.3.6.1.4.1.64584.5083.1.4", parsed.Nodes[3].GetObjectIdentifier().ToString());
            Assert.Equal(time, parsed.Nodes[4].GetGeneralizedTime());
            Assert.True(parsed.Nodes[5].Tag == UniversalTags.CS0P);
            Assert.Equal(300, parsed.Nodes[6].Nodes[0].Value.Length);
            Assert.Equal(new[] { "b", "a" }, parsed.Nodes[7].Nodes.Select(n => n.GetUTF8String()));
            Assert.Equal(der, parsed.GetOuterBytes());
        }

        [Fact]
        public void ParseRefusesBrokenDataAndGettersRefuseWrongElements()
        {
            byte[] der = BERNode.CreateSequence(BERNode.CreateOctetString(new byte[10])).GetOuterBytes();
            Assert.Throws<FormatException>(() => BERNode.Parse(der.Take(der.Length - 1).ToArray()));
            Assert.Throws<FormatException>(() => BERNode.Parse(der.Concat(new byte[] { 0x05, 0x00 }).ToArray()));
            Assert.Throws<FormatException>(() => BERNode.Parse(new byte[0]));
            // The indefinite length form is refused, not read as a length running to the end.
            Assert.StartsWith("E5309-01:", Assert.Throws<NotSupportedException>(() => BERNode.Parse(new byte[] { 0x30, 0x80, 0x04, 0x00, 0x00, 0x00 })).Message);

            // A text getter on anything but a text element is refused, so a constructed [0] does
            // not read as a string.
            Assert.Throws<FormatException>(() => BERNode.CreateOctetString(new byte[] { 0x41 }).GetUTF8String());
            Assert.Throws<FormatException>(() => BERNode.CreateContextSpecific(0).GetUTF8String());
            Assert.Throws<FormatException>(() => BERNode.CreateSequence().GetInt64());
            Assert.Throws<OverflowException>(() => BERNode.CreateSignedInteger(long.MaxValue).GetInt32());
        }

        [Fact]
        public void PrettyPrintShowsEachElementByItsFormat()
        {
            BERNode tree = BERNode.CreateSequence(
                BERNode.CreateSignedInteger(258),
                BERNode.CreateUTF8String("a\nb"),
                BERNode.CreateObjectIdentifier("2.5.4.3"),
                BERNode.CreateContextSpecific(2, BERNode.CreateOctetString(new byte[] { 0xAB })));
            string text = BERNode.Parse(tree.GetOuterBytes()).ToPrettyString();
            Assert.Equal(
                "SEQUENCE {\n"
                + " INTEGER".PadRight(40) + "0102\n"
                + " UTF8String".PadRight(40) + "a b\n"
                + " OBJECT_IDENTIFIER".PadRight(40) + "2.5.4.3\n"
                + " [2] {\n"
                + "  OCTET_STRING".PadRight(40) + "AB\n"
                + " }\n"
                + "}\n",
                text);
            Assert.Equal(text, Utility.BerPrettyPrint(tree));
            // The default width never breaks the line.
            Assert.Equal("010203", Utility.BinaryToHex(new byte[] { 1, 2, 3 }));
        }
    }
}

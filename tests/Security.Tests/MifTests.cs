using MIF;
using MIF.Data;
using MIF.Serialization;
using Xunit;

namespace Security.Tests
{
    public class MifTests
    {
        [Fact]
        public void QueryPathParsesIntoSegments()
        {
            Assert.Equal(new[] { "a", "b", "c" }, MIQueryParser.Parse("a/b/c").Path.Select(s => s.Name));
            // A path of only whitespace yields no segments.
            Assert.Empty(MIQueryParser.Parse(" ").Path);
            Assert.Equal(new[] { "x", "y" }, MIQueryParser.FromSegments(new[] { "x", "y" }).Path.Select(s => s.Name));
            Assert.Equal(new[] { "p", "q" }, new MIQuery().WithSegment("p").WithSegment("q").Path.Select(s => s.Name));
        }

        [Fact]
        public void ResultCollectsRecordSetsAndNestedResults()
        {
            MIRecordSet set = new MIRecordSet();
            MIResult inner = new MIResult().WithErrorMessage("E0000-01: failed");
            // A null record set is not added. A null error message leaves ErrorMessage null.
            MIResult result = new MIResult()
                .WithRecordSet(set)
                .WithRecordSet(null)
                .WithErrorMessage(null)
                .WithNestedResult(inner)
                .WithNestedResults(new[] { new MIResult(), new MIResult() });
            Assert.Same(set, Assert.Single(result.RecordSets));
            Assert.Null(result.ErrorMessage);
            // One nested result plus two more makes three, kept in the order they were added.
            Assert.Equal(3, result.Results.Count);
            Assert.Equal("E0000-01: failed", result.Results[0].ErrorMessage);
        }

        [Fact]
        public void BitmapSetsAndReadsBitsSevenToAByte()
        {
            MIBitmap map = new MIBitmap();
            // Each byte holds seven bits in its low bits. Its high bit 0x80 is set on every byte
            // but the last. Bit 0 gives 0x01|0x80 = 0x81. Bit 9 is byte 1, bit 2: 0x04|0x80 =
            // 0x84. Bit 20 is byte 2, bit 6: 0x40, and it is the last byte.
            map[0] = true;
            map[9] = true;
            map[20] = true;
            Assert.Equal(new byte[] { 0x81, 0x84, 0x40 }, map.GetBytes());
            Assert.True(map[9]);
            Assert.False(map[8]);
            // Reading past the stored bytes gives false, not an exception.
            Assert.False(map[100]);
            map[9] = false;
            // Clearing bit 9 leaves byte 1 as 0x80, since the byte is still followed by another.
            Assert.Equal(new byte[] { 0x81, 0x80, 0x40 }, map.GetBytes());
            Assert.True(new MIBitmap(new List<byte> { 0x81, 0x84, 0x40 })[20]);
        }
    }
}

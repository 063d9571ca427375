/*
 * Converts Block values to and from DER bytes, with VxDerSerializer mapping between blocks and BER
 * node trees. Writing emits the whole encoded element. Reading from a stream takes one tag-length
 * header, rebuilds it in front of the content bytes, and hands the complete element to the array
 * decoder. The array decoder logs decoding failures before rethrowing them.
 */
namespace MIBEVIA.Serialization
{
    using global::Serialization.BER;
    using MIBEVIA.Data;
    using Common;

    /// <summary>
    /// Provides serialization for the Block type.
    /// </summary>
    public static class BlockSerializerDER
    {
        public static byte[] SerializeToArray(Block block)
        {
            var node = VxDerSerializer.EncodeBlock(block);
            return node.GetOuterBytes();
        }

        public static void SerializeToWriter(BinaryWriter writer, Block block)
        {
            writer.Write(SerializeToArray(block));
        }

        public static Block? DeserializeFromArray(byte[] bytes)
        {
            // Parsing happens outside the try, so malformed BER propagates without a warning; only
            // failures while mapping the parsed node to a Block are logged with the pretty-printed
            // node.
            var node = BERNode.Parse(bytes);
            try
            {
                return VxDerSerializer.DecodeBlock(node);
            }
            catch (Exception ex)
            {
                Common.Log.CreateWarning()
                    .WithHeader($"E5090-16: account block decoding error: {ex.Message}")
                    .WithData(node.ToPrettyString())
                    .WithExceptionData(ex)
                    .Submit();
                throw ex.PreserveStackTrace();
            }
        }

        public static Block? DeserializeFromReader(BinaryReader reader)
        {
            // Only the header bytes are consumed here, which leaves the reader positioned at the
            // start of the content whose length was just decoded.
            var (tag, length) = global::Serialization.BER.X690Parser.DecodeTagAndLength(reader.ReadByte);
            var buffer = new MemoryStream();

            using (buffer)
            {
                // The header is written back because the array decoder parses a complete
                // tag-length-value element, not the bare content.
                global::Serialization.BER.X690Parser.EncodeTagAndLength(tag, length, b => buffer.Write(b));
                buffer.Write(reader.ReadBytes(length));
            }

            // For example, a 3-byte header followed by 200 content bytes yields a 203-byte array.
            return DeserializeFromArray(buffer.ToArray());
        }
    }
}

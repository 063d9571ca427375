using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Numerics;
using System.Text;

namespace Serialization.BER
{
	/// <summary>
	/// An element of a BER tree: a tag with content octets (primitive) or child nodes
	/// (constructed). Parse reads BER with definite lengths; GetOuterBytes writes DER, with the
	/// children in the order they were added, a SET OF too (digests over amount lists depend on it).
	/// </summary>
	public class BERNode
	{
		public Tag Tag { get; }

		/// <summary>
		/// The children of a constructed node; empty for a primitive one.
		/// </summary>
		public List<BERNode> Nodes { get; }

		/// <summary>
		/// The content octets of a primitive node; null for a constructed one.
		/// </summary>
		public byte[] Value { get; }

		/// <param name="value">Content of a primitive node; null is taken as empty content.</param>
		BERNode(Tag tag, byte[] value, params BERNode[] nodes)
		{
			Tag		= tag;
			Nodes	= new List<BERNode>(nodes);
			Value	= tag.IsConstructed ? null : value ?? Array.Empty<byte>();
		}

		#region Parse
		/// <summary>
		/// Reads one element, with all it contains, through the X.690 TLV parser; the data must
		/// hold that element and nothing more.
		/// </summary>
		public static BERNode Parse(byte[] data)
		{
			X690Parser parser = new() { Input = data ?? throw new ArgumentNullException(nameof(data)) };
			Stack<BERNode> open = new();
			BERNode root = null;
			do
			{
				parser.Read();
				switch (parser.Event)
				{
				case TLVParseEvent.ENTER:
				case TLVParseEvent.PRIMITIVE:
					BERNode node = new(parser.Tag, parser.Value);
					if (0 < open.Count)
						open.Peek().Nodes.Add(node);
					else if (null == root)
						root = node;
					else
						throw new FormatException("E5306-10: BER data holds more than one element.");
					if (TLVParseEvent.ENTER == parser.Event)
						open.Push(node);
					break;
				case TLVParseEvent.LEAVE:
					open.Pop();
					break;
				case TLVParseEvent.EOF:
					break;
				default:
					// The input ended inside an element.
					throw new FormatException("E5306-11: BER data truncated.");
				}
			}
			while (TLVParseEvent.EOF != parser.Event);

			return root ?? throw new FormatException("E5306-11: BER data truncated.");
		}
		#endregion

		#region Builders
		public static BERNode CreateSequence(params BERNode[] nodes)
			=> new(UniversalTags.SEQUENCE, null, nodes);

		/// <summary>
		/// A SET OF whose members stay in the given order.
		/// </summary>
		public static BERNode CreateSetOf(params BERNode[] nodes)
			=> new(UniversalTags.SET_OF, null, nodes);

		/// <summary>
		/// A constructed context-specific element [number].
		/// </summary>
		public static BERNode CreateContextSpecific(int number, params BERNode[] nodes)
			=> new(new X690Tag(TagClass.CONTEXT, true, number), null, nodes);

		/// <summary>
		/// A primitive context-specific element [number] holding the octets.
		/// </summary>
		public static BERNode CreateContextSpecificValue(int number, byte[] value)
			=> new(new X690Tag(TagClass.CONTEXT, false, number), value);

		public static BERNode CreateOctetString(byte[] value)
			=> new(UniversalTags.OCTET_STRING, value);

		public static BERNode CreateUTF8String(string text)
			=> new(UniversalTags.UTF8String, Encoding.UTF8.GetBytes(text ?? string.Empty));

		public static BERNode CreateIA5String(string text)
			=> new(UniversalTags.IA5String, Encoding.ASCII.GetBytes(text ?? string.Empty));

		/// <summary>
		/// An INTEGER in the fewest two's-complement octets.
		/// </summary>
		public static BERNode CreateSignedInteger(long value)
			=> new(UniversalTags.INTEGER, new BigInteger(value).ToByteArray(false, true));

		/// <summary>
		/// A GeneralizedTime in UTC with as many fraction digits as the time needs (none for whole
		/// seconds), so decoding and encoding again gives the same octets.
		/// </summary>
		public static BERNode CreateGeneralizedTime(DateTime time)
			=> new(UniversalTags.GeneralizedTime, Encoding.ASCII.GetBytes(
				time.ToUniversalTime().ToString("yyyyMMddHHmmss.FFFFFFF", CultureInfo.InvariantCulture) + "Z"));

		public static BERNode CreateObjectIdentifier(string dotted)
			=> new(UniversalTags.OBJECT_IDENTIFIER, ObjectIdentifier.Encode(dotted));

		public BERNode WithNode(BERNode node)
		{
			Nodes.Add(node);
			return this;
		}

		public BERNode WithNodes(params BERNode[] nodes)
		{
			Nodes.AddRange(nodes);
			return this;
		}
		#endregion

		#region Getters
		/// <summary>
		/// The text of a text or time element (UTF8String, IA5String, GeneralizedTime, ...); any
		/// other element is refused.
		/// </summary>
		public string GetUTF8String()
		{
			TagDataFormat format = Tag.GetDataFormat();
			if (TagDataFormat.text != format && TagDataFormat.date != format)
				throw new FormatException("E5306-12: BER element " + Tag + " holds no text.");
			return Encoding.UTF8.GetString(Value);
		}

		public int GetInt32()
			=> (int)GetInteger();

		public long GetInt64()
			=> (long)GetInteger();

		public DateTime GetGeneralizedTime()
			=> DateTime.ParseExact(GetUTF8String(), "yyyyMMddHHmmss.FFFFFFF'Z'", CultureInfo.InvariantCulture,
				DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal);

		public ObjectIdentifier GetObjectIdentifier()
			=> new(GetContent());

		BigInteger GetInteger()
			=> new(GetContent(), false, true);

		byte[] GetContent()
			=> Value ?? throw new FormatException("E5306-13: BER element " + Tag + " is constructed, a primitive one was expected.");
		#endregion

		#region Output
		/// <summary>
		/// The whole element in DER: tag, definite length, content.
		/// </summary>
		public byte[] GetOuterBytes()
			=> Utility.GetOuterBytes(Write);

		void Write(Stream stream)
		{
			byte[] content = Tag.IsConstructed
				? Nodes.SelectMany(n => n.GetOuterBytes()).ToArray()
				: Value;
			X690Parser.EncodeTagAndLength(Tag, content.Length, b => stream.Write(b));
			stream.Write(content);
		}

		public string ToPrettyString()
			=> Utility.BerPrettyPrint(this);
		#endregion
	}
}

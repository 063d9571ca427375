using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Common;

namespace Serialization.BER
{
	/// <summary>
	/// The tag of an element: class, constructed flag and number, with its X.690 identifier
	/// octets. Tags compare by value, so a parsed tag equals the UniversalTags field of its kind.
	/// </summary>
	public class Tag
	{
		protected byte[] _bytes;

		public TagClass Class { get; protected set; }
		public bool IsConstructed { get; protected set; }
		public int Number { get; protected set; }

		/// <summary>
		/// The universal tags by value, each with the UniversalTags field that names it.
		/// </summary>
		static readonly Lazy<Dictionary<Tag, FieldInfo>> _universal = new(() =>
			typeof(UniversalTags).GetFields(BindingFlags.Public | BindingFlags.Static)
				.Where(f => ((Tag)f.GetValue(null)).Class == TagClass.UNIVERSAL)
				.ToDictionary(f => (Tag)f.GetValue(null)));

		protected Tag()
		{
		}

		protected Tag(TagClass cls, bool constructed, int number)
		{
			Class			= cls;
			IsConstructed	= constructed;
			Number			= number;

			byte first = (byte)(((int)cls << 6) | (constructed ? 0x20 : 0));
			if (number < 0x1F)
			{
				_bytes = new[] { (byte)(first | number) };
				return;
			}
			// High tag numbers follow the first octet in base 128, the high bit set on all but the
			// last octet.
			List<byte> octets = new();
			for (int n = number; 0 < n; n >>= 7)
				octets.Insert(0, (byte)((n & 0x7F) | (octets.Count == 0 ? 0 : 0x80)));
			octets.Insert(0, (byte)(first | 0x1F));
			_bytes = octets.ToArray();
		}

		/// <summary>
		/// The identifier octets.
		/// </summary>
		public byte[] GetBytes()
			=> _bytes;

		/// <summary>
		/// The tag whose identifier octets stand at data[offset..offset+length); X.690 is the only
		/// tag coding there is.
		/// </summary>
		public static Tag Parse(TagMode mode, byte[] data, int offset, int length)
			=> new X690Tag(ByteArrayExtensions.Extract(data, offset, length));

		/// <summary>
		/// The UniversalTags name of a universal tag, else the tag in brackets: [0] for context
		/// tags, [APPLICATION 1] for others.
		/// </summary>
		public string GetASN1Name()
		{
			if (Class == TagClass.UNIVERSAL && _universal.Value.TryGetValue(this, out FieldInfo field))
				return field.Name;
			return TagClass.CONTEXT == Class
				? "[" + Number + "]"
				: "[" + Class + " " + Number + "]";
		}

		/// <summary>
		/// How the content reads, after the TagDescriptor of the universal tag; binary otherwise.
		/// </summary>
		public TagDataFormat GetDataFormat()
		{
			if (Class == TagClass.UNIVERSAL && _universal.Value.TryGetValue(this, out FieldInfo field))
				return field.GetCustomAttribute<TagDescriptorAttribute>()?.EncodeAs ?? TagDataFormat.binary;
			return TagDataFormat.binary;
		}

		public override bool Equals(object obj)
			=> obj is Tag other
				&& other.Class == Class
				&& other.IsConstructed == IsConstructed
				&& other.Number == Number;

		public override int GetHashCode()
			=> HashCode.Combine(Class, IsConstructed, Number);

		public static bool operator ==(Tag a, Tag b)
			=> a is null ? b is null : a.Equals(b);

		public static bool operator !=(Tag a, Tag b)
			=> !(a == b);

		public override string ToString()
			=> GetASN1Name();
	}
}

using System;
using System.Collections.Generic;
using System.Linq;

namespace Serialization.BER
{
	/// <summary>
	/// An OBJECT IDENTIFIER: read from its content octets, shown in dotted form.
	/// </summary>
	public class ObjectIdentifier
	{
		readonly string _text;

		/// <param name="content">The content octets of the element (no tag, no length).</param>
		public ObjectIdentifier(byte[] content)
		{
			List<ulong> arcs = new();
			ulong v = 0;
			foreach (byte b in content)
			{
				v = (v << 7) | ((ulong)b & 0x7F);
				if ((b & 0x80) != 0)
					continue;
				// The first subidentifier holds the first two arcs as 40 * first + second.
				if (arcs.Count == 0)
				{
					ulong first = Math.Min(v / 40, 2);
					arcs.Add(first);
					v -= first * 40;
				}
				arcs.Add(v);
				v = 0;
			}
			_text = string.Join(".", arcs);
		}

		/// <summary>
		/// The content octets of the dotted identifier.
		/// </summary>
		internal static byte[] Encode(string dotted)
		{
			ulong[] arcs = dotted.Split('.').Select(ulong.Parse).ToArray();
			List<byte> content = new();
			foreach (ulong arc in new[] { arcs[0] * 40 + arcs[1] }.Concat(arcs.Skip(2)))
			{
				List<byte> octets = new() { (byte)(arc & 0x7F) };
				for (ulong n = arc >> 7; 0 < n; n >>= 7)
					octets.Insert(0, (byte)((n & 0x7F) | 0x80));
				content.AddRange(octets);
			}
			return content.ToArray();
		}

		public override string ToString()
			=> _text;
	}
}

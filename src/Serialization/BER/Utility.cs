/*
 * Helpers for BER data: hex dumps, an indented tree print of BERNode values, a length-first
 * byte-array ordering, and capture of whatever a writer puts into a stream.
 */
using System;
using System.IO;
using System.Text;

namespace Serialization.BER
{
	/// <summary>
	/// Utilities for working with Basic Encoding Rules (BER) including pretty printing.
	/// </summary>
	public class Utility
	{
		/// <summary>
		/// Convert a byte array to hexadecimal.
		/// </summary>
		/// <param name="bytes">Bytes to convert.  If the parameter is null, the result is an empty string.</param>
		/// <returns>String of hexadecimal values.</returns>
		public static string BinaryToHex(byte[] bytes, int maxwidth = int.MaxValue, int indent = 0)
		{
			StringBuilder	sb = new();
			if (bytes != null)
				for (int i = 0; i < bytes.Length; i++)
				{
					// Breaks after every 2 * maxwidth bytes, so maxwidth 16 gives 32 bytes, 64 hex
					// digits, per line. The long multiply keeps the default int.MaxValue from
					// overflowing, and only continuation lines get the indent.
					if (0 < i && 0 == i % (2L * maxwidth))
					{
						sb.AppendLine();
						sb.Append(new string(' ', indent));
					}
					sb.AppendFormat("{0:X2}", bytes[i]);
				};
			return sb.ToString();
		}

		//----------------------------------------------------------------------

		private static void BerPrint(int depth, StringBuilder sb, BERNode node)
		{
			// Indents one space per depth level; constructed nodes wrap their children in braces,
			// and primitive values start at column 40.
			string s = new(' ', depth);
			string n = s + node.Tag.GetASN1Name();

			if (node.Tag.IsConstructed)
			{
				sb.Append(n + " {\n");
				foreach (BERNode child in node.Nodes)
					BerPrint(depth + 1, sb, child);
				sb.Append(s + "}\n");
			}
			else
				switch (node.Tag.GetDataFormat())
				{
				// A data format without a case here prints nothing for the node.
				case TagDataFormat.binary:
				case TagDataFormat.integer:
					sb.Append(n.PadRight(40) + BinaryToHex(node.Value, 16, 40) + "\n");
					break;
				case TagDataFormat.text:
				case TagDataFormat.date:
					// Line breaks become spaces so each value stays on one output line.
					string v = node.GetUTF8String(); v = v
						.Replace('\r', ' ')
						.Replace('\n', ' ');
					sb.Append(n.PadRight(40) + v + "\n");
					break;
				case TagDataFormat.objectidentifier:
					ObjectIdentifier oid = new(node.Value);
					sb.Append(n.PadRight(40) + oid.ToString() + "\n");
					break;
				}
		}

		public static string BerPrettyPrint(BERNode node)
		{
			StringBuilder sb = new();
			BerPrint(0, sb, node);
			return sb.ToString();
		}

		//----------------------------------------------------------------------

		public static int ByteArrayCompare(byte[] b1, byte[] b2)
		{
			// Shorter arrays sort first whatever their bytes. Equal lengths compare byte by byte
			// as unsigned values, so {0xFF} comes before {0x00, 0x00}.
			if (b1.Length < b2.Length)
				return -1;
			if (b1.Length > b2.Length)
				return 1;

			for (int i = 0;i < b1.Length;++i)
			{
				if (b1[i] < b2[i])
					return -1;
				if (b1[i] > b2[i])
					return 1;
			}
			return 0;
		}

		//----------------------------------------------------------------------

		public delegate void WriteHandler(Stream s);
		
		public static byte[] GetOuterBytes(WriteHandler handler)
		{
			byte[] b = null;
			using (MemoryStream s = new()) {
				handler(s);
				// Rewinds so the whole stream is read from the start, returning everything the
				// handler wrote.
				s.Seek(0, SeekOrigin.Begin);
				b = new byte[s.Length];
				s.Read(b, 0, b.Length);
			}
			return b;
		}
	}
}

/*
 * Adds static helpers to TLVParserBase for reading and writing a single BER tag-and-length header.
 * DecodeTagAndLength pulls bytes from a delegate through the same tag and length steps and stops
 * right after the header, leaving the contents unread. EncodeTagAndLength writes the tag bytes and
 * then the length bytes through two output calls.
 */
using System;
using Common;

namespace Serialization.BER
{
	public class X690Parser : TLVParserBase
	{
		#region DecodeTagAndLength
		public static (Tag tag, int length) DecodeTagAndLength(Func<byte> input)
		{
			// The states are: 1 first tag byte, 2 further tag bytes, 3 first length byte, 4
			// further length bytes, 0 done.
			int		state	= 1;
			byte[]	tagBytes	= new byte[16];
			int		tagLength	= 0;
			int		length	= 0;
			int		lengthBytes	= 0;

			while (0 < state)
			{
				byte x = input();
				switch (state)
				{
				case 1:
					tagBytes[tagLength++] = x;
					if(0x1F == (0x1F & x))
						state = 2;
					else
						state = 3;
					break;
				case 2:
					tagBytes[tagLength++] = x;
					if(0x80 != (0x80 & x))
						state = 3;
					break;
				case 3:
					if ((0x80 & x) == 0)
					{
						length = x;
						state = 0;
					}
					else
					{
						lengthBytes = x & 0x7F;
						if(0 < lengthBytes)
							state = 4;
						else
							throw new NotSupportedException(); // indefinite length form is not supported.
					}
					break;
				case 4:
					length = (length << 8) + x;
					if (0 >= --lengthBytes)
						state = 0;
					break;
				}
			}

			tagBytes = ByteArrayExtensions.Extract(tagBytes, 0, tagLength);
			return (new X690Tag(tagBytes), length);
		}
		#endregion

		public static void EncodeTagAndLength(Tag tag, int length, Action<byte[]> output)
		{
			int		count = 0;
			byte[]	octets = new byte[16];

			output(tag.GetBytes());

			if (length < 128)
				octets[count++] = (byte)length;
			else
			{
				// The long form collects length bytes low byte first, appends 0x80 plus their
				// count, then reverses them. For 300 that gives 0x2C 0x01 0x82, reversed to 0x82
				// 0x01 0x2C.
				int rest = length;
				while (0 < rest)
				{
					byte octet = (byte)rest;
					rest >>= 8;
					octets[count++] = octet;
				}
				octets[count] = (byte)(128 + count);
				++count;

				Array.Reverse(octets, 0, count);
			}
			octets = ByteArrayExtensions.Extract(octets, 0, count);
			output(octets);
		}
	}
}

/*
 * A tag that is built from parts or decoded from X.690 bytes. Decoding takes the class from the
 * top two bits and the constructed flag from 0x20, then the number from the low five bits or from
 * 7-bit groups.
 */
using System;

namespace Serialization.BER
{
	public class X690Tag : Tag
	{
		public X690Tag(TagClass cls, bool constructed, int number) : base(cls, constructed, number)
		{
		}
		public X690Tag(byte[] tagBytes)
		{ 
			_bytes = new byte[tagBytes.Length];
			Array.Copy(tagBytes, _bytes, tagBytes.Length);

			IsConstructed	= (_bytes[0] & 0x20) != 0; // bit 6
			Class			= (TagClass)(_bytes[0] >> 6);

			if (1 == _bytes.Length)
			{
				Number		= _bytes[0] & 0x1F; // last five bits
				return;
			}

			Number  = 0;
			// For example, bytes 0x1F 0x81 0x01 give (1 << 7) + 1 = 129.
			for (int i = 1; i < _bytes.Length; i++)
				Number = (Number << 7) + (_bytes[i] & 0x7F);
		}
	}
}

using System;
using Common;

namespace Serialization.BER
{
	public class X690Parser : TLVParserBase
	{
		#region DecodeTagAndLength
		public static (Tag tag, int length) DecodeTagAndLength(Func<byte> input)
		{
			int		state	= 1;
			byte[]	v		= new byte[16];
			int		t		= 0;
			int		m		= 0;
			int		n		= 0;

			while (0 < state)
			{
				byte x = input();
				switch (state)
				{
				case 1:
					v[t++] = x;
					if(0x1F == (0x1F & x))
						state = 2;
					else
						state = 3;
					break;
				case 2:
					v[t++] = x;
					if(0x80 != (0x80 & x))
						state = 3;
					break;
				case 3:
					if ((0x80 & x) == 0)
					{
						m = x;
						state = 0;
					}
					else
					{
						n = x & 0x7F;
						if(0 < n)
							state = 4;
						else
							throw new NotSupportedException(); // indefinite length form is not supported.
					}
					break;
				case 4:
					m = (m << 8) + x;
					if (0 >= --n)
						state = 0;
					break;
				}
			}

			v = ByteArrayExtensions.Extract(v, 0, t);
			return (new X690Tag(v), m);
		}
		#endregion

		public static void EncodeTagAndLength(Tag tag, int length, Action<byte[]> output)
		{
			int		t = 0;
			byte[]	v = new byte[16];

			output(tag.GetBytes());

			if (length < 128)
				v[t++] = (byte)length;
			else
			{
				int r = length;
				while (0 < r)
				{
					byte c = (byte)r;
					r >>= 8;
					v[t++] = c;
				}
				v[t] = (byte)(128 + t);
				++t;

				Array.Reverse(v, 0, t);
			}
			v = ByteArrayExtensions.Extract(v, 0, t);
			output(v);
		}
	}
}

/*
 * A pull parser that walks a BER byte array one header at a time. Each Read scans a tag and a
 * length with a small state machine, pushes a Bucket marking where the contents start and end, and
 * reports ENTER for a constructed element or PRIMITIVE for a primitive one. Value then copies the
 * contents of the element on top of the stack. On the next Read, a primitive's contents are
 * skipped, and a constructed element is closed with LEAVE once the position reaches its limit.
 * Input must be set before Read.
 */
using System;
using System.Collections.Generic;

namespace Serialization.BER
{
	public class TLVParserBase
	{
		enum State { Initial, AdditionalTagBytes, LengthField0, LengthFieldN, Emit }

		public  TagMode	Mode { get; set; }
		public  Tag		Tag { get; private set; }
		public	TLVParseEvent Event { get; private set; }

		byte[] _data = null;
		int _p0;
		int _p1;
		int _lengthBytes;
		int _length;
		State _state;
		readonly Stack<Bucket> _stack;

		struct Bucket
		{
			public Tag Tag { get; }
			public int Limit { get; }
			public int Offset { get; }

			public Bucket(Tag tag, int offset, int length)
			{
				Tag		= tag;
				Offset	= offset;
				// Limit is the first index past the contents; contents starting at 2 with length 5
				// end at 7.
				Limit	= offset + length;
			}
		}

		public TLVParserBase()
		{
			_stack = new Stack<Bucket>();
		}

		public byte[] Input
		{
			get { return _data; }
			set { SetData(value); }
		}

		public byte[] Value
			=> GetValue();

		#region other
		public bool Read()
		{
			Event = TLVParseEvent.READ;

			// Finished elements are unwound here. Primitive contents are jumped over, and the
			// first constructed element whose limit has been reached is popped and reported as
			// LEAVE, one per call.
			while (0 < _stack.Count)
			{
				Bucket b = _stack.Peek();

				if (b.Tag.IsConstructed)
				{
					if (b.Limit > _p1)
						break;
					Tag = b.Tag;
					_stack.Pop();
					Event = TLVParseEvent.LEAVE;
					break;
				}
				else
				{
					_p1 = b.Limit;
					_stack.Pop();
				}
			}

			while (_p1 < _data.Length && Event == TLVParseEvent.READ)
			{
				byte b = _data[_p1];
				switch (_state)
				{
				case State.Initial:
					_p0 = _p1;
					// When the low five bits are all set, the tag number continues in further
					// bytes, each with the high bit set except the last.
					if (0x1F == (0x1F & b))
						_state = State.AdditionalTagBytes;
					else
					{
						Tag = Tag.Parse(Mode, _data, _p0, 1);
						_state = State.LengthField0;
					}
					break;
				case State.AdditionalTagBytes:
					if ((0x80 & b) == 0)
					{
						Tag = Tag.Parse(Mode, _data, _p0, _p1 - _p0 + 1);
						_state = State.LengthField0;
					}
					break;
				case State.LengthField0:
					if ((0x80 & b) == 0)
					{
						_length = b;
						_state = State.Emit;
					}
					else
					{
						// In the long form, the low seven bits count the big-endian length bytes
						// that follow; 0x82 0x01 0x00 gives 256.
						_lengthBytes = b & 0x7F;
						if (0 == _lengthBytes)
							throw new NotSupportedException("E5309-01: BER indefinite length form is not supported.");
						_length = 0;
						_state = State.LengthFieldN;
					}
					break;
				case State.LengthFieldN:
					_length = (_length << 8) | b;
					if (0 == --_lengthBytes)
						_state = State.Emit;
					break;
				}

				if (State.Emit == _state)
				{
					_stack.Push(new Bucket(Tag, _p1 + 1, _length));

					_state = State.Initial;
					Event = Tag.IsConstructed ? TLVParseEvent.ENTER : TLVParseEvent.PRIMITIVE;
				}
				++_p1;
			}

			// EOF is reported only when all input is consumed with no half-read header and no open
			// element.
			if (Event == TLVParseEvent.READ && _p1 == _data.Length && _state == State.Initial && _stack.Count == 0)
				Event = TLVParseEvent.EOF;

			// Returns false on EOF and on LEAVE, and true on ENTER and PRIMITIVE.
			return	TLVParseEvent.EOF != Event &&
					TLVParseEvent.LEAVE != Event &&
					TLVParseEvent.NONE != Event;
		}
		#endregion

		#region Implementation
		void SetData(byte[] value)
		{
			_state = State.Initial;
			_data = value;
			_p1 = 0;
		}

		byte[] GetValue()
		{
			byte[] value = null;

			// Returns null when no element is open. Contents running past the end of the input are
			// clipped: offset 10 with length 8 in 14 bytes gives 4 bytes, and an offset at or past
			// the end gives an empty array.
			if (0 < _stack.Count)
			{
				Bucket b = _stack.Peek();

				int length = b.Limit - b.Offset;
				if (b.Offset + length > _data.Length)
					if (b.Offset < _data.Length)
						length = _data.Length - b.Offset;
					else
						length = 0;

				value = new byte[length];
				Array.Copy(_data, b.Offset, value, 0, length);
			}
			return value;
		}
		#endregion
	}
}

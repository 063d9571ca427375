/*
 * Maps a bit index to byte index / 7 and bit position index % 7. Writes grow the byte list as
 * needed, while reads of bytes not yet present give false without growing it.
 */
using Common;
using System;
using System.Collections.Generic;
using System.Linq;

namespace MIF.Serialization
{
    /// <summary>
    /// Implements a bit map in the 'continuation bits' format -- seven bits per byte,
    /// with the high bit set on every byte but the last.
    /// </summary>
    public class MIBitmap
    {
        readonly List<byte> _bytes;

        public MIBitmap()
        {
            _bytes = new List<byte>();
        }

        /// <summary>
        /// Keeps the given list itself, not a copy, so later changes to that list show in the
        /// bitmap.
        /// </summary>
        public MIBitmap(List<byte> bytes)
        {
            this._bytes = bytes;
        }

        public bool this[int index]
        {
            get
            {
                return GetBit(index);
            }
            set
            {
                SetBit(index, value);
            }
        }

        public byte[] GetBytes()
        {
            return _bytes.ToArray();
        }


        void SetBit(int index, bool value)
        {
            int qindex = index / 7;
            int rindex = index % 7;

            // Before each byte is appended, the current last byte gets its high bit, so only the
            // final byte lacks it. For example, setting bit 9 on an empty map gives 0x80 then
            // 0x04.
            while (_bytes.Count <= qindex)
            {
                if (0 < _bytes.Count)
                    _bytes[_bytes.Count - 1] |= 0x80;
                _bytes.Add(0);
            }

            if(value)
                _bytes[qindex] |=  (byte)(0x01 << rindex);
            else
                _bytes[qindex] &= (byte)~((0x01 << rindex));
        }

        bool GetBit(int index)
        {
            bool isSet;
            int qindex = index / 7;
            int rindex = index % 7;

            if (qindex < _bytes.Count)
            {
                int mask = 0x1 << rindex;
                isSet = (_bytes[qindex] & mask) != 0;
            }
            else isSet = false;

            return isSet;
        }
    }
}

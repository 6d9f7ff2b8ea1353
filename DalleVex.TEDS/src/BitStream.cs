/*
 * Reads unsigned integers of any bit width from a byte array, least significant bit first, from a
 * position that advances on each sequential read. BitStreamPacker does the reverse, packing values
 * of up to eight bits into bytes in the same bit order.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;

namespace DalleVex.TEDS
{
    public class BitStream
    {
        /// <summary>
        /// Bit i is bit i%8 of byte i/8, counting from the least significant bit, which is how
        /// BitArray lays out bytes.
        /// </summary>
        private readonly BitArray _bits;
        private int _index;

        public BitStream(byte[] data)
        {
            _bits = new BitArray(data);
            _index = 0;
            AllBytes = data;
        }

        public int Index
        {
            get { return _index; }
        }

        public int Count
        { 
            get { return _bits.Count; }
        }

        public byte[] AllBytes { get; private set; }

        public byte[] GetBytes(int numBytes)
        {
            byte[] val = new byte[numBytes];
            for (int i = 0; i < numBytes; i++)
            {
                val[i] = (byte)GetBitField(8);
            }
            return val;
        }

        public int GetBitField(int length)
        {
            var result = GetBitField(_index, length);
            _index += length;
            return result;
        }

        /// <summary>
        /// Bit i of the field has weight 2^i. With data 0x05, a 3-bit field at index 0 reads 1 + 4
        /// = 5; reading past Count throws from the BitArray.
        /// </summary>
        public int GetBitField(int index, int length)
        {
            var result = 0;

            for (var i = 0; i < length; i++)
            {
                if (_bits[i + index])
                    result += Convert.ToInt32(Math.Pow(2, i));
            }

            return result;
        }

        public void Reset()
        {
            _index = 0;
        }

        /// <summary>
        /// Returns a new stream over the old bytes plus the new ones, at the same read position,
        /// and leaves this stream as it was.
        /// </summary>
        public BitStream AddBytes(byte[] bytes)
        {
            var value = new List<byte>(AllBytes);
            value.AddRange(bytes);
            var packed = new BitStream(value.ToArray()) {_index = _index};
            return packed;
        }
    }

    public class BitStreamPacker
    {
        private readonly List<byte> _packedBytes = new List<byte>();
        /// <summary>
        /// Bits already used in the last byte, from 0 to 7; 0 means the next value starts a new
        /// byte.
        /// </summary>
        private int _numPacked;

        /// <summary>
        /// Adds the low numBitsToAdd bits of b, filling the free high bits of the last byte first
        /// and spilling the rest into a new byte. E.g. 3 bits of 5 then 6 bits of 0x1F give bytes
        /// 0xFD, 0x00 with one bit used in the last byte.
        /// </summary>
        public void AddBits(byte b, byte numBitsToAdd)
        {
            byte bitsToAdd = numBitsToAdd;
            byte bitsToPack = (byte) (8 - _numPacked);

            if ((bitsToPack > 0) && (bitsToPack < 8))
            {
                byte lowBits = (byte) (b & (0xFF >> 8 - Math.Min(bitsToPack, numBitsToAdd)));
                _packedBytes[_packedBytes.Count - 1] |= (byte) (lowBits << 8 - bitsToPack);
                bitsToAdd -= Math.Min(bitsToPack, numBitsToAdd);
                _numPacked += Math.Min(bitsToPack, numBitsToAdd);
            }
            else if (bitsToPack == 8)
            {
                byte newByte = (byte) (b & (0xFF >> 8 - numBitsToAdd));
                _packedBytes.Add(newByte);
                bitsToAdd -= numBitsToAdd;
                _numPacked += numBitsToAdd;
            }

            if (bitsToAdd > 0)
            {
                byte spilledBits = (byte) ((b >> numBitsToAdd - bitsToAdd) & (0xFF >> 8 - bitsToAdd));
                _packedBytes.Add(spilledBits);
                _numPacked = bitsToAdd;
            }
            _numPacked = _numPacked % 8;
        }

        public byte[] ToArray()
        {
            return _packedBytes.ToArray();
        }

        public int ByteCount
        {
            get { return _packedBytes.Count; }
        }
    }
}

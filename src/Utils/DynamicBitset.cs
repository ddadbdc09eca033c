/*
 * Stores bits packed eight per byte, bit n in byte n / 8 at position n % 8. SetBit grows the byte
 * array by doubling when the target byte index reaches the tracked size. IsSet never grows the
 * array, so it expects the bit to lie within the current array.
 */
using System;

namespace Modest.Executables.Prohver.Utils
{
    class DynamicBitset
    {
        private byte[] values;
        private uint size;

        public DynamicBitset()
        {
            values = new byte[100];
            size = (uint)values.Length;
        }

        public DynamicBitset(uint size)
        {
            values = new byte[size];
            this.size = size;
        }

        public bool IsSet(uint bit)
        {
            uint byteBit = bit / 8;
            // Example: bit 11 reads byte 1, shifts it right by 3 and tests the lowest bit.
            return (values[byteBit] >> (int)(bit % 8)) % 2 == 1;
        }

        public void SetBit(uint bit, bool value)
        {
            uint byteBit = bit / 8;
            
            if (byteBit >= size)
            {
                Resize();
            }

            // Bit 11 gives the mask 1 << 3 = 8.
            uint inByte = (uint)(1 << (int)(bit % 8));

            if (value)
            {
                values[byteBit] |= (byte)inByte;
            }
            else
            {
                values[byteBit] &= (byte)~inByte;
            }
        }

        private void Resize()
        {
            // Doubles the byte count, e.g. 100 to 200; the added bytes start cleared.
            uint newSize = (uint)(2 * values.Length);
            byte[] newvalues = new byte[newSize];
            values.CopyTo(newvalues, 0);
            values = newvalues;
            size = newSize;
        } 
    }
}

/*
 * Extension methods that reverse the byte order of 16-, 32- and 64-bit integers and of 32-bit
 * floats. DpStream uses them to convert between the stream's endianness and the machine's. Each
 * integer version moves bytes with shifts and masks, and the signed versions do their shifting on
 * the unsigned form.
 */
using System;
using System.Text;

namespace NorneFen.Utils
{
    public static class EndianSwap
    {
        public static ushort SwapEndian(this ushort value)
        {
            return (ushort)(((value >> 8) & 0xFF) |
                            ((value << 8) & 0xFF00));
        }
        
        public static short SwapEndian(this short value)
        {
            ushort unsignedValue = (ushort)value;
            // (short)0x1280 gives (short)0x8012, which is negative.
            return (short)(((unsignedValue >> 8) & 0xFF) |
                            ((unsignedValue << 8) & 0xFF00));
        }

        public static uint SwapEndian(this uint value)
        {
            // Each term moves one byte to its mirrored place, so 0x11223344 becomes 0x44332211.
            return (((value >> 24) & 0xff) | ((value >> 8) & 0xff00) | ((value << 8) & 0xff0000) | ((value << 24) & 0xff000000));
        }

        public static int SwapEndian(this int value)
        {
            uint unsignedValue = (uint)value;
            // -16777216 is 0xFF000000 written as an int, the mask for the top byte.
            return (((int)(unsignedValue >> 24) & 0xff) | ((int)(unsignedValue >> 8) & 0xff00) | ((int)(unsignedValue << 8) & 0xff0000) | ((int)(unsignedValue << 24) & -16777216));
        }

        public static long SwapEndian(this long value)
        {
            ulong unsignedValue = (ulong)value;
            // -72057594037927936 is 0xFF00000000000000 written as a long, the mask for the top
            // byte.
            return (((long)(unsignedValue >> 56) & 0xff) | ((long)(unsignedValue >> 40) & 0xff00) | ((long)(unsignedValue >> 24) & 0xff0000) | ((long)(unsignedValue >> 8) & 0xff000000) | ((long)(unsignedValue << 8) & 0xff00000000) | ((long)(unsignedValue << 24) & 0xff0000000000) | ((long)(unsignedValue << 40) & 0xff000000000000) | ((long)(unsignedValue << 56) & -72057594037927936));
        }

        public static ulong SwapEndian(this ulong value)
        {
            return (((value >> 56) & 0xff) | ((value >> 40) & 0xff00) | ((value >> 24) & 0xff0000) | ((value >> 8) & 0xff000000) | ((value << 8) & 0xff00000000) | ((value << 24) & 0xff0000000000) | ((value << 40) & 0xff000000000000) | ((value << 56) & 0xff00000000000000));
        }

        public static float SwapEndian(this float value)
        {
            // The float's four bytes are reinterpreted as an int, reversed, and reinterpreted
            // back, so the bits are reordered rather than the value converted.
            int flip = BitConverter.ToInt32(BitConverter.GetBytes(value), 0).SwapEndian();
            byte[] newBytes = BitConverter.GetBytes(flip);
            return BitConverter.ToSingle(newBytes, 0);
        }
    }
}

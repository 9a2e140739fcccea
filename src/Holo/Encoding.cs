using System;

namespace Holo
{
    /// <summary>
    /// The number encoding of the client protocol.
    /// </summary>
    public static class Encoding
    {
        /// <summary>
        /// VL64, as clientPacketReader.readVL64 reads it back: the first character carries the
        /// length in characters (bits 3-5), the sign (bit 2) and the two lowest bits of the
        /// magnitude; each following character adds six bits. Every character is 0x40 plus its bits.
        /// </summary>
        public static string encodeVL64(int i)
        {
            // Taken as long, so the magnitude of int.MinValue fits.
            long Value = Math.Abs((long)i);
            char[] Characters = new char[6];
            int Length = 1;
            int First = (int)(Value & 3);
            Value >>= 2;
            while (Value > 0)
            {
                Characters[Length++] = (char)(0x40 + (Value & 0x3f));
                Value >>= 6;
            }
            Characters[0] = (char)(0x40 + (Length << 3) + (i < 0 ? 4 : 0) + First);
            return new string(Characters, 0, Length);
        }
    }
}

namespace HighSeatPlus
{
    /// <summary>
    /// Reads the wire format world packages are written in, so one can be taken
    /// apart without being read as C# objects first.
    /// </summary>
    /// <remarks>
    /// Every function checks where it would read and reports failure instead of
    /// reading past the end.
    /// </remarks>
    internal static class PackageBytes
    {
        /// <summary>
        /// These fixed-size readers are little-endian and do no checking. Every caller checks the
        /// range first.
        /// </summary>
        public static ushort U16(byte[] b, int p)
        {
            return (ushort)(b[p] | (b[p + 1] << 8));
        }

        public static int I32(byte[] b, int p)
        {
            return b[p] | (b[p + 1] << 8) | (b[p + 2] << 16) | (b[p + 3] << 24);
        }

        public static uint U32(byte[] b, int p)
        {
            return (uint)I32(b, p);
        }

        public static long I64(byte[] b, int p)
        {
            // The low half is cast to uint so that its sign bit does not fill the upper 32 bits.
            return (uint)I32(b, p) | ((long)I32(b, p + 4) << 32);
        }

        public static ZDOID Id(byte[] b, int p)
        {
            return new ZDOID(I64(b, p), U32(b, p + 8));
        }

        /// <summary>The varint's value, p moved past it. -1 when it runs off the end of the data.</summary>
        public static int Varint(byte[] b, ref int p, int end)
        {
            int value = 0;
            // 7 bits per byte, at most 5 bytes. Example: 0xAC 0x02 gives 44 + (2 << 7) = 300.
            for (int shift = 0; shift < 35; shift += 7)
            {
                if (p < 0 || p >= end)
                    return -1;
                byte group = b[p++];
                value |= (group & 0x7F) << shift;
                if ((group & 0x80) == 0)
                    return value >= 0 ? value : -1;
            }
            return -1;
        }

        /// <summary>Moves past size bytes, and returns where they began. Fails with -1.</summary>
        public static int Take(ref int p, int size, int end)
        {
            // The long sum keeps a huge size from wrapping. Setting p to -1 makes every later read
            // fail as well.
            if (p < 0 || (long)p + size > end)
            {
                p = -1;
                return -1;
            }
            int at = p;
            p += size;
            return at;
        }
    }
}

/*
 * Converts a delta package into the byte layout the game's own world data handler reads, and fills
 * Game, Expected and Asks for DeltaReceiver, which then reads and clears them. The input is one
 * byte of 1, a drop list and tagged records ending in tag 0. Drops and whole records are copied as
 * they stand, and usable deltas are rebuilt in full.
 */
using System.Collections.Generic;

namespace HighSeatPlus
{
    /// <summary>
    /// Turns a delta package into world data and asks again for what it cannot.
    /// </summary>
    /// <remarks>
    /// The whole package is read before anything is applied, so one that is not
    /// understood changes nothing, and a delta that cannot be used is left out and
    /// asked for again as a whole object.
    /// </remarks>
    internal static class PackageConvert
    {
        public static readonly ZPackage Game = new ZPackage();
        public static readonly List<HeldCopies.Expect> Expected = new List<HeldCopies.Expect>();
        public static readonly List<ZDOID> Asks = new List<ZDOID>();
        public static int Deltas;

        public static bool Convert(ZDOMan man, ZPackage pkg)
        {
            Clear();
            // GetBuffer can be longer than the data, so every read is bounded by Size and not by
            // the buffer's length.
            byte[] b = pkg.m_stream.GetBuffer();
            int end = pkg.Size();
            int p = pkg.GetPos();
            if (p >= end || b[p++] != 1)
                return false;
            p = Drops(b, p, end);
            while (p >= 0 && p < end)
            {
                byte tag = b[p++];
                if (tag == 0)
                {
                    Game.Write(ZDOID.None);
                    // The package succeeds only when the end tag is its last byte. An unknown tag,
                    // a failed record, or running out of bytes without tag 0 fails the whole
                    // package.
                    return p == end;
                }
                p = tag == 1 ? Whole(man, b, p, end)
                    : tag == 2 ? Delta(man, b, p, end)
                    : -1;
            }
            return false;
        }

        public static void Clear()
        {
            Game.Clear();
            Expected.Clear();
            Asks.Clear();
            Deltas = 0;
        }

        private static int Drops(byte[] b, int p, int end)
        {
            int count = p + 4 <= end ? PackageBytes.I32(b, p) : -1;
            p += 4;
            // The long product keeps a huge count from wrapping. A count of 2 copies 24 bytes of
            // ids and returns the starting offset plus 28.
            if (count < 0 || p + 12L * count > end)
                return -1;
            Game.Write(count);
            Game.m_writer.Write(b, p, 12 * count);
            return p + 12 * count;
        }

        private static int Whole(ZDOMan man, byte[] b, int p, int end)
        {
            // A whole record has a 42-byte head with its data length at offset 38, so it spans 42
            // + len bytes.
            int len = p + 42 <= end ? PackageBytes.I32(b, p + 38) : -1;
            if (len < 0 || p + 42 + (long)len > end)
                return -1;
            ZDOID id = PackageBytes.Id(b, p);
            Expected.Add(HeldCopies.Predict(man, id, PackageBytes.U32(b, p + 14), PackageBytes.U16(b, p + 12)));
            Game.m_writer.Write(b, p, 42 + len);
            return p + 42 + len;
        }

        private static int Delta(ZDOMan man, byte[] b, int p, int end)
        {
            int nextAt = DeltaHeader.Read(b, p, end);
            if (nextAt < 0)
                return -1;
            ZDO zdo = man.GetZDO(DeltaHeader.Id);
            // A delta is usable only on the exact copy it was built against. Otherwise its id is
            // asked for again and the record is skipped.
            if (zdo == null || !HeldCopies.Holds(zdo, DeltaHeader.FromData, DeltaHeader.FromOwner))
            {
                Asks.Add(DeltaHeader.Id);
                return nextAt;
            }
            Expected.Add(HeldCopies.Predict(man, DeltaHeader.Id, DeltaHeader.Data, DeltaHeader.Owner));
            DeltaHeader.WriteGameRecord(Game, b, zdo);
            Deltas++;
            return nextAt;
        }
    }
}

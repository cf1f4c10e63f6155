/*
 * Parses the fixed part of one delta record and rewrites the record as a whole world data record.
 * Read leaves the record's revisions in public fields and byte offsets into the package in private
 * ones. WriteGameRecord copies from those offsets, so it must follow the Read of the same record
 * and come before the next one.
 */
using System.IO;

namespace HighSeatPlus
{
    /// <summary>
    /// Reads one delta record's fixed part, and writes world data records.
    /// </summary>
    internal static class DeltaHeader
    {
        private const int MinData = 6;

        public static ZDOID Id;
        public static uint Data;
        public static ushort Owner;
        public static uint FromData;
        public static ushort FromOwner;

        private static int _at, _ownerAt, _positionAt, _dataAt, _dataLength;

        /// <summary>Where the next record begins, or -1 when the package does not read as one.</summary>
        public static int Read(byte[] b, int p, int end)
        {
            // The 18-byte fixed part holds the 12-byte id, the owner revision at 12 and the data
            // revision at 14, and one flags byte follows it.
            if (p + 18 + 1 > end)
                return -1;
            _at = p;
            Id = PackageBytes.Id(b, p);
            Owner = PackageBytes.U16(b, p + 12);
            Data = PackageBytes.U32(b, p + 14);
            byte flags = b[p + 18];
            int q = p + 18 + 1;
            if (!Steps(b, ref q, end))
                return -1;
            // A failed Take sets q to -1, so every later read also fails and Read returns -1.
            _ownerAt = (flags & 1) != 0 ? PackageBytes.Take(ref q, 8, end) : -1;
            _positionAt = (flags & 2) != 0 ? PackageBytes.Take(ref q, 12, end) : -1;
            _dataLength = PackageBytes.Varint(b, ref q, end);
            _dataAt = _dataLength < MinData ? -1 : PackageBytes.Take(ref q, _dataLength, end);
            return _dataAt < 0 ? -1 : q;
        }

        private static bool Steps(byte[] b, ref int q, int end)
        {
            int dataStep = PackageBytes.Varint(b, ref q, end);
            int ownerStep = PackageBytes.Varint(b, ref q, end);
            if (dataStep < 0 || ownerStep < 0
                || dataStep > Data || ownerStep > Owner)
                return false;
            // Steps count back from the new revisions to the base the delta was built on: data 10
            // with a step of 3 gives a base of 7. A step larger than the revision is refused, so
            // this cannot wrap.
            FromData = Data - (uint)dataStep;
            FromOwner = (ushort)(Owner - ownerStep);
            return true;
        }

        /// <summary>Writes this delta out again as a world data record, from the copy held.</summary>
        public static void WriteGameRecord(ZPackage game, byte[] b, ZDO zdo)
        {
            BinaryWriter w = game.m_writer;
            w.Write(b, _at, 18);
            if (_ownerAt >= 0)
                w.Write(b, _ownerAt, 8);
            else
                game.Write(zdo.GetOwner());
            if (_positionAt >= 0)
                w.Write(b, _positionAt, 12);
            else
                game.Write(zdo.GetPosition());
            // The record is rebuilt as 18 + 8 + 12 bytes and a four-byte length, the same 42-byte
            // head that PackageConvert.Whole copies as it stands.
            w.Write(_dataLength);
            w.Write(b, _dataAt, _dataLength);
        }
    }
}

using System;

namespace HighSeatPlus.Meshes;

// Which cell and which level of detail a group covers. Stable across rebuilds, so groups found again
// later line up with existing ones.
internal readonly struct GroupKey(int x, int y, int z, int lod) : IEquatable<GroupKey>
{
    public readonly int X = x;
    public readonly int Y = y;
    public readonly int Z = z;
    public readonly int Lod = lod;

    public bool Equals(GroupKey other) => X == other.X && Y == other.Y && Z == other.Z && Lod == other.Lod;
    public override bool Equals(object obj) => obj is GroupKey other && Equals(other);
    /// <summary>
    /// Equals and the hash both use all four fields, so change them together.
    /// </summary>
    public override int GetHashCode() => (((((X * 73856093) ^ (Y * 19349663)) ^ (Z * 83492791)) * 397) + Lod);
}

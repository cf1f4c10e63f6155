namespace HighSeatPlus.Meshes;

/// <summary>
/// A prefab LOD group's size and the screen height at which each of its levels ends.
/// </summary>
internal struct LodInfo
{
    public float Size;
    public float[] Heights;
}

using UnityEngine;

namespace HighSeatPlus.Meshes;

/// <summary>
/// Where a group's members stand and how far its levels reach. Levels 0 means no LOD group.
/// </summary>
internal struct GroupShape
{
    public Vector3 Center;
    public float Radius;
    public float Detail;
    public float Cull;
    public int Levels;
}

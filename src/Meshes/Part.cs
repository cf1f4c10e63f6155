using UnityEngine;

namespace HighSeatPlus.Meshes;

/// <summary>
/// One renderer of a piece as it was when the piece was inspected. Its materials are
/// MaterialCount entries of the entry's Materials, from MaterialStart.
/// </summary>
internal struct Part
{
    public MeshRenderer Renderer;
    public MeshFilter Filter;
    public Mesh Mesh;
    public Matrix4x4 Matrix;
    public int Levels;
    public int Look;
    public int MaterialStart;
    public int MaterialCount;
}

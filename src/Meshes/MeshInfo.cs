/*
 * Whether a mesh fits, with its attribute, vertex and submesh counts.
 */
namespace HighSeatPlus.Meshes;

internal sealed class MeshInfo
{
    public bool Fits;
    public int Attributes;
    public int Vertices;
    public int SubMeshes;
}

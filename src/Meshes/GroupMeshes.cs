/*
 * Turns a group's buckets into combined meshes under one root object. Each bucket becomes one mesh
 * with its own renderer, using the bucket's material and look. When the shape has LOD levels, a
 * LODGroup is added, and each level lists the renderers of the buckets at that level.
 * GroupLod.Fill sets the transition heights from the shape's reaches and radius. The vertex count
 * of every mesh is summed into the returned GroupBuild.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HighSeatPlus.Meshes;

// One combined mesh per bucket and one LOD group behind a group.
internal static class GroupMeshes
{
    /// <summary>
    /// Above this many vertices a 16-bit index buffer cannot address every vertex, so the mesh
    /// switches to 32-bit indices.
    /// </summary>
    private const int ShortIndexLimit = 65535;
    private const int PooledLength = 512;
    private const string MeshName = "HighSeatPlus combined";

    public static GroupBuild Make(CellGroup group, List<Bucket> buckets, GroupShape shape)
    {
        var root = GroupBuild.MakeRoot(group.Origin);
        var meshes = new List<Mesh>(buckets.Count);
        var renderers = new List<MeshRenderer>(buckets.Count);
        int vertices = 0;
        for (int i = 0; i < buckets.Count; i++)
        {
            // The vertex total is carried by ref across all buckets.
            Mesh mesh = Combine(buckets[i], ref vertices);
            meshes.Add(mesh);
            renderers.Add(GroupBuild.MakeRenderer(root, mesh, buckets[i].Material, buckets[i].Look));
        }
        // With no levels, the root draws its renderers directly and the build's LODGroup and LOD
        // array are null.
        if (shape.Levels == 0)
        {
            return new GroupBuild(root, meshes, renderers, null, null, shape, vertices);
        }
        LOD[] lods = Lods(shape.Levels, buckets, renderers);
        LODGroup lodGroup = AddLod(root, lods, shape);
        return new GroupBuild(root, meshes, renderers, lodGroup, lods, shape, vertices);
    }

    private static Mesh Combine(Bucket bucket, ref int vertices)
    {
        Mesh mesh = new() { name = MeshName };
        if (bucket.Vertices > ShortIndexLimit)
        {
            mesh.indexFormat = IndexFormat.UInt32;
        }
        // Pooled arrays are keyed by exact length, so CopyTo fills the whole array and
        // CombineMeshes sees no leftover entries.
        CombineInstance[] instances = ArrayOf(bucket.Parts.Count);
        bucket.Parts.CopyTo(instances);
        // Merges sub-meshes into one, applies each part's matrix, and skips lightmap data.
        mesh.CombineMeshes(instances, true, true, false);
        // Drops the references to source meshes so a shared pooled array does not keep them alive.
        System.Array.Clear(instances, 0, instances.Length);
        mesh.RecalculateBounds();
        // The vertex count is read before UploadMeshData(true) releases the CPU-side copy of the
        // mesh data.
        vertices += mesh.vertexCount;
        mesh.UploadMeshData(true);
        return mesh;
    }

    private static LOD[] Lods(int levels, List<Bucket> buckets, List<MeshRenderer> renderers)
    {
        // Every level starts at height 1, and GroupLod.Fill overwrites the heights before SetLODs.
        // A bucket whose Level is not below levels is listed at no level.
        LOD[] lods = new LOD[levels];
        for (int level = 0; level < levels; level++)
        {
            int count = 0;
            for (int i = 0; i < buckets.Count; i++)
            {
                if (buckets[i].Level == level) count++;
            }
            Renderer[] shown = new Renderer[count];
            for (int i = 0, n = 0; i < buckets.Count; i++)
            {
                if (buckets[i].Level == level) shown[n++] = renderers[i];
            }
            lods[level] = new LOD(1f, shown);
        }
        return lods;
    }

    private static LODGroup AddLod(GameObject root, LOD[] lods, GroupShape shape)
    {
        LODGroup group = root.AddComponent<LODGroup>();
        group.fadeMode = LODFadeMode.None;
        group.animateCrossFading = false;
        GroupLod.Fill(lods, shape.Detail, shape.Cull, shape.Radius);
        group.SetLODs(lods);
        // The shape's world centre is converted into the root's local space. With size 1, Fill's
        // heights are not scaled by a group size.
        group.localReferencePoint = root.transform.InverseTransformPoint(shape.Center);
        group.size = 1f;
        return group;
    }

    private static readonly Dictionary<int, CombineInstance[]> Arrays = new();

    // Arrays up to PooledLength are shared per length and cleared after each use.
    private static CombineInstance[] ArrayOf(int length)
    {
        // Longer arrays are allocated fresh each time and are not pooled.
        if (length > PooledLength)
        {
            return new CombineInstance[length];
        }
        if (!Arrays.TryGetValue(length, out CombineInstance[] array))
        {
            array = new CombineInstance[length];
            Arrays[length] = array;
        }
        return array;
    }
}

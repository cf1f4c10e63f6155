using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace HighSeatPlus.Meshes;

// What "draws exactly like the thing it replaced" has to prove before two meshes may share a
// MeshRenderer: the mesh's shape, its materials and the settings the renderer draws it with.
// Miss any of it for either piece and the pair is left alone.
internal static class RenderRules
{
    /// <summary>
    /// Queues above 2450, Unity's AlphaTest queue, count as not opaque and are refused.
    /// </summary>
    private const int MaxOpaqueQueue = 2450;

    private static readonly HashSet<string> Shaders = new HashSet<string> { "Custom/Piece", "Custom/StaticRock", "Standard" };
    private static readonly int MoveableObject = Shader.PropertyToID("_MoveableObject");
    private static readonly int TriplanarLocal = Shader.PropertyToID("_TriplanarLocalPos");
    private static readonly VertexAttribute[] Channels =
    {
        VertexAttribute.Normal, VertexAttribute.Tangent, VertexAttribute.Color,
        VertexAttribute.TexCoord0, VertexAttribute.TexCoord1, VertexAttribute.TexCoord2, VertexAttribute.TexCoord3
    };
    /// <summary>
    /// Verdicts are kept until Clear. A material whose shader or floats change afterwards keeps the
    /// verdict it got first.
    /// </summary>
    private static readonly Dictionary<int, bool> MaterialFits = new Dictionary<int, bool>();
    private static readonly Dictionary<int, MeshInfo> MeshInfos = new Dictionary<int, MeshInfo>();

    public static Verdict Check(MeshRenderer renderer, List<Material> materials, out MeshFilter filter)
    {
        if (!renderer.TryGetComponent(out filter) || filter.sharedMesh == null)
        {
            return Verdict.Never;
        }
        MeshInfo shape = Info(filter.sharedMesh);
        // This fills the caller's list in place, replacing what it held, so one list can serve
        // every call.
        renderer.GetSharedMaterials(materials);
        // Combining keeps exactly one material per submesh, so any count mismatch is refused.
        if (!shape.Fits || materials.Count != shape.SubMeshes || !SettingsFit(renderer))
        {
            return Verdict.Never;
        }
        for (int i = 0; i < materials.Count; i++)
        {
            if (!Fits(materials[i]))
            {
                return Verdict.Never;
            }
        }
        // A mirrored transform (an odd count of sign flips) is left alone.
        return renderer.localToWorldMatrix.determinant > 0f ? Verdict.Combine : Verdict.Never;
    }

    // Read once per mesh; meshes persist for the whole session, so no live check.
    public static MeshInfo Info(Mesh mesh)
    {
        int id = mesh.GetInstanceID();
        if (MeshInfos.TryGetValue(id, out MeshInfo info))
        {
            return info;
        }
        // Fits needs CPU-readable vertex data and only triangle submeshes. Lines, points or quads
        // in any submesh refuse the whole mesh.
        info = new MeshInfo
        {
            Fits = mesh.isReadable && AllTriangles(mesh),
            Attributes = AttributeBits(mesh),
            Vertices = mesh.vertexCount,
            SubMeshes = mesh.subMeshCount
        };
        MeshInfos[id] = info;
        return info;
    }

    /// <summary>
    /// Bits 0-4 hold the layer (0-31), 5-6 the shadow mode, 7 receive shadows, 8-10 light probes,
    /// 11-12 reflection probes, 13-14 motion vectors and 15 occlusion. For example, layer 9 with
    /// shadows On (1) and received gives 9 | 32 | 128 = 169.
    /// </summary>
    public static int LookBits(Renderer renderer) => renderer.gameObject.layer | ((int)renderer.shadowCastingMode << 5)
        | (renderer.receiveShadows ? 1 << 7 : 0) | ((int)renderer.lightProbeUsage << 8)
        | ((int)renderer.reflectionProbeUsage << 11) | ((int)renderer.motionVectorGenerationMode << 13)
        | (renderer.allowOcclusionWhenDynamic ? 1 << 15 : 0);

    // Only ever called with a combined pair's own bytes, which LookBits wrote, so every value
    // read back is one the engine accepts.
    public static void Apply(MeshRenderer renderer, int bits)
    {
        // Each mask is the width its field has in LookBits, so a layout change must be made in
        // both places.
        renderer.gameObject.layer = bits & 31;
        renderer.shadowCastingMode = (ShadowCastingMode)((bits >> 5) & 3);
        renderer.receiveShadows = ((bits >> 7) & 1) != 0;
        renderer.lightProbeUsage = (LightProbeUsage)((bits >> 8) & 7);
        renderer.reflectionProbeUsage = (ReflectionProbeUsage)((bits >> 11) & 3);
        renderer.motionVectorGenerationMode = (MotionVectorGenerationMode)((bits >> 13) & 3);
        renderer.allowOcclusionWhenDynamic = ((bits >> 15) & 1) != 0;
    }

    public static void Clear()
    {
        MaterialFits.Clear();
        MeshInfos.Clear();
    }

    /// <summary>
    /// Both of these light a renderer from data kept on that one renderer, which a merged renderer
    /// could not keep for each piece.
    /// </summary>
    private static bool SettingsFit(Renderer renderer) =>
        renderer.lightProbeUsage is not LightProbeUsage.UseProxyVolume and not LightProbeUsage.CustomProvided;

    private static bool Fits(Material material)
    {
        if (material == null)
        {
            return false;
        }
        int id = material.GetInstanceID();
        if (!MaterialFits.TryGetValue(id, out bool ok))
        {
            ok = Decide(material);
            MaterialFits[id] = ok;
        }
        return ok;
    }

    // Opaque materials of the known shaders only, and none that move or map textures by their
    // own local position.
    private static bool Decide(Material material)
    {
        Shader shader = material.shader;
        if (shader == null || !Shaders.Contains(shader.name) || material.renderQueue > MaxOpaqueQueue)
        {
            return false;
        }
        return Off(material, MoveableObject) && Off(material, TriplanarLocal);
    }

    /// <summary>
    /// A property the shader lacks counts as off. Only an exact 0 counts as off.
    /// </summary>
    private static bool Off(Material material, int property) =>
        !material.HasProperty(property) || material.GetFloat(property) == 0f;

    private static bool AllTriangles(Mesh mesh)
    {
        for (int i = 0; i < mesh.subMeshCount; i++)
        {
            if (mesh.GetTopology(i) != MeshTopology.Triangles)
            {
                return false;
            }
        }
        return true;
    }

    /// <summary>
    /// Bit i stands for Channels[i]. Normal plus TexCoord0 gives 1 | 8 = 9. Reordering Channels
    /// changes the meaning of every stored value.
    /// </summary>
    private static int AttributeBits(Mesh mesh)
    {
        int bits = 0;
        for (int i = 0; i < Channels.Length; i++)
        {
            if (mesh.HasVertexAttribute(Channels[i]))
            {
                bits |= 1 << i;
            }
        }
        return bits;
    }
}

using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

// Decides whether a piece may join a group, and if so collects the renderers that
// make its drawing.
internal static class PieceInspector
{
    /// <summary>
    /// Set once the first part fixes the entry's LOD value during one Collect call.
    /// </summary>
    private static bool _keyed;

    /// <summary>
    /// Set when a renderer was skipped because it was off, forced off or had a foreign property
    /// block, conditions that may change.
    /// </summary>
    private static bool _passing;

    public static Verdict Inspect(PieceEntry entry)
    {
        WearNTear piece = entry.Piece;
        if (piece == null || entry.Removed || piece.m_nview == null || !piece.m_nview.IsValid())
        {
            return Verdict.Never;
        }
        // The static lists below are shared, so calls to Inspect must not overlap.
        LodLayout layout = LodLayouts.For(piece);
        if (layout == null || layout.Never)
        {
            return Verdict.Never;
        }
        Verdict verdict = PieceRules.CheckPiece(piece);
        return verdict != Verdict.Combine
            ? verdict
            : Collect(entry, piece, layout);
    }

    private static Verdict Collect(PieceEntry entry, WearNTear piece, LodLayout layout)
    {
        piece.GetComponentsInChildren(true, Renderers);
        piece.GetComponentsInChildren(true, LodGroups);
        entry.Parts.Clear();
        entry.Materials.Clear();
        entry.DetailReach = 0f;
        entry.CullReach = 0f;
        _keyed = false;
        _passing = false;
        Verdict verdict = Verdict.Combine;
        // A live piece with fewer renderers or LOD groups than its template cannot be matched to
        // the layout index by index.
        if (Renderers.Count < layout.RendererCount || LodGroups.Count < layout.Groups.Length)
        {
            verdict = Verdict.Never;
        }
        else
        {
            // Stops at the first renderer that gives a verdict other than Combine.
            for (int i = 0; i < layout.RendererCount && verdict == Verdict.Combine; i++)
            {
                verdict = AddRenderer(entry, piece, layout, i);
            }
        }
        Renderers.Clear();
        LodGroups.Clear();
        return Conclude(entry, piece, verdict);
    }

    private static Verdict Conclude(PieceEntry entry, WearNTear piece, Verdict verdict)
    {
        // A Combine verdict with no parts means nothing here can be drawn combined.
        if (verdict == Verdict.Combine && entry.Parts.Count > 0)
        {
            Finish(entry, piece);
            return verdict;
        }
        entry.Parts.Clear();
        entry.Materials.Clear();
        if (verdict != Verdict.Combine)
        {
            return verdict;
        }
        // If a renderer was only skipped for a state that may change, the piece is retried;
        // otherwise it is left out for good.
        return _passing ? Verdict.Later : Verdict.Never;
    }

    private static Verdict AddRenderer(PieceEntry entry, WearNTear piece, LodLayout layout, int i)
    {
        MeshRenderer renderer = Renderers[i];
        int levels = layout.Levels[i];
        // Inactive renderers draw nothing, so they are ignored.
        if (!renderer.gameObject.activeInHierarchy)
        {
            return Verdict.Combine;
        }
        bool passes = !renderer.enabled || renderer.forceRenderingOff || PieceRules.ForeignBlock(piece, renderer);
        // A skipped or overlay renderer inside a LOD group would leave that level incomplete, so
        // the whole piece waits. Outside a LOD group it simply keeps drawing itself.
        if (passes || PieceRules.IsOverlay(piece, renderer))
        {
            _passing |= passes;
            if (levels != 0)
            {
                return Verdict.Later;
            }
            return Verdict.Combine;
        }
        // Outside LOD groups a renderer that can't be used stays out of the parts and draws on its
        // own. Inside a LOD group it blocks the whole piece.
        if (levels < 0 || layout.MeshIds[i] != LodLayouts.MeshId(renderer))
        {
            return levels == 0 ? Verdict.Combine : Verdict.Never;
        }
        // AddPart reads Found as this renderer's material list.
        if (RenderRules.Check(renderer, Found, out MeshFilter filter) != Verdict.Combine)
        {
            return levels == 0 ? Verdict.Combine : Verdict.Never;
        }
        return AddPart(entry, layout, i, renderer, filter, levels);
    }

    private static Verdict AddPart(PieceEntry entry, LodLayout layout, int i, MeshRenderer renderer, MeshFilter filter, int levels)
    {
        // LOD value 0 means no LOD group and 1 means in one. A piece mixing both is Never, because
        // one group key holds one LOD value.
        int lod = levels == 0 ? 0 : 1;
        if (_keyed && entry.Key.Lod != lod)
        {
            return Verdict.Never;
        }
        // Part levels: 1 outside LOD groups, otherwise the layout's mask, or 3 for a single-level
        // group.
        int reaches = levels == 0 ? 1 : Reaches(entry, layout, i, levels);
        entry.Key = new GroupKey(0, 0, 0, lod);
        _keyed = true;
        entry.Parts.Add(new Part
        {
            Renderer = renderer,
            Filter = filter,
            Mesh = filter.sharedMesh,
            Matrix = renderer.localToWorldMatrix,
            Levels = reaches,
            Look = RenderRules.LookBits(renderer),
            MaterialStart = entry.Materials.Count,
            MaterialCount = Found.Count
        });
        entry.Materials.AddRange(Found);
        return Verdict.Combine;
    }

    private static int Reaches(PieceEntry entry, LodLayout layout, int i, int levels)
    {
        int group = layout.Group[i];
        LODGroup lodGroup = LodGroups[group];
        Vector3 scale = lodGroup.transform.lossyScale;
        // The radius is Size times the largest absolute lossy scale axis; for example, Size 4 with
        // scale (1, 2, -3) gives 12.
        float radius = layout.Groups[group].Size * Mathf.Max(Mathf.Abs(scale.x), Mathf.Max(Mathf.Abs(scale.y), Mathf.Abs(scale.z)));
        float[] heights = layout.Groups[group].Heights;
        if (!_keyed)
        {
            // The first LOD group's reference point in world space.
            entry.LodPoint = lodGroup.transform.TransformPoint(lodGroup.localReferencePoint);
        }
        // The cull reach comes from the last height; for example, radius 12 at height 0.02 gives
        // 600. The largest reach over all parts is kept.
        entry.CullReach = Mathf.Max(entry.CullReach, LodLayouts.Reach(radius, heights[heights.Length - 1]));
        if (heights.Length == 1)
        {
            // A one-level group shows the renderer from near until it is culled, so it takes both
            // level bits and adds no detail reach.
            return 3;
        }
        else
        {
            entry.DetailReach = Mathf.Max(entry.DetailReach, LodLayouts.Reach(radius, heights[0]));
        }
        return levels;
    }

    private static void Finish(PieceEntry entry, WearNTear piece)
    {
        Vector3 midpoint = piece.transform.position;
        // Pieces without LOD groups use their own position as the LOD point.
        if (entry.Key.Lod == 0)
        {
            entry.LodPoint = midpoint;
        }
        // Flooring puts a coordinate just below zero into cell -1, not 0.
        int x = Mathf.FloorToInt(midpoint.x / CellGroups.CellSize);
        int y = Mathf.FloorToInt(midpoint.y / CellGroups.CellSize);
        int z = Mathf.FloorToInt(midpoint.z / CellGroups.CellSize);
        entry.Key = new GroupKey(x, y, z, entry.Key.Lod);
        // The state bits are recorded so PartChecks and the health hook can spot later changes.
        entry.StateBits = PieceRules.StateBits(piece);
    }

    private static readonly List<MeshRenderer> Renderers = new();
    private static readonly List<LODGroup> LodGroups = new();
    private static readonly List<Material> Found = new();
}

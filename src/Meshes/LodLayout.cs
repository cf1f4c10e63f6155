/*
 * Records, per prefab id, which LOD group and which levels each MeshRenderer of a piece's template
 * appears at. It also records each renderer's mesh id and each LODGroup's size and transition
 * heights. For reads the prefab from the piece's ZDO and builds the layout from the ZNetScene
 * prefab, or from the piece itself when that prefab is missing. The result is cached until Clear.
 * Renderers are identified by their index in GetComponentsInChildren order, so callers match a
 * live piece's renderers to the layout by that same index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

// Which LOD levels each renderer of a prefab is shown at, recorded once per prefab.
internal sealed class LodLayout
{
    public int RendererCount;
    /// <summary>
    /// Set when the template holds a component outside the allowed set. Inspect then never combines
    /// the piece.
    /// </summary>
    public bool Never;
    /// <summary>
    /// Per renderer: 0 when no LOD group lists it, a bit mask of its levels (bit 0 is the first
    /// level) when one group does, or -1 when it can't be combined.
    /// </summary>
    public int[] Levels = Array.Empty<int>();
    /// <summary>
    /// Per renderer: the index into Groups of the LOD group showing it, or -1.
    /// </summary>
    public int[] Group = Array.Empty<int>();
    /// <summary>
    /// Instance id of each renderer's shared mesh, or 0 when it has no filter or mesh.
    /// </summary>
    public int[] MeshIds = Array.Empty<int>();
    public LodInfo[] Groups = Array.Empty<LodInfo>();
}

internal static class LodLayouts
{
    /// <summary>
    /// A renderer in a LOD group with more levels than this is marked -1.
    /// </summary>
    public const int MaxLevels = 2;

    private const float MinHeight = 0.0001f;

    public static LodLayout For(WearNTear piece)
    {
        ZDO zdo = piece.m_nview.GetZDO();
        if (zdo == null)
        {
            // A null layout makes Inspect return Never.
            return null;
        }
        int prefab = zdo.GetPrefab();
        if (Layouts.TryGetValue(prefab, out LodLayout result))
        {
            return result;
        }
        GameObject template = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        result = Build(template != null ? template : piece.gameObject);
        Layouts[prefab] = result;
        return result;
    }

    // The distance at which a bound of this size covers the given share of the screen
    // height; the height has a floor.
    public static float Reach(float worldSize, float height)
    {
        // Example: a size of 10 at a height of 0.25 gives a reach of 40.
        return worldSize / Mathf.Max(height, MinHeight);
    }

    public static int MeshId(MeshRenderer renderer)
    {
        return renderer.TryGetComponent(out MeshFilter filter) && filter.sharedMesh != null
            ? filter.sharedMesh.GetInstanceID()
            : 0;
    }

    public static void Clear()
    {
        Layouts.Clear();
    }

    private static LodLayout Build(GameObject template)
    {
        // The static lists are reused between builds and emptied before returning.
        template.GetComponentsInChildren(true, Renderers);
        template.GetComponentsInChildren(true, Groups);
        int n = Renderers.Count;
        LodLayout result = new() { RendererCount = n, Levels = new int[n], Group = new int[n] };
        result.MeshIds = new int[n];
        result.Groups = new LodInfo[Groups.Count];
        Index.Clear();
        for (int i = 0; i < n; i++)
        {
            Index[Renderers[i]] = i;
            // Each renderer starts with no group until a LOD group marks it.
            result.Group[i] = -1;
            result.MeshIds[i] = MeshId(Renderers[i]);
        }

        for (int g = 0; g < Groups.Count; g++)
        {
            AddGroup(result, g, Groups[g]);
        }

        result.Never = !PieceRules.OnlySafeComponents(template);
        Index.Clear();
        Renderers.Clear();
        Groups.Clear();
        return result;
    }

    private static void AddGroup(LodLayout layout, int g, LODGroup lodGroup)
    {
        LOD[] lods = lodGroup.GetLODs();
        float[] heights = new float[lods.Length];
        for (int level = 0; level < lods.Length; level++)
        {
            heights[level] = lods[level].screenRelativeTransitionHeight;
            Renderer[] shown = lods[level].renderers ?? Array.Empty<Renderer>();
            for (int i = 0; i < shown.Length; i++)
            {
                Mark(layout, g, level, lods.Length, shown[i]);
            }
        }
        layout.Groups[g] = new LodInfo { Size = lodGroup.size, Heights = heights };
    }

    private static void Mark(LodLayout layout, int g, int level, int levels, Renderer renderer)
    {
        // Renderers unknown to the template, or already marked -1, are left as they are, so -1 is
        // final.
        if (renderer == null || !Index.TryGetValue(renderer, out int i) || layout.Levels[i] < 0)
        {
            return;
        }
        // A renderer listed by two different groups, or by a group with more than two levels,
        // becomes -1. Otherwise its level bits add up; for example, shown at levels 0 and 1 it
        // gets mask 3.
        if (levels > MaxLevels || (layout.Group[i] >= 0 && layout.Group[i] != g))
        {
            layout.Levels[i] = -1;
        }
        else
        {
            layout.Group[i] = g;
            layout.Levels[i] |= 1 << level;
        }
    }

    private static readonly Dictionary<int, LodLayout> Layouts = new();
    private static readonly List<MeshRenderer> Renderers = new();
    private static readonly List<LODGroup> Groups = new();
    private static readonly Dictionary<Renderer, int> Index = new();
}

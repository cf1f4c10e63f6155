/*
 * Per-piece state kept by the registry: the group it joined, its group key, LOD point and reaches,
 * and its recorded parts. Part materials are stored in one flat list, and the timers control
 * settling and retrying.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

internal sealed class PieceEntry
{
    private const float SettleSeconds = 5f;

    public readonly WearNTear Piece;
    public readonly int Id;
    public CellGroup Group;
    public GroupKey Key;
    public Vector3 LodPoint;
    public float DetailReach;
    public float CullReach;
    public int StateBits;
    public float TouchedAt;
    public float RetryAt;
    public int BuildStamp;
    public bool InBuild;
    public bool Forced;
    public bool Queued;
    public bool Removed;
    public bool LeftOut;
    public readonly List<Part> Parts = new(2);
    public readonly List<Material> Materials = new(2);
    public int MemberIndex = -1;

    public PieceEntry(WearNTear piece)
    {
        Piece = piece;
        Id = piece.GetInstanceID();
    }

    /// <summary>
    /// Example: touched at 10 with RetryAt 12, the entry is settled from 15 on.
    /// </summary>
    public bool Settled(float now)
    {
        return now >= TouchedAt + SettleSeconds && now >= RetryAt;
    }

    /// <summary>
    /// The early return skips rewriting renderers when nothing changed. Parts whose renderer has
    /// been destroyed are skipped.
    /// </summary>
    public void SetForced(bool off)
    {
        if (Forced == off)
        {
            return;
        }
        Forced = off;
        for (int i = 0; i < Parts.Count; i++)
        {
            MeshRenderer renderer = Parts[i].Renderer;
            if (renderer != null)
            {
                renderer.forceRenderingOff = off;
            }
        }
    }
}

/*
 * Revalidates a piece's recorded parts. The entry fails if it was removed, has no parts, its
 * new/worn/broken state bits changed, or the material manager now holds properties for it. It also
 * fails if any part's renderer, mesh, world matrix, property block or material list differs from
 * what was recorded. The check stops at the first mismatch.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

// Whether the parts recorded for a piece still match what the piece draws.
internal static class PartChecks
{
    public static bool Valid(PieceEntry entry)
    {
        WearNTear piece = entry.Piece;
        if (entry.Removed || piece == null || entry.Parts.Count == 0)
        {
            return false;
        }
        if (PieceRules.StateBits(piece) != entry.StateBits || PieceRules.LooksChanged(piece))
        {
            return false;
        }
        for (int i = 0; i < entry.Parts.Count; i++)
        {
            Part part = entry.Parts[i];
            if (!Valid(entry, piece, in part))
            {
                return false;
            }
        }
        return true;
    }

    private static bool Valid(PieceEntry entry, WearNTear piece, in Part part)
    {
        MeshRenderer renderer = part.Renderer;
        // forceRenderingOff must equal Forced, because SetForced keeps them in step for every
        // part.
        if (renderer == null || !renderer.enabled || renderer.forceRenderingOff != entry.Forced)
        {
            return false;
        }
        // The mesh is compared by identity, so a swapped mesh fails even if it has the same
        // content.
        if (!renderer.gameObject.activeInHierarchy || part.Filter == null || !ReferenceEquals(part.Filter.sharedMesh, part.Mesh))
        {
            return false;
        }
        // Matrices are compared exactly, so any movement, rotation or scale change fails.
        if (renderer.localToWorldMatrix != part.Matrix || PieceRules.ForeignBlock(piece, renderer))
        {
            return false;
        }
        return SameMaterials(entry, in part, renderer);
    }

    private static bool SameMaterials(PieceEntry entry, in Part part, MeshRenderer renderer)
    {
        // Materials are compared by reference with the entry's flat list from MaterialStart for
        // MaterialCount entries.
        renderer.GetSharedMaterials(Current);
        bool same = Current.Count == part.MaterialCount;
        for (int i = 0; same && i < Current.Count; i++)
        {
            same = ReferenceEquals(Current[i], entry.Materials[part.MaterialStart + i]);
        }
        Current.Clear();
        return same;
    }

    private static readonly List<Material> Current = new();
}

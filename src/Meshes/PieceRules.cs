/*
 * Game-specific checks shared by the inspector, the part checks and the hooks. CheckPiece rejects
 * parented, non-static and placement-ghost pieces, and defers pieces whose looks the material
 * manager changed. OnlySafeComponents accepts a template only when every component in its
 * hierarchy is a built-in drawing or collision type, a listed script, or something under the wet
 * object. The remaining helpers pack state into bits and tell overlay renderers and foreign
 * property blocks apart.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

internal static class PieceRules
{
    private static bool _resolved;

    public static Verdict CheckPiece(WearNTear piece)
    {
        // Only free-standing pieces with a static position, and not placement ghosts, can ever
        // join.
        if (piece.transform.parent != null || !piece.m_staticPosition || Player.IsPlacementGhost(piece.gameObject))
        {
            return Verdict.Never;
        }
        // Changed looks may revert, so the piece is retried instead of rejected.
        return LooksChanged(piece) ? Verdict.Later : Verdict.Combine;
    }

    public static bool OnlySafeComponents(GameObject root)
    {
        // The optional script type is looked up once, before the first check.
        Resolve();
        WearNTear piece = root.GetComponent<WearNTear>();
        // Anything under the wet object is allowed, because IsOverlay keeps it out of the parts.
        Transform wet = piece != null && piece.m_wet != null ? piece.m_wet.transform : null;
        root.GetComponentsInChildren(true, Components);
        // A template without WearNTear on its root is never safe.
        bool safe = piece != null;
        for (int i = 0; i < Components.Count && safe; i++)
        {
            Component component = Components[i];
            // A null entry, such as a missing script, makes the template unsafe.
            safe = component != null && (Safe(component) || wet != null && component.transform.IsChildOf(wet));
        }
        Components.Clear();
        return safe;
    }

    public static bool IsOverlay(WearNTear piece, MeshRenderer renderer)
    {
        // Snow variants, wet children and non-solid renderers are treated as overlays.
        if (renderer == piece.m_snow || renderer == piece.m_snowWorn || renderer == piece.m_snowBroken)
        {
            return true;
        }
        if (piece.m_wet != null && renderer.transform.IsChildOf(piece.m_wet.transform))
        {
            return true;
        }
        return piece.m_nonSolidRenderers != null && piece.m_nonSolidRenderers.Contains(renderer);
    }

    public static int StateBits(WearNTear piece)
    {
        // Example: with the new and broken objects active, the result is 1 | 4 = 5.
        int bits = 0;
        if (piece.m_new != null && piece.m_new.activeSelf)
        {
            bits |= 1;
        }
        if (piece.m_worn != null && piece.m_worn.activeSelf)
        {
            bits |= 2;
        }
        if (piece.m_broken != null && piece.m_broken.activeSelf)
        {
            bits |= 4;
        }
        return bits;
    }

    // True when the material manager holds any shader property for the piece, other than
    // an Ashlands damage value of zero.
    public static bool LooksChanged(WearNTear piece)
    {
        MaterialMan man = MaterialMan.instance;
        if (man == null || !man.m_blocks.TryGetValue(piece.gameObject.GetInstanceID(), out MaterialMan.PropertyContainer container))
        {
            return false;
        }
        // Example: when the only property is an Ashlands damage of 0, the loop skips it and the
        // result is false.
        foreach (KeyValuePair<int, MaterialMan.ShaderPropertyBase> property in container.m_shaderProperties)
        {
            if (property.Key == WearNTear.s_AshlandsDamageShaderID
                && property.Value is MaterialMan.ShaderProperty<float> damage
                && damage.Get() == 0f)
            {
                continue;
            }
            return true;
        }
        return false;
    }

    // A property block on the renderer that the material manager did not set for the piece.
    public static bool ForeignBlock(WearNTear piece, Renderer renderer)
    {
        if (!renderer.HasPropertyBlock())
        {
            return false;
        }
        MaterialMan man = MaterialMan.instance;
        // Without a manager, any property block counts as foreign.
        return man == null || !man.m_blocks.ContainsKey(piece.gameObject.GetInstanceID());
    }

    private static bool Safe(Component component)
    {
        // Built-in transform, mesh, LOD and collider components are always accepted.
        if (component is Transform or MeshFilter or MeshRenderer or LODGroup or Collider)
        {
            return true;
        }
        return SafeScripts.Contains(component.GetType());
    }

    private static void Resolve()
    {
        if (_resolved)
        {
            return;
        }
        _resolved = true;
        // With throwOnError false this returns null when the assembly is not loaded, and nothing
        // is added.
        Type simpleMeshCombine = Type.GetType("SimpleMeshCombine, assembly_simplemeshcombine", false);
        if (simpleMeshCombine != null)
        {
            SafeScripts.Add(simpleMeshCombine);
        }
    }

    private static readonly List<Component> Components = new();

    private static readonly HashSet<Type> SafeScripts = new()
    {
        typeof(ZNetView),
        typeof(Piece),
        typeof(WearNTear),
        typeof(Chair),
        typeof(Ladder),
        typeof(GuidePoint),
        typeof(StationExtension),
        typeof(EffectArea),
        typeof(HoverText),
        typeof(DisableInPlacementGhost),
        typeof(RandomPieceRotation),
        typeof(LodFadeInOut),
        typeof(AutoJumpLedge),
        typeof(Ledge)
    };
}

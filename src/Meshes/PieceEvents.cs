/*
 * Harmony hooks connect game events to the combined-mesh system. Awake on the network scene
 * attaches the system when there is a graphics device. Piece Awake and OnDestroy add and remove
 * registry entries. Highlight, health change and Ashlands glow touch an entry so it must settle
 * again. The piece hooks run only while CombinedMeshes is active and pass exceptions to
 * CombinedMeshes.Fail. The start hook logs a warning instead.
 */
using HarmonyLib;
using UnityEngine;
using UnityEngine.Rendering;

namespace HighSeatPlus.Meshes;

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class CombinedMeshesStart
{
    private static void Postfix(ZNetScene __instance)
    {
        try
        {
            // With the Null device type nothing is rendered, so nothing is attached.
            if (SystemInfo.graphicsDeviceType != GraphicsDeviceType.Null)
            {
                CombinedMeshes.Attach(__instance.gameObject);
            }
        }
        catch (System.Exception e)
        {
            HighSeatPlus.Log.LogWarning("Combined building meshes could not start: " + e.Message);
        }
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Awake))]
internal static class PieceAwake
{
    private static void Postfix(WearNTear __instance)
    {
        if (CombinedMeshes.Active)
        {
            // Exceptions go to Fail instead of escaping into the game's own Awake.
            try { PieceRegistry.Add(__instance); } catch (System.Exception e) { CombinedMeshes.Fail(e); }
        }
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.OnDestroy))]
internal static class PieceDestroyed
{
    private static void Postfix(WearNTear __instance)
    {
        if (CombinedMeshes.Active)
        {
            try { PieceRegistry.Remove(__instance); } catch (System.Exception e) { CombinedMeshes.Fail(e); }
        }
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Highlight))]
internal static class PieceHighlight
{
    private static void Postfix(WearNTear __instance)
    {
        if (!CombinedMeshes.Active)
        {
            return;
        }
        try
        {
            if (PieceRegistry.TryGet(__instance, out PieceEntry entry))
            {
                PieceRegistry.Touch(entry);
            }
        }
        catch (System.Exception e) { CombinedMeshes.Fail(e); }
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.RPC_HealthChanged))]
internal static class PieceHealthChanged
{
    private static void Postfix(WearNTear __instance)
    {
        if (!CombinedMeshes.Active)
        {
            return;
        }
        try
        {
            if (PieceRegistry.TryGet(__instance, out PieceEntry entry))
            {
                // A piece already in a build is touched only when its new/worn/broken state
                // changed, so other health updates leave the combined mesh in place. A piece not
                // in a build is always touched.
                if (!entry.InBuild || PieceRules.StateBits(__instance) != entry.StateBits)
                {
                    PieceRegistry.Touch(entry);
                }
            }
        }
        catch (System.Exception e) { CombinedMeshes.Fail(e); }
    }
}

[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.SetAshlandsMaterialValue))]
internal static class PieceGlow
{
    private static void Postfix(WearNTear __instance, float v)
    {
        // A zero value is skipped, matching LooksChanged, which ignores a zero Ashlands damage
        // value.
        if (v == 0f || !CombinedMeshes.Active)
        {
            return;
        }
        try
        {
            if (PieceRegistry.TryGet(__instance, out PieceEntry entry))
            {
                PieceRegistry.Touch(entry);
            }
        }
        catch (System.Exception e) { CombinedMeshes.Fail(e); }
    }
}

// A piece drawn by a visible combined group has its own renderers forced off, so
// fragments restricted to visible renderers would be none at all.
[HarmonyPatch(typeof(Destructible), nameof(Destructible.CreateFragments))]
internal static class PieceFragments
{
    private static void Prefix(GameObject rootObject, ref bool visibleOnly)
    {
        if (!visibleOnly || !CombinedMeshes.Active || rootObject == null)
        {
            return;
        }
        try
        {
            // Fragments are widened only when the piece's own renderers are forced off and its
            // group's combined build is visible.
            if (rootObject.TryGetComponent(out WearNTear wear)
                && PieceRegistry.TryGet(wear, out PieceEntry entry)
                && entry.Forced && entry.Group != null && entry.Group.Build != null
                && entry.Group.Build.Visible())
            {
                // All renderers then yield fragments, not only visible ones.
                visibleOnly = false;
            }
        }
        catch (System.Exception e)
        {
            CombinedMeshes.Fail(e);
        }
    }
}

/*
 * After a player's VisEquipment rebuilds its LOD group, this stops cloth again on that player if
 * CrowdList tracks them as simple, so newly shown gear stays still. StillCloth.Stop adds only
 * running cloth to the lists that Restore re-enables.
 */
using System;
using HarmonyLib;

namespace HighSeatPlus.Crowd;

// Gear shown on a far player after they turned simple must not start simulating cloth.
[HarmonyPatch(typeof(VisEquipment), nameof(VisEquipment.UpdateLodgroup))]
internal static class GearChange
{
    private static bool _broken;

    private static void Postfix(VisEquipment __instance)
    {
        if (_broken || !__instance.m_isPlayer)
        {
            return;
        }
        try
        {
            FarPlayer far = CrowdList.ByVis(__instance);
            if (far != null && far.Simple)
            {
                StillCloth.Stop(far);
            }
        }
        catch (Exception error)
        {
            // One error switches this patch off for the rest of the session.
            _broken = true;
            HighSeatPlus.Log.LogWarning(
                "Gear put on by far players is no longer held still this session after an error: " + error);
        }
    }
}

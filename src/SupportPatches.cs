/*
 * Hooks WearNTear so support columns are stamped when a piece starts or when its health crosses
 * 0.75 or 0.25. Cache clears and destruction are handed to SupportSkip. Each postfix and the
 * destroy prefix catch their own exceptions and report them to SupportSkip.Fail instead of letting
 * them reach the game's method.
 */
using System;
using HarmonyLib;
using UnityEngine;

namespace HighSeatPlus
{
    [HarmonyPatch(typeof(WearNTear), "Start")]
    internal static class SupportPieceAppears
    {
        public const float SettleSeconds = 0.5f;

        private static void Postfix(WearNTear __instance)
        {
            try
            {
                Raise(__instance);
            }
            catch (Exception e)
            {
                SupportSkip.Fail(e);
            }
        }

        public static void Raise(WearNTear piece)
        {
            Bounds bounds;
            // A piece without a net view or ZDO, or without any qualifying collider, stamps
            // nothing.
            if (piece.m_nview != null && piece.m_nview.GetZDO() != null
                && SupportBounds.Of(piece.gameObject, out bounds))
                SupportCells.Changed(bounds, SettleSeconds);
        }
    }

    [HarmonyPatch(typeof(WearNTear), "RPC_HealthChanged")]
    internal static class SupportPieceLook
    {
        private static void Prefix(WearNTear __instance, out int __state)
        {
            // Records the health band before the game changes health, so the postfix can compare
            // against it.
            __state = Look(__instance.m_healthPercentage);
        }

        private static void Postfix(WearNTear __instance, int __state)
        {
            try
            {
                // Only a piece with at least one of the new, worn or broken looks is restamped,
                // and only when its band changes. Going from 0.8 to 0.7 moves from band 2 to band
                // 1 and stamps; going from 0.7 to 0.6 stays in band 1 and does not.
                if ((__instance.m_new != null || __instance.m_worn != null || __instance.m_broken != null)
                    && Look(__instance.m_healthPercentage) != __state)
                    SupportPieceAppears.Raise(__instance);
            }
            catch (Exception e)
            {
                SupportSkip.Fail(e);
            }
        }

        private static int Look(float health)
        {
            if (health > 0.75f)
                return 2;
            return health > 0.25f ? 1 : 0;
        }
    }

    [HarmonyPatch(typeof(WearNTear), "ClearCachedSupport")]
    internal static class SupportCacheCleared
    {
        private static void Postfix(WearNTear __instance)
        {
            try
            {
                SupportSkip.Drop(__instance);
            }
            catch (Exception e)
            {
                SupportSkip.Fail(e);
            }
        }
    }

    [HarmonyPatch(typeof(WearNTear), "OnDestroy")]
    internal static class SupportPieceGone
    {
        private static void Prefix(WearNTear __instance)
        {
            try
            {
                SupportSkip.Forget(__instance);
            }
            catch (Exception e)
            {
                SupportSkip.Fail(e);
            }
        }
    }
}

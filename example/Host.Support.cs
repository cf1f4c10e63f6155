// The host's view of building support: how often the game's own support check really ran on each
// piece (a call the plugin skipped does not count), and the support job's small base.
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HighSeatPlus.Example;

public static partial class Host
{
    private static readonly Dictionary<int, int> Checks = new();
    private static Harmony _watch;

    // How often the game's own support check ran on the piece.
    public static int SupportChecks(WearNTear piece)
    {
        WatchSupport();
        return Checks.TryGetValue(piece.GetInstanceID(), out int count) ? count : 0;
    }

    // A floor on its own ground, a wall standing on the floor and a door a step beside them.
    public static WearNTear[] SupportBase(Vector3 at, out Heightmap ground)
    {
        WatchSupport();
        ground = MakeGround(at);
        return new[] { Place(Floor, at), Place(Wall, at + new Vector3(0f, 0.5f, 0f)), Place(DoorPiece, at + new Vector3(2.5f, 0f, 0f)) };
    }

    private static void WatchSupport()
    {
        if (_watch != null) return;
        _watch = new Harmony("host.support.watch");
        _watch.Patch(AccessTools.Method(typeof(WearNTear), nameof(WearNTear.UpdateSupport)),
            postfix: new HarmonyMethod(AccessTools.Method(typeof(Host), nameof(CountCheck))));
    }

    // Harmony tells a postfix whether the original ran.
    private static void CountCheck(WearNTear __instance, bool __runOriginal)
    {
        if (!__runOriginal) return;
        Checks.TryGetValue(__instance.GetInstanceID(), out int count);
        Checks[__instance.GetInstanceID()] = count + 1;
    }
}

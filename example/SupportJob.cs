// Support checks: a small base on its own ground; the door opens and the ground under it is
// rebuilt while it stands, and the plugin's counters show how each support check was decided.
using System;
using System.Linq;
using UnityEngine;

namespace HighSeatPlus.Example;

public static class SupportJob
{
    public static void Run()
    {
        // SupportBase also installs the watch on the game's support check, so the counts read
        // later cover only frames run after this point.
        WearNTear[] pieces = Host.SupportBase(new Vector3(200f, 0f, 200f), out Heightmap ground);
        // The plugin's counters are read before any frame runs, so the differences printed below
        // belong to this base alone.
        long skipped = SupportStats.Skipped, after = SupportStats.AfterChange, rechecked = SupportStats.Rechecked;
        long missed = SupportStats.Missed, plain = SupportStats.Plain;
        Host.Run(5f);
        Console.WriteLine($"support: floor {pieces[0].m_support}, wall {pieces[1].m_support}, door {pieces[2].m_support} "
                          + $"after 5 s; {SupportSkip.Count} pieces hold a record");
        // The door opens after the first 5 s, and the ground is rebuilt 5 s later, so each change
        // lands while the pieces stand.
        pieces[2].GetComponent<Door>().SetState(1);
        Host.Run(5f);
        ground.RebuildCollisionMesh();
        Host.Run(20f);
        Console.WriteLine($"support: door opened at 5 s, ground rebuilt at 10 s; supports now {pieces[0].m_support}, "
                          + $"{pieces[1].m_support}, {pieces[2].m_support}");
        Console.WriteLine($"support: skipped {SupportStats.Skipped - skipped}, after change {SupportStats.AfterChange - after}, "
                          + $"rechecked {SupportStats.Rechecked - rechecked}, missed {SupportStats.Missed - missed}, "
                          + $"plain {SupportStats.Plain - plain}");
        // A call the plugin skipped is not counted here, so these totals stay below the frames
        // run.
        Console.WriteLine($"support: the game's own check ran {string.Join(" / ", pieces.Select(Host.SupportChecks))} times "
                          + "on floor / wall / door over 30 s");
        // The pieces and their ground are removed, so later jobs run without them.
        foreach (WearNTear piece in pieces) UnityEngine.Object.Destroy(piece.gameObject);
        UnityEngine.Object.Destroy(ground.gameObject);
    }
}

/*
 * Builds a small base around (-200, 0, -200) in one cell, waits 8 s after each change and prints
 * the combined groups drawn near it. The changes come in order: a floor is damaged to its worn
 * look, then a wall is broken into fragments and removed. Each print also counts how many of the
 * pieces' own renderers are forced off.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Example;

// Combined building meshes: a small base in one cell is left to settle and drawn as combined groups;
// then one floor is damaged into its worn look and one wall is broken apart and removed.
public static class MeshJob
{
    private static readonly Vector3 At = new(-200f, 0f, -200f);

    public static void Run()
    {
        List<WearNTear> pieces = new();
        for (int x = 0; x < 3; x++)
            for (int z = 0; z < 3; z++)
                pieces.Add(Host.Place(Host.Floor, At + new Vector3(x * 2f - 2f, 0f, z * 2f - 2f)));
        WearNTear wall = Host.Place(Host.Wall, At + new Vector3(0f, 0.5f, -3f));
        pieces.Add(wall);
        pieces.Add(Host.Place(Host.Wall, At + new Vector3(0f, 0.5f, 3f)));
        pieces.Add(Host.Place(Host.Pillar, At + new Vector3(-3f, 0f, -3f)));
        pieces.Add(Host.Place(Host.Pillar, At + new Vector3(3f, 0f, 3f)));
        Print("placed", pieces);
        Host.Run(8f);
        Print("settled", pieces);
        // The pieces were added with z inside x, so index 4 is x = 1, z = 1: the middle floor at
        // offset (0, 0).
        pieces[4].RPC_HealthChanged(0L, 50f);
        Print("floor damaged to worn", pieces);
        Host.Run(8f);
        Print("damaged floor settled", pieces);
        Destructible.CreateFragments(wall.gameObject);
        Collider[] hits = new Collider[32];
        // Half extents of 2 m around the wall, on the "effect" layer only; at most 32 fragments
        // are found, and only those are destroyed.
        int fragments = Physics.OverlapBoxNonAlloc(wall.transform.position, Vector3.one * 2f, hits, Quaternion.identity, LayerMask.GetMask("effect"));
        for (int i = 0; i < fragments; i++) UnityEngine.Object.Destroy(hits[i].gameObject);
        UnityEngine.Object.Destroy(wall.gameObject);
        // Removed from the list so the piece count in the print matches what is left standing.
        pieces.Remove(wall);
        Print($"wall broken into {fragments} fragments and removed", pieces);
        Host.Run(8f);
        Print("after the removal settled", pieces);
    }

    private static void Print(string step, List<WearNTear> pieces)
    {
        // The groups are found by distance to this point 8 m above the base, within one cell size.
        List<MeshFilter> combined = Host.CombinedNear(At + new Vector3(0f, 8f, 0f));
        HashSet<Transform> groups = new();
        int vertices = 0;
        foreach (MeshFilter filter in combined)
        {
            // Each combined group is counted once, by the distinct parent of its filters.
            groups.Add(filter.transform.parent);
            vertices += filter.sharedMesh.vertexCount;
        }
        Console.WriteLine($"mesh: {step}: {groups.Count} combined groups, {combined.Count} combined renderers, {vertices} vertices; "
                          + $"{Host.ForcedOff(pieces)} piece renderers forced off ({pieces.Count} pieces)");
    }
}

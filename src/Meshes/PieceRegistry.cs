/*
 * Keeps one entry per piece instance id and a queue of entries waiting to be inspected. Add and
 * Touch queue an entry unless it has a group or was left out. ProcessPending pops at most 64
 * entries per call and spends an inspection only on settled entries, requeuing the rest. Place
 * turns the verdict into a group join, a permanent leave-out, or a retry after twenty seconds. The
 * Queued flag keeps each entry in the queue at most once.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

internal static class PieceRegistry
{
    public const float RetrySeconds = 20f;
    private const int PopsPerFrame = 64;

    public static bool TryGet(WearNTear piece, out PieceEntry entry)
    {
        return Entries.TryGetValue(piece.GetInstanceID(), out entry);
    }

    public static void Add(WearNTear piece)
    {
        // A piece whose instance id is already registered is ignored.
        if (piece == null || piece.m_myIndex < 0 || Entries.ContainsKey(piece.GetInstanceID()))
        {
            return;
        }
        PieceEntry entry = new(piece);
        Entries.Add(entry.Id, entry);
        Touch(entry);
    }

    public static void AddAll()
    {
        List<WearNTear> pieces = WearNTear.GetAllInstances();
        for (int i = 0; i < pieces.Count; i++)
        {
            Add(pieces[i]);
        }
    }

    public static void Remove(WearNTear piece)
    {
        if (!Entries.TryGetValue(piece.GetInstanceID(), out PieceEntry entry))
        {
            return;
        }
        Entries.Remove(entry.Id);
        // Removed is set first so queued copies are dropped and Enqueue refuses the entry.
        // SetForced(false) hands drawing back to the piece's own renderers.
        entry.Removed = true;
        entry.Group?.Leave(entry);
        entry.SetForced(false);
    }

    public static void Touch(PieceEntry entry)
    {
        entry.TouchedAt = Time.time;
        if (entry.Group != null)
        {
            // A grouped entry leaves handling the change to its group.
            entry.Group.Touched(entry);
        }
        else if (!entry.LeftOut)
        {
            Enqueue(entry);
        }
    }

    public static void ProcessPending(float now, int inspections)
    {
        // The pop limit bounds work per call even when every popped entry is still unsettled.
        for (int done = 0; done < PopsPerFrame && inspections > 0 && Pending.Count > 0; done++)
        {
            PieceEntry entry = Pending.Dequeue();
            entry.Queued = false;
            // Stale queue items are dropped without spending an inspection.
            if (entry.Removed || entry.Group != null || entry.LeftOut)
            {
                continue;
            }
            if (!entry.Settled(now))
            {
                Enqueue(entry);
            }
            else
            {
                inspections--;
                Place(entry, PieceInspector.Inspect(entry), now);
            }
        }
    }

    public static void Place(PieceEntry entry, Verdict verdict, float now)
    {
        if (verdict == Verdict.Combine)
        {
            CellGroups.Join(entry, now);
        }
        else if (verdict == Verdict.Never)
        {
            entry.LeftOut = true;
        }
        else
        {
            // Later waits RetrySeconds before the next inspection; for example, at time 100 it is
            // retried no earlier than 120.
            entry.RetryAt = now + RetrySeconds;
            Enqueue(entry);
        }
    }

    public static void Clear()
    {
        Entries.Clear();
        Pending.Clear();
    }

    private static void Enqueue(PieceEntry entry)
    {
        if (entry.Queued || entry.Removed)
        {
            return;
        }
        entry.Queued = true;
        Pending.Enqueue(entry);
    }

    private static readonly Dictionary<int, PieceEntry> Entries = new();
    private static readonly Queue<PieceEntry> Pending = new();
}

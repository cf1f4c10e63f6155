using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

// The pieces of one cell and level of detail, drawn through one combined build once they have settled.
internal sealed class CellGroup(GroupKey key)
{
    public const float JoinDelaySeconds = 1f;

    public readonly GroupKey Key = key;
    /// <summary>
    /// The centre of the cell. With 16-unit cells, X = 2 gives 40.
    /// </summary>
    public readonly Vector3 Origin = new(
        (key.X + 0.5f) * CellGroups.CellSize,
        (key.Y + 0.5f) * CellGroups.CellSize,
        (key.Z + 0.5f) * CellGroups.CellSize);

    public readonly List<PieceEntry> Members = [];

    public GroupBuild Build;
    public bool Open;
    public bool Dirty;
    public bool Queued;
    public bool Discarded;
    public float QuietUntil;
    /// <summary>
    /// Position in CellGroups.All, used for swap removal. It is -1 before the group joins.
    /// </summary>
    public int AllIndex = -1;

    public bool Ready(float now) => now >= QuietUntil;

    public void Add(PieceEntry entry, float now)
    {
        entry.Group = this;
        entry.MemberIndex = Members.Count;
        // A new member is drawn on its own until a rebuild includes it.
        entry.InBuild = false;
        Members.Add(entry);
        Dirty = true;
        // Max stops a later join from shortening a longer wait that is already set.
        QuietUntil = Mathf.Max(QuietUntil, now + JoinDelaySeconds);
        CellGroups.Queue(this);
    }

    // Something near a member changed: wait for it to settle, and draw the members on their own meanwhile.
    public void Touched(PieceEntry entry)
    {
        WaitFor(entry);
        // Only a member that is part of the shown build turns the build off.
        if (entry.InBuild) Hide();
        CellGroups.Queue(this);
    }

    // A member left the group. A group that is left empty goes away.
    public void Leave(PieceEntry entry)
    {
        // The build still holds the leaving member, so it has to be remade.
        if (entry.InBuild) { Hide(); Dirty = true; }
        Drop(entry);
        if (Members.Count == 0) CellGroups.Discard(this);
        else CellGroups.Queue(this);
    }

    public void Drop(PieceEntry entry)
    {
        // The piece goes back to its own renderers before it leaves.
        entry.SetForced(false);
        var at = entry.MemberIndex;
        var last = Members.Count - 1;
        // Swapping with the last member gives constant-time removal, so member order is not kept.
        // A stale index skips the list change but still resets the entry.
        if (at >= 0 && at <= last && Members[at] == entry)
        {
            Members[at] = Members[last];
            Members[at].MemberIndex = at;
            Members.RemoveAt(last);
        }
        entry.Group = null;
        entry.MemberIndex = -1;
        entry.InBuild = false;
    }

    public void WaitFor(PieceEntry entry)
    {
        // Waits for whichever is later: SettleSeconds after the last touch, or the member's retry
        // time.
        var until = Mathf.Max(entry.TouchedAt + CombinedMeshes.SettleSeconds, entry.RetryAt);
        QuietUntil = Mathf.Max(QuietUntil, until);
    }

    // Shown member by member again until a rebuild has caught up, so a change never turns the structure
    // off. The drawn copy is not lost, which is what makes an undo or a hit cost no remesh.
    public void Hide()
    {
        // Repeat calls do nothing while the group is already open.
        if (Open || Build == null) return;
        Open = true;
        Build.SetShown(false);
        for (var i = 0; i < Members.Count; i++) Members[i].SetForced(false);
    }

    // Shows the kept build again when every member still matches it, otherwise rebuilds while budget remains.
    public int Settle(float now, int budget)
    {
        if (Open && !Dirty)
        {
            // If every member is still in the build and valid, the kept build is shown again
            // without a remesh.
            if (AllValid()) { Show(); return 0; }
            Dirty = true;
        }
        // The budget only decides whether a rebuild starts. A single rebuild can spend more than
        // what remains.
        return Dirty && budget > 0 ? GroupBuilder.Rebuild(this, now) : 0;
    }

    private bool AllValid()
    {
        for (var i = 0; i < Members.Count; i++)
            if (!Members[i].InBuild || !PartChecks.Valid(Members[i])) return false;
        return true;
    }

    private void Show()
    {
        Open = false;
        for (var i = 0; i < Members.Count; i++) Members[i].SetForced(true);
        Build.SetShown(true);
    }
}

// The groups themselves. Each frame some queued groups are settled within a vertex budget, and the rest
// of the world is swept a few pieces at a time for members that no longer match their build.
internal static class CellGroups
{
    public const float CellSize = 16f;

    private static readonly Dictionary<GroupKey, CellGroup> Map = new();
    private static readonly List<CellGroup> All = new();
    private static readonly Queue<CellGroup> Work = new();
    private static int _sweepGroup;
    private static int _sweepMember;

    public static int Vertices { get; private set; }

    public static void Join(PieceEntry entry, float now)
    {
        if (!Map.TryGetValue(entry.Key, out var group))
        {
            group = new CellGroup(entry.Key);
            Map.Add(entry.Key, group);
            group.AllIndex = All.Count;
            All.Add(group);
        }
        group.Add(entry, now);
    }

    public static void Queue(CellGroup group)
    {
        // Queued keeps a group in Work at most once, and discarded groups are never queued.
        if (group.Queued || group.Discarded) return;
        group.Queued = true;
        Work.Enqueue(group);
    }

    // Settles up to the given number of queued groups, queueing again those still dirty or open.
    public static void Process(float now, int groups, int vertexBudget)
    {
        // Every dequeue counts toward the limit, including discarded groups and groups that are
        // not ready.
        for (var i = 0; i < groups && Work.Count > 0; i++)
        {
            var group = Work.Dequeue();
            group.Queued = false;
            if (group.Discarded) continue;
            if (group.Ready(now)) vertexBudget -= group.Settle(now, vertexBudget);
            // A group that is not ready stays queued while it is dirty or open.
            if (!group.Discarded && (group.Dirty || group.Open)) Queue(group);
        }
    }

    public static void Sweep(int parts)
    {
        // Bounds the number of steps, since skipping a group costs no parts. For example, 48 parts
        // allow at most 96 steps.
        var groups = parts * 2;
        while (parts > 0 && groups-- > 0 && All.Count > 0)
        {
            if (_sweepGroup >= All.Count) _sweepGroup = 0;
            var group = All[_sweepGroup];
            // Open or unbuilt groups have nothing drawn to check.
            if (group.Open || group.Build == null || _sweepMember >= group.Members.Count)
            {
                _sweepGroup++;
                _sweepMember = 0;
                continue;
            }
            var member = group.Members[_sweepMember++];
            parts -= member.Parts.Count;
            if (!member.InBuild || PartChecks.Valid(member)) continue;
            PieceRegistry.Touch(member);
        }
    }

    public static void Replaced(GroupBuild old, GroupBuild build)
    {
        // Vertices is the sum over live builds, and the old build is destroyed here.
        if (old != null) { Vertices -= old.Vertices; old.Destroy(); }
        if (build != null) Vertices += build.Vertices;
    }

    public static void Discard(CellGroup group)
    {
        if (group.Discarded) return;
        group.Discarded = true;
        Replaced(group.Build, null);
        group.Build = null;
        Map.Remove(group.Key);
        var at = group.AllIndex;
        var last = All.Count - 1;
        // Swap removal, as for members.
        if (at >= 0 && at <= last && All[at] == group)
        {
            All[at] = All[last];
            All[at].AllIndex = at;
            All.RemoveAt(last);
        }
    }

    // Refreshes the level-of-detail cutoffs of every build.
    public static void RefreshLods()
    {
        for (var i = 0; i < All.Count; i++) All[i].Build?.UpdateLod();
    }

    public static void Clear()
    {
        for (var i = 0; i < All.Count; i++)
        {
            var group = All[i];
            for (var m = 0; m < group.Members.Count; m++)
            {
                var member = group.Members[m];
                member.SetForced(false);
                member.Group = null;
                member.InBuild = false;
            }
            group.Members.Clear();
            // Marked discarded so that any reference still held makes Queue and Process skip the
            // group.
            group.Discarded = true;
            group.Build?.Destroy();
            group.Build = null;
        }
        All.Clear();
        Map.Clear();
        Work.Clear();
        // Every build was destroyed above, so the count starts over at zero.
        Vertices = 0;
        _sweepGroup = 0;
        _sweepMember = 0;
    }
}

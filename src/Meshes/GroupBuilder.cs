/*
 * Rebuilds one group's combined meshes when CellGroup.Settle asks. Collect keeps the members that
 * are settled and still valid, reinspecting those that are not. Shape measures the kept members
 * for LOD, and FillBuckets sorts every part into buckets by level, material, vertex attributes and
 * look. GroupMeshes.Make builds from those buckets unless the global vertex total would pass the
 * cap. Swap installs the result and marks members in or out of it by a stamp, and Release empties
 * the shared static lists on every path so the next rebuild starts from nothing.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

// Gathers a group's pieces by level, material, vertex layout and look, and builds their combined meshes.
// Pooled, so steady-state rebuilds allocate no new buckets.
internal static class GroupBuilder
{
    private const int MaxVertices = 3_000_000;

    private static readonly List<PieceEntry> Included = [];
    private static readonly List<Bucket> Buckets = [];
    private static readonly Stack<Bucket> Spare = new();
    private static readonly Dictionary<long, Bucket> ByKey = new();

    private static int _stamp;
    private static bool _warned;

    // Rebuilds the group's combined meshes from its settled, still valid members and returns the vertices
    // that were gathered.
    public static int Rebuild(CellGroup group, float now)
    {
        // Collect can drop members or discard the group, so emptiness is checked only after it.
        Collect(group, now);
        if (group.Members.Count == 0 || Included.Count == 0)
        {
            // With nothing to include, the old build is destroyed and every remaining member is
            // left out of the build and still dirty.
            Swap(group, null);
            Release();
            return 0;
        }
        // A group with Lod 0 gets Levels 0, which the Max below turns into one level. A managed
        // group gets two levels only when some member's detail reach is above zero.
        var shape = Shape(group.Key.Lod != 0);
        var settled = FillBuckets(group.Origin, Mathf.Max(shape.Levels, 1));
        var replaced = group.Build != null ? group.Build.Vertices : 0;
        // Example: a total of 2,990,000 vertices, an old build of 10,000 and a new one of 25,000
        // gives 3,005,000, over the cap. No build is made, and the old one is still swapped out.
        var afford = CellGroups.Vertices - replaced + settled <= MaxVertices;
        var build = afford ? GroupMeshes.Make(group, Buckets, shape) : null;
        // Swap then stamps no member, so the group stays dirty. It is queued again but is not
        // ready for 20 seconds.
        if (!afford) Defer(group, now);
        Swap(group, build);
        Release();
        return settled;
    }

    private static void Collect(CellGroup group, float now)
    {
        Included.Clear();
        // Runs backwards because Drop moves the last member into the freed slot, and that member
        // has already been visited.
        for (var i = group.Members.Count - 1; i >= 0; i--)
        {
            var member = group.Members[i];
            // An unsettled member is left out of this build and pushes the group's QuietUntil to
            // its settle time.
            if (!member.Settled(now)) group.WaitFor(member);
            else if (PartChecks.Valid(member) || Recheck(group, member, now)) Included.Add(member);
        }
        if (group.Members.Count == 0) CellGroups.Discard(group);
    }

    private static bool Recheck(CellGroup group, PieceEntry member, float now)
    {
        // A member that fails its parts check is inspected again. It is kept only if it still
        // combines under this same key; otherwise it is dropped and the registry places it by the
        // new verdict.
        member.SetForced(false);
        var verdict = PieceInspector.Inspect(member);
        if (verdict == Verdict.Combine && member.Key.Equals(group.Key)) return true;
        group.Drop(member);
        PieceRegistry.Place(member, verdict, now);
        return false;
    }

    private static GroupShape Shape(bool managed)
    {
        var min = Included[0].LodPoint;
        var max = min;
        var shape = default(GroupShape);
        for (var i = 0; i < Included.Count; i++)
        {
            var member = Included[i];
            min = Vector3.Min(min, member.LodPoint);
            max = Vector3.Max(max, member.LodPoint);
            shape.Detail = Mathf.Max(shape.Detail, member.DetailReach);
            shape.Cull = Mathf.Max(shape.Cull, member.CullReach);
        }
        // Points at (0,0,0) and (4,0,0) give a centre of (2,0,0) and a radius of 2.
        shape.Center = (min + max) * 0.5f;
        for (var i = 0; i < Included.Count; i++)
            shape.Radius = Mathf.Max(shape.Radius, (Included[i].LodPoint - shape.Center).magnitude);
        shape.Levels = !managed ? 0 : shape.Detail > 0f ? 2 : 1;
        return shape;
    }

    // Sorts every part of the included members into buckets, relative to the cell's origin.
    private static int FillBuckets(Vector3 origin, int levels)
    {
        // The root sits at the cell's origin, so parts are moved into the cell's own space.
        var toCell = Matrix4x4.Translate(-origin);
        var vertices = 0;
        for (var i = 0; i < Included.Count; i++)
        {
            var member = Included[i];
            for (var p = 0; p < member.Parts.Count; p++) vertices += AddPart(member, member.Parts[p], toCell, levels);
        }
        return vertices;
    }

    private static int AddPart(PieceEntry member, Part part, Matrix4x4 toCell, int levels)
    {
        var info = RenderRules.Info(part.Mesh);
        var transform = toCell * part.Matrix;
        var vertices = 0;
        for (var level = 0; level < levels; level++)
        {
            // A part enters a level only when that bit of its Levels mask is set. For example,
            // mask 0b01 with two levels fills level 0 only. Each material slot becomes one submesh
            // instance.
            for (var slot = 0; (part.Levels & (1 << level)) != 0 && slot < part.MaterialCount; slot++)
            {
                var bucket = BucketFor(level, member.Materials[part.MaterialStart + slot], info.Attributes, part.Look);
                bucket.Parts.Add(new CombineInstance { mesh = part.Mesh, subMeshIndex = slot, transform = transform });
                bucket.Vertices += info.Vertices;
                vertices += info.Vertices;
            }
        }
        return vertices;
    }

    private static Bucket BucketFor(int level, Material material, int attributes, int look)
    {
        // Packing places the material's instance id in bits 0–31, attributes from bit 32, the low
        // 16 bits of look from bit 39, and level from bit 55.
        var key = ((long)level << 55) | ((long)(look & 0xFFFF) << 39) | ((long)attributes << 32) | (uint)material.GetInstanceID();
        if (ByKey.TryGetValue(key, out var bucket)) return bucket;
        bucket = Spare.Count > 0 ? Spare.Pop() : new Bucket();
        bucket.Level = level;
        bucket.Material = material;
        bucket.Look = look;
        bucket.Vertices = 0;
        ByKey.Add(key, bucket);
        Buckets.Add(bucket);
        return bucket;
    }

    private static void Swap(CellGroup group, GroupBuild build)
    {
        // Only members stamped with this fresh value count as in the new build. The rest, or every
        // member when the build is null, are drawn on their own.
        _stamp++;
        for (var i = 0; build != null && i < Included.Count; i++) Included[i].BuildStamp = _stamp;
        var old = group.Build;
        group.Build = build;
        group.Open = false;
        var included = 0;
        for (var i = 0; i < group.Members.Count; i++)
        {
            var member = group.Members[i];
            member.InBuild = member.BuildStamp == _stamp;
            member.SetForced(member.InBuild);
            if (member.InBuild) included++;
        }
        // The group stays dirty while any member missed the build, so Process queues it again.
        group.Dirty = included < group.Members.Count;
        build?.SetShown(true);
        CellGroups.Replaced(old, build);
    }

    // Over the vertex cap the group waits, and its pieces stay on their own meshes meanwhile: slower to
    // draw, but nothing goes missing.
    private static void Defer(CellGroup group, float now)
    {
        // Only the first deferral is logged for as long as the static state lives.
        group.QuietUntil = Mathf.Max(group.QuietUntil, now + 20f);
        if (_warned) return;
        _warned = true;
        HighSeatPlus.Log.LogInfo($"Combined building meshes reached {MaxVertices} vertices; more buildings are drawn by the game until some unload");
    }

    private static void Release()
    {
        // Buckets return to Spare with their parts cleared and their material released, for reuse
        // by the next rebuild.
        for (var i = 0; i < Buckets.Count; i++)
        {
            Buckets[i].Parts.Clear();
            Buckets[i].Material = null;
            Spare.Push(Buckets[i]);
        }
        Buckets.Clear();
        ByKey.Clear();
        Included.Clear();
    }
}

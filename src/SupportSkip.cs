using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace HighSeatPlus;

// Finds what a piece stands on, so its support answer can be kept while none of that changes.
internal static class SupportScan
{
    private const int MaxCollidersPerBox = 64;
    private const int MaxAnchors = 16;
    private const float BoxMargin = 0.1f;
    /// <summary>
    /// OverlapBoxNonAlloc writes at most 128 hits, so a box over MaxCollidersPerBox (64) still
    /// shows as crowded instead of being silently cut off at the buffer size.
    /// </summary>
    private static readonly Collider[] Hits = new Collider[128];
    /// <summary>
    /// Filled by Look and read by Fill. Every way out of Fill empties them, so nothing carries over
    /// to the next piece.
    /// </summary>
    private static readonly List<Collider> Ground = new(4);
    private static readonly List<Collider> Things = new(4);
    private static int _terrainLayer = -1;

    // Only a piece at its full support, which the game's own cache would not already answer, is worth recording.
    public static bool Worth(WearNTear piece) =>
        !piece.m_clearCachedSupport && piece.m_colliders != null && piece.m_bounds != null
        && piece.m_bounds.Count > 0 && piece.m_support.Equals(piece.GetMaxSupport()) && !GameCacheHolds(piece);

    // Collects the terrain and static colliders in the piece's boxes, or returns false when a box holds
    // too many colliders or nothing was found at all.
    public static bool Look(WearNTear piece)
    {
        // Looked up once. NameToLayer gives -1 for an unknown name, and then no collider is
        // classed as ground.
        if (_terrainLayer < 0) _terrainLayer = LayerMask.NameToLayer("terrain");
        Ground.Clear(); Things.Clear();
        foreach (var b in piece.m_bounds)
        {
            // m_size is passed as half extents, which is how Box reads it too.
            var total = Physics.OverlapBoxNonAlloc(b.m_pos, b.m_size, Hits, b.m_rot, WearNTear.s_rayMask);
            var stop = total > MaxCollidersPerBox;
            if (!stop) Classify(piece, total);
            // Only the filled slots are cleared, so the shared buffer keeps no collider references
            // between calls.
            Array.Clear(Hits, 0, total);
            // One crowded box also drops what earlier boxes gathered, so the piece gets no record.
            if (stop) return Forget();
        }
        // Forget runs only when both lists are empty, and it returns false.
        return Things.Count > 0 || Ground.Count > 0 || Forget();
    }

    /// <summary>
    /// Always returns false, so a caller can clear and fail in a single return.
    /// </summary>
    public static bool Forget() { Ground.Clear(); Things.Clear(); return false; }

    /// <summary>
    /// Expects Look to have just returned true. When the piece cannot be recorded it returns false
    /// and leaves the lists empty.
    /// </summary>
    public static bool Fill(WearNTear piece, SupportRecord record)
    {
        record.Clear();
        record.Static = Things.Count > 0;
        record.Entries = piece.m_supportColliders.Count;
        // Static things win over ground. Such a piece is recorded only when it has zero support
        // colliders, while a ground-only piece needs SupportCells to accept its boxes.
        if (record.Static ? record.Entries != 0 : !SupportCells.Collect(piece.m_bounds, record))
            return Forget();
        var anchors = record.Static ? Things : Ground;
        // At most MaxAnchors (16) anchors, because Keep caps each list.
        for (var i = 0; i < anchors.Count; i++) record.AddAnchor(anchors[i]);
        record.Support = piece.m_support;
        record.Material = piece.m_materialType;
        record.Own = piece.transform;
        record.Own.GetPositionAndRotation(out record.Position, out record.Rotation);
        Forget();
        return true;
    }

    // Whether the game's own cached support values already reach the piece's support.
    private static bool GameCacheHolds(WearNTear piece)
    {
        var values = piece.m_supportValue;
        if (values.Count == 0) return false;
        var best = 0f;
        // best starts at 0, so negative cached values never count. For example, values {3, 7.5}
        // with a support of 7.5 hold.
        for (var i = 0; i < values.Count; i++) best = Mathf.Max(best, values[i]);
        return best >= piece.m_support;
    }

    // Terrain wears the terrain layer and counts as ground; a collider that belongs to no placed piece
    // counts as a static thing. Moving colliders, triggers and the piece's own colliders are skipped.
    private static void Classify(WearNTear piece, int count)
    {
        for (var i = 0; i < count; i++)
        {
            var collider = Hits[i];
            // A collider on a rigidbody can move away, so it is no anchor.
            if (collider.attachedRigidbody != null || collider.isTrigger || IsOwn(piece, collider)) continue;
            // Terrain is tested first, so a terrain collider never counts as a static thing.
            if (collider.gameObject.layer == _terrainLayer) Keep(Ground, collider);
            else if (collider.GetComponentInParent<WearNTear>() == null) Keep(Things, collider);
        }
    }

    private static bool IsOwn(WearNTear piece, Collider collider)
    {
        foreach (var own in piece.m_colliders) if (own == collider) return true;
        return false;
    }

    private static void Keep(List<Collider> list, Collider collider)
    {
        // Past 16, further colliders are ignored rather than failing the scan.
        if (list.Count >= MaxAnchors) return;
        // A collider that reaches into several boxes is kept once.
        for (var i = 0; i < list.Count; i++) if (list[i] == collider) return;
        list.Add(collider);
    }

    // The world-aligned box around one of the piece's bounds, grown by a small margin on every side.
    public static Bounds Box(WearNTear.BoundData bound)
    {
        var half = bound.m_size;
        // Each world-axis extent is the sum of the absolute projections of the three rotated half
        // axes. For example, half size (1, 0.5, 1) turned 45° about y gives x and z 0.707 + 0.707
        // = 1.414 each, and y stays 0.5.
        var xs = bound.m_rot * new Vector3(half.x, 0f, 0f);
        var ys = bound.m_rot * new Vector3(0f, half.y, 0f);
        var zs = bound.m_rot * new Vector3(0f, 0f, half.z);
        var extents = new Vector3(
            Mathf.Abs(xs.x) + Mathf.Abs(ys.x) + Mathf.Abs(zs.x),
            Mathf.Abs(xs.y) + Mathf.Abs(ys.y) + Mathf.Abs(zs.y),
            Mathf.Abs(xs.z) + Mathf.Abs(ys.z) + Mathf.Abs(zs.z));
        // The margin goes on both sides, so the 45° example becomes 2.828 + 0.2 = 3.028 wide.
        return new Bounds(bound.m_pos, (extents * 2f) + new Vector3(BoxMargin, BoxMargin, BoxMargin) * 2f);
    }
}

// Runs first, so a piece whose answer is still good never reaches the game's check at all.
[HarmonyPatch(typeof(WearNTear), nameof(WearNTear.UpdateSupport))]
internal static class SupportSkip
{
    /// <summary>
    /// Public for the warning text. Interval spreads it over 0.8 to 1.2 times, which is 8 to 12
    /// seconds.
    /// </summary>
    public const float SafetySeconds = 10f;
    private const float RetrySeconds = 10f;

    /// <summary>
    /// Harmony passes these from Prefix to Postfix through __state.
    /// </summary>
    private const int Skipping = 0;
    private const int Running = 1;
    private const int Recheck = 2;

    /// <summary>
    /// Keyed by instance id, which is why Reset runs on every world load.
    /// </summary>
    private static readonly Dictionary<int, SupportRecord> Records = new();
    private static bool _broken;

    public static int Count => Records.Count;

    private static bool Prefix(WearNTear __instance, out int __state)
    {
        // Set first, so an early return or an error leaves the game's check running.
        __state = Running;
        if (_broken) return true;
        try { __state = Decide(__instance); }
        catch (Exception e) { Fail(e); __state = Running; }
        // Returning false skips the game's UpdateSupport.
        return __state != Skipping;
    }

    private static void Postfix(WearNTear __instance, int __state)
    {
        // Harmony runs postfixes even when a prefix skipped the original, so a skipped call has to
        // stop here.
        if (__state == Skipping || _broken) return;
        try { After(__instance, __state == Recheck); }
        catch (Exception e) { Fail(e); }
    }

    private static int Decide(WearNTear piece)
    {
        if (!Records.TryGetValue(piece.GetInstanceID(), out var record) || !record.Valid)
        {
            SupportStats.Plain++;
            return Running;
        }
        // An expired record that still holds goes through the game's check, and Release compares
        // that result; one that no longer holds saw its change, so it is no miss.
        if (Time.time >= record.ExpiresAt && record.Holds(piece))
        {
            record.Valid = false;
            SupportStats.Rechecked++;
            return Recheck;
        }
        if (!record.Holds(piece))
        {
            record.Valid = false;
            SupportStats.AfterChange++;
            return Running;
        }
        SupportStats.Skipped++;
        return Skipping;
    }

    private static void After(WearNTear piece, bool recheck)
    {
        Records.TryGetValue(piece.GetInstanceID(), out var record);
        // Release clears any earlier record. A new one is made only once the retry wait is over.
        if (record != null && !Release(piece, record, recheck)) return;
        // A piece on ground that is still settling is not recorded yet.
        if (!SupportScan.Worth(piece) || SupportCells.Settling(piece.m_bounds)) return;
        // Each piece gets one record, which is reused after every Clear.
        record ??= Add(piece);
        if (!SupportScan.Look(piece) || !SupportScan.Fill(piece, record))
        {
            // A failed scan waits RetrySeconds (10 s) before trying again.
            record.RetryAt = Time.time + RetrySeconds;
            return;
        }
        record.Valid = true;
        record.ExpiresAt = Time.time + Interval(piece);
    }

    // Reports a recheck that found a different answer, clears the old record, and says whether the
    // retry wait is over.
    private static bool Release(WearNTear piece, SupportRecord record, bool recheck)
    {
        // This is an exact float comparison, so any difference counts as a miss.
        if (recheck && !piece.m_support.Equals(record.Support)) SupportStats.Miss(piece, record.Support);
        record.Clear();
        return Time.time >= record.RetryAt;
    }

    private static SupportRecord Add(WearNTear piece)
    {
        var record = new SupportRecord();
        Records[piece.GetInstanceID()] = record;
        return record;
    }

    // Eight to twelve seconds, spread by the piece's id so neighbouring pieces do not all recheck in the
    // same frame.
    private static float Interval(WearNTear piece)
    {
        // Multiplies the id by an odd constant, wrapping on overflow. The unsigned shift keeps the
        // top 16 bits, 0 to 65535.
        var spread = (piece.GetInstanceID() * unchecked((int)0x9E3779B1)) >>> 16;
        // For example, a spread of 0 gives 8 s, 32768 gives about 10 s, and 65535 gives 12 s.
        return SafetySeconds * (0.8f + 0.4f * (spread & 0xFFFF) / 0xFFFF);
    }

    // Something just changed in the piece's own neighbourhood, so its answer is not to be trusted.
    public static void Drop(WearNTear piece)
    {
        // The record stays for reuse. Only Forget removes it.
        if (Records.TryGetValue(piece.GetInstanceID(), out var record)) record.Valid = false;
    }

    public static void Forget(WearNTear piece) => Records.Remove(piece.GetInstanceID());

    // Loading a different world leaves the last one's answers behind, and a fresh one can put an unrelated
    // piece on the same id.
    public static void Reset() => Records.Clear();

    public static void Fail(Exception e)
    {
        // This is one-way. After the first error every later call runs the game's check, and only
        // that first error is logged.
        if (_broken) return;
        _broken = true;
        HighSeatPlus.Log.LogWarning($"building support is back to the game's own check every second after an error: {e}");
    }
}

// Counters of how each support check was decided.
internal static class SupportStats
{
    private const int MaxWarnings = 5;

    public static long Skipped;
    public static long AfterChange;
    public static long Rechecked;
    public static long Missed;
    public static long Plain;

    public static void Miss(WearNTear piece, float before)
    {
        Missed++;
        // Counting goes on, but only the first five misses are logged.
        if (Missed > MaxWarnings) return;
        var at = piece.transform.position;
        HighSeatPlus.Log.LogWarning(
            $"support recheck: {piece.name} at {at.x:0.0} {at.y:0.0} {at.z:0.0} went from " +
            $"{before:0.##} to {piece.m_support:0.##} without any change being seen; it took up to " +
            $"{SupportSkip.SafetySeconds * 1.2f:0} s to show. Please report it with the build around it.");
    }
}

// A rebuilt terrain collision mesh marks the ground it covers as changed.
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.RebuildCollisionMesh))]
internal static class SupportGroundRebuilt
{
    private static void Postfix(Heightmap __instance)
    {
        try { Raise(__instance); }
        catch (Exception e) { SupportSkip.Fail(e); }
    }

    public static void Raise(Heightmap heightmap)
    {
        // Distant level-of-detail heightmaps and heightmaps without a collider raise nothing.
        if (heightmap.IsDistantLod || heightmap.m_collider == null) return;
        // A square of width × scale on each side around the heightmap's position, one unit tall.
        var size = heightmap.m_width * heightmap.m_scale;
        SupportCells.GroundChanged(new Bounds(heightmap.transform.position, new Vector3(size, 1f, size)));
    }
}

// Clearing a heightmap changes its ground as well.
[HarmonyPatch(typeof(Heightmap), nameof(Heightmap.Clear))]
internal static class SupportGroundCleared
{
    private static void Postfix(Heightmap __instance)
    {
        try { SupportGroundRebuilt.Raise(__instance); }
        catch (Exception e) { SupportSkip.Fail(e); }
    }
}

// A door changing state marks the space around it as changed while it swings.
[HarmonyPatch(typeof(Door), nameof(Door.SetState))]
internal static class SupportDoorSwings
{
    private static readonly int StateHash = Animator.StringToHash("state");
    private const float Reach = 3f;
    private const float SwingSeconds = 3f;

    private static void Prefix(Door __instance, int state)
    {
        try
        {
            var animator = __instance.m_animator;
            // This runs before SetState, so comparing with the animator tells a real change apart
            // from a repeat of the same state.
            if (animator != null && animator.GetInteger(StateHash) != state &&
                SupportBounds.Of(__instance.gameObject, out var bounds))
            {
                // Bounds.Expand grows the full size, so adding 6 puts Reach (3) on every side.
                bounds.Expand(Reach * 2f);
                SupportCells.Changed(bounds, SwingSeconds);
            }
        }
        catch (Exception e) { SupportSkip.Fail(e); }
    }
}

[HarmonyPatch(typeof(ZNetScene), nameof(ZNetScene.Awake))]
internal static class SupportWorldReset
{
    private static void Postfix()
    {
        // Runs on every scene load, so both caches start empty for each world.
        SupportSkip.Reset();
        SupportCells.Reset();
    }
}

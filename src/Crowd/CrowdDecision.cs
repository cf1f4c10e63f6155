using System;
using UnityEngine;

namespace HighSeatPlus.Crowd;

// Who is drawn in full this frame, and who is only stepped a few times a second. Distance is
// measured from the camera and from the local player, whichever is nearer.
internal static class CrowdDecision
{
    // The nearest players always drawn in full.
    internal const int NearestInFull = 10;
    /// <summary>
    /// A simple player returns to full inside 30 m (900 squared) and turns simple only past 35 m
    /// (1225 squared).
    /// </summary>
    internal const float FightRange = 30f;
    internal const float RangeMargin = 5f;
    internal const int RankMargin = 2;
    internal const float KeepFullSeconds = 3f;
    /// <summary>
    /// This caps how many turn simple per decision, so stopping cloth is spread out. Restores have
    /// no cap.
    /// </summary>
    internal const int MaxSimplerPerDecision = 8;

    private const float NearSqr = FightRange * FightRange;
    private const float FarSqr = (FightRange + RangeMargin) * (FightRange + RangeMargin);

    /// <summary>
    /// The buffer is reused and grows to the next power of two, so 65 players give 128 slots.
    /// </summary>
    private static float[] _sorted = new float[64];

    public static void Decide(float now)
    {
        if (!Eyes(out Vector3 body, out Vector3 eye))
        {
            return;
        }
        CrowdList.Refresh(body, eye, now);
        RankLimits(out float nearest, out float nearestWide);
        // This is 0 with no profile, and SameParty answers false for 0.
        long self = LocalPlayerId();
        int simpler = MaxSimplerPerDecision;
        for (int i = 0; i < CrowdList.Count; i++)
        {
            FarPlayer far = CrowdList.At(i);
            // Each player changes at most once per decision: a restore and a simplify never happen
            // together.
            if (far.Simple && !StaysSimple(far, nearest, self))
            {
                far.Restore(now);
            }
            else if (!far.Simple && simpler > 0 && TurnsSimple(far, nearestWide, now, self))
            {
                far.Simplify();
                simpler--;
            }
        }
    }

    private static bool StaysSimple(FarPlayer far, float nearest, long self) =>
        far.SqrDistance > NearSqr && far.SqrDistance > nearest && !InParty(far, self);

    // Only players past the range and rank margins turn simple, so nobody on the border flips
    // back and forth.
    private static bool TurnsSimple(FarPlayer far, float nearestWide, float now, long self) =>
        now >= far.FullUntil && far.SqrDistance > FarSqr && far.SqrDistance > nearestWide
            && !InParty(far, self);

    private static bool InParty(FarPlayer far, long self)
    {
        // 0 means not looked up yet. A player whose id reads 0 is asked again next time.
        if (far.PlayerId == 0L)
        {
            far.PlayerId = far.Player.GetPlayerID();
        }
        return PartyLink.SameParty(self, far.PlayerId);
    }

    private static void RankLimits(out float nearest, out float nearestWide)
    {
        int count = CrowdList.Count;
        if (_sorted.Length < count)
        {
            _sorted = new float[Mathf.NextPowerOfTwo(count)];
        }
        for (int i = 0; i < count; i++)
        {
            _sorted[i] = CrowdList.At(i).SqrDistance;
        }
        Array.Sort(_sorted, 0, count);
        // With 12 players, nearest is the 10th smallest distance and nearestWide the 12th. With
        // fewer than 10 players both are infinite and nobody is simple.
        nearest = Nth(count, NearestInFull);
        nearestWide = Nth(count, NearestInFull + RankMargin);
    }

    // The distance of the n-th nearest, so "farther than this" keeps at least n out.
    private static float Nth(int count, int n) => n > count ? float.PositiveInfinity : _sorted[n - 1];

    private static bool Eyes(out Vector3 body, out Vector3 eye)
    {
        Camera camera = Utils.GetMainCamera();
        Player self = Player.m_localPlayer;
        body = eye = Vector3.zero;
        // With neither a camera nor a player the decision is skipped, and everyone keeps their
        // current state.
        if (camera == null && self == null)
        {
            return false;
        }
        eye = camera != null ? camera.transform.position : self.transform.position;
        body = self != null ? self.transform.position : eye;
        return true;
    }

    private static long LocalPlayerId()
    {
        PlayerProfile profile = Game.instance != null ? Game.instance.GetPlayerProfile() : null;
        return profile == null ? 0L : profile.GetPlayerID();
    }
}

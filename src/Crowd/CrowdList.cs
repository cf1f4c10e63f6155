using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Crowd;

// Everyone in the session other than the local player. Refreshed once per decision rather than
// once per frame, because it walks the whole player list.
internal static class CrowdList
{
    private static readonly List<FarPlayer> Tracked = new List<FarPlayer>();
    private static readonly Dictionary<int, FarPlayer> ById = new Dictionary<int, FarPlayer>();
    /// <summary>
    /// Every refresh stamps Seen with a new round. A player whose stamp is stale was not in this
    /// round's list.
    /// </summary>
    private static int _round;

    public static int Count => Tracked.Count;

    public static FarPlayer At(int index) => Tracked[index];

    public static void Refresh(Vector3 body, Vector3 eye, float now)
    {
        _round++;
        List<Player> all = Player.GetAllPlayers();
        for (int i = 0; i < all.Count; i++)
        {
            Player player = all[i];
            if (IsOther(player))
            {
                FarPlayer far = Track(player, now);
                Vector3 there = player.transform.position;
                // Whichever is nearer counts, the body or the camera.
                far.SqrDistance = Mathf.Min((there - body).sqrMagnitude, (there - eye).sqrMagnitude);
                far.Seen = _round;
            }
        }
        Sweep();
    }

    /// <summary>
    /// Only players whose network view this client does not own. The object cast makes the
    /// local-player test a plain reference comparison.
    /// </summary>
    private static bool IsOther(Player player) =>
        player != null && (object)player != Player.m_localPlayer
            && player.m_nview != null && player.m_nview.IsValid() && !player.m_nview.IsOwner();

    private static FarPlayer Track(Player player, float now)
    {
        int id = player.GetInstanceID();
        if (!ById.TryGetValue(id, out FarPlayer far))
        {
            // A player seen for the first time stays in full for KeepFullSeconds.
            far = new FarPlayer(player, now);
            ById.Add(id, far);
            Tracked.Add(far);
        }
        return far;
    }

    // Someone who logged off or fell out of range since last round.
    private static void Sweep()
    {
        // Swap-remove going backwards: whatever moves into slot i came from a later slot that was
        // already checked. List order is not kept.
        for (int i = Tracked.Count - 1; i >= 0; i--)
        {
            FarPlayer far = Tracked[i];
            if (far.Seen != _round)
            {
                // The entry is dropped right after, so the FullUntil this sets is never read.
                far.Restore(0f);
                ById.Remove(far.Id);
                Tracked[i] = Tracked[Tracked.Count - 1];
                Tracked.RemoveAt(Tracked.Count - 1);
            }
        }
    }

    public static void StepAll(float dt)
    {
        for (int i = 0; i < Tracked.Count; i++)
        {
            if (Tracked[i].Stepping)
            {
                SteppedAnimator.Step(Tracked[i], dt);
            }
        }
    }

    // The tracked player wearing this equipment, if any.
    public static FarPlayer ByVis(VisEquipment vis)
    {
        // A linear scan, run on every gear change of any player.
        for (int i = 0; i < Tracked.Count; i++)
        {
            if (Tracked[i].Vis == vis)
            {
                return Tracked[i];
            }
        }
        return null;
    }

    public static void RestoreAll()
    {
        // Called from the per-frame tick even when nobody is tracked, so it must not rebuild two
        // empty collections sixty times a second just to find that out.
        if (Tracked.Count == 0)
        {
            return;
        }
        for (int i = 0; i < Tracked.Count; i++)
        {
            Tracked[i].Restore(0f);
        }
        Tracked.Clear();
        ById.Clear();
    }
}

/*
 * CrowdList creates one of these per remote player and updates its distance, CrowdDecision reads
 * SqrDistance, FullUntil and Simple to choose, and Simplify and Restore hand it to StillCloth and
 * SteppedAnimator, which fill the cloth lists and stepping fields.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Crowd;

// One player we are not drawing in full, and everything needed to go back to exactly the state
// they were found in.
internal sealed class FarPlayer
{
    public readonly Player Player;
    public readonly int Id;
    public readonly Animator Animator;
    public readonly VisEquipment Vis;
    public readonly List<MagicaCloth2.MagicaCloth> Cloths = new List<MagicaCloth2.MagicaCloth>();
    public readonly List<PlayerClothWindShelter> Shelters = new List<PlayerClothWindShelter>();
    public readonly List<Cloth> UnityCloths = new List<Cloth>();

    public float SqrDistance;
    public int Seen;
    public long PlayerId;

    public bool Simple;
    public float FullUntil;

    public bool Stepping;
    public float Pending;
    public bool KeptState;
    public bool WroteDefaults;

    public FarPlayer(Player player, float now)
    {
        Player = player;
        Id = player.GetInstanceID();
        Animator = player.m_animator;
        Vis = player.m_visEquipment;
        // A newly tracked player stays in full for KeepFullSeconds before it may turn simple; one
        // created at 100 s cannot turn simple before 103 s.
        FullUntil = now + CrowdDecision.KeepFullSeconds;
    }

    public void Simplify()
    {
        Simple = true;
        StillCloth.Stop(this);
        SteppedAnimator.Start(this);
    }

    public void Restore(float now)
    {
        // Restore does nothing unless the player is simple, so sweeps and RestoreAll can call it
        // on every tracked player.
        if (!Simple)
        {
            return;
        }
        Simple = false;
        FullUntil = now + CrowdDecision.KeepFullSeconds;
        SteppedAnimator.Stop(this);
        StillCloth.Start(this);
    }
}

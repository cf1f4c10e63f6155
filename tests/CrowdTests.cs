/*
 * Checks that far players are turned simple and then restored to the exact state they started in.
 * Each test places others at chosen distances around Center and lets simulated time pass through
 * Host.Run or PlayerLoop.Frame. It then reads each player's animator, behaviour and Unity cloth
 * switches through State and Simple. The tests push the feature into its edge cases: the rank cap,
 * the per-decision limit, the three-second hold, the distance band, party members, gear, leavers,
 * switches that turn it off, and a thrown error. Private static fields are reset through
 * reflection so that later tests start clean.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using HighSeatPlus.Crowd;
using HighSeatPlus.Example;
using MagicaCloth2;
using Party.Api;
using UnityEngine;
using Xunit;

namespace HighSeatPlus.Tests;

// Simpler far players, on players around x = 500, z = 500 with the camera on the local player.
[Collection("Plugin")]
public sealed class CrowdTests : IDisposable
{
    /// <summary>
    /// Binding flags for the private static fields the tests reset: CrowdDecision._sorted,
    /// CrowdTick._broken and PartyLink._bound.
    /// </summary>
    private const BindingFlags Static = BindingFlags.Static | BindingFlags.NonPublic;
    private static readonly Vector3 Center = new(500f, 0f, 500f);

    /// <summary>
    /// Players added by the current test. A player's index here sets its direction in Move, and
    /// Dispose destroys them all.
    /// </summary>
    private readonly List<Player> _others = new();
    private readonly Player _self;
    private readonly Vector3 _cameraWas;

    /// <summary>
    /// The camera and the local player both sit on Center, so every distance passed to Add or Move
    /// is measured from the point the crowd logic ranks by.
    /// </summary>
    public CrowdTests()
    {
        _cameraWas = Host.Camera.transform.position;
        Host.Camera.transform.position = Center;
        _self = Host.MakePlayer(Host.LocalPlayerId, Center, true);
    }

    /// <summary>
    /// Run waits 0.3 s after the destroys because Unity destroys objects at the end of a frame. The
    /// crowd code then sees the leavers before the camera goes back.
    /// </summary>
    public void Dispose()
    {
        foreach (Player player in _others) UnityEngine.Object.Destroy(player.gameObject);
        UnityEngine.Object.Destroy(_self.gameObject);
        Host.Run(0.3f);
        Host.Camera.transform.position = _cameraWas;
    }

    [Fact]
    public void FarPlayersTurnSimpleAndWalkingCloseRestoresThemAsFound()
    {
        // This makes 15 others, added nearest first, so list order matches distance rank. Spread
        // gives 40 to 80 m in steps of 40/11, so indexes 12 to 14 stand at about 72.7, 76.4 and 80
        // m.
        Add(5f, 8f, 10f);
        Add(Spread(12, 40f, 80f));
        // The snapshot is taken before any decision, so the later restore is compared against the
        // untouched players.
        string[] found = _others.Select(State).ToArray();
        Settle();
        // Past 35 m and past the nearest ten, with the rank margin of two: the 13th to 15th.
        Player[] far = _others.Skip(12).ToArray();
        Assert.Equal(far, _others.Where(Simple));
        // The expected string reads: animator off, keepAnimatorStateOnDisable on,
        // writeDefaultValuesOnDisable off, then behaviour switches 111000, then one Unity cloth
        // that is off.
        Assert.All(far, player => Assert.Equal("False True False 111000 0", State(player)));
        int updates = far[0].m_animator.updateCount;
        Host.Run(1f);
        // A simple player's animator is still disabled, yet its updateCount must rise by 9 to 11
        // over one simulated second.
        Assert.InRange(far[0].m_animator.updateCount - updates, 9, 11);
        // At 6 m all three are close enough to be restored within one 0.3 s run.
        foreach (Player player in far) Move(player, 6f);
        Host.Run(0.3f);
        Assert.Equal(found.Skip(12), far.Select(State));
    }

    [Fact]
    public void TenOrFewerAreNeverSimpleAndAtMostEightTurnPerDecision()
    {
        // Ten players stand past 35 m, but with only ten others none is ranked far enough to turn
        // simple.
        Add(Spread(10, 50f, 60f));
        Settle();
        Assert.DoesNotContain(_others, Simple);
        // 25 others: the 13th to 25th may turn simple, all seen at once.
        Add(Spread(15, 70f, 90f));
        // Frames are stepped at 30 per second, for up to 150 frames, and the loop stops at the
        // first frame where anyone is simple. The count is therefore read right after that single
        // decision.
        for (int i = 0; i < 150 && !_others.Any(Simple); i++) PlayerLoop.Frame(1f / 30f);
        // Thirteen players qualify, but one decision turns only 8. The other 5 follow in the
        // decisions of the next 0.3 s.
        Assert.Equal(8, _others.Count(Simple));
        Host.Run(0.3f);
        Assert.Equal(13, _others.Count(Simple));
    }

    [Fact]
    public void BorderPlayersDoNotFlipAndNewOrRestoredOnesStayInFullThreeSeconds()
    {
        // Twelve near players push the next two into ranks 13 and 14: border at 32 m and far at 40
        // m.
        Add(Spread(12, 8f, 10f));
        Player border = Add(32f)[0], far = Add(40f)[0];
        // At 2.5 s the new far player is still inside its three-second hold. By 3.5 s it has
        // turned simple.
        Host.Run(2.5f);
        Assert.False(Simple(far));
        Host.Run(1f);
        Assert.True(Simple(far));
        // At 32 m a full player stays full even though it is ranked past the cap.
        Assert.False(Simple(border));
        // The border player is not new, so it turns simple within 0.3 s and does not wait three
        // seconds.
        Move(border, 40f);
        Host.Run(0.3f);
        Assert.True(Simple(border));
        Move(border, 32f);
        Host.Run(0.3f);
        // Back at 32 m a simple player stays simple, so 32 m keeps whichever state the player
        // already has.
        Assert.True(Simple(border));
        Move(border, 29f);
        Host.Run(0.3f);
        // At 29 m it is restored.
        Assert.False(Simple(border));
        Move(border, 40f);
        // A player that was just restored waits the full three seconds again before it can turn
        // simple.
        Host.Run(2.5f);
        Assert.False(Simple(border));
        Host.Run(1f);
        Assert.True(Simple(border));
    }

    [Fact]
    public void PartyMembersStayInFullUnlessThePartyModIsAbsent()
    {
        // Member is _others[14], the farthest player, so without the party it would surely be
        // simple.
        Add(Spread(15, 40f, 80f));
        Player member = _others[14];
        PluginInfo party = Chainloader.PluginInfos["com.Party"];
        PartyApi.FormParty(Host.LocalPlayerId, member.GetPlayerID());
        try
        {
            Settle();
            // Only ranks 13 and 14 are simple, because the party member at rank 15 is kept in
            // full.
            Assert.Equal(_others.Skip(12).Take(2), _others.Where(Simple));
            Chainloader.PluginInfos.Remove("com.Party");
            // Rebind clears PartyLink._bound, so the next decision looks for the party mod again
            // and now finds it missing.
            Rebind();
            Host.Run(0.3f);
            Assert.True(Simple(member));
        }
        finally
        {
            // The plugin info goes back and the link is rebound, and both players leave the party,
            // so later tests see the party mod as it was.
            Chainloader.PluginInfos["com.Party"] = party;
            Rebind();
            PartyApi.LeaveParty(Host.LocalPlayerId);
            PartyApi.LeaveParty(member.GetPlayerID());
        }
    }

    [Fact]
    public void GearOnSimplePlayersStopsOffClothStaysOffAndLeaversAreRestored()
    {
        // Twelve near players make the player at 50 m rank 13th, so it turns simple once settled.
        Add(Spread(12, 8f, 10f));
        Player far = Add(50f)[0];
        Cloth skirt = far.GetComponentsInChildren<Cloth>()[0];
        // The skirt is turned off before anything changes, so the restore must leave it off and
        // not switch every cloth on.
        skirt.enabled = false;
        Settle();
        GameObject cape = Host.MakeCape();
        // The cape is attached while the player is simple, so its MagicaCloth and wind shelter
        // must arrive disabled.
        far.m_visEquipment.AttachItem(cape, null);
        Assert.False(cape.GetComponent<MagicaCloth>().enabled);
        Assert.False(cape.GetComponent<PlayerClothWindShelter>().enabled);
        Move(far, 5f);
        Host.Run(0.3f);
        // The player is now restored: animator on, keep-state off, write-defaults on. All eight
        // behaviours are on, including the cape's two, and the skirt is still 0.
        Assert.Equal("True False True 11111111 0", State(far));
        Move(far, 50f);
        // The player has just been restored, so 3.5 s covers the three-second hold plus one
        // decision.
        Host.Run(3.5f);
        Assert.True(Simple(far));
        // The game takes the view's ZDO as a player leaves, then destroys the player.
        far.m_nview.m_zdo = null;
        // Losing only the ZDO is enough to restore the player within 0.3 s, before it is
        // destroyed.
        Host.Run(0.3f);
        Assert.Equal("True False True 11111111 0", State(far));
        UnityEngine.Object.Destroy(far.gameObject);
        Host.Run(0.3f);
        // Once destroyed, the player is dropped from CrowdList, which is left with 12 entries.
        Assert.Equal(12, CrowdList.Count);
    }

    [Fact]
    public void SettingOffDedicatedServerOrMainMenuRestoresEveryone()
    {
        Add(Spread(13, 40f, 80f));
        string found = State(_others[12]);
        Game game = Game.instance;
        // Each switch turns the feature off when passed true and back on when passed false: the
        // setting, the dedicated-server flag, and a null Game.instance for the main menu.
        Action<bool>[] switches =
        {
            off => Settings.SimplerFarPlayers.Value = !off,
            off => ZNet.instance.m_dedicated = off,
            off => Game.instance = off ? null : game
        };
        foreach (Action<bool> turn in switches)
        {
            // Each round settles again, so _others[12] is simple before the next switch is tried.
            Settle();
            Assert.True(Simple(_others[12]));
            try
            {
                turn(true);
                // A single frame after the switch is enough for the restore.
                PlayerLoop.Frame(1f / 30f);
                Assert.Equal(found, State(_others[12]));
            }
            finally
            {
                // The switch is undone even if an assert fails, so later tests are not left with
                // the feature off.
                turn(false);
            }
        }
    }

    [Fact]
    public void AnErrorStopsTheFeatureRestoresEveryoneAndIsLoggedOnce()
    {
        Add(Spread(13, 40f, 80f));
        string found = State(_others[12]);
        Settle();
        // Clearing this private static array makes the next decision throw.
        FieldInfo sorted = typeof(CrowdDecision).GetField("_sorted", Static);
        // The baseline count lets the test prove that exactly one more warning appears.
        int logged = PluginFixture.Warnings("Simpler far players stopped");
        try
        {
            // The next decision throws.
            sorted.SetValue(null, null);
            // Many decisions fall within 3.5 s. The player must still be restored, and the warning
            // must be logged only once.
            Host.Run(3.5f);
            Assert.Equal(found, State(_others[12]));
            Assert.Equal(logged + 1, PluginFixture.Warnings("Simpler far players stopped"));
        }
        finally
        {
            // A fresh 64-element array goes back, and CrowdTick._broken is cleared so that later
            // tests run the feature again.
            sorted.SetValue(null, new float[64]);
            typeof(CrowdTick).GetField("_broken", Static).SetValue(null, false);
        }
    }

    // Others at the given distances from the local player, each in its own direction.
    private Player[] Add(params float[] distances)
    {
        // Ids start at 2001 and grow with _others.Count, so every player in a test gets a distinct
        // id. Each is made at Center and then moved out.
        Player[] added = distances.Select((_, i) => Host.MakePlayer(2001 + _others.Count + i, Center)).ToArray();
        _others.AddRange(added);
        for (int i = 0; i < added.Length; i++) Move(added[i], distances[i]);
        return added;
    }

    /// <summary>
    /// The direction comes from the player's index, so moving a player keeps it on its own ray. For
    /// example, index 0 points along +x and index 1 is turned 2.4 rad.
    /// </summary>
    private void Move(Player player, float distance)
    {
        float angle = _others.IndexOf(player) * 2.4f;
        player.transform.position = Center + new Vector3(MathF.Cos(angle), 0f, MathF.Sin(angle)) * distance;
    }

    /// <summary>
    /// Evenly spaced values with both ends included. For example, Spread(12, 40, 80) gives 40,
    /// 43.64 and so on up to 80.
    /// </summary>
    private static float[] Spread(int count, float from, float to) =>
        Enumerable.Range(0, count).Select(i => from + (to - from) * i / (count - 1)).ToArray();

    // Long enough for new players' three seconds in full and one decision after.
    private static void Settle() => Host.Run(3.5f);

    /// <summary>
    /// A player counts as simple exactly when its animator is disabled.
    /// </summary>
    private static bool Simple(Player player) => !player.m_animator.enabled;

    // The animator's switch and flags, every behaviour's switch, then every Unity cloth's switch.
    private static string State(Player player) =>
        $"{player.m_animator.enabled} {player.m_animator.keepAnimatorStateOnDisable} {player.m_animator.writeDefaultValuesOnDisable} "
        + string.Concat(player.GetComponentsInChildren<Behaviour>(true).Select(part => part.enabled ? 1 : 0)) + " "
        + string.Concat(player.GetComponentsInChildren<Cloth>(true).Select(cloth => cloth.enabled ? 1 : 0));

    /// <summary>
    /// Clearing _bound makes PartyLink look for the party mod again on its next use.
    /// </summary>
    private static void Rebind() => typeof(PartyLink).GetField("_bound", Static).SetValue(null, false);
}

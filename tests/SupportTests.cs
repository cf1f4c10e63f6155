/*
 * Tests the plugin's support skip, which records a settled piece's full support and lets later
 * UpdateSupport calls pass without the game's own check, counted through Host.SupportChecks. Each
 * test builds ground and pieces at its own Place slot, moves simulated time with Host.Run or
 * PlayerLoop.Frame, and uses Skips to see whether the game's check ran. SupportStats counters,
 * warning counts and the private _broken flag are shared static state, so tests read them as
 * before-and-after differences. Putting every test in the "Plugin" collection keeps xunit from
 * running them in parallel with each other.
 */
using System.Collections.Generic;
using System.Reflection;
using HighSeatPlus.Example;
using UnityEngine;
using Xunit;

namespace HighSeatPlus.Tests;

[Collection("Plugin")]
public sealed class SupportTests
{
    // Each test builds on its own ground, far from the other jobs and from each other.
    private static Vector3 Place(int slot) => new(-400f, 0f, 100f * slot);

    // Calls the patched check once, as the game does: true when the plugin skipped the game's own.
    private static bool Skips(WearNTear piece)
    {
        // If the count is unchanged across one UpdateSupport call, the game's own check did not
        // run.
        int before = Host.SupportChecks(piece);
        piece.UpdateSupport();
        return Host.SupportChecks(piece) == before;
    }

    private static void Remove(Object ground, IEnumerable<WearNTear> pieces)
    {
        // Pieces are destroyed first and their ground last, and the same order is used in every
        // test.
        foreach (WearNTear piece in pieces) Object.Destroy(piece.gameObject);
        Object.Destroy(ground);
    }

    [Fact]
    public void SettledGroundedPieceSkipsTheGameCheckUntilItsRecordExpires()
    {
        Heightmap ground = Host.MakeGround(Place(0));
        WearNTear floor = Host.Place(Host.Floor, Place(0));
        try
        {
            // 2.5 s lets the new floor settle at full support and be recorded.
            Host.Run(2.5f);
            int checks = Host.SupportChecks(floor);
            // At 7.5 s in total the record still holds, so the game adds no checks.
            Host.Run(5f);
            Assert.Equal(checks, Host.SupportChecks(floor));
            Assert.Equal(floor.GetMaxSupport(), floor.m_support);
            // At 15.5 s the record's 12 s have passed, so one or two rechecks run, and the support
            // is still the maximum.
            Host.Run(8f);
            Assert.InRange(Host.SupportChecks(floor), checks + 1, checks + 2);
            Assert.Equal(floor.GetMaxSupport(), floor.m_support);
        }
        finally { Remove(ground.gameObject, new[] { floor }); }
    }

    [Fact]
    public void ChangesNearAPieceDropItsRecordAndOthersDoNot()
    {
        // SupportBase returns the floor at index 0, the wall at 1 and a piece with a Door at 2.
        WearNTear[] pieces = Host.SupportBase(Place(1), out Heightmap ground);
        WearNTear floor = pieces[0];
        Door door = pieces[2].GetComponent<Door>();
        floor.m_new = floor.transform.GetChild(0).gameObject;
        List<WearNTear> placed = new();
        try
        {
            Host.Run(2.5f);
            // A piece placed 40 m off, a door told its own state again, and health within a band.
            placed.Add(Host.Place(Host.Pillar, Place(1) + new Vector3(40f, 0f, 0f)));
            door.SetState(0);
            floor.RPC_HealthChanged(0L, 90f);
            Host.Run(0.1f);
            // None of these three changes may drop the floor's record.
            Assert.True(Skips(floor));
            System.Action[] near =
            {
                () => door.SetState(1),
                () => ground.RebuildCollisionMesh(),
                () => { placed.Add(Host.Place(Host.Pillar, Place(1) + new Vector3(0f, 0f, 3f))); PlayerLoop.Frame(1f / 30f); },
                () => floor.RPC_HealthChanged(0L, 70f),
                () => floor.ClearCachedSupport()
            };
            // The 4.5 s run and the first Skips confirm a record is in place again before each
            // change, so any later game check can only come from that change.
            foreach (System.Action change in near)
            {
                Host.Run(4.5f);
                Assert.True(Skips(floor));
                change();
                Assert.False(Skips(floor));
            }
        }
        finally { Remove(ground.gameObject, placed); Remove(ground.gameObject, pieces); }
    }

    [Fact]
    public void ListedNeighbourChangesAreSeenAndPartSupportIsNeverRecorded()
    {
        WearNTear[] pieces = Host.SupportBase(Place(2), out Heightmap ground);
        WearNTear floor = pieces[0], wall = pieces[1];
        try
        {
            Host.Run(2.5f);
            // The wall has the floor's support less a loss, so it is checked every time.
            Assert.True(wall.m_support < wall.GetMaxSupport());
            Assert.False(Skips(wall));
            Assert.True(Skips(floor));
            // Changing a listed neighbour's support drops the floor's record, and after another
            // 2.5 s it is recorded again.
            wall.m_support = 50f;
            Assert.False(Skips(floor));
            Host.Run(2.5f);
            Assert.True(Skips(floor));
            // A move of only 0.1 m is enough, and moving the wall back and waiting restores the
            // skip.
            wall.transform.position += new Vector3(0.1f, 0f, 0f);
            Assert.False(Skips(floor));
            wall.transform.position -= new Vector3(0.1f, 0f, 0f);
            Host.Run(2.5f);
            Assert.True(Skips(floor));
            Object.Destroy(wall.gameObject);
            Assert.False(Skips(floor));
        }
        finally { Remove(ground.gameObject, pieces); }
    }

    [Fact]
    public void RecheckThatFindsAnotherValueLogsAMiss()
    {
        Heightmap ground = Host.MakeGround(Place(3));
        WearNTear floor = Host.Place(Host.Floor, Place(3));
        // These baselines let the asserts count only this test's miss and warning.
        long missed = SupportStats.Missed;
        int warnings = PluginFixture.Warnings("support recheck");
        try
        {
            Host.Run(2.5f);
            // A change the plugin does not watch: the ground stops being solid.
            ground.m_collider.isTrigger = true;
            // 13 s goes past the 12 s record, so the recheck finds zero support where full support
            // was recorded.
            Host.Run(13f);
            Assert.Equal(0f, floor.m_support);
            Assert.Equal(missed + 1, SupportStats.Missed);
            Assert.Equal(warnings + 1, PluginFixture.Warnings("support recheck"));
        }
        finally { Remove(ground.gameObject, new[] { floor }); }
    }

    [Fact]
    public void ChangeSeenWhenTheRecordExpiresIsNoMiss()
    {
        Heightmap ground = Host.MakeGround(Place(6));
        WearNTear floor = Host.Place(Host.Floor, Place(6));
        long missed = SupportStats.Missed, after = SupportStats.AfterChange;
        try
        {
            Host.Run(2.5f);
            // The ground is cleared, and the next check comes in a long frame past the record's 12 s.
            ground.Clear();
            PlayerLoop.Frame(13f);
            Assert.Equal(0f, floor.m_support);
            // The change was seen before the record expired, so it counts under AfterChange and
            // not as a miss.
            Assert.Equal(missed, SupportStats.Missed);
            Assert.Equal(after + 1, SupportStats.AfterChange);
        }
        finally { Remove(ground.gameObject, new[] { floor }); }
    }

    [Fact]
    public void BoxWithTooManyCollidersIsNotRecorded()
    {
        Heightmap ground = Host.MakeGround(Place(4));
        WearNTear floor = Host.Place(Host.Floor, Place(4));
        GameObject rocks = new("rocks");
        // 65 small colliders inside the floor's box are too many for a record.
        for (int i = 0; i < 65; i++)
        {
            GameObject rock = new("rock");
            rock.transform.SetParent(rocks.transform);
            rock.transform.position = Place(4) + new Vector3(0f, 0.2f, 0f);
            rock.AddComponent<BoxCollider>().size = new Vector3(0.1f, 0.1f, 0.1f);
        }
        try
        {
            Host.Run(2.5f);
            Assert.Equal(floor.GetMaxSupport(), floor.m_support);
            // Support still reaches the maximum, but without a record every call runs the game's
            // check.
            Assert.False(Skips(floor));
        }
        finally
        {
            Object.Destroy(rocks);
            Remove(ground.gameObject, new[] { floor });
        }
    }

    [Fact]
    public void ErrorInTheSkipSendsEveryPieceBackToTheGameCheckAndLogsOnce()
    {
        WearNTear[] pieces = Host.SupportBase(Place(5), out Heightmap ground);
        // _broken is private static state, reached through reflection so the finally block can
        // clear it for later tests.
        FieldInfo broken = typeof(SupportSkip).GetField("_broken", BindingFlags.Static | BindingFlags.NonPublic);
        int warnings = PluginFixture.Warnings("back to the game's own check");
        try
        {
            Host.Run(2.5f);
            Assert.True(Skips(pieces[2]));
            // The game's lists out of step: the floor's record reads past the end of one.
            pieces[0].m_supportValue.Clear();
            // After the error, pieces that were skipping before, like the door piece, also go back
            // to the game's check.
            Assert.False(Skips(pieces[0]));
            Assert.False(Skips(pieces[2]));
            // The fallback warning is logged once, not once per piece.
            Assert.Equal(warnings + 1, PluginFixture.Warnings("back to the game's own check"));
        }
        finally
        {
            broken.SetValue(null, false);
            Remove(ground.gameObject, pieces);
        }
    }

    [Fact]
    public void CellsCountBothSidesOfABorderAndCapARecordAt64Columns()
    {
        // Each box is centred on a given point with no rotation and size set to one times the
        // given value in every axis.
        static List<WearNTear.BoundData> Boxes(float half, params Vector3[] centers) =>
            new List<Vector3>(centers).ConvertAll(c => new WearNTear.BoundData { m_pos = c, m_rot = Quaternion.identity, m_size = Vector3.one * half });
        SupportRecord left = new(), right = new(), record = new();
        // Far out in z, where nothing else is.
        Assert.True(SupportCells.Collect(Boxes(0.5f, new Vector3(2f, 0f, 4002f)), left));
        Assert.True(SupportCells.Collect(Boxes(0.5f, new Vector3(6f, 0f, 4002f)), right));
        // x from 3.9 to 4.1 touches the border of columns 0 and 1, and counts in both.
        SupportCells.Changed(new Bounds(new Vector3(4f, 0f, 4002f), new Vector3(0.2f, 1f, 0.2f)), 0f);
        // Changed stamps the cells it touches, so both records' stored sums no longer match their
        // current sums.
        Assert.NotEqual(left.StampSum, SupportCells.Sum(left.Cells, left.CellCount));
        Assert.NotEqual(right.StampSum, SupportCells.Sum(right.Cells, right.CellCount));
        // 8 by 8 columns is the most one record may span, alone or over several boxes.
        Assert.True(SupportCells.Collect(Boxes(15.6f, new Vector3(16f, 0f, 4016f)), record));
        Assert.Equal(64, record.CellCount);
        // Widening the box from 15.6 to 15.7 makes it span too many columns, so Collect fails.
        Assert.False(SupportCells.Collect(Boxes(15.7f, new Vector3(16f, 0f, 4016f)), record));
        // Each of these two boxes fits alone, but together they exceed the 64-column cap.
        Assert.False(SupportCells.Collect(Boxes(15.6f, new Vector3(16f, 0f, 4016f), new Vector3(48f, 0f, 4016f)), record));
    }
}

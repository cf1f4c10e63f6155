/*
 * Checks that world objects reach the client as whole records first and as deltas after, and that
 * the result equals the server's copy. Each test connects a DeltaServer through Host, adds or
 * changes objects on it, and calls Send. It then reads the cumulative DeltaClientStats counters,
 * the client's ZDOMan and HeldCopies. Some tests feed hand-built packages straight into the
 * HighSeat_ZDODeltas RPC to cover unreadable input and game failures. Every test disconnects in
 * finally, and static failure flags are reset through reflection. The last test covers the varint
 * reader and the HeldCopies revision rules directly.
 */
using System;
using System.Linq;
using System.Reflection;
using HighSeatPlus.Example;
using UnityEngine;
using Xunit;

namespace HighSeatPlus.Tests;

/// <summary>
/// Shares the plugin fixture with the other test classes, so these tests never run alongside them.
/// </summary>
[Collection("Plugin")]
public sealed class DeltaTests
{
    /// <summary>
    /// Start of the warning that must appear exactly once when a connection gives up on deltas.
    /// </summary>
    private const string GaveUpLine = "smaller world updates are off for this connection";
    private static readonly Vector3 At = new(300f, 0f, -300f);

    [Fact]
    public void ClientTakesWholeRecordsThenDeltasThatMakeItEqualTheServer()
    {
        DeltaServer server = Host.ConnectServer();
        try
        {
            // Three objects on the server's floor data, 2 m apart along x from At.
            ZDO moving = Add(server, 0f), handed = Add(server, 2f), doomed = Add(server, 4f);
            server.Send();
            Assert.True(server.m_deltas);
            // After the first send the counts are: one package, no deltas, three whole records,
            // three copies held.
            Assert.Equal((1, 0, 3, 3), (DeltaClientStats.Packages, DeltaClientStats.Deltas, DeltaClientStats.Whole, DeltaClientStats.Held));

            server.Move(moving, At + Vector3.forward);
            server.SetOwner(handed, Host.LocalPlayerId);
            server.Destroy(doomed);
            Add(server, 6f);
            server.Send();
            // The second package holds deltas for the moved and re-owned objects and one whole
            // record for the new object. Nothing was asked for. Held stays at 3, because 3 minus
            // the destroyed one plus the new one is 3.
            Assert.Equal((2, 2, 4, 0, 3), (DeltaClientStats.Packages, DeltaClientStats.Deltas, DeltaClientStats.Whole,
                DeltaClientStats.Asked, DeltaClientStats.Held));
            Assert.True(Host.SameAsServer(server));
            Assert.False(DeltaClientStats.GaveUp);
            // The destroyed object is no longer held.
            Assert.False(HeldCopies.Holds(doomed, doomed.DataRevision, doomed.OwnerRevision));
        }
        finally
        {
            Host.Disconnect(server);
        }
    }

    [Fact]
    public void DeltaOnACopyNotHeldAtItsRevisionsIsLeftOutAndAskedWhole()
    {
        DeltaServer server = Host.ConnectServer();
        try
        {
            ZDO claimed = Add(server, 0f), dropped = Add(server, 2f), kept = Add(server, 4f);
            server.Send();
            // The client claims one copy (a newer owner revision) and its game drops another.
            ZDOMan.instance.GetZDO(claimed.m_uid).OwnerRevision++;
            ZDOMan.instance.m_objectsByID.Remove(dropped.m_uid);
            // Every object moves up, so each gets a delta, but only kept is still held at the
            // expected revisions.
            foreach (ZDO zdo in new[] { claimed, dropped, kept }) server.Move(zdo, zdo.m_position + Vector3.up);
            server.Send();
            // One delta is applied, for kept. The other two are left out and asked for whole.
            Assert.Equal((1, 2), (DeltaClientStats.Deltas, DeltaClientStats.Asked));
            // The claimed copy keeps its old position because its delta was left out.
            Assert.Equal(At, ZDOMan.instance.GetZDO(claimed.m_uid).m_position);
            Assert.Null(ZDOMan.instance.GetZDO(dropped.m_uid));
            Assert.Equal(kept.m_position, ZDOMan.instance.GetZDO(kept.m_uid).m_position);

            server.Send();
            // The next send carries the two asked objects as whole records, taking Whole from 3 to
            // 5 with no new delta. After that the client equals the server.
            Assert.Equal((1, 5), (DeltaClientStats.Deltas, DeltaClientStats.Whole));
            Assert.True(Host.SameAsServer(server));
        }
        finally
        {
            Host.Disconnect(server);
        }
    }

    [Fact]
    public void UnreadablePackageChangesNothingAndGivesUpForTheConnection()
    {
        // A wrong first byte, a record cut short, a byte after the end tag.
        foreach (Func<byte[], byte[]> spoil in new Func<byte[], byte[]>[]
                 {
                     b => b.Select((x, i) => i == 0 ? (byte)2 : x).ToArray(),
                     b => b[..^2],
                     b => b.Append((byte)0).ToArray()
                 })
        {
            DeltaServer server = Host.ConnectServer();
            try
            {
                // One object is held first, so the spoiled package's destroy entry names a real
                // copy.
                ZDO held = Add(server, 0f);
                server.Send();
                int warnings = PluginFixture.Warnings(GaveUpLine);
                ZDOID added = new(Host.ServerId, 999);
                // The package would destroy held and create id 999, so any partial apply would
                // show in the asserts below.
                byte[] bad = spoil(Package(held.m_uid, Whole(added, 1, Host.ObjectData(Host.Wall, "new"))));
                server.m_rpc.Invoke("HighSeat_ZDODeltas", new ZPackage(bad));
                Assert.NotNull(ZDOMan.instance.GetZDO(held.m_uid));
                // Nothing from the bad package is applied: held survives and 999 never appears.
                Assert.Null(ZDOMan.instance.GetZDO(added));
                Assert.True(DeltaClientStats.GaveUp);
                // Giving up also clears the server's m_deltas, so that side stops sending deltas
                // on this connection.
                Assert.False(server.m_deltas);
                Assert.Equal(warnings + 1, PluginFixture.Warnings(GaveUpLine));

                // Given up stays for the connection; the server's changes now come as the game's own data.
                server.m_rpc.Invoke("HighSeat_ZDODeltas", new ZPackage(bad));
                server.Move(held, At + Vector3.up);
                server.Send();
                // The repeated bad package adds no second warning, and the move still reaches the
                // client through the game's own data.
                Assert.Equal(warnings + 1, PluginFixture.Warnings(GaveUpLine));
                Assert.True(Host.SameAsServer(server));
            }
            finally
            {
                Host.Disconnect(server);
            }
        }
    }

    [Fact]
    public void GameFailureOnAPackageForgetsItsObjects()
    {
        DeltaServer server = Host.ConnectServer();
        // _gameFailed is private static state that survives the test, so finally clears it.
        FieldInfo failed = typeof(DeltaReceiver).GetField("_gameFailed", BindingFlags.NonPublic | BindingFlags.Static);
        int warnings = PluginFixture.Warnings("the game's own handling of world data failed");
        try
        {
            ZDO held = Add(server, 0f);
            server.Send();
            Assert.Equal(1, DeltaClientStats.Held);
            // The first record is applied, then the game cannot read the second one's data.
            byte[] pkg = Package(ZDOID.None, Whole(held.m_uid, 2, held.m_data), Whole(new ZDOID(Host.ServerId, 999), 1, new byte[2]));
            server.m_rpc.Invoke("HighSeat_ZDODeltas", new ZPackage(pkg));
            Assert.Equal(2u, ZDOMan.instance.GetZDO(held.m_uid).DataRevision);
            // The first record stays applied, but every held copy is forgotten after the game
            // fails on the package.
            Assert.Equal(0, DeltaClientStats.Held);
            Assert.True(DeltaClientStats.GaveUp);
            Assert.Equal(warnings + 1, PluginFixture.Warnings("the game's own handling of world data failed"));
        }
        finally
        {
            failed.SetValue(null, false);
            Host.Disconnect(server);
        }
    }

    [Fact]
    public void VarintAndHeldCopyRules()
    {
        int p = 0;
        // The bytes are read in 7-bit groups, low group first. 0xAC gives 44 and sets the
        // continuation bit, and 0x02 adds 2 × 128 = 256, for 300. The position p moves past both
        // bytes.
        Assert.Equal(300, PackageBytes.Varint(new byte[] { 0xAC, 0x02 }, ref p, 2));
        Assert.Equal(2, p);
        // Off the end, longer than 5 bytes, and a negative value all fail.
        foreach (byte[] bad in new[] { new byte[] { 0xAC }, new byte[] { 0x80, 0x80, 0x80, 0x80, 0x80, 0x01 }, new byte[] { 0xFF, 0xFF, 0xFF, 0xFF, 0x0F } })
        {
            p = 0;
            // Failure is reported as -1, so a valid result is never negative.
            Assert.Equal(-1, PackageBytes.Varint(bad, ref p, bad.Length));
        }

        ZDOMan man = ZDOMan.instance;
        ZDOID id = new(Host.ServerId, 999);
        ZDO copy = new() { m_uid = id, DataRevision = 7, OwnerRevision = 3 };
        try
        {
            // With no copy held, a package at 7/3 is applied as data, and Settle records it as
            // held.
            HeldCopies.Expect first = HeldCopies.Predict(man, id, 7, 3);
            Assert.Equal(HeldCopies.Outcome.Data, first.What);
            HeldCopies.Settle(first);
            man.m_objectsByID[id] = copy;
            // Newer data at revision 8 wins even though its owner revision 2 is older.
            Assert.Equal(HeldCopies.Outcome.Data, HeldCopies.Predict(man, id, 8, 2).What);
            // Equal revisions are skipped.
            Assert.Equal(HeldCopies.Outcome.Skip, HeldCopies.Predict(man, id, 7, 3).What);
            // Held 7/3 with a package at data 7, owner 4 keeps 7/4.
            HeldCopies.Expect owner = HeldCopies.Predict(man, id, 7, 4);
            Assert.Equal(HeldCopies.Outcome.Owner, owner.What);
            HeldCopies.Settle(owner);
            copy.OwnerRevision = 4;
            Assert.True(HeldCopies.Holds(copy, 7, 4));
            // A package at data 6 with a newer owner is forgotten: the copy's data stays at 7.
            HeldCopies.Settle(HeldCopies.Predict(man, id, 6, 5));
            copy.OwnerRevision = 5;
            Assert.False(HeldCopies.Holds(copy, 7, 5));
            Assert.Equal(0, HeldCopies.Count);
        }
        finally
        {
            // The copy is taken out of ZDOMan and HeldCopies, so no test after this one sees id
            // 999.
            man.m_objectsByID.Remove(id);
            HeldCopies.Forget(id);
        }
    }

    /// <summary>
    /// Each object is a floor owned by the server with health 400, placed along x from At.
    /// </summary>
    private static ZDO Add(DeltaServer server, float x) => server.Add(At + Vector3.right * x, Host.ServerId, Host.ObjectData(Host.Floor, "health 400"));

    // A delta package: the first byte, the destroyed ids, whole records, the end tag.
    private static byte[] Package(ZDOID destroyed, params byte[][] records)
    {
        ZPackage pkg = new();
        // The leading 1 is the byte one of the spoil functions turns into 2.
        pkg.Write((byte)1);
        // The count of destroyed ids is 0 or 1 here, followed by the id when there is one.
        pkg.Write(destroyed == ZDOID.None ? 0 : 1);
        if (destroyed != ZDOID.None) pkg.Write(destroyed);
        foreach (byte[] record in records) pkg.Write(record);
        pkg.Write((byte)0);
        // Records are written as given, and a 0 byte closes the package.
        return pkg.GetArray();
    }

    private static byte[] Whole(ZDOID id, uint dataRevision, byte[] data)
    {
        ZPackage pkg = new();
        // Whole writes the id, data revision, server owner, position At, the data length and then
        // the data.
        pkg.Write((byte)1);
        pkg.Write(id);
        pkg.Write((ushort)1);
        pkg.Write(dataRevision);
        pkg.Write(Host.ServerId);
        pkg.Write(At);
        pkg.Write(data.Length);
        pkg.Write(data);
        return pkg.GetArray();
    }
}

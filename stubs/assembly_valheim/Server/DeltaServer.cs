// Stand-in for the game server's half of smaller world updates: it holds its own world objects
// (ZDOs), answers a client's "HighSeatPlus_Deltas" (1 on, 0 off) and "HighSeatPlus_FullCopy" (ids
// to send whole next time), and on Send writes what changed since the last send: as a delta
// package on "HighSeat_ZDODeltas" in delta mode, else as the game's own "ZDOData".
using System.Collections.Generic;
using UnityEngine;

public class DeltaServer
{
    public readonly long m_uid;
    public readonly Dictionary<ZDOID, ZDO> m_objects = new();
    public ZRpc m_rpc;
    public bool m_deltas;

    private readonly Dictionary<ZDOID, Sent> _sent = new();
    private readonly HashSet<ZDOID> _whole = new();
    private readonly List<ZDOID> _destroyed = new();
    private uint _nextId;

    public DeltaServer(long uid) => m_uid = uid;

    // Takes the server's end of a new client connection; nothing has been sent to that client yet.
    public void Accept(ZRpc rpc)
    {
        m_rpc = rpc;
        m_deltas = false;
        _sent.Clear();
        _whole.Clear();
        _destroyed.Clear();
        rpc.Register<int>("HighSeatPlus_Deltas", (_, on) => m_deltas = on == 1);
        rpc.Register<ZPackage>("HighSeatPlus_FullCopy", (_, pkg) =>
        {
            for (int count = pkg.ReadInt(); count > 0; count--) _whole.Add(pkg.ReadZDOID());
        });
    }

    public ZDO Add(Vector3 position, long owner, byte[] data)
    {
        ZDO zdo = new() { m_uid = new ZDOID(m_uid, ++_nextId), DataRevision = 1, OwnerRevision = 1, m_owner = owner, m_position = position };
        zdo.Deserialize(data);
        m_objects.Add(zdo.m_uid, zdo);
        return zdo;
    }

    public void Move(ZDO zdo, Vector3 position)
    {
        zdo.m_position = position;
        zdo.DataRevision++;
    }

    public void SetData(ZDO zdo, byte[] data)
    {
        zdo.Deserialize(data);
        zdo.DataRevision++;
    }

    public void SetOwner(ZDO zdo, long owner)
    {
        zdo.m_owner = owner;
        zdo.OwnerRevision++;
    }

    public void Destroy(ZDO zdo)
    {
        m_objects.Remove(zdo.m_uid);
        _sent.Remove(zdo.m_uid);
        _destroyed.Add(zdo.m_uid);
    }

    // Sends what changed since the last send, if anything did.
    public void Send()
    {
        ZPackage pkg = new();
        if (m_deltas) pkg.Write((byte)1);
        pkg.Write(_destroyed.Count);
        foreach (ZDOID id in _destroyed) pkg.Write(id);
        int records = 0;
        foreach (ZDO zdo in m_objects.Values)
        {
            bool known = _sent.TryGetValue(zdo.m_uid, out Sent last) && !_whole.Contains(zdo.m_uid);
            if (known && last.Data == zdo.DataRevision && last.Owner == zdo.OwnerRevision) continue;
            if (!m_deltas) WriteWhole(pkg, zdo);
            else if (known) WriteDelta(pkg, zdo, last);
            else
            {
                pkg.Write((byte)1);
                WriteWhole(pkg, zdo);
            }
            _sent[zdo.m_uid] = new Sent { Data = zdo.DataRevision, Owner = zdo.OwnerRevision, OwnerId = zdo.m_owner, Position = zdo.m_position };
            records++;
        }
        if (records == 0 && _destroyed.Count == 0) return;
        if (m_deltas) pkg.Write((byte)0);
        else pkg.Write(ZDOID.None);
        _destroyed.Clear();
        _whole.Clear();
        m_rpc?.Invoke(m_deltas ? "HighSeat_ZDODeltas" : "ZDOData", pkg);
    }

    // The game's record: id, owner revision, data revision, owner, position, data length and data.
    private static void WriteWhole(ZPackage pkg, ZDO zdo)
    {
        WriteRevisions(pkg, zdo);
        pkg.Write(zdo.m_owner);
        pkg.Write(zdo.m_position);
        pkg.Write(zdo.m_data.Length);
        pkg.Write(zdo.m_data);
    }

    // A delta: flag 1 carries a changed owner, flag 2 a moved position; the steps lead back to the
    // revisions last sent, which the client's copy must be at.
    private static void WriteDelta(ZPackage pkg, ZDO zdo, Sent last)
    {
        bool owner = zdo.m_owner != last.OwnerId, moved = zdo.m_position != last.Position;
        pkg.Write((byte)2);
        WriteRevisions(pkg, zdo);
        pkg.Write((byte)((owner ? 1 : 0) | (moved ? 2 : 0)));
        WriteVarint(pkg, (int)(zdo.DataRevision - last.Data));
        WriteVarint(pkg, zdo.OwnerRevision - last.Owner);
        if (owner) pkg.Write(zdo.m_owner);
        if (moved) pkg.Write(zdo.m_position);
        WriteVarint(pkg, zdo.m_data.Length);
        pkg.Write(zdo.m_data);
    }

    private static void WriteRevisions(ZPackage pkg, ZDO zdo)
    {
        pkg.Write(zdo.m_uid);
        pkg.Write(zdo.OwnerRevision);
        pkg.Write(zdo.DataRevision);
    }

    // 7 bits a byte, low first; the top bit says another byte follows.
    private static void WriteVarint(ZPackage pkg, int value)
    {
        for (; value >= 0x80; value >>= 7) pkg.Write((byte)(value | 0x80));
        pkg.Write((byte)value);
    }

    private struct Sent
    {
        public uint Data;
        public ushort Owner;
        public long OwnerId;
        public Vector3 Position;
    }
}

// Stand-in for the game's networking (assembly_valheim): packages, RPC connections between a client
// and a server in the same process, and the world objects (ZDOs) they carry.
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// ZDOID names a world object by a user id and a counter. ZPackage writes and reads little-endian
/// binary values through one memory stream, so each read starts wherever the last write or SetPos
/// left the position. ZRpc.Connect pairs two ends in the same process, and Invoke runs the other
/// end's handler at once, passing each package as a fresh copy read from its start. ZNet.Connect
/// makes a server peer, and ZDOMan.AddPeer registers RPC_ZDOData on it. RPC_ZDOData drops the
/// listed destroyed ids, then reads records until ZDOID.None. A record replaces data and position
/// only for a new object or a newer data revision, and replaces the owner then or on a newer owner
/// revision.
/// </summary>
public readonly struct ZDOID : IEquatable<ZDOID>
{
    public static readonly ZDOID None = new(0L, 0u);

    public ZDOID(long userID, uint id)
    {
        UserID = userID;
        ID = id;
    }

    public long UserID { get; }
    public uint ID { get; }

    public bool Equals(ZDOID other) => UserID == other.UserID && ID == other.ID;
    public override bool Equals(object obj) => obj is ZDOID other && Equals(other);
    public override int GetHashCode() => UserID.GetHashCode() ^ (int)ID;
    public static bool operator ==(ZDOID a, ZDOID b) => a.Equals(b);
    public static bool operator !=(ZDOID a, ZDOID b) => !a.Equals(b);
    public override string ToString() => UserID + ":" + ID;
}

public class ZPackage
{
    public MemoryStream m_stream = new();
    public BinaryWriter m_writer;
    public BinaryReader m_reader;

    public ZPackage()
    {
        m_writer = new BinaryWriter(m_stream);
        m_reader = new BinaryReader(m_stream);
    }

    public ZPackage(byte[] data) : this()
    {
        m_writer.Write(data);
        SetPos(0);
    }

    public int Size() => (int)m_stream.Length;
    public int GetPos() => (int)m_stream.Position;
    public void SetPos(int pos) => m_stream.Position = pos;
    public byte[] GetArray() => m_stream.ToArray();

    public void Clear()
    {
        m_stream.Position = 0;
        m_stream.SetLength(0);
    }

    public void Write(byte data) => m_writer.Write(data);
    public void Write(int data) => m_writer.Write(data);
    public void Write(uint data) => m_writer.Write(data);
    public void Write(ushort data) => m_writer.Write(data);
    public void Write(long data) => m_writer.Write(data);
    public void Write(byte[] data) => m_writer.Write(data);

    public void Write(ZDOID id)
    {
        m_writer.Write(id.UserID);
        m_writer.Write(id.ID);
    }

    public void Write(Vector3 v)
    {
        m_writer.Write(v.x);
        m_writer.Write(v.y);
        m_writer.Write(v.z);
    }

    public int ReadInt() => m_reader.ReadInt32();
    public uint ReadUInt() => m_reader.ReadUInt32();
    public ushort ReadUShort() => m_reader.ReadUInt16();
    public long ReadLong() => m_reader.ReadInt64();
    public float ReadSingle() => m_reader.ReadSingle();
    public byte[] ReadBytes(int count) => m_reader.ReadBytes(count);
    public ZDOID ReadZDOID() => new(m_reader.ReadInt64(), m_reader.ReadUInt32());
    public Vector3 ReadVector3() => new(m_reader.ReadSingle(), m_reader.ReadSingle(), m_reader.ReadSingle());
}

// One end of a connection. Invoke delivers to the handler registered under that name on the other
// end; a package arrives as a copy, read from its start.
public class ZRpc
{
    private readonly Dictionary<string, Action<ZRpc, object[]>> _handlers = new();

    public ZRpc Other { get; private set; }

    public static void Connect(ZRpc a, ZRpc b)
    {
        a.Other = b;
        b.Other = a;
    }

    public void Register<T>(string name, Action<ZRpc, T> handler) => _handlers[name] = (rpc, args) => handler(rpc, (T)args[0]);

    public void Invoke(string method, params object[] parameters)
    {
        if (Other == null || !Other._handlers.TryGetValue(method, out Action<ZRpc, object[]> handler)) return;
        object[] args = (object[])parameters.Clone();
        for (int i = 0; i < args.Length; i++)
            if (args[i] is ZPackage pkg) args[i] = new ZPackage(pkg.GetArray());
        handler(Other, args);
    }
}

public class ZNetPeer
{
    public ZRpc m_rpc;
    public bool m_server;
    public long m_uid;
}

public class ZNet : MonoBehaviour
{
    public static ZNet instance;

    public bool m_isServer;
    public bool m_dedicated;

    private void Awake() => instance = this;

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public bool IsServer() => m_isServer;
    public bool IsDedicated() => m_dedicated;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnNewConnection(ZNetPeer peer)
    {
        ZDOMan.instance?.AddPeer(peer);
    }

    // The client's connect path: the other end of the connection is the server.
    public ZNetPeer Connect(ZRpc rpc)
    {
        ZNetPeer peer = new() { m_rpc = rpc, m_server = true };
        OnNewConnection(peer);
        return peer;
    }
}

public class ZDO
{
    public ZDOID m_uid;
    public uint DataRevision;
    public ushort OwnerRevision;
    public long m_owner;
    public Vector3 m_position;
    public int m_prefab;
    public byte[] m_data = Array.Empty<byte>();

    public long GetOwner() => m_owner;
    public Vector3 GetPosition() => m_position;
    public int GetPrefab() => m_prefab;

    // The data starts with the prefab's hash; data too short to hold it throws.
    public void Deserialize(byte[] data)
    {
        m_prefab = new ZPackage(data).ReadInt();
        m_data = data;
    }
}

public class ZDOMan
{
    public static ZDOMan instance;
    private static long s_sessionID;

    public readonly Dictionary<ZDOID, ZDO> m_objectsByID = new();

    public ZDOMan(long sessionID)
    {
        instance = this;
        s_sessionID = sessionID;
    }

    public static long GetSessionID() => s_sessionID;

    public ZDO GetZDO(ZDOID id) => id != ZDOID.None && m_objectsByID.TryGetValue(id, out ZDO zdo) ? zdo : null;

    public void AddPeer(ZNetPeer peer) => peer.m_rpc.Register<ZPackage>("ZDOData", RPC_ZDOData);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_ZDOData(ZRpc rpc, ZPackage pkg)
    {
        int destroyed = pkg.ReadInt();
        for (int i = 0; i < destroyed; i++) HandleDestroyedZDO(pkg.ReadZDOID());
        for (ZDOID id = pkg.ReadZDOID(); id != ZDOID.None; id = pkg.ReadZDOID())
        {
            ushort ownerRevision = pkg.ReadUShort();
            uint dataRevision = pkg.ReadUInt();
            long owner = pkg.ReadLong();
            Vector3 position = pkg.ReadVector3();
            int length = pkg.ReadInt();
            byte[] data = pkg.ReadBytes(length);
            if (data.Length != length) throw new EndOfStreamException("world data record cut short");
            ZDO zdo = GetZDO(id);
            if (zdo == null || dataRevision > zdo.DataRevision)
            {
                zdo ??= new ZDO { m_uid = id };
                zdo.Deserialize(data);
                zdo.DataRevision = dataRevision;
                zdo.m_position = position;
                m_objectsByID[id] = zdo;
            }
            else if (ownerRevision <= zdo.OwnerRevision) continue;
            zdo.OwnerRevision = ownerRevision;
            zdo.m_owner = owner;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void HandleDestroyedZDO(ZDOID uid) => m_objectsByID.Remove(uid);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ShutDown()
    {
        m_objectsByID.Clear();
        if (instance == this) instance = null;
    }
}

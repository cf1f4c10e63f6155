// The host's part for smaller world updates: the client connects to the server stand-in through the
// game's own connect path, and leaves it again.
using System.Collections.Generic;
using System.Linq;

namespace HighSeatPlus.Example;

public static partial class Host
{
    public const long ServerId = 2002;

    // A fresh server stand-in, connected to the client as the game connects to its server.
    public static DeltaServer ConnectServer()
    {
        DeltaServer server = new(ServerId);
        ZRpc client = new(), end = new();
        ZRpc.Connect(client, end);
        server.Accept(end);
        ZNet.instance.Connect(client);
        return server;
    }

    // Leaving the server: the client drops the server's objects as destroyed.
    public static void Disconnect(DeltaServer server)
    {
        foreach (ZDOID id in ServerObjects().ToList()) ZDOMan.instance.HandleDestroyedZDO(id);
        server.m_rpc = null;
    }

    // The data of a server object: its prefab's hash, then its state.
    public static byte[] ObjectData(string prefab, string state)
    {
        ZPackage pkg = new();
        pkg.Write(prefab.GetStableHashCode());
        pkg.Write(System.Text.Encoding.UTF8.GetBytes(state));
        return pkg.GetArray();
    }

    // Whether the client holds exactly the server's objects, field for field.
    public static bool SameAsServer(DeltaServer server)
    {
        return ServerObjects().Count() == server.m_objects.Count && server.m_objects.Values.All(s =>
        {
            ZDO c = ZDOMan.instance.GetZDO(s.m_uid);
            return c != null && c.DataRevision == s.DataRevision && c.OwnerRevision == s.OwnerRevision && c.m_owner == s.m_owner
                   && c.m_position.Equals(s.m_position) && c.m_prefab == s.m_prefab && c.m_data.SequenceEqual(s.m_data);
        });
    }

    private static IEnumerable<ZDOID> ServerObjects() => ZDOMan.instance.m_objectsByID.Keys.Where(id => id.UserID == ServerId);
}

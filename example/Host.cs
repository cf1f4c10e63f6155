// The host's part: what the mod loader and the game do around the plugin. It loads the plugins as
// BepInEx would, starts a client game scene and makes the world's objects; the example and the
// tests both run through it.
using System.Reflection;
using BepInEx;
using BepInEx.Bootstrap;
using UnityEngine;

namespace HighSeatPlus.Example;

public static partial class Host
{
    public const long LocalPlayerId = 1001;
    public const long SessionId = 77;

    public static GameObject Main { get; private set; }
    public static ZNetScene Scene { get; private set; }
    public static Camera Camera { get; private set; }
    public static Heightmap Ground { get; private set; }

    public static string ConfigFile => System.IO.Path.Combine(Paths.ConfigPath, HighSeatPlus.PluginGuid + ".cfg");

    // Loads the Party stand-in and the plugin, then starts the client scene. Runs once a process.
    public static void Start()
    {
        if (Main != null) return;
        Chainloader.Start(typeof(Party.PartyPlugin).Assembly, typeof(HighSeatPlus).Assembly);
        new ZDOMan(SessionId);
        new MaterialMan();
        Camera = new GameObject("Main Camera").AddComponent<Camera>();
        // Made inactive, so the prefabs are in place before the scene wakes, as in a loaded scene.
        Main = new GameObject("_GameMain");
        Main.SetActive(false);
        Main.AddComponent<ZNet>();
        Main.AddComponent<Game>().m_playerProfile.m_playerID = LocalPlayerId;
        Main.AddComponent<MonoUpdaters>();
        Scene = Main.AddComponent<ZNetScene>();
        Scene.m_prefabs.AddRange(Prefabs());
        Main.SetActive(true);
        Ground = MakeGround(Vector3.zero);
        PlayerLoop.Run(0.5f);
    }

    // Runs frames of 1/30 s for the given seconds of game time.
    public static void Run(float seconds) => PlayerLoop.Run(seconds);

    // A 64 m square of flat terrain centred on the position, its top at the position's height.
    public static Heightmap MakeGround(Vector3 center)
    {
        GameObject terrain = new("Heightmap");
        terrain.layer = LayerMask.NameToLayer("terrain");
        terrain.transform.position = center;
        Heightmap heightmap = terrain.AddComponent<Heightmap>();
        heightmap.m_width = 64;
        heightmap.m_collider = terrain.AddComponent<MeshCollider>();
        heightmap.RebuildCollisionMesh();
        return heightmap;
    }

    private static System.Collections.Generic.IEnumerable<GameObject> Prefabs()
    {
        foreach (string name in PieceNames) yield return Build(name, true);
    }
}

// The host's building pieces: prefabs registered in the scene, and pieces placed from them as the
// game places them (the same hierarchy as the prefab, with a ZDO naming the prefab).
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Example;

public static partial class Host
{
    public const string Floor = "wood_floor";
    public const string Wall = "wood_wall";
    public const string DoorPiece = "wood_door";
    public const string Pillar = "stone_pillar";

    private static readonly string[] PieceNames = { Floor, Wall, DoorPiece, Pillar };
    private static readonly Dictionary<string, Mesh> Meshes = new();
    private static Material _pieceMaterial;
    private static uint _nextId;

    public static Material PieceMaterial => _pieceMaterial ??= new Material(Shader.Find("Custom/Piece"));

    // Places a piece as the game does: a new copy of the prefab's hierarchy with its own ZDO.
    public static WearNTear Place(string prefab, Vector3 position, Quaternion rotation)
    {
        GameObject piece = Build(prefab, false, position, rotation);
        return piece.GetComponent<WearNTear>();
    }

    public static WearNTear Place(string prefab, Vector3 position) => Place(prefab, position, Quaternion.identity);

    // A box mesh of the given size, its base at the origin: 8 corners, 12 triangles.
    public static Mesh BoxMesh(Vector3 size)
    {
        Mesh mesh = new() { name = "box" };
        List<Vector3> corners = new();
        for (int i = 0; i < 8; i++)
            corners.Add(new Vector3((i & 1) != 0 ? size.x / 2 : -size.x / 2, (i & 2) != 0 ? size.y : 0f, (i & 4) != 0 ? size.z / 2 : -size.z / 2));
        mesh.vertices = corners.ToArray();
        mesh.SetIndices(new[]
        {
            0, 2, 1, 1, 2, 3, 4, 5, 6, 5, 7, 6, 0, 1, 4, 1, 5, 4,
            2, 6, 3, 3, 6, 7, 0, 4, 2, 2, 4, 6, 1, 3, 5, 3, 7, 5
        }, MeshTopology.Triangles, 0);
        mesh.RecalculateBounds();
        return mesh;
    }

    private static GameObject Build(string prefab, bool template) => Build(prefab, template, Vector3.zero, Quaternion.identity);

    private static GameObject Build(string prefab, bool template, Vector3 position, Quaternion rotation)
    {
        Vector3 size = prefab switch
        {
            Floor => new Vector3(2f, 0.5f, 2f),
            Wall => new Vector3(2f, 2f, 0.25f),
            DoorPiece => new Vector3(1f, 2f, 0.2f),
            _ => new Vector3(1f, 4f, 1f)
        };
        GameObject root = new(prefab);
        // A template is kept inactive, so it never wakes as a piece of the world.
        if (template) root.SetActive(false);
        root.layer = LayerMask.NameToLayer("piece");
        root.transform.SetPositionAndRotation(position, rotation);
        root.AddComponent<ZNetView>().m_zdo = template ? null : new ZDO
        {
            m_uid = new ZDOID(SessionId, ++_nextId),
            m_prefab = prefab.GetStableHashCode(),
            m_owner = SessionId,
            m_position = position
        };
        root.AddComponent<Piece>();
        BoxCollider collider = root.AddComponent<BoxCollider>();
        collider.size = size;
        collider.center = new Vector3(0f, size.y / 2f, 0f);
        if (prefab == Pillar) AddLevels(root, size);
        else AddLooks(root, size);
        if (prefab == DoorPiece)
        {
            Animator animator = root.AddComponent<Animator>();
            root.AddComponent<Door>().m_animator = animator;
        }
        WearNTear wear = root.AddComponent<WearNTear>();
        wear.m_materialType = prefab == Pillar ? WearNTear.MaterialType.Stone : WearNTear.MaterialType.Wood;
        SetLooks(wear);
        return root;
    }

    private static MeshRenderer AddModel(GameObject root, string name, Vector3 size)
    {
        GameObject model = new(name) { layer = root.layer };
        model.transform.SetParent(root.transform, false);
        string key = name + size;
        if (!Meshes.TryGetValue(key, out Mesh mesh)) Meshes[key] = mesh = BoxMesh(size);
        model.AddComponent<MeshFilter>().sharedMesh = mesh;
        MeshRenderer renderer = model.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = PieceMaterial;
        return renderer;
    }

    // Two levels: the full model near, a thinner one farther off, culled past 5% of the screen.
    private static void AddLevels(GameObject root, Vector3 size)
    {
        MeshRenderer near = AddModel(root, "lod0", size);
        MeshRenderer far = AddModel(root, "lod1", new Vector3(size.x * 0.8f, size.y, size.z * 0.8f));
        LODGroup group = root.AddComponent<LODGroup>();
        group.size = size.y;
        group.SetLODs(new[] { new LOD(0.3f, new Renderer[] { near }), new LOD(0.05f, new Renderer[] { far }) });
    }
}

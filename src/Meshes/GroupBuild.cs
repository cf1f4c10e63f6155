using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus.Meshes;

// The combined meshes and renderers built for one group, under a root that is shown or hidden as a whole.
internal sealed class GroupBuild(
    GameObject root,
    List<Mesh> meshes,
    List<MeshRenderer> renderers,
    LODGroup lod,
    LOD[] lods,
    GroupShape shape,
    int vertices)
{
    private const string RootName = "HighSeatPlus combined";
    private const string PartName = "combined part";

    public readonly GameObject Root = root;
    public readonly int Vertices = vertices;
    private readonly List<Mesh> _meshes = meshes;
    private readonly List<MeshRenderer> _renderers = renderers;
    private readonly LODGroup _lod = lod;
    private readonly LOD[] _lods = lods;
    private readonly GroupShape _shape = shape;

    public static GameObject MakeRoot(Vector3 origin)
    {
        var root = new GameObject(RootName);
        // Created inactive, so nothing is drawn until SetShown(true).
        root.SetActive(false);
        if (CombinedMeshes.Container != null) root.transform.SetParent(CombinedMeshes.Container, false);
        root.transform.position = origin;
        return root;
    }

    public static MeshRenderer MakeRenderer(GameObject root, Mesh mesh, Material material, int look)
    {
        var child = new GameObject(PartName);
        // Local origin, so the part's cell-relative vertices line up with the root at the cell
        // origin.
        child.transform.SetParent(root.transform, false);
        child.AddComponent<MeshFilter>().sharedMesh = mesh;
        var renderer = child.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = material;
        RenderRules.Apply(renderer, look);
        return renderer;
    }

    // Hidden while the group's members are drawn on their own.
    public void SetShown(bool shown)
    {
        // Changes the root only when the state actually switches.
        if (Root != null && Root.activeSelf != shown) Root.SetActive(shown);
    }

    // Whether any of the combined renderers is currently seen by a camera.
    public bool Visible()
    {
        for (var i = 0; i < _renderers.Count; i++)
            if (_renderers[i] != null && _renderers[i].isVisible) return true;
        return false;
    }

    // Refreshes the level-of-detail cutoffs from the group's shape.
    public void UpdateLod()
    {
        if (_lod == null || _lods == null) return;
        GroupLod.Fill(_lods, _shape.Detail, _shape.Cull, _shape.Radius);
        _lod.SetLODs(_lods);
    }

    public void Destroy()
    {
        // Meshes are destroyed one by one, because destroying the root and its objects leaves Mesh
        // objects behind.
        for (var i = 0; i < _meshes.Count; i++) if (_meshes[i] != null) UnityEngine.Object.Destroy(_meshes[i]);
        _meshes.Clear();
        if (Root != null) UnityEngine.Object.Destroy(Root);
    }
}

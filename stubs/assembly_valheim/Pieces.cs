// Stand-in for the game's building pieces and world (assembly_valheim): pieces with health and
// support, the prefab scene, network views, the material manager, doors, terrain and fragments.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

/// <summary>
/// Text hashes come from Animator.StringToHash, and ZNetScene uses them on Awake to map each
/// prefab's name to the prefab; a ZNetView is owner when its ZDO's owner equals ZDOMan's session
/// id. WearNTear puts each piece in a shared list and keeps its slot, so OnDestroy can move the
/// last entry into that slot; on Awake it records a box for each non-trigger collider.
/// UpdateSupport overlaps those boxes. Touching a solid that belongs to no piece gives full
/// support. Otherwise the piece gets its best neighbour's support less a tenth of its own maximum,
/// capped at that maximum, so wood (100) next to wood at 60 gets 50. Health changes show the new,
/// worn or broken object, with the switches at 75% and 25%. MaterialMan keeps shader values by
/// instance id and sets a property block on every renderer below the object. Heightmap builds a
/// flat two-triangle collider, and Destructible spawns loose physics copies of mesh renderers.
/// </summary>
public static class StringExtensionMethods
{
    // The same text gives the same hash in every process.
    public static int GetStableHashCode(this string text) => Animator.StringToHash(text);
}

public class ZNetView : MonoBehaviour
{
    public ZDO m_zdo;

    public ZDO GetZDO() => m_zdo;
    public bool IsValid() => m_zdo != null;
    public bool IsOwner() => m_zdo != null && m_zdo.GetOwner() == ZDOMan.GetSessionID();
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;

    public List<GameObject> m_prefabs = new();
    private readonly Dictionary<int, GameObject> m_namedPrefabs = new();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        foreach (GameObject prefab in m_prefabs) m_namedPrefabs[prefab.name.GetStableHashCode()] = prefab;
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public GameObject GetPrefab(int hash) => m_namedPrefabs.TryGetValue(hash, out GameObject prefab) ? prefab : null;
}

public class WearNTear : MonoBehaviour
{
    public enum MaterialType { Wood, Stone, Iron, HardWood, Marble, Ashstone, Ancient }

    public struct BoundData
    {
        public Vector3 m_pos;
        public Quaternion m_rot;
        public Vector3 m_size;
    }

    public static int s_rayMask;
    private static readonly Collider[] s_tempColliders = new Collider[128];
    private const float SupportLoss = 0.1f;
    public static readonly int s_AshlandsDamageShaderID = Shader.PropertyToID("_AshlandsDamage");
    private static readonly List<WearNTear> s_allInstances = new();

    public ZNetView m_nview;
    public MaterialType m_materialType;
    public bool m_supports = true;
    public float m_health = 100f;
    public float m_healthPercentage = 1f;
    public float m_support = 1f;
    public bool m_staticPosition = true;
    public int m_myIndex = -1;
    public bool m_clearCachedSupport;
    public GameObject m_new;
    public GameObject m_worn;
    public GameObject m_broken;
    public GameObject m_wet;
    public MeshRenderer m_snow;
    public MeshRenderer m_snowWorn;
    public MeshRenderer m_snowBroken;
    public List<Renderer> m_nonSolidRenderers = new();
    public List<Collider> m_colliders;
    public List<BoundData> m_bounds;
    public List<Collider> m_supportColliders = new();
    public List<Vector3> m_supportPositions = new();
    public List<WearNTear> m_supportWearNTear = new();
    public List<float> m_supportValue = new();

    public static List<WearNTear> GetAllInstances() => s_allInstances;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        if (s_rayMask == 0) s_rayMask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
        m_nview = GetComponent<ZNetView>();
        m_support = GetMaxSupport();
        // Each solid collider and its box, as half extents in world space.
        m_colliders = new List<Collider>();
        m_bounds = new List<BoundData>();
        foreach (Collider collider in GetComponentsInChildren<Collider>(true))
        {
            if (collider.isTrigger) continue;
            m_colliders.Add(collider);
            Transform t = collider.transform;
            m_bounds.Add(collider is BoxCollider box
                ? new BoundData { m_pos = t.TransformPoint(box.center), m_rot = t.rotation, m_size = Vector3.Scale(box.size, t.lossyScale) * 0.5f }
                : new BoundData { m_pos = collider.bounds.center, m_rot = Quaternion.identity, m_size = collider.bounds.extents });
        }
        m_myIndex = s_allInstances.Count;
        s_allInstances.Add(this);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Start()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDestroy()
    {
        if (m_myIndex < 0) return;
        int last = s_allInstances.Count - 1;
        s_allInstances[m_myIndex] = s_allInstances[last];
        s_allInstances[m_myIndex].m_myIndex = m_myIndex;
        s_allInstances.RemoveAt(last);
        m_myIndex = -1;
    }

    public float GetSupport() => m_support;

    public float GetMaxSupport() => m_materialType switch
    {
        MaterialType.Stone => 1000f,
        MaterialType.Iron => 1500f,
        MaterialType.HardWood => 140f,
        _ => 100f
    };

    // The game's support check: every other supporting piece a box touches is listed with the
    // support it has, and passes that on less a loss; terrain or a static collider of no piece gives
    // full support.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateSupport()
    {
        m_clearCachedSupport = false;
        m_supportColliders.Clear();
        m_supportPositions.Clear();
        m_supportWearNTear.Clear();
        m_supportValue.Clear();
        bool grounded = false;
        float best = 0f;
        foreach (BoundData bound in m_bounds)
        {
            int count = Physics.OverlapBoxNonAlloc(bound.m_pos, bound.m_size, s_tempColliders, bound.m_rot, s_rayMask);
            for (int i = 0; i < count; i++)
            {
                Collider collider = s_tempColliders[i];
                if (collider.attachedRigidbody != null || collider.isTrigger) continue;
                WearNTear other = collider.GetComponentInParent<WearNTear>();
                if (other == null) grounded = true;
                else if (other != this && other.m_supports && !m_supportColliders.Contains(collider))
                {
                    m_supportColliders.Add(collider);
                    m_supportPositions.Add(collider.transform.position);
                    m_supportWearNTear.Add(other);
                    m_supportValue.Add(other.GetSupport());
                    best = Mathf.Max(best, other.GetSupport() - GetMaxSupport() * SupportLoss);
                }
            }
        }
        m_support = grounded ? GetMaxSupport() : Mathf.Min(best, GetMaxSupport());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ClearCachedSupport() => m_clearCachedSupport = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_HealthChanged(long sender, float health)
    {
        m_healthPercentage = Mathf.Clamp(health / m_health, 0f, 1f);
        m_new?.SetActive(m_healthPercentage > 0.75f);
        m_worn?.SetActive(m_healthPercentage > 0.25f && m_healthPercentage <= 0.75f);
        m_broken?.SetActive(m_healthPercentage <= 0.25f);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Highlight()
    {
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetAshlandsMaterialValue(float v) => MaterialMan.instance?.SetValue(gameObject, s_AshlandsDamageShaderID, v);
}

public class MaterialMan
{
    public static MaterialMan instance;

    public readonly Dictionary<int, PropertyContainer> m_blocks = new();

    public MaterialMan() { instance = this; }

    // Keeps the value for the object and puts a property block on its renderers.
    public void SetValue<T>(GameObject go, int nameID, T value)
    {
        int id = go.GetInstanceID();
        if (!m_blocks.TryGetValue(id, out PropertyContainer container)) m_blocks[id] = container = new PropertyContainer();
        container.m_shaderProperties[nameID] = new ShaderProperty<T>(value);
        MaterialPropertyBlock block = new();
        if (value is float f) block.SetFloat(nameID, f);
        foreach (Renderer renderer in go.GetComponentsInChildren<Renderer>(true)) renderer.SetPropertyBlock(block);
    }

    public class PropertyContainer
    {
        public readonly Dictionary<int, ShaderPropertyBase> m_shaderProperties = new();
    }

    public abstract class ShaderPropertyBase
    {
    }

    public class ShaderProperty<T> : ShaderPropertyBase
    {
        private readonly T m_value;

        public ShaderProperty(T value) { m_value = value; }

        public T Get() => m_value;
    }
}

public class Door : MonoBehaviour
{
    private static readonly int s_stateHash = Animator.StringToHash("state");

    public Animator m_animator;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetState(int state) => m_animator.SetInteger(s_stateHash, state);
}

public class Heightmap : MonoBehaviour
{
    public int m_width = 32;
    public float m_scale = 1f;
    public MeshCollider m_collider;

    public bool IsDistantLod { get; set; }

    // A flat square of m_width x m_scale on each side at the heightmap's height.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RebuildCollisionMesh()
    {
        float half = m_width * m_scale / 2f;
        Mesh mesh = new() { name = "terrain" };
        mesh.vertices = new[] { new Vector3(-half, 0f, -half), new Vector3(half, 0f, -half), new Vector3(-half, 0f, half), new Vector3(half, 0f, half) };
        mesh.SetIndices(new[] { 0, 2, 1, 1, 2, 3 }, MeshTopology.Triangles, 0);
        mesh.RecalculateBounds();
        m_collider.sharedMesh = mesh;
    }

    // Drops the collision mesh, so the ground is gone until it is rebuilt.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Clear() => m_collider.sharedMesh = null;
}

public class Destructible : MonoBehaviour
{
    // A loose copy of each active mesh renderer under the root (only the visible ones when
    // visibleOnly), on the effect layer with a body and a box collider around its mesh.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static void CreateFragments(GameObject rootObject, bool visibleOnly = true)
    {
        int layer = LayerMask.NameToLayer("effect");
        foreach (MeshRenderer renderer in rootObject.GetComponentsInChildren<MeshRenderer>())
        {
            if (visibleOnly && !renderer.isVisible || !renderer.TryGetComponent(out MeshFilter filter) || filter.sharedMesh == null) continue;
            GameObject fragment = new("fragment") { layer = layer };
            Transform source = renderer.transform;
            fragment.transform.SetPositionAndRotation(source.position, source.rotation);
            fragment.transform.localScale = source.lossyScale;
            fragment.AddComponent<MeshFilter>().sharedMesh = filter.sharedMesh;
            fragment.AddComponent<MeshRenderer>().sharedMaterials = renderer.sharedMaterials;
            fragment.AddComponent<Rigidbody>();
            BoxCollider box = fragment.AddComponent<BoxCollider>();
            box.center = filter.sharedMesh.bounds.center;
            box.size = filter.sharedMesh.bounds.size;
        }
    }
}

public class Piece : MonoBehaviour { }
public class Chair : MonoBehaviour { }
public class Ladder : MonoBehaviour { }
public class GuidePoint : MonoBehaviour { }
public class StationExtension : MonoBehaviour { }
public class EffectArea : MonoBehaviour { }
public class HoverText : MonoBehaviour { }
public class DisableInPlacementGhost : MonoBehaviour { }
public class RandomPieceRotation : MonoBehaviour { }
public class LodFadeInOut : MonoBehaviour { }
public class AutoJumpLedge : MonoBehaviour { }
public class Ledge : MonoBehaviour { }

// Stand-in for Unity's rendering types (UnityEngine.CoreModule): meshes that hold their vertices
// and submeshes and combine them, renderers with their materials and draw settings, LOD groups,
// cameras and the quality and device settings. Nothing is drawn: a renderer is visible while it is
// enabled, active and not forced off.
using System;
using System.Collections.Generic;
using UnityEngine.Rendering;

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0, Quads = 2, Lines = 3, LineStrip = 4, Points = 5 }

    public enum MotionVectorGenerationMode { Camera, Object, ForceNoMotion }

    public enum LODFadeMode { None, CrossFade, SpeedTree }

    public struct CombineInstance
    {
        public Mesh mesh { get; set; }
        public int subMeshIndex { get; set; }
        public Matrix4x4 transform { get; set; }
    }

    public sealed class Mesh : Object
    {
        private Vector3[] _vertices = Array.Empty<Vector3>();
        private readonly List<(int[] Indices, MeshTopology Topology)> _subMeshes = new();

        public bool isReadable { get; private set; } = true;
        public IndexFormat indexFormat { get; set; }
        public Bounds bounds { get; private set; }
        public int vertexCount { get; private set; }

        public Vector3[] vertices
        {
            get => Readable() ? (Vector3[])_vertices.Clone() : null;
            set
            {
                Readable();
                _vertices = (Vector3[])value.Clone();
                vertexCount = _vertices.Length;
            }
        }

        public int subMeshCount
        {
            get => _subMeshes.Count;
            set
            {
                while (_subMeshes.Count < value) _subMeshes.Add((Array.Empty<int>(), MeshTopology.Triangles));
                if (_subMeshes.Count > value) _subMeshes.RemoveRange(value, _subMeshes.Count - value);
            }
        }

        /// <summary>
        /// A submesh index at or past subMeshCount grows the submesh list here, where Unity
        /// requires subMeshCount to cover the index first; bounds stay as they were, while Unity's
        /// SetIndices recalculates them by default.
        /// </summary>
        public void SetIndices(int[] indices, MeshTopology topology, int submesh)
        {
            Readable();
            if (submesh >= subMeshCount) subMeshCount = submesh + 1;
            _subMeshes[submesh] = ((int[])indices.Clone(), topology);
        }

        public int[] GetIndices(int submesh) => (int[])_subMeshes[submesh].Indices.Clone();

        public MeshTopology GetTopology(int submesh) => _subMeshes[submesh].Topology;

        /// <summary>
        /// Only positions are ever stored here, so every other attribute gives false, where Unity
        /// reports the attributes the mesh really holds.
        /// </summary>
        public bool HasVertexAttribute(VertexAttribute attribute) => attribute switch
        {
            VertexAttribute.Position => vertexCount > 0,
            _ => false
        };

        // Joins the instances' vertices, each moved through its matrix, and their submeshes: into
        // one submesh when mergeSubMeshes, else one submesh per instance.
        public void CombineMeshes(CombineInstance[] combine, bool mergeSubMeshes, bool useMatrices, bool hasLightmapData)
        {
            // hasLightmapData is ignored here, while Unity uses it to move each instance's
            // lightmap coordinates by its lightmap scale and offset.
            Readable();
            List<Vector3> vertices = new();
            List<(int[] Indices, MeshTopology Topology)> parts = new();
            foreach (CombineInstance instance in combine)
            {
                Mesh mesh = instance.mesh;
                if (mesh == null || !mesh.isReadable) throw new InvalidOperationException("Cannot combine a mesh that is not readable");
                int offset = vertices.Count;
                Matrix4x4 matrix = useMatrices ? instance.transform : Matrix4x4.identity;
                foreach (Vector3 vertex in mesh._vertices) vertices.Add(matrix.MultiplyPoint3x4(vertex));
                int[] indices = mesh.GetIndices(instance.subMeshIndex);
                for (int i = 0; i < indices.Length; i++) indices[i] += offset;
                parts.Add((indices, mesh.GetTopology(instance.subMeshIndex)));
            }
            _vertices = vertices.ToArray();
            vertexCount = _vertices.Length;
            _subMeshes.Clear();
            if (mergeSubMeshes)
            {
                List<int> all = new();
                foreach (var part in parts) all.AddRange(part.Indices);
                _subMeshes.Add((all.ToArray(), MeshTopology.Triangles));
            }
            else _subMeshes.AddRange(parts);
        }

        public void RecalculateBounds()
        {
            Readable();
            Bounds result = new(_vertices.Length > 0 ? _vertices[0] : Vector3.zero, Vector3.zero);
            foreach (Vector3 vertex in _vertices) result.Encapsulate(vertex);
            bounds = result;
        }

        // With markNoLongerReadable the CPU copy is dropped: the mesh keeps drawing, but can no
        // longer be read or combined.
        public void UploadMeshData(bool markNoLongerReadable)
        {
            if (!markNoLongerReadable) return;
            isReadable = false;
            _vertices = Array.Empty<Vector3>();
        }

        private bool Readable()
        {
            if (!isReadable) throw new InvalidOperationException("Not allowed to access the data of a mesh that is not readable");
            return true;
        }
    }

    public sealed class Shader : Object
    {
        private static readonly Dictionary<string, Shader> Shaders = new();
        private static readonly Dictionary<string, int> Ids = new();

        public int renderQueue { get; set; } = 2000;

        /// <summary>
        /// An unknown name makes and keeps a new shader here, where Unity's Shader.Find returns
        /// null for a shader it does not have.
        /// </summary>
        public static Shader Find(string name)
        {
            if (!Shaders.TryGetValue(name, out Shader shader)) Shaders[name] = shader = new Shader { name = name };
            return shader;
        }

        public static int PropertyToID(string name)
        {
            if (!Ids.TryGetValue(name, out int id)) Ids[name] = id = Ids.Count + 1;
            return id;
        }
    }

    public class Material : Object
    {
        private readonly Dictionary<int, float> _floats = new();
        private int? _renderQueue;

        public Material(Shader shader) { this.shader = shader; name = shader?.name; }

        public Shader shader { get; set; }

        // The shader's queue unless the material sets its own.
        public int renderQueue
        {
            get => _renderQueue ?? shader?.renderQueue ?? 2000;
            set => _renderQueue = value;
        }

        /// <summary>
        /// True only once SetFloat has stored the id on this material, where Unity answers by the
        /// properties the material's shader declares.
        /// </summary>
        public bool HasProperty(int nameID) => _floats.ContainsKey(nameID);
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float value) ? value : 0f;
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public void SetFloat(string name, float value) => SetFloat(Shader.PropertyToID(name), value);
    }

    public sealed class MaterialPropertyBlock
    {
        private readonly Dictionary<int, float> _floats = new();

        public bool isEmpty => _floats.Count == 0;
        public void SetFloat(int nameID, float value) => _floats[nameID] = value;
        public float GetFloat(int nameID) => _floats.TryGetValue(nameID, out float value) ? value : 0f;
    }

    public class Renderer : Component
    {
        private Material[] _materials = Array.Empty<Material>();
        private MaterialPropertyBlock _block;

        public bool enabled { get; set; } = true;
        public bool forceRenderingOff { get; set; }
        public bool isVisible => enabled && !forceRenderingOff && gameObject.activeInHierarchy;
        public Matrix4x4 localToWorldMatrix => transform.localToWorldMatrix;
        public ShadowCastingMode shadowCastingMode { get; set; } = ShadowCastingMode.On;
        public bool receiveShadows { get; set; } = true;
        public LightProbeUsage lightProbeUsage { get; set; } = LightProbeUsage.BlendProbes;
        public ReflectionProbeUsage reflectionProbeUsage { get; set; } = ReflectionProbeUsage.BlendProbes;
        public MotionVectorGenerationMode motionVectorGenerationMode { get; set; } = MotionVectorGenerationMode.Object;
        public bool allowOcclusionWhenDynamic { get; set; } = true;

        public Material sharedMaterial
        {
            get => _materials.Length > 0 ? _materials[0] : null;
            set => _materials = new[] { value };
        }

        public Material[] sharedMaterials
        {
            get => (Material[])_materials.Clone();
            set => _materials = (Material[])value.Clone();
        }

        public void GetSharedMaterials(List<Material> materials)
        {
            materials.Clear();
            materials.AddRange(_materials);
        }

        public void SetPropertyBlock(MaterialPropertyBlock properties) => _block = properties;
        public bool HasPropertyBlock() => _block != null && !_block.isEmpty;
    }

    public class MeshRenderer : Renderer
    {
    }

    public sealed class MeshFilter : Component
    {
        public Mesh sharedMesh { get; set; }
    }

    public struct LOD
    {
        public float screenRelativeTransitionHeight;
        public Renderer[] renderers;

        public LOD(float screenRelativeTransitionHeight, Renderer[] renderers)
        {
            this.screenRelativeTransitionHeight = screenRelativeTransitionHeight;
            this.renderers = renderers;
        }
    }

    public sealed class LODGroup : Component
    {
        private LOD[] _lods = Array.Empty<LOD>();

        public float size { get; set; } = 1f;
        public Vector3 localReferencePoint { get; set; }
        public LODFadeMode fadeMode { get; set; }
        public bool animateCrossFading { get; set; }

        public LOD[] GetLODs() => (LOD[])_lods.Clone();

        // Heights must fall level by level, as Unity requires.
        public void SetLODs(LOD[] lods)
        {
            for (int i = 1; i < lods.Length; i++)
                if (lods[i].screenRelativeTransitionHeight >= lods[i - 1].screenRelativeTransitionHeight)
                    throw new ArgumentException("LOD heights must decrease from one level to the next");
            _lods = (LOD[])lods.Clone();
        }
    }

    public sealed class Camera : Behaviour
    {
        private static readonly List<Camera> Cameras = new();

        /// <summary>
        /// Every camera made is listed, and main takes the first active one with no tag check,
        /// where Unity's Camera.main takes the first enabled camera tagged MainCamera.
        /// </summary>
        public Camera() { Cameras.Add(this); }

        // The first enabled camera on an active object.
        public static Camera main => Cameras.Find(camera => camera != null && camera.isActiveAndEnabled);

        public float fieldOfView { get; set; } = 60f;

        internal override void Destroyed()
        {
            Cameras.Remove(this);
            base.Destroyed();
        }
    }

    public static class QualitySettings
    {
        public static float lodBias { get; set; } = 1f;
    }

    /// <summary>
    /// graphicsDeviceType can be set here; in Unity it is read-only and reports the device in use.
    /// </summary>
    public static class SystemInfo
    {
        // The host sets Null for a batch run with no graphics device.
        public static GraphicsDeviceType graphicsDeviceType { get; set; } = GraphicsDeviceType.Vulkan;
    }
}

namespace UnityEngine.Rendering
{
    public enum GraphicsDeviceType { Direct3D11 = 2, Null = 4, OpenGLCore = 17, Direct3D12 = 18, Vulkan = 21 }

    public enum ShadowCastingMode { Off, On, TwoSided, ShadowsOnly }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1, UseProxyVolume = 2, CustomProvided = 4 }

    public enum ReflectionProbeUsage { Off, BlendProbes, BlendProbesAndSkybox, Simple }

    public enum IndexFormat { UInt16, UInt32 }

    public enum VertexAttribute { Position, Normal, Tangent, Color, TexCoord0, TexCoord1, TexCoord2, TexCoord3 }
}

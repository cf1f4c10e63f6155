// Stand-in for Unity's physics queries (UnityEngine.PhysicsModule): box colliders with world
// bounds, rigidbodies, the game's layer table and the overlap query the plugin makes.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component
    {
        internal static readonly List<Collider> All = new();

        public Collider() { All.Add(this); }

        public bool enabled { get; set; } = true;
        public bool isTrigger { get; set; }
        public Rigidbody attachedRigidbody => GetComponentInParent<Rigidbody>();

        // The world box around the collider: its local box moved through its object's transform.
        public Bounds bounds
        {
            get
            {
                LocalBox(out Vector3 center, out Vector3 size);
                Matrix4x4 matrix = transform.localToWorldMatrix;
                Bounds result = new(matrix.MultiplyPoint3x4(center), Vector3.zero);
                for (int corner = 0; corner < 8; corner++)
                {
                    Vector3 offset = new((corner & 1) != 0 ? 0.5f : -0.5f, (corner & 2) != 0 ? 0.5f : -0.5f, (corner & 4) != 0 ? 0.5f : -0.5f);
                    result.Encapsulate(matrix.MultiplyPoint3x4(center + Vector3.Scale(offset, size)));
                }
                return result;
            }
        }

        internal virtual void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = Vector3.zero;
            size = Vector3.zero;
        }

        internal override void Destroyed()
        {
            All.Remove(this);
            base.Destroyed();
        }
    }

    public sealed class BoxCollider : Collider
    {
        public Vector3 center { get; set; }
        public Vector3 size { get; set; } = Vector3.one;

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            center = this.center;
            size = this.size;
        }
    }

    public sealed class MeshCollider : Collider
    {
        public Mesh sharedMesh { get; set; }

        internal override void LocalBox(out Vector3 center, out Vector3 size)
        {
            Bounds local = sharedMesh != null ? sharedMesh.bounds : default;
            center = local.center;
            size = local.size;
        }
    }

    public sealed class Rigidbody : Component
    {
    }

    public struct LayerMask
    {
        // The game's layers by number; unnamed numbers are free.
        private static readonly string[] Names =
        {
            "Default", "TransparentFX", "Ignore Raycast", null, "Water", "UI", null, null,
            "effect", "character", "piece", "terrain", "item", "ghost", "character_trigger", "static_solid",
            "piece_nonsolid", "character_ghost", "hitbox", "skybox", "Default_small", "WaterVolume", "weapon", "blocker",
            "pathblocker", "viewblock", "character_net", "character_noenv", "vehicle", null, "smoke", null
        };

        public static int NameToLayer(string layerName) => Array.IndexOf(Names, layerName);

        public static int GetMask(params string[] layerNames)
        {
            int mask = 0;
            foreach (string name in layerNames)
            {
                int layer = NameToLayer(name);
                if (layer >= 0) mask |= 1 << layer;
            }
            return mask;
        }
    }

    public static class Physics
    {
        // The enabled colliders of active objects on a layer in the mask whose world bounds overlap
        // the box, up to the buffer's length. Returns how many were written.
        public static int OverlapBoxNonAlloc(Vector3 center, Vector3 halfExtents, Collider[] results, Quaternion orientation, int layerMask)
        {
            int count = 0;
            foreach (Collider collider in Collider.All)
            {
                if (count == results.Length) break;
                if (collider == null || !collider.enabled || !collider.gameObject.activeInHierarchy
                    || (layerMask & (1 << collider.gameObject.layer)) == 0 || collider is MeshCollider { sharedMesh: null })
                    continue;
                if (Overlaps(center, halfExtents, orientation, collider.bounds)) results[count++] = collider;
            }
            return count;
        }

        // Separating axes between a rotated box and a world-aligned one: the three world axes, the
        // box's three axes and their nine cross products.
        private static bool Overlaps(Vector3 center, Vector3 half, Quaternion rotation, Bounds other)
        {
            Vector3[] box = { rotation * Vector3.right, rotation * Vector3.up, rotation * Vector3.forward };
            Vector3[] world = { Vector3.right, Vector3.up, Vector3.forward };
            List<Vector3> axes = new(world);
            axes.AddRange(box);
            foreach (Vector3 a in world)
                foreach (Vector3 b in box)
                    axes.Add(new Vector3(a.y * b.z - a.z * b.y, a.z * b.x - a.x * b.z, a.x * b.y - a.y * b.x));
            Vector3 between = other.center - center;
            foreach (Vector3 axis in axes)
            {
                if (axis.sqrMagnitude < 1e-8f) continue;
                float boxReach = half.x * Math.Abs(Vector3.Dot(box[0], axis)) + half.y * Math.Abs(Vector3.Dot(box[1], axis))
                                 + half.z * Math.Abs(Vector3.Dot(box[2], axis));
                float otherReach = other.extents.x * Math.Abs(axis.x) + other.extents.y * Math.Abs(axis.y) + other.extents.z * Math.Abs(axis.z);
                if (Math.Abs(Vector3.Dot(between, axis)) > boxReach + otherReach) return false;
            }
            return true;
        }
    }
}

/*
 * Merges the world bounds of a piece's enabled, solid, non-trigger colliders on a few layers into
 * one box, and returns false when none qualify.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus
{
    /// <summary>
    /// The area a piece's solid colliders take up.
    /// </summary>
    internal static class SupportBounds
    {
        private static readonly List<Collider> Colliders = new List<Collider>();
        private static int _mask;

        public static bool Of(GameObject root, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            // Only active objects are gathered, into a shared list that is emptied afterwards so
            // it holds no colliders between calls.
            root.GetComponentsInChildren(false, Colliders);
            foreach (Collider collider in Colliders)
            {
                if (!Seen(collider))
                    continue;
                if (found)
                {
                    bounds.Encapsulate(collider.bounds);
                }
                else
                {
                    bounds = collider.bounds;
                    found = true;
                }
            }
            Colliders.Clear();
            return found;
        }

        private static bool Seen(Collider collider)
        {
            // The mask is looked up once, and zero means it has not been looked up yet. Colliders
            // attached to a rigidbody are left out.
            if (_mask == 0)
                _mask = LayerMask.GetMask("piece", "Default", "static_solid", "Default_small", "terrain");
            return collider.enabled && !collider.isTrigger && collider.attachedRigidbody == null
                   && (_mask & (1 << collider.gameObject.layer)) != 0;
        }
    }
}

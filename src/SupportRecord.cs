/*
 * Caches one piece's support value with everything it was derived from: its material, its own
 * pose, the poses of the colliders it rested on, the stamps of the grid columns under it and the
 * length of the game's support lists. Holds checks all of these, cheapest first, and skips the
 * column check for a record marked Static. AddAnchor and AddCell fill a record, and Clear empties
 * it for reuse.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus
{
    /// <summary>
    /// A piece's support value, and what it was worked out from, so it can be reused
    /// while none of that has changed.
    /// </summary>
    internal sealed class SupportRecord
    {
        public bool Valid;
        public bool Static;
        public WearNTear.MaterialType Material;
        public float Support;
        public float ExpiresAt;
        public float RetryAt;
        public Transform Own;
        public Vector3 Position;
        public Quaternion Rotation;
        public int Entries;
        public int AnchorCount;
        public int CellCount;
        public int StampSum;
        public Anchor[] Anchors = new Anchor[2];
        public SupportCells.Cell[] Cells = new SupportCells.Cell[4];

        public bool Holds(WearNTear piece)
        {
            // A pending cache clear, a different game support value or a changed material rules
            // the record out at once.
            if (piece.m_clearCachedSupport || !piece.m_support.Equals(Support) || piece.m_materialType != Material)
                return false;
            if (!Static && SupportCells.Sum(Cells, CellCount) != StampSum)
                return false;
            // With no anchors, AnyAnchorIntact returns false, so such a record never holds.
            return OwnUnchanged() && AnyAnchorIntact() && GameCacheUnchanged(piece);
        }

        public void AddAnchor(Collider collider)
        {
            // The array doubles when full, so the third anchor grows it from two slots to four.
            if (AnchorCount == Anchors.Length)
                Array.Resize(ref Anchors, AnchorCount * 2);
            Transform transform = collider.transform;
            ref Anchor anchor = ref Anchors[AnchorCount++];
            anchor.Collider = collider;
            anchor.GameObject = collider.gameObject;
            anchor.Transform = transform;
            transform.GetPositionAndRotation(out anchor.Position, out anchor.Rotation);
            anchor.Scale = transform.lossyScale;
        }

        public void AddCell(SupportCells.Cell cell)
        {
            // Overlapping boxes can yield the same cell object more than once, so cells are
            // compared by reference and each is kept once.
            for (int i = 0; i < CellCount; i++)
            {
                if (Cells[i] == cell)
                    return;
            }
            if (CellCount == Cells.Length)
                Array.Resize(ref Cells, CellCount * 2);
            Cells[CellCount++] = cell;
        }

        public void Clear()
        {
            // Clearing only the used slots drops references to colliders and cells, so an idle
            // record keeps none of them alive.
            Array.Clear(Anchors, 0, AnchorCount);
            Array.Clear(Cells, 0, CellCount);
            AnchorCount = 0;
            CellCount = 0;
            Valid = false;
        }

        private bool OwnUnchanged()
        {
            Vector3 position;
            Quaternion rotation;
            Own.GetPositionAndRotation(out position, out rotation);
            return position.Equals(Position) && rotation.Equals(Rotation);
        }

        private bool AnyAnchorIntact()
        {
            for (int i = 0; i < AnchorCount; i++)
            {
                if (Intact(ref Anchors[i]))
                    return true;
            }
            return false;
        }

        private static bool Intact(ref Anchor anchor)
        {
            // Unity's null check also catches a destroyed collider, and an inactive object or a
            // disabled collider no longer counts as an anchor.
            if (anchor.Collider == null || !anchor.Collider.enabled || !anchor.GameObject.activeInHierarchy)
                return false;
            Vector3 position;
            Quaternion rotation;
            anchor.Transform.GetPositionAndRotation(out position, out rotation);
            // Equals compares exactly, so any movement or scaling at all breaks the anchor.
            return position.Equals(anchor.Position) && rotation.Equals(anchor.Rotation)
                   && anchor.Transform.lossyScale.Equals(anchor.Scale);
        }

        private bool GameCacheUnchanged(WearNTear piece)
        {
            List<Collider> colliders = piece.m_supportColliders;
            int count = colliders.Count;
            if (count != Entries)
                return false;
            for (int i = 0; i < count; i++)
            {
                Collider collider = colliders[i];
                WearNTear other = piece.m_supportWearNTear[i];
                // The game keeps four parallel lists indexed together. A missing entry, a piece
                // that no longer supports, a moved collider or a changed support value makes the
                // cached result stale. Unity's != on Vector3 allows a tiny tolerance, unlike the
                // Equals checks above.
                if (collider == null || other == null || !other.m_supports
                    || collider.transform.position != piece.m_supportPositions[i]
                    || !other.GetSupport().Equals(piece.m_supportValue[i]))
                    return false;
            }
            return true;
        }

        internal struct Anchor
        {
            public Collider Collider;
            public GameObject GameObject;
            public Transform Transform;
            public Vector3 Position;
            public Quaternion Rotation;
            public Vector3 Scale;
        }
    }
}

/*
 * Keeps a sparse grid of 4-by-4 columns in x and z, each with a change stamp and a time until
 * which it counts as settling. Changed stamps every column an area touches and extends its settle
 * time. GroundChanged opens a global settle window and stamps only existing columns. Collect
 * copies the columns under a piece's boxes into a SupportRecord with their stamp sum, and
 * SupportRecord later recomputes that sum with Sum to tell whether anything nearby changed. An
 * area past the column caps is treated as a change everywhere.
 */
using System.Collections.Generic;
using UnityEngine;

namespace HighSeatPlus
{
    /// <summary>
    /// Columns of the world, each stamped whenever something in it changes, so a
    /// support record can tell whether anything near it has changed since.
    /// </summary>
    internal static class SupportCells
    {
        public const float GroundSettleSeconds = 0.5f;
        private const float Size = 4f;
        private const float Margin = 0.25f;
        private const int MaxRecordColumns = 64;
        private const int MaxChangeColumns = 4096;

        private static readonly Dictionary<long, Cell> Cells = new Dictionary<long, Cell>();
        private static float _groundSettleUntil;

        public static void Reset()
        {
            Cells.Clear();
            _groundSettleUntil = 0f;
        }

        public static void Changed(Bounds area, float settleSeconds)
        {
            float settleUntil = Time.time + settleSeconds;
            int x0, x1, z0, z1;
            // There are too many columns to stamp one by one, so every existing column is stamped
            // instead.
            if (!Range(area, MaxChangeColumns, out x0, out x1, out z0, out z1))
            {
                RaiseAll(settleUntil);
                return;
            }
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    Cell cell = GetOrAdd(Key(x, z));
                    cell.Stamp++;
                    cell.SettleUntil = Mathf.Max(cell.SettleUntil, settleUntil);
                }
            }
        }

        public static void GroundChanged(Bounds area)
        {
            _groundSettleUntil = Time.time + GroundSettleSeconds;
            // Columns are created only by Changed and Collect, so a column that does not exist yet
            // belongs to no record and needs no stamp.
            if (Cells.Count == 0)
                return;
            int x0, x1, z0, z1;
            if (!Range(area, MaxChangeColumns, out x0, out x1, out z0, out z1))
            {
                // A settle time of zero leaves every column's settle time as it was and raises
                // only the stamps.
                RaiseAll(0f);
                return;
            }
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    Cell cell;
                    if (Cells.TryGetValue(Key(x, z), out cell))
                        cell.Stamp++;
                }
            }
        }

        public static bool Settling(List<WearNTear.BoundData> boxes)
        {
            if (Time.time < _groundSettleUntil)
                return true;
            foreach (WearNTear.BoundData box in boxes)
            {
                if (Settling(SupportScan.Box(box)))
                    return true;
            }
            return false;
        }

        public static bool Collect(List<WearNTear.BoundData> boxes, SupportRecord record)
        {
            record.CellCount = 0;
            foreach (WearNTear.BoundData box in boxes)
            {
                int x0, x1, z0, z1;
                if (!Range(SupportScan.Box(box), MaxRecordColumns, out x0, out x1, out z0, out z1))
                    return false;
                for (int x = x0; x <= x1; x++)
                {
                    for (int z = z0; z <= z1; z++)
                        record.AddCell(GetOrAdd(Key(x, z)));
                }
            }
            record.StampSum = Sum(record.Cells, record.CellCount);
            return record.CellCount <= MaxRecordColumns;
        }

        private static bool Settling(Bounds area)
        {
            float now = Time.time;
            int x0, x1, z0, z1;
            if (!Range(area, MaxRecordColumns, out x0, out x1, out z0, out z1))
                return true;
            for (int x = x0; x <= x1; x++)
            {
                for (int z = z0; z <= z1; z++)
                {
                    Cell cell;
                    if (Cells.TryGetValue(Key(x, z), out cell) && now < cell.SettleUntil)
                        return true;
                }
            }
            return false;
        }

        public static int Sum(Cell[] cells, int count)
        {
            int sum = 0;
            for (int i = 0; i < count; i++)
                sum += cells[i].Stamp;
            return sum;
        }

        private static bool Range(Bounds area, int max, out int x0, out int x1, out int z0, out int z1)
        {
            Vector3 min = area.min;
            Vector3 top = area.max;
            // Each edge is widened by 0.25 before dividing by 4. For x from 3.9 to 4.1, 3.65 / 4
            // floors to 0 and 4.35 / 4 floors to 1, so columns 0 and 1 are covered.
            x0 = Mathf.FloorToInt((min.x - Margin) / Size);
            x1 = Mathf.FloorToInt((top.x + Margin) / Size);
            z0 = Mathf.FloorToInt((min.z - Margin) / Size);
            z1 = Mathf.FloorToInt((top.z + Margin) / Size);
            long columns = (long)(x1 - x0 + 1) * (z1 - z0 + 1);
            // A count that is not positive is refused like one over the cap.
            return columns > 0 && columns <= max;
        }

        private static void RaiseAll(float settleUntil)
        {
            foreach (Cell cell in Cells.Values)
            {
                cell.Stamp++;
                cell.SettleUntil = Mathf.Max(cell.SettleUntil, settleUntil);
            }
        }

        private static long Key(int x, int z)
        {
            // z is cast to uint so a negative z cannot sign-extend over x. Without the cast, (5,
            // -1) and (-1, -1) would share a key.
            return ((long)x << 32) | (uint)z;
        }

        private static Cell GetOrAdd(long key)
        {
            Cell cell;
            if (!Cells.TryGetValue(key, out cell))
            {
                cell = new Cell();
                Cells.Add(key, cell);
            }
            return cell;
        }

        internal sealed class Cell
        {
            public int Stamp;
            public float SettleUntil;
        }
    }
}

/*
 * Indexes entities by the axis-aligned box around a center and radius, on a fixed uniform grid
 * over a bounded 2D area. It answers box and radius queries with a sorted, duplicate-free list of
 * IDs. Each entry stores its box and the inclusive cell range it spans. AddMembership puts the ID
 * in every cell of that range and RemoveMembership takes it out again, so _entries and the cell
 * lists must always agree. Upsert unhooks the old membership before adding the new one. Queries
 * scan the covered cells, filter by exact box overlap, then sort and deduplicate, because an
 * entity spanning several cells is found once per cell.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace Lanmera.Networking
{
    /// <summary>
    /// Deterministic grid for actor and collision-blocker AABBs on X/Z.
    ///
    /// World Y is deliberately excluded: a pawn's vertical/world height does not
    /// make it collide or matter at another pawn's horizontal position.
    /// </summary>
    public sealed class AuthoritativeSpatialHash2D
    {
        /// <summary>
        /// Cap on ColumnCount × RowCount, checked in the constructor, so a small cell size over
        /// large bounds throws instead of allocating a huge cell table.
        /// </summary>
        public const int DefaultMaximumCellCount = 1_000_000;

        /// <summary>
        /// Box and cell range for each occupant. RemoveMembership relies on the stored range to
        /// find exactly the cells the ID was added to.
        /// </summary>
        private readonly Dictionary<EntityId, Entry> _entries = new();
        /// <summary>
        /// Row-major cell table indexed by y * ColumnCount + x; each slot is null until first
        /// occupied.
        /// </summary>
        private readonly List<EntityId>[] _cells;

        public AuthoritativeSpatialHash2D(
            Vector2 minimum,
            Vector2 maximum,
            float cellSize,
            int maximumCellCount = DefaultMaximumCellCount)
        {
            ValidateFinite(minimum, nameof(minimum));
            ValidateFinite(maximum, nameof(maximum));
            if (maximum.x <= minimum.x || maximum.y <= minimum.y)
            {
                throw new ArgumentException(
                    "Spatial bounds must have positive width and height.",
                    nameof(maximum));
            }

            if (!float.IsFinite(cellSize) || cellSize <= 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(cellSize));
            }

            if (maximumCellCount <= 0)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumCellCount));
            }

            Minimum = minimum;
            Maximum = maximum;
            CellSize = cellSize;
            // Counts round up, so a partial last cell still exists. For example, a width of 10
            // with cell size 3 gives ceil(3.33) = 4 columns.
            ColumnCount = CalculateAxisCellCount(minimum.x, maximum.x, cellSize);
            RowCount = CalculateAxisCellCount(minimum.y, maximum.y, cellSize);

            // The product is taken in long so it cannot overflow before being compared with the
            // cap.
            long totalCells = (long)ColumnCount * RowCount;
            if (totalCells > maximumCellCount)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(cellSize),
                    $"Spatial grid requires {totalCells} cells; limit is {maximumCellCount}.");
            }

            // Cells remain null until first occupied. A large match bound
            // therefore reserves a pointer table, not an upfront list per cell.
            _cells = new List<EntityId>[checked((int)totalCells)];
        }

        public Vector2 Minimum { get; }
        public Vector2 Maximum { get; }
        public float CellSize { get; }
        public int ColumnCount { get; }
        public int RowCount { get; }
        public int Count => _entries.Count;

        /// <summary>
        /// Inserts or moves one occupant using its finite X/Z actor/collider
        /// radius.
        /// </summary>
        public void Upsert(EntityId id, Vector2 center, float radius)
        {
            ValidateId(id);
            ValidateFinite(center, nameof(center));
            if (!float.IsFinite(radius) || radius < 0f)
            {
                throw new ArgumentOutOfRangeException(nameof(radius));
            }

            // The box is formed in double and must lie wholly inside the bounds, edges included. A
            // radius of zero gives a point box.
            double minimumX = (double)center.x - radius;
            double minimumY = (double)center.y - radius;
            double maximumX = (double)center.x + radius;
            double maximumY = (double)center.y + radius;
            if (minimumX < Minimum.x || minimumY < Minimum.y
                || maximumX > Maximum.x || maximumY > Maximum.y)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(center),
                    "The actor radius AABB must fit inside the spatial bounds.");
            }

            Vector2 entryMinimum = new Vector2((float)minimumX, (float)minimumY);
            Vector2 entryMaximum = new Vector2((float)maximumX, (float)maximumY);
            // The cell range comes from the float-cast edges, the same values Overlaps later tests
            // against.
            var replacement = new Entry(
                entryMinimum,
                entryMaximum,
                CellX(entryMinimum.x),
                CellX(entryMaximum.x),
                CellY(entryMinimum.y),
                CellY(entryMaximum.y));

            // All validation above runs before any mutation, so a rejected move leaves the old
            // entry intact. An existing entry is then unhooked from its old cells so no stale ID
            // remains.
            if (_entries.TryGetValue(id, out Entry existing))
            {
                RemoveMembership(id, existing);
            }

            AddMembership(id, replacement);
            // The dictionary keeps the new cell range for the next move or removal.
            _entries[id] = replacement;
        }

        public bool Remove(EntityId id)
        {
            ValidateId(id);
            if (!_entries.TryGetValue(id, out Entry entry))
            {
                return false;
            }

            // Cells are emptied before the dictionary entry is removed, because RemoveMembership
            // needs the stored cell range.
            RemoveMembership(id, entry);
            return _entries.Remove(id);
        }

        public void QueryRadius(
            Vector2 center,
            float radius,
            List<EntityId> destination,
            float collisionHalo = 0f)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            ValidateFinite(center, nameof(center));
            ValidateNonNegativeFinite(radius, nameof(radius));
            ValidateNonNegativeFinite(collisionHalo, nameof(collisionHalo));
            // Only the center must be inside the bounds; the expanded box is clamped to the grid
            // edges below.
            ValidatePointInBounds(center, nameof(center));

            // Radius and halo are added on every side. For example, center (5,5) with radius 2 and
            // halo 0.5 searches the box (2.5,2.5)-(7.5,7.5), clamped to bounds. The search area is
            // a square, so results can include entries whose boxes lie outside the circle.
            double expanded = (double)radius + collisionHalo;
            Vector2 queryMinimum = new Vector2(
                (float)Math.Max(Minimum.x, center.x - expanded),
                (float)Math.Max(Minimum.y, center.y - expanded));
            Vector2 queryMaximum = new Vector2(
                (float)Math.Min(Maximum.x, center.x + expanded),
                (float)Math.Min(Maximum.y, center.y + expanded));
            QueryBounds(queryMinimum, queryMaximum, destination);
        }

        public void QueryAabb(
            Vector2 minimum,
            Vector2 maximum,
            List<EntityId> destination,
            float collisionHalo = 0f)
        {
            if (destination == null)
            {
                throw new ArgumentNullException(nameof(destination));
            }

            ValidateFinite(minimum, nameof(minimum));
            ValidateFinite(maximum, nameof(maximum));
            ValidateNonNegativeFinite(collisionHalo, nameof(collisionHalo));
            // A zero-size box is allowed; only an inverted box is rejected.
            if (maximum.x < minimum.x || maximum.y < minimum.y)
            {
                throw new ArgumentException(
                    "Query maximum must not be below query minimum.",
                    nameof(maximum));
            }
            // Both corners must lie inside the bounds before the halo is applied; the
            // halo-expanded box is then clamped to the grid.
            ValidatePointInBounds(minimum, nameof(minimum));
            ValidatePointInBounds(maximum, nameof(maximum));

            Vector2 queryMinimum = new Vector2(
                (float)Math.Max(Minimum.x, (double)minimum.x - collisionHalo),
                (float)Math.Max(Minimum.y, (double)minimum.y - collisionHalo));
            Vector2 queryMaximum = new Vector2(
                (float)Math.Min(Maximum.x, (double)maximum.x + collisionHalo),
                (float)Math.Min(Maximum.y, (double)maximum.y + collisionHalo));
            QueryBounds(queryMinimum, queryMaximum, destination);
        }

        private void QueryBounds(
            Vector2 queryMinimum,
            Vector2 queryMaximum,
            List<EntityId> destination)
        {
            // The destination is cleared first, so callers can reuse one list across queries.
            destination.Clear();
            int minimumX = CellX(queryMinimum.x);
            int maximumX = CellX(queryMaximum.x);
            int minimumY = CellY(queryMinimum.y);
            int maximumY = CellY(queryMaximum.y);

            for (int y = minimumY; y <= maximumY; y++)
            {
                for (int x = minimumX; x <= maximumX; x++)
                {
                    // A null slot has never been occupied, so it has nothing to check.
                    List<EntityId> cell = _cells[CellIndex(x, y)];
                    if (cell == null)
                    {
                        continue;
                    }

                    for (int index = 0; index < cell.Count; index++)
                    {
                        EntityId id = cell[index];
                        // Cells are coarser than the boxes, so each candidate is tested against
                        // its exact box. Touching edges count as overlapping.
                        if (Overlaps(_entries[id], queryMinimum, queryMaximum))
                        {
                            destination.Add(id);
                        }
                    }
                }
            }

            // An entry spanning several matched cells is added once per cell; sorting and
            // collapsing runs yields each ID once, in ascending order.
            SortAndDeduplicate(destination);
        }

        private void AddMembership(EntityId id, Entry entry)
        {
            for (int cellY = entry.MinimumCellY; cellY <= entry.MaximumCellY; cellY++)
            {
                for (int cellX = entry.MinimumCellX;
                     cellX <= entry.MaximumCellX;
                     cellX++)
                {
                    int index = CellIndex(cellX, cellY);
                    List<EntityId> cell = _cells[index];
                    if (cell == null)
                    {
                        // First occupant in this cell. Empty Lists continue to
                        // remain allocated after removal, deliberately avoiding
                        // view-boundary alloc/free churn.
                        cell = new List<EntityId>();
                        _cells[index] = cell;
                    }

                    // No duplicate check is needed: each cell in the entry's range receives the ID
                    // exactly once per call.
                    cell.Add(id);
                }
            }
        }

        private void RemoveMembership(EntityId id, Entry entry)
        {
            for (int cellY = entry.MinimumCellY; cellY <= entry.MaximumCellY; cellY++)
            {
                for (int cellX = entry.MinimumCellX;
                     cellX <= entry.MaximumCellX;
                     cellX++)
                {
                    List<EntityId> cell = _cells[CellIndex(cellX, cellY)];
                    // A missing cell or ID means _entries and the cells disagree, so it throws
                    // rather than continue with a corrupted index.
                    if (cell == null || !cell.Remove(id))
                    {
                        throw new InvalidOperationException(
                            "Spatial grid membership invariants were violated.");
                    }
                }
            }
        }

        private int CellX(float coordinate) => CellCoordinate(
            coordinate,
            Minimum.x,
            ColumnCount);

        private int CellY(float coordinate) => CellCoordinate(
            coordinate,
            Minimum.y,
            RowCount);

        private int CellCoordinate(float coordinate, float minimum, int axisCellCount)
        {
            // All inputs are finite and bounded. Subtract in double precision
            // then floor; callers already clamp queries to the grid bounds.
            int value = (int)Math.Floor(((double)coordinate - minimum) / CellSize);
            // Clamping keeps a coordinate on the upper bound inside the last cell. For example,
            // with minimum 0, cell size 3 and 4 columns, coordinate 12 floors to 4 and is returned
            // as 3.
            if (value < 0)
            {
                return 0;
            }

            return value >= axisCellCount ? axisCellCount - 1 : value;
        }

        /// <summary>
        /// Row-major index; checked arithmetic throws on overflow instead of wrapping to a wrong
        /// cell.
        /// </summary>
        private int CellIndex(int cellX, int cellY) => checked(
            cellY * ColumnCount + cellX);

        private static bool Overlaps(
            Entry entry,
            Vector2 queryMinimum,
            Vector2 queryMaximum) =>
            entry.Minimum.x <= queryMaximum.x
            && entry.Maximum.x >= queryMinimum.x
            && entry.Minimum.y <= queryMaximum.y
            && entry.Maximum.y >= queryMinimum.y;

        private static void SortAndDeduplicate(List<EntityId> destination)
        {
            if (destination.Count < 2)
            {
                return;
            }

            // Relies on EntityId ordering and equality. The loop then compacts unique values to
            // the front: [3,1,3,2] sorts to [1,2,3,3] and is trimmed to [1,2,3].
            destination.Sort();
            int write = 1;
            EntityId previous = destination[0];
            for (int read = 1; read < destination.Count; read++)
            {
                EntityId current = destination[read];
                if (current == previous)
                {
                    continue;
                }

                destination[write++] = current;
                previous = current;
            }

            if (write < destination.Count)
            {
                destination.RemoveRange(write, destination.Count - write);
            }
        }

        private void ValidatePointInBounds(Vector2 point, string parameterName)
        {
            // Inclusive test: a point exactly on Minimum or Maximum counts as inside.
            if (point.x < Minimum.x || point.x > Maximum.x
                || point.y < Minimum.y || point.y > Maximum.y)
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Point must lie inside the configured spatial bounds.");
            }
        }

        private static int CalculateAxisCellCount(
            float minimum,
            float maximum,
            float cellSize)
        {
            double extent = (double)maximum - minimum;
            double cells = Math.Ceiling(extent / cellSize);
            // Rejects an axis count below one or one that would not fit in an int.
            if (cells < 1 || cells > int.MaxValue)
            {
                throw new ArgumentOutOfRangeException(
                    nameof(cellSize),
                    "Cell size produces an unsupported grid dimension.");
            }

            return (int)cells;
        }

        private static void ValidateId(EntityId id)
        {
            if (!id.IsValid)
            {
                throw new ArgumentException("Entity identity must be valid.", nameof(id));
            }
        }

        private static void ValidateFinite(Vector2 value, string parameterName)
        {
            if (!float.IsFinite(value.x) || !float.IsFinite(value.y))
            {
                throw new ArgumentOutOfRangeException(
                    parameterName,
                    "Vector components must be finite.");
            }
        }

        private static void ValidateNonNegativeFinite(float value, string parameterName)
        {
            if (!float.IsFinite(value) || value < 0f)
            {
                throw new ArgumentOutOfRangeException(parameterName);
            }
        }

        /// <summary>
        /// Immutable record of one occupant: its box, plus the inclusive cell range used both to
        /// add it and to remove it.
        /// </summary>
        private readonly struct Entry
        {
            public Entry(
                Vector2 minimum,
                Vector2 maximum,
                int minimumCellX,
                int maximumCellX,
                int minimumCellY,
                int maximumCellY)
            {
                Minimum = minimum;
                Maximum = maximum;
                MinimumCellX = minimumCellX;
                MaximumCellX = maximumCellX;
                MinimumCellY = minimumCellY;
                MaximumCellY = maximumCellY;
            }

            public Vector2 Minimum { get; }
            public Vector2 Maximum { get; }
            public int MinimumCellX { get; }
            public int MaximumCellX { get; }
            public int MinimumCellY { get; }
            public int MaximumCellY { get; }
        }
    }
}

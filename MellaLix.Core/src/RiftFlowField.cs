/*
 * Builds one shared steering field toward a single goal over a coarser copy of the nav grid. The
 * constructor collapses blocks of nav texels into walkable flags and minimum wall clearance.
 * Callers then clear and re-add per-agent crowd counts, call Rebuild with the goal, and read
 * directions through SampleDirection. Rebuild runs Dijkstra from the goal cell over a crowd- and
 * wall-weighted grid into a cost array, then turns cost differences into a unit flow vector per
 * cell. Crowd counts are read only inside Rebuild, so changes to them take effect at the next
 * rebuild.
 */
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Dijkstra integration field on a downsampled walkability grid. Every creep
    /// descends the same cost field, so one rebuild serves all agents.
    /// Diagonal corner-cutting blocked.
    /// </summary>
    public class RiftFlowField
    {
        /// <summary>
        /// Cost of every cell the last Rebuild did not reach; checks compare with &gt;= or &lt;, so
        /// any cost at or above it counts as unreached.
        /// </summary>
        public const int Unreached = int.MaxValue / 4;

        /// <summary>
        /// 10 and 14 scale 1 and roughly √2 by ten, so diagonal steps stay in integer cost.
        /// </summary>
        private const int CostCardinal = 10;
        private const int CostDiagonal = 14;
        // Light, bounded repulsion from other creeps so the column fans out around a packed
        // corridor instead of treating every cell as free. Capped so it still yields when two
        // lanes genuinely converge on each other.
        private const int CongestionPerUnit = 3;
        /// <summary>
        /// At 3 per unit the cap is hit at 14 crowd units; e.g. a cell under one agent's centre (2)
        /// and two other agents' rings (1 each) scores 4 and adds 12.
        /// </summary>
        private const int MaxCongestionCost = 42;
        /// <summary>
        /// Charged on entering a cell with clearance below 2.2, so a route keeps off wall-adjacent
        /// cells unless detouring costs more than 5 per cell.
        /// </summary>
        private const int WallHugPenalty = 5;

        // Eight-neighbour ring (cardinal first, then diagonal) shared by the Dijkstra and flow passes.
        private static readonly int[] Dx = { 1, -1, 0, 0, 1, 1, -1, -1 };
        private static readonly int[] Dz = { 0, 0, 1, -1, 1, -1, 1, -1 };

        private readonly RiftNavGridData _source;
        private readonly int _size;
        private readonly float _minX;
        private readonly float _minZ;
        private readonly float _span;
        /// <summary>
        /// World width of one coarse cell; _invCellSize is its reciprocal and maps world offsets to
        /// cell indices.
        /// </summary>
        private readonly float _cellSize;
        private readonly float _invCellSize;

        /// <summary>
        /// Per-cell arrays, all indexed gz * _size + gx: walkable 0/1, the minimum source wall
        /// clearance in the block, and saturating crowd counts.
        /// </summary>
        private readonly byte[] _walkable;
        private readonly float[] _clearance;
        private readonly byte[] _crowd;

        /// <summary>
        /// _cost holds Dijkstra distance to the goal; _flow holds a unit steering vector, left zero
        /// for the goal, blocked and unreached cells.
        /// </summary>
        private readonly int[] _cost;
        private readonly Vector2[] _flow;

        // Binary min-heap over parallel cell/key arrays — grid-bounded, allocation-free after construction.
        private readonly int[] _heapCell;
        private readonly int[] _heapKey;
        private int _heapCount;

        public int GridSize => _size;
        public float CellSize => _cellSize;
        /// <summary>
        /// Set at the start of every Rebuild, including one that finds no walkable start cell.
        /// </summary>
        public Vector2 LastGoal { get; private set; }
        public bool HasBuilt { get; private set; }

        /// <summary>
        /// Downsample is clamped to at least 1 and the grid to at least 4 cells a side; e.g. a
        /// resolution-256 nav grid with downsample 2 gives 128×128 cells covering the same span.
        /// </summary>
        public RiftFlowField(RiftNavGridData navGrid, int downsample = 2)
        {
            _source = navGrid ?? throw new System.ArgumentNullException(nameof(navGrid));
            int ds = Mathf.Max(1, downsample);
            _size = Mathf.Max(4, navGrid.Resolution / ds);
            _minX = navGrid.MinX;
            _minZ = navGrid.MinZ;
            _span = navGrid.Span;
            _cellSize = _span / _size;
            _invCellSize = _size / _span;

            int total = _size * _size;
            _walkable = new byte[total];
            _clearance = new float[total];
            _crowd = new byte[total];
            _cost = new int[total];
            _flow = new Vector2[total];
            _heapCell = new int[total * 4];
            _heapKey = new int[total * 4];

            BuildDownsampledGrid(ds);
        }

        /// <summary>Project the high-res walkability grid into flow-field cells. A cell is walkable
        /// only when most of its block is walkable.</summary>
        private void BuildDownsampledGrid(int ds)
        {
            int nav = _source.Resolution;
            // Clearance data is used only when its length matches the nav grid; otherwise every
            // cell gets the default below.
            bool hasClear = _source.WallClearance != null && _source.WallClearance.Length == nav * nav;
            // A single walkable texel next to a high-res wall must not mark the whole block walkable,
            // so require most of the block.
            int minWalkable = ds == 1 ? 1 : Mathf.Max(1, (ds * ds * 3) / 4);

            for (int gz = 0; gz < _size; gz++)
            {
                for (int gx = 0; gx < _size; gx++)
                {
                    int walk = 0;
                    float clr = float.MaxValue;
                    int x0 = gx * ds;
                    int z0 = gz * ds;
                    // The bounds checks keep blocks inside the nav grid when the 4-cell minimum
                    // makes the coarse grid reach past it.
                    for (int dzz = 0; dzz < ds && z0 + dzz < nav; dzz++)
                        for (int dxx = 0; dxx < ds && x0 + dxx < nav; dxx++)
                        {
                            int ni = (z0 + dzz) * nav + (x0 + dxx);
                            if (_source.Walkable[ni] != 0) walk++;
                            if (hasClear) clr = Mathf.Min(clr, _source.WallClearance[ni]);
                        }

                    int i = gz * _size + gx;
                    _walkable[i] = (byte)(walk >= minWalkable ? 1 : 0);
                    // Without clearance data clr stays at float.MaxValue and the cell gets two
                    // cell widths, which clears the 2.2 wall-hug threshold only when cells are
                    // wider than 1.1.
                    _clearance[i] = clr < 100000f ? clr : _cellSize * 2f;
                    _cost[i] = Unreached;
                }
            }
        }

        /// <summary>
        /// Counts persist until cleared, so this runs before re-adding every agent for the next
        /// Rebuild.
        /// </summary>
        public void ClearCongestion()
        {
            System.Array.Clear(_crowd, 0, _crowd.Length);
        }

        /// <summary>
        /// Stamps a 3×3 footprint, 2 on the agent's cell and 1 on each in-grid neighbour,
        /// saturating at 250 so the byte never wraps. Positions off the grid add nothing.
        /// </summary>
        public void AddAgentCongestion(Vector2 worldPos)
        {
            if (!WorldToGrid(worldPos, out int gx, out int gz)) return;
            for (int dzz = -1; dzz <= 1; dzz++)
            {
                int z = gz + dzz;
                if (z < 0 || z >= _size) continue;
                int row = z * _size;
                for (int dxx = -1; dxx <= 1; dxx++)
                {
                    int x = gx + dxx;
                    if (x < 0 || x >= _size) continue;
                    int w = dxx == 0 && dzz == 0 ? 2 : 1;
                    int idx = row + x;
                    int c = _crowd[idx] + w;
                    _crowd[idx] = c > 250 ? (byte)250 : (byte)c;
                }
            }
        }

        /// <summary>
        /// Returns Unreached both for positions off the grid and for cells the last Rebuild did not
        /// reach.
        /// </summary>
        public int GetCellCost(Vector2 worldPos)
        {
            if (!WorldToGrid(worldPos, out int gx, out int gz)) return Unreached;
            return _cost[gz * _size + gx];
        }

        /// <summary>Dijkstra outward from the goal cell (8-way, no corner cutting).</summary>
        public void Rebuild(Vector2 goalPos, float maxRadiusMeters = 124f)
        {
            // HasBuilt is set before the start cell is checked, so a failed rebuild leaves an
            // all-Unreached field that SampleDirection still consults.
            LastGoal = goalPos;
            HasBuilt = true;

            int total = _size * _size;
            for (int i = 0; i < total; i++) _cost[i] = Unreached;
            System.Array.Clear(_flow, 0, total);

            // An off-grid goal is clamped to the nearest edge cell instead of aborting.
            if (!WorldToGrid(goalPos, out int startX, out int startZ))
            {
                startX = Mathf.Clamp(Mathf.FloorToInt((goalPos.x - _minX) * _invCellSize), 0, _size - 1);
                startZ = Mathf.Clamp(Mathf.FloorToInt((goalPos.y - _minZ) * _invCellSize), 0, _size - 1);
            }

            // A blocked goal cell moves to the first walkable cell within 12 rings; if there is
            // none, the rebuild ends with every cell unreached.
            if (_walkable[startZ * _size + startX] == 0 &&
                !FindNearestWalkableCell(startX, startZ, out startX, out startZ))
                return;

            // Search is limited to a circle around the start; e.g. 124 m with 1 m cells gives
            // radius 124, compared against squared offsets up to 15376.
            int radiusCells = Mathf.CeilToInt(maxRadiusMeters * _invCellSize);
            int radiusCells2 = radiusCells * radiusCells;

            _heapCount = 0;
            int startIndex = startZ * _size + startX;
            _cost[startIndex] = 0;
            HeapPush(startIndex, 0);

            while (_heapCount > 0)
            {
                HeapPop(out int cell, out int key);
                // A cell can sit in the heap several times; an entry whose key exceeds the best
                // known cost is stale and skipped.
                if (key > _cost[cell]) continue;

                int cx = cell % _size;
                int cz = cell / _size;

                for (int n = 0; n < 8; n++)
                {
                    int nx = cx + Dx[n];
                    int nz = cz + Dz[n];
                    if (nx < 0 || nx >= _size || nz < 0 || nz >= _size) continue;
                    int dxCells = nx - startX;
                    int dzCells = nz - startZ;
                    if (dxCells * dxCells + dzCells * dzCells > radiusCells2) continue;

                    int ni = nz * _size + nx;
                    if (_walkable[ni] == 0) continue;

                    bool diag = n >= 4;
                    // A diagonal needs both orthogonal cells walkable, so paths never slip between
                    // two blocked corners.
                    if (diag && (_walkable[cz * _size + nx] == 0 || _walkable[nz * _size + cx] == 0))
                        continue;

                    int step = diag ? CostDiagonal : CostCardinal;
                    int congestion = Mathf.Min(MaxCongestionCost, _crowd[ni] * CongestionPerUnit);
                    int wallHug = _clearance[ni] < 2.2f ? WallHugPenalty : 0;
                    // Costs are charged on entering ni; e.g. a cardinal step into a cell with
                    // crowd 4 and clearance 1.5 costs 10 + 12 + 5 = 27.
                    int newCost = key + step + congestion + wallHug;
                    if (newCost >= _cost[ni]) continue;

                    _cost[ni] = newCost;
                    HeapPush(ni, newCost);
                }
            }

            // The flow pass visits only the bounding square of the search circle plus one cell;
            // cells outside keep the zero vector cleared above.
            int flowX = Mathf.Max(0, startX - radiusCells - 1);
            int flowXEnd = Mathf.Min(_size - 1, startX + radiusCells + 1);
            int flowZ = Mathf.Max(0, startZ - radiusCells - 1);
            int flowZEnd = Mathf.Min(_size - 1, startZ + radiusCells + 1);

            for (int gz = flowZ; gz <= flowZEnd; gz++)
            {
                for (int gx = flowX; gx <= flowXEnd; gx++)
                {
                    int i = gz * _size + gx;
                    int cHere = _cost[i];
                    if (_walkable[i] == 0 || cHere >= Unreached) { _flow[i] = Vector2.zero; continue; }
                    // The goal cell has cost 0 and no downhill direction.
                    if (cHere == 0) { _flow[i] = Vector2.zero; continue; }

                    int bestCost = cHere;
                    Vector2 singleBest = Vector2.zero;
                    Vector2 blended = Vector2.zero;

                    for (int n = 0; n < 8; n++)
                    {
                        int nx = gx + Dx[n];
                        int nz = gz + Dz[n];
                        if (nx < 0 || nx >= _size || nz < 0 || nz >= _size) continue;
                        int ni = nz * _size + nx;
                        if (_walkable[ni] == 0) continue;
                        bool diag = n >= 4;
                        if (diag && (_walkable[gz * _size + nx] == 0 || _walkable[nz * _size + gx] == 0)) continue;

                        int nc = _cost[ni];
                        // Only strictly cheaper neighbours count; a reached non-goal cell always
                        // has its Dijkstra predecessor among them, since every step adds at least
                        // 10.
                        if (nc >= cHere) continue;

                        Vector2 dir = new Vector2(Dx[n], Dz[n]).normalized;
                        // Weight is the cost drop per base step: with cHere 40, a cardinal
                        // neighbour at 30 gives 1.0 and a diagonal neighbour at 19 gives 21/14 =
                        // 1.5, so steeper descents pull harder.
                        float weight = (cHere - nc) / (float)(diag ? CostDiagonal : CostCardinal);
                        blended += dir * weight;

                        if (nc < bestCost)
                        {
                            bestCost = nc;
                            singleBest = dir;
                        }
                    }

                    // The blend is checked by rounding it to a neighbour offset, e.g. (0.71, 0.71)
                    // to (1, 1); if that cell is off-grid or blocked, the direction to the
                    // cheapest neighbour is used instead.
                    Vector2 picked = blended.sqrMagnitude > 0.0001f ? blended.normalized : singleBest;
                    int px = gx + Mathf.RoundToInt(picked.x);
                    int pz = gz + Mathf.RoundToInt(picked.y);
                    if (px < 0 || px >= _size || pz < 0 || pz >= _size || _walkable[pz * _size + px] == 0)
                        picked = singleBest;

                    _flow[i] = picked;
                }
            }
        }

        /// <summary>World position → grid index using min-anchored mapping (always [0,_size)).</summary>
        private bool WorldToGrid(Vector2 pos, out int gx, out int gz)
        {
            gx = Mathf.FloorToInt((pos.x - _minX) * _invCellSize);
            gz = Mathf.FloorToInt((pos.y - _minZ) * _invCellSize);
            return gx >= 0 && gx < _size && gz >= 0 && gz < _size;
        }

        /// <summary>Unit steering direction. Uses the cell's flow vector when it has one, otherwise
        /// the cheapest walkable neighbour, and finally a straight line toward the fallback goal.</summary>
        public Vector2 SampleDirection(Vector2 worldPos, Vector2 fallbackGoal)
        {
            // Before the first Rebuild, or off the grid, this goes straight to the fallback.
            if (HasBuilt && WorldToGrid(worldPos, out int gx, out int gz))
            {
                int i = gz * _size + gx;
                if (_cost[i] < Unreached)
                {
                    Vector2 center = _flow[i];
                    if (center.sqrMagnitude > 0.001f) return center;
                }

                // The scan starts at Unreached so unreached neighbours are skipped; at the goal
                // cell, whose flow is zero, it takes the cheapest neighbour's flow or the
                // direction to it.
                int best = Unreached;
                Vector2 bestDir = Vector2.zero;
                for (int n = 0; n < 8; n++)
                {
                    int nx = gx + Dx[n];
                    int nz = gz + Dz[n];
                    if (nx < 0 || nx >= _size || nz < 0 || nz >= _size) continue;
                    int ni = nz * _size + nx;
                    if (_walkable[ni] == 0 || _cost[ni] >= best) continue;
                    best = _cost[ni];
                    bestDir = _flow[ni].sqrMagnitude > 0.001f ? _flow[ni] : new Vector2(Dx[n], Dz[n]).normalized;
                }
                if (bestDir.sqrMagnitude > 0.001f) return bestDir;
            }

            Vector2 delta = fallbackGoal - worldPos;
            // Vector2.right is returned when already at the fallback goal, so the result is always
            // a unit vector.
            return delta.sqrMagnitude > 0.0001f ? delta.normalized : Vector2.right;
        }

        /// <summary>
        /// Scans square rings of growing radius, testing only perimeter cells, and returns the
        /// first walkable one in row order: nearest by ring, not by Euclidean distance. On failure
        /// the outputs equal the inputs.
        /// </summary>
        private bool FindNearestWalkableCell(int sx, int sz, out int rx, out int rz)
        {
            const int maxRing = 12;
            for (int ring = 1; ring <= maxRing; ring++)
            {
                int xMin = Mathf.Max(0, sx - ring);
                int xMax = Mathf.Min(_size - 1, sx + ring);
                int zMin = Mathf.Max(0, sz - ring);
                int zMax = Mathf.Min(_size - 1, sz + ring);

                for (int z = zMin; z <= zMax; z++)
                    for (int x = xMin; x <= xMax; x++)
                    {
                        if (z != zMin && z != zMax && x != xMin && x != xMax) continue;
                        if (_walkable[z * _size + x] != 0)
                        {
                            rx = x;
                            rz = z;
                            return true;
                        }
                    }
            }

            rx = sx;
            rz = sz;
            return false;
        }

        /// <summary>
        /// Appends, then swaps upward while the parent key is larger, keeping the smallest key at
        /// index 0; once every slot is used the entry is not added.
        /// </summary>
        private void HeapPush(int cell, int key)
        {
            if (_heapCount >= _heapCell.Length) return;
            int i = _heapCount++;
            _heapCell[i] = cell;
            _heapKey[i] = key;
            while (i > 0)
            {
                int parent = (i - 1) >> 1;
                if (_heapKey[parent] <= _heapKey[i]) break;
                int tc = _heapCell[parent];
                _heapCell[parent] = _heapCell[i];
                _heapCell[i] = tc;
                int tk = _heapKey[parent];
                _heapKey[parent] = _heapKey[i];
                _heapKey[i] = tk;
                i = parent;
            }
        }

        /// <summary>
        /// Only called while the heap is non-empty. Takes the root, moves the last entry there and
        /// swaps it down toward the smaller child; nothing is left to sift when the heap empties.
        /// </summary>
        private void HeapPop(out int cell, out int key)
        {
            cell = _heapCell[0];
            key = _heapKey[0];
            int last = --_heapCount;
            if (last <= 0) return;

            _heapCell[0] = _heapCell[last];
            _heapKey[0] = _heapKey[last];

            int i = 0;
            while (true)
            {
                int left = (i << 1) + 1;
                if (left >= _heapCount) break;
                int right = left + 1;
                int child = right < _heapCount && _heapKey[right] < _heapKey[left] ? right : left;
                if (_heapKey[i] <= _heapKey[child]) break;

                int tc = _heapCell[i];
                _heapCell[i] = _heapCell[child];
                _heapCell[child] = tc;
                int tk = _heapKey[i];
                _heapKey[i] = _heapKey[child];
                _heapKey[child] = tk;
                i = child;
            }
        }
    }
}

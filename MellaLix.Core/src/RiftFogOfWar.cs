/*
 * Computes a per-cell fog alpha for one viewer on a coarser copy of the nav grid. The constructor
 * collapses nav blocks into opaque and brush masks, and UpdateVision is then called each frame
 * with the viewer position and frame time. It casts grid rays to every cell in the vision circle,
 * spreads a few steps into foreign brush from where rays touch it, and grades the rims of nearby
 * opaque cells. It then eases a smoothed alpha per cell toward a target that never falls below the
 * explored or unexplored floor. DisplayAlpha exposes that buffer, and IsWorldPosVisible answers
 * queries from the state the last update left.
 */
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Ray-traced, brush-aware fog of war on the downsampled nav grid.
    /// Cells are revealed by grid line-of-sight rays that stop at opaque cells and at brush the
    /// viewer is not standing in. Opaque cells near seen ground get a graded rim alpha, and the
    /// result is smoothed over time into a display alpha buffer.
    /// </summary>
    public class RiftFogOfWar
    {
        /// <summary>
        /// World units; the constructor raises smaller values to 4.
        /// </summary>
        public const float DefaultVisionRadius = 28f;

        // Unscouted / outside vision: dark (~30% surround brightness), not a pure void.
        private const float UnexploredAlpha = 76f;
        /// <summary>
        /// Floor for cells seen at least once; the scale tops out at 255 for fully visible, and a
        /// cell's eased target never drops below its floor.
        /// </summary>
        private const float ExploredFogAlpha = 118f;
        private const float VisibleAlpha = 255f;

        /// <summary>
        /// Largest rim cost: at 2 per cardinal and 3 per diagonal step, about three cardinal cells
        /// into a wall.
        /// </summary>
        private const int MaxOpaqueDilateCost = 6;
        /// <summary>
        /// Brush reveal spreads at most three 4-neighbour steps from a boundary cell.
        /// </summary>
        private const int MaxBrushVisualSteps = 3;
        /// <summary>
        /// Marks cells that no brush spread or rim relaxation has reached this update.
        /// </summary>
        private const byte DistInf = 255;

        private readonly RiftNavGridData _source;
        private readonly int _size;
        private readonly float _minX;
        private readonly float _minZ;
        private readonly float _span;
        private readonly float _invCellSize;
        private readonly float _visionRadius;

        /// <summary>
        /// Fixed masks from the nav grid: _opaque is 0/1 and _brush holds a brush id or 0.
        /// </summary>
        private readonly byte[] _opaque;
        private readonly byte[] _brush;
        /// <summary>
        /// _visibleNow marks cells that count as seen this update; _explored persists until
        /// ResetAll; _visualNow is this update's drawn alpha, 0 when undrawn, so a cell can be
        /// drawn without counting as visible.
        /// </summary>
        private readonly byte[] _visibleNow;
        private readonly byte[] _explored;
        private readonly byte[] _visualNow;
        /// <summary>
        /// Per-update distances, reset only over the sensed square of each call.
        /// </summary>
        private readonly byte[] _brushDist;
        private readonly byte[] _opaqueDist;
        /// <summary>
        /// _smoothAlpha carries eased alpha between updates; _displayAlpha is its rounded byte
        /// copy.
        /// </summary>
        private readonly float[] _smoothAlpha;
        private readonly byte[] _displayAlpha;

        /// <summary>
        /// Brush id and position of the viewer at the last UpdateVision, read by IsWorldPosVisible.
        /// </summary>
        private byte _lastViewerBrush;
        private Vector2 _lastViewerPos;

        public int GridSize => _size;
        public float MinX => _minX;
        public float MinZ => _minZ;
        public float Span => _span;
        public byte LastViewerBrush => _lastViewerBrush;
        /// <summary>
        /// The live buffer, rewritten in place by every UpdateVision.
        /// </summary>
        public byte[] DisplayAlpha => _displayAlpha;

        /// <summary>
        /// Uses the same downsample and grid-size rules as RiftFlowField, so both grids line up
        /// when built with equal downsample.
        /// </summary>
        public RiftFogOfWar(RiftNavGridData navGrid, int downsample = 2, float visionRadius = DefaultVisionRadius)
        {
            _source = navGrid ?? throw new System.ArgumentNullException(nameof(navGrid));
            int ds = Mathf.Max(1, downsample);
            _size = Mathf.Max(4, navGrid.Resolution / ds);
            _minX = navGrid.MinX;
            _minZ = navGrid.MinZ;
            _span = navGrid.Span;
            _invCellSize = _size / _span;
            _visionRadius = Mathf.Max(4f, visionRadius);

            int total = _size * _size;
            _opaque = new byte[total];
            _brush = new byte[total];
            _visibleNow = new byte[total];
            _explored = new byte[total];
            _visualNow = new byte[total];
            _brushDist = new byte[total];
            _opaqueDist = new byte[total];
            _smoothAlpha = new float[total];
            _displayAlpha = new byte[total];

            BuildDownsampledMasks(ds);
            ResetAll();
        }

        private void BuildDownsampledMasks(int ds)
        {
            int nav = _source.Resolution;
            bool hasBrush = _source.BrushId != null && _source.BrushId.Length == nav * nav;
            // Require at least half of a block to be opaque/brush.
            int denseMin = ds == 1 ? 1 : Mathf.Max(1, (ds * ds + 1) / 2);

            for (int gz = 0; gz < _size; gz++)
            {
                for (int gx = 0; gx < _size; gx++)
                {
                    int opaqueCount = 0;
                    int brushCount = 0;
                    byte brushVal = 0;
                    int x0 = gx * ds;
                    int z0 = gz * ds;
                    for (int dzz = 0; dzz < ds && z0 + dzz < nav; dzz++)
                    {
                        for (int dxx = 0; dxx < ds && x0 + dxx < nav; dxx++)
                        {
                            int ni = (z0 + dzz) * nav + (x0 + dxx);
                            if (_source.Walkable[ni] == 0) opaqueCount++;
                            if (hasBrush && _source.BrushId[ni] != 0)
                            {
                                brushCount++;
                                // A mixed block takes the first nonzero brush id in row order.
                                if (brushVal == 0) brushVal = _source.BrushId[ni];
                            }
                        }
                    }

                    int i = gz * _size + gx;
                    _opaque[i] = (byte)(opaqueCount >= denseMin ? 1 : 0);
                    _brush[i] = brushCount >= denseMin ? brushVal : (byte)0;
                }
            }
        }

        /// <summary>
        /// Forgets exploration and snaps both alpha buffers to the unexplored floor with no easing;
        /// the distance fields are left for UpdateVision to reset.
        /// </summary>
        public void ResetAll()
        {
            System.Array.Clear(_visibleNow, 0, _visibleNow.Length);
            System.Array.Clear(_explored, 0, _explored.Length);
            System.Array.Clear(_visualNow, 0, _visualNow.Length);
            for (int i = 0; i < _smoothAlpha.Length; i++)
            {
                _smoothAlpha[i] = UnexploredAlpha;
                _displayAlpha[i] = (byte)Mathf.RoundToInt(UnexploredAlpha);
            }
            _lastViewerBrush = 0;
        }

        /// <summary>
        /// Order matters: the ray pass seeds both distance fields, brush spread and rim relaxation
        /// read those seeds, rim alpha reads the relaxed distances, and easing runs last over the
        /// whole grid.
        /// </summary>
        public void UpdateVision(Vector2 viewerPos, float dt)
        {
            System.Array.Clear(_visibleNow, 0, _visibleNow.Length);
            System.Array.Clear(_visualNow, 0, _visualNow.Length);

            // A viewer off the grid is clamped to the nearest edge cell.
            int cx = Mathf.Clamp(Mathf.FloorToInt((viewerPos.x - _minX) * _invCellSize), 0, _size - 1);
            int cz = Mathf.Clamp(Mathf.FloorToInt((viewerPos.y - _minZ) * _invCellSize), 0, _size - 1);
            _lastViewerPos = viewerPos;
            // The viewer's brush comes from the full-resolution source, not from the coarse mask.
            _lastViewerBrush = _source.GetBrushId(viewerPos);

            // Vision radius in cells, e.g. 28 units over 1-unit cells gives r 28; the scan square
            // is clipped to the grid.
            int r = Mathf.CeilToInt(_visionRadius * _invCellSize);
            int r2 = r * r;

            int xMin = Mathf.Max(0, cx - r);
            int xMax = Mathf.Min(_size - 1, cx + r);
            int zMin = Mathf.Max(0, cz - r);
            int zMax = Mathf.Min(_size - 1, cz + r);

            // Extra margin so a wall just outside vision can dilate shadow lanes inward.
            int pad = 3;
            int senseXMin = Mathf.Max(0, xMin - pad);
            int senseXMax = Mathf.Min(_size - 1, xMax + pad);
            int senseZMin = Mathf.Max(0, zMin - pad);
            int senseZMax = Mathf.Min(_size - 1, zMax + pad);

            // Reset the distance fields over the sensed area.
            for (int gz = senseZMin; gz <= senseZMax; gz++)
            {
                int row = gz * _size;
                for (int gx = senseXMin; gx <= senseXMax; gx++)
                {
                    int i = row + gx;
                    _brushDist[i] = DistInf;
                    _opaqueDist[i] = DistInf;
                }
            }

            int vi = cz * _size + cx;
            _visibleNow[vi] = 1;
            _explored[vi] = 1;
            _visualNow[vi] = (byte)VisibleAlpha;
            // The viewer cell seeds the rim distance at 0 like any seen floor cell.
            _opaqueDist[vi] = 0;

            bool anyBrushLeak = false;

            for (int gz = zMin; gz <= zMax; gz++)
            {
                for (int gx = xMin; gx <= xMax; gx++)
                {
                    int dx = gx - cx;
                    int dz = gz - cz;
                    if (dx * dx + dz * dz > r2) continue;
                    if (dx == 0 && dz == 0) continue;

                    int idx = gz * _size + gx;
                    // A ray reaches its target even when that cell is opaque or foreign brush;
                    // only cells before it can block.
                    if (TraceSightRay(cx, cz, gx, gz, _lastViewerBrush))
                    {
                        byte cellBrush = _brush[idx];
                        if (cellBrush != 0 && cellBrush != _lastViewerBrush)
                        {
                            // Boundary cell of a foreign brush: drawn but not counted as visible.
                            _explored[idx] = 1;
                            _visualNow[idx] = (byte)VisibleAlpha;
                            _brushDist[idx] = 0;
                            anyBrushLeak = true;
                        }
                        else
                        {
                            _visibleNow[idx] = 1;
                            _explored[idx] = 1;
                            _visualNow[idx] = (byte)VisibleAlpha;
                            // Seen walls seed at 2, the cost of one cardinal step from seen floor,
                            // so a seen wall face ranks with a wall right behind seen floor.
                            _opaqueDist[idx] = _opaque[idx] == 0 ? (byte)0 : (byte)2;
                        }
                    }
                }
            }

            // Brush reveal visual: spread a few steps into the same brush from its boundary cells.
            if (anyBrushLeak)
            {
                // Spread reaches at most one cell beyond the vision circle.
                int rBrush2 = (r + 1) * (r + 1);
                for (int step = 0; step < MaxBrushVisualSteps; step++)
                {
                    byte nextStep = (byte)(step + 1);
                    for (int gz = senseZMin; gz <= senseZMax; gz++)
                    {
                        int row = gz * _size;
                        for (int gx = senseXMin; gx <= senseXMax; gx++)
                        {
                            int idx = row + gx;
                            // Each pass expands only cells at exactly the current step, so cells
                            // set during a pass wait for the next one and distances end at 0 to 3.
                            if (_brushDist[idx] != step) continue;
                            byte bId = _brush[idx];
                            if (bId == 0) continue;
                            TryPropagateBrushVisual(gx - 1, gz, bId, nextStep, cx, cz, rBrush2);
                            TryPropagateBrushVisual(gx + 1, gz, bId, nextStep, cx, cz, rBrush2);
                            TryPropagateBrushVisual(gx, gz - 1, bId, nextStep, cx, cz, rBrush2);
                            TryPropagateBrushVisual(gx, gz + 1, bId, nextStep, cx, cz, rBrush2);
                        }
                    }
                }
            }

            // Opaque rim: integer chamfer distance from seen cells into opaque cells, with a small
            // dilation radius.
            int rDilate2 = (r + 2) * (r + 2);
            // Passes go by cost bucket: pass iter relaxes only from cells at exactly iter, and
            // every relaxed value is at least iter + 2, so a cell is final before its bucket runs.
            // E.g. floor 0 gives an adjacent wall 2, then 4, then 6; a diagonal from floor gives
            // 3, then 5.
            for (int iter = 0; iter < MaxOpaqueDilateCost; iter++)
            {
                int step = iter + 2;
                int diagStep = iter + 3;
                for (int gz = senseZMin; gz <= senseZMax; gz++)
                {
                    int row = gz * _size;
                    for (int gx = senseXMin; gx <= senseXMax; gx++)
                    {
                        if (_opaqueDist[row + gx] != iter) continue;

                        // Cardinal moves stop once they would exceed 6; diagonal moves cost one
                        // more and stop one bucket earlier.
                        if (step <= MaxOpaqueDilateCost)
                        {
                            TryRelaxOpaqueDist(gx - 1, gz, (byte)step, cx, cz, rDilate2);
                            TryRelaxOpaqueDist(gx + 1, gz, (byte)step, cx, cz, rDilate2);
                            TryRelaxOpaqueDist(gx, gz - 1, (byte)step, cx, cz, rDilate2);
                            TryRelaxOpaqueDist(gx, gz + 1, (byte)step, cx, cz, rDilate2);
                        }

                        if (diagStep <= MaxOpaqueDilateCost)
                        {
                            TryRelaxOpaqueDist(gx - 1, gz - 1, (byte)diagStep, cx, cz, rDilate2);
                            TryRelaxOpaqueDist(gx + 1, gz - 1, (byte)diagStep, cx, cz, rDilate2);
                            TryRelaxOpaqueDist(gx - 1, gz + 1, (byte)diagStep, cx, cz, rDilate2);
                            TryRelaxOpaqueDist(gx + 1, gz + 1, (byte)diagStep, cx, cz, rDilate2);
                        }
                    }
                }
            }

            // Rim alpha on opaque cells, faded toward explored fog just past the vision radius.
            for (int gz = senseZMin; gz <= senseZMax; gz++)
            {
                int row = gz * _size;
                int vdz = gz - cz;
                for (int gx = senseXMin; gx <= senseXMax; gx++)
                {
                    int i = row + gx;
                    if (_opaque[i] == 0) continue;
                    byte cost = _opaqueDist[i];
                    // Opaque cells the rim never reached keep DistInf and are skipped.
                    if (cost == 0 || cost > MaxOpaqueDilateCost) continue;

                    // True when an adjacent walkable cell is neither visible nor drawn, meaning
                    // the wall borders unseen floor; such walls get lower alpha so hidden
                    // corridors read darker.
                    bool lane = IsUnseenWalkable(gx - 1, gz) ||
                               IsUnseenWalkable(gx + 1, gz) ||
                               IsUnseenWalkable(gx, gz - 1) ||
                               IsUnseenWalkable(gx, gz + 1);

                    float unknownAlpha;
                    // Graded by rim cost: 2 or less is fully visible, 3–4 bright, 5–6 dimmer, each
                    // lower where the wall borders unseen floor.
                    if (cost <= 2)
                        unknownAlpha = VisibleAlpha;
                    else if (cost <= 4)
                        unknownAlpha = lane ? 204f : 242f;
                    else
                        unknownAlpha = lane ? 158f : 208f;

                    int vdx = gx - cx;
                    int distViewer2 = vdx * vdx + vdz * vdz;
                    // Rim cells past the vision radius fade toward explored fog over 2.5 cells;
                    // e.g. with r 14 at distance 15, bendFade is 0.6 and a 242 rim becomes 118 +
                    // 0.6 × 124 ≈ 192.
                    if (distViewer2 > r2)
                    {
                        float distViewer = Mathf.Sqrt(distViewer2);
                        float bendFade = Mathf.Clamp01(1f - (distViewer - r) / 2.5f);
                        unknownAlpha = Mathf.Lerp(ExploredFogAlpha, unknownAlpha, bendFade);
                    }

                    // Clamped to no less than the explored floor and applied only if it raises the
                    // drawn alpha, so a rim never dims a cell already drawn brighter.
                    byte unknownByte = (byte)Mathf.Clamp(Mathf.RoundToInt(unknownAlpha), ExploredFogAlpha, VisibleAlpha);
                    if (unknownByte > _visualNow[i]) _visualNow[i] = unknownByte;
                    _explored[i] = 1;
                }
            }

            // The easing factor reaches 1 at 0.14 s per update, and a non-positive dt snaps. E.g.
            // dt 0.035 gives t 0.25, moving 76 toward 255 to 120.75, shown as 121.
            float t = dt <= 0f ? 1f : Mathf.Clamp01(dt / 0.14f);
            // Covers the whole grid, so cells that left vision ease back down to their floor.
            for (int i = 0; i < _smoothAlpha.Length; i++)
            {
                float baseAlpha = _explored[i] != 0 ? ExploredFogAlpha : UnexploredAlpha;
                // The target never falls below 118 for explored cells or 76 for unexplored ones.
                float target = _visualNow[i] > baseAlpha ? _visualNow[i] : baseAlpha;
                float a = Mathf.Lerp(_smoothAlpha[i], target, t);
                _smoothAlpha[i] = a;
                _displayAlpha[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(a), 0, 255);
            }
        }

        /// <summary>
        /// Off-grid positions read as unexplored.
        /// </summary>
        public byte GetDisplayAlphaAtWorldPos(Vector2 worldPos)
        {
            int gx = Mathf.FloorToInt((worldPos.x - _minX) * _invCellSize);
            int gz = Mathf.FloorToInt((worldPos.y - _minZ) * _invCellSize);
            if (gx < 0 || gx >= _size || gz < 0 || gz >= _size)
                return (byte)Mathf.RoundToInt(UnexploredAlpha);
            return _displayAlpha[gz * _size + gx];
        }

        /// <summary>
        /// Reveals an in-range, non-opaque cell of the same brush only when this shortens its brush
        /// distance; the cell is drawn and explored but stays non-visible.
        /// </summary>
        private void TryPropagateBrushVisual(
            int nx, int nz, byte bId, byte nextStep,
            int vcx, int vcz, int rBrush2)
        {
            // The uint casts make negative indices fail the same test as indices at or past _size.
            if ((uint)nx >= (uint)_size || (uint)nz >= (uint)_size) return;
            int dx = nx - vcx;
            int dz = nz - vcz;
            if (dx * dx + dz * dz > rBrush2) return;

            int idx = nz * _size + nx;
            if (_opaque[idx] != 0) return;
            if (_brush[idx] != bId) return;
            if (_brushDist[idx] <= nextStep) return;

            _brushDist[idx] = nextStep;
            _visualNow[idx] = (byte)VisibleAlpha;
            _explored[idx] = 1;
        }

        /// <summary>
        /// Only opaque cells take rim distances; floor cells keep their ray-pass seeds or DistInf.
        /// </summary>
        private void TryRelaxOpaqueDist(int nx, int nz, byte nextCost, int vcx, int vcz, int rDilate2)
        {
            if ((uint)nx >= (uint)_size || (uint)nz >= (uint)_size) return;
            int dx = nx - vcx;
            int dz = nz - vcz;
            if (dx * dx + dz * dz > rDilate2) return;

            int idx = nz * _size + nx;
            if (_opaque[idx] == 0) return;
            if (nextCost < _opaqueDist[idx])
                _opaqueDist[idx] = nextCost;
        }

        /// <summary>
        /// Cells off the grid do not count as unseen floor, so grid edges never mark a lane.
        /// </summary>
        private bool IsUnseenWalkable(int x, int z)
        {
            if ((uint)x >= (uint)_size || (uint)z >= (uint)_size) return false;
            int i = z * _size + x;
            return _opaque[i] == 0 && _visibleNow[i] == 0 && _visualNow[i] == 0;
        }

        /// <summary>World-space query (creeps, towers). Falls back to a line-of-sight check for an
        /// unbrushed position inside a brush cell.</summary>
        public bool IsWorldPosVisible(Vector2 worldPos, float revealTimer = 0f)
        {
            // A positive reveal timer overrides fog entirely.
            if (revealTimer > 0f) return true;
            int gx = Mathf.FloorToInt((worldPos.x - _minX) * _invCellSize);
            int gz = Mathf.FloorToInt((worldPos.y - _minZ) * _invCellSize);
            if (gx < 0 || gx >= _size || gz < 0 || gz >= _size) return false;

            byte targetBrush = _source.GetBrushId(worldPos);
            // A target in any brush but the viewer's is hidden even inside vision, judged by the
            // full-resolution brush id.
            if (targetBrush != 0 && targetBrush != _lastViewerBrush) return false;

            int idx = gz * _size + gx;
            if (_visibleNow[idx] != 0) return true;

            // A coarse cell can be marked brush while this exact position is not; such a position
            // is visible if it lies within vision radius of the last viewer position and the
            // source grid reports line of sight.
            if (targetBrush == 0 && _brush[idx] != 0)
            {
                float r2 = _visionRadius * _visionRadius;
                if ((worldPos - _lastViewerPos).sqrMagnitude <= r2 &&
                    _source.HasLineOfSight(_lastViewerPos, worldPos))
                    return true;
            }
            return false;
        }

        // -----------------------------------------------------------------
        // Bresenham core — shows seen cells plus brush-entry boundary cells
        // -----------------------------------------------------------------

        private bool TraceSightRay(int x0, int z0, int x1, int z1, byte viewerBrush)
        {
            int dxAbs = Mathf.Abs(x1 - x0);
            int dzAbs = Mathf.Abs(z1 - z0);
            int sx = x0 < x1 ? 1 : -1;
            int sz = z0 < z1 ? 1 : -1;

            int err = dxAbs - dzAbs;
            int cx = x0;
            int cz = z0;

            do
            {
                int px = cx;
                int pz = cz;
                int e2 = err << 1;
                bool stepX = e2 > -dzAbs;
                bool stepZ = e2 < dxAbs;

                if (stepX)
                {
                    err -= dzAbs;
                    cx += sx;
                }
                if (stepZ)
                {
                    err += dxAbs;
                    cz += sz;
                }

                // A diagonal step is blocked only when both orthogonal cells are opaque; one open
                // side lets sight through.
                if (stepX && stepZ && _opaque[pz * _size + cx] != 0 && _opaque[cz * _size + px] != 0)
                    return false;

                if (cx == x1 && cz == z1)
                    return true;

                int idx = cz * _size + cx;
                if (_opaque[idx] != 0)
                    return false;

                byte cellBrush = _brush[idx];
                if (cellBrush != 0 && cellBrush != viewerBrush)
                    return false;
            }
            while (true);
        }
    }
}

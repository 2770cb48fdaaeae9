/*
 * Stores a baked square grid as flat row-major arrays indexed z * Resolution + x, and answers
 * spatial queries over it: world-to-cell mapping, blended ground height, ground shape around a
 * point, the highest wall top along a segment, pushing agents out of walls, nearest walkable cell
 * and grid raycasts. ComputeDistanceFieldAndNormals builds WallClearance and WallNormal from
 * Walkable. Queries read those layers, and BrushId, IsWater and WallTopY, only when their length
 * matches Walkable, and otherwise fall back to walkability alone. Most queries return a neutral
 * result (0, false or the input position) when IsValid fails. ClampAndResolve calls
 * ResolveNearestWalkable several times, and HasLineOfSight is RaycastWall negated.
 */
using System;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Baked navigation grid: a square grid of <see cref="Resolution"/> x <see cref="Resolution"/> cells
    /// covering [MinX, MinX + Span] x [MinZ, MinZ + Span]. Holds walkability, ground height, wall tops,
    /// brush ids and water flags, plus a wall-clearance distance field with wall normals.
    /// World positions are passed as <see cref="Vector2"/> (x, z).
    /// </summary>
    [Serializable]
    public class RiftNavGridData
    {
        /// <summary>
        /// Cells per side; every layer holds Resolution * Resolution entries. With the defaults,
        /// 232 / 256 gives a cell size of 0.90625 world units.
        /// </summary>
        public int Resolution = 256;
        /// <summary>
        /// Together with MinZ and Span this fixes the covered square; the defaults cover -116 to
        /// 116 on both axes, centred on the origin.
        /// </summary>
        public float MinX = -116f;
        public float MinZ = -116f;
        public float Span = 232f;
        /// <summary>
        /// A nonzero byte marks a walkable cell. This layer is read without checks in several
        /// methods, so it must stay the same length as HeightY whenever IsValid holds.
        /// </summary>
        public byte[] Walkable = Array.Empty<byte>();
        public float[] HeightY = Array.Empty<float>();
        /// <summary>
        /// Only read for non-walkable cells, by SampleMaxWallTopAlongSegment.
        /// </summary>
        public float[] WallTopY = Array.Empty<float>();
        /// <summary>
        /// World-unit distance from each cell to the nearest non-walkable cell: 0 on blocked cells
        /// and 1e6 where no blocked cell exists at all.
        /// </summary>
        public float[] WallClearance = Array.Empty<float>();
        /// <summary>
        /// Unit (x, z) direction of increasing clearance, pointing away from walls, or zero where
        /// the clearance gradient is flat.
        /// </summary>
        public Vector2[] WallNormal = Array.Empty<Vector2>();
        public byte[] BrushId = Array.Empty<byte>();
        public byte[] IsWater = Array.Empty<byte>();

        /// <summary>
        /// Returns 1 when Resolution is zero or negative, so callers never divide by zero through
        /// this property.
        /// </summary>
        public float CellSize => Resolution <= 0 ? 1f : Span / Resolution;

        /// <summary>
        /// Checks only Walkable and HeightY; every other layer is length-checked by the method that
        /// reads it.
        /// </summary>
        public bool IsValid =>
            Resolution >= 4 && Span > 1f
            && Walkable != null && Walkable.Length == Resolution * Resolution
            && HeightY != null && HeightY.Length == Resolution * Resolution;

        public bool WorldToCell(Vector2 pos, out int cx, out int cz)
        {
            if (Resolution <= 0 || Span <= 0.001f)
            {
                cx = cz = 0;
                return false;
            }
            // Flooring maps the upper edge MinX + Span to index Resolution, which then fails the
            // range test. Example with the defaults: x = 0 gives (0 + 116) * 256 / 232 = 128. The
            // out values are set even when the method returns false, so callers must not index
            // with them in that case.
            float cellsPerUnit = Resolution / Span;
            cx = Mathf.FloorToInt((pos.x - MinX) * cellsPerUnit);
            cz = Mathf.FloorToInt((pos.y - MinZ) * cellsPerUnit);
            return cx >= 0 && cx < Resolution && cz >= 0 && cz < Resolution;
        }

        public Vector2 CellToWorld(int cx, int cz)
        {
            float cell = CellSize;
            // Returns the cell centre. There is no bounds check, so indices outside the grid
            // produce points outside the covered square.
            return new Vector2(MinX + (cx + 0.5f) * cell, MinZ + (cz + 0.5f) * cell);
        }

        public bool IsCellWalkable(int cx, int cz)
        {
            // Cells outside the grid count as blocked, so the grid border acts like a wall for
            // callers.
            if (cx < 0 || cx >= Resolution || cz < 0 || cz >= Resolution) return false;
            return Walkable[cz * Resolution + cx] != 0;
        }

        public byte GetBrushId(Vector2 pos)
        {
            // A missing layer, invalid data or a point outside the grid all return 0, the same
            // value as a real brush id of 0.
            if (!IsValid || BrushId == null || BrushId.Length != Walkable.Length) return 0;
            if (!WorldToCell(pos, out int cx, out int cz)) return 0;
            return BrushId[cz * Resolution + cx];
        }

        public bool IsInWater(Vector2 pos)
        {
            if (!IsValid || IsWater == null || IsWater.Length != Walkable.Length) return false;
            if (!WorldToCell(pos, out int cx, out int cz)) return false;
            return IsWater[cz * Resolution + cx] != 0;
        }

        /// <summary>
        /// Bilinear ground height; non-walkable cells get a near-zero weight so walls don't drag the floor up.
        /// </summary>
        public float SampleHeight(Vector2 pos)
        {
            if (!IsValid) return 0f;

            float cell = CellSize;
            // Subtracting half a cell moves the sample lattice onto cell centres. A point exactly
            // on a centre gets t = 0 and returns that cell's height. Example with the defaults: x
            // = -116 + 1.5 * 0.90625 gives fx = 1, x0 = 1 and tx = 0.
            float fx = (pos.x - MinX) / cell - 0.5f;
            float fz = (pos.y - MinZ) / cell - 0.5f;
            // Indices are clamped and t is limited to [0, 1], so outside the grid the height stays
            // at the edge cells' values instead of being extrapolated.
            int x0 = Mathf.Clamp(Mathf.FloorToInt(fx), 0, Resolution - 1);
            int z0 = Mathf.Clamp(Mathf.FloorToInt(fz), 0, Resolution - 1);
            int x1 = Mathf.Min(x0 + 1, Resolution - 1);
            int z1 = Mathf.Min(z0 + 1, Resolution - 1);
            float tx = Mathf.Clamp01(fx - x0);
            float tz = Mathf.Clamp01(fz - z0);

            int i00 = z0 * Resolution + x0;
            int i10 = z0 * Resolution + x1;
            int i01 = z1 * Resolution + x0;
            int i11 = z1 * Resolution + x1;

            // A blocked corner keeps 0.001 of its weight, so the weights never sum to zero when
            // all four corners are blocked. Example: with tx = tz = 0.5 and one blocked corner,
            // the weights are 0.25, 0.25, 0.25 and 0.00025, so the blocked cell's height adds
            // about 0.03 percent.
            float w00 = (1f - tx) * (1f - tz) * (Walkable[i00] != 0 ? 1f : 0.001f);
            float w10 = tx * (1f - tz) * (Walkable[i10] != 0 ? 1f : 0.001f);
            float w01 = (1f - tx) * tz * (Walkable[i01] != 0 ? 1f : 0.001f);
            float w11 = tx * tz * (Walkable[i11] != 0 ? 1f : 0.001f);
            float weightSum = w00 + w10 + w01 + w11;
            if (weightSum <= 1e-05f) return HeightY[i00];

            return (HeightY[i00] * w00 + HeightY[i10] * w10 + HeightY[i01] * w01 + HeightY[i11] * w11) / weightSum;
        }

        /// <summary>
        /// Samples the ground around a point: center height, surface normal from central differences,
        /// how far the cross samples deviate from a plane, and whether all five samples are walkable.
        /// </summary>
        public void SampleGroundGeometry(Vector2 pos, float sampleRadius, out float centerY, out Vector3 normal, out float planarityError, out bool allWalkable)
        {
            // Computed before the validity test; on invalid data it is 0 and the outputs describe
            // flat, walkable ground.
            centerY = SampleHeight(pos);
            if (!IsValid)
            {
                normal = Vector3.up;
                planarityError = 0f;
                allWalkable = true;
                return;
            }

            // The 0.35 floor keeps the sample spacing positive, so invDistance stays finite even
            // for a zero or negative sampleRadius.
            float radius = Mathf.Max(0.35f, sampleRadius);
            Vector2 east = new Vector2(pos.x + radius, pos.y);
            Vector2 west = new Vector2(pos.x - radius, pos.y);
            Vector2 north = new Vector2(pos.x, pos.y + radius);
            Vector2 south = new Vector2(pos.x, pos.y - radius);

            // Walkability is tested on exact cells and not on blended heights. Any sample that
            // falls off the grid makes allWalkable false.
            bool centerOk = WorldToCell(pos, out int cxC, out int czC) && IsCellWalkable(cxC, czC);
            bool eastOk = WorldToCell(east, out int cxE, out int czE) && IsCellWalkable(cxE, czE);
            bool westOk = WorldToCell(west, out int cxW, out int czW) && IsCellWalkable(cxW, czW);
            bool northOk = WorldToCell(north, out int cxN, out int czN) && IsCellWalkable(cxN, czN);
            bool southOk = WorldToCell(south, out int cxS, out int czS) && IsCellWalkable(cxS, czS);
            allWalkable = centerOk && eastOk && westOk && northOk && southOk;

            float hEast = SampleHeight(east);
            float hWest = SampleHeight(west);
            float hNorth = SampleHeight(north);
            float hSouth = SampleHeight(south);
            // These are central differences over 2 * radius. Example: radius 0.5, hEast 1.2 and
            // hWest 1.0 give slopeX 0.2, so the normal is (-0.2, 1, 0) normalised, about (-0.196,
            // 0.981, 0).
            float invDistance = 1f / (2f * radius);
            float slopeX = (hEast - hWest) * invDistance;
            float slopeZ = (hNorth - hSouth) * invDistance;
            normal = new Vector3(-slopeX, 1f, -slopeZ).normalized;

            // On a plane, each pair of opposite samples averages to the centre height. Example:
            // hEast 1.2, hWest 1.0 and centreY 1.05 give errorX = |1.1 - 1.05| = 0.05.
            float errorX = Mathf.Abs(0.5f * (hEast + hWest) - centerY);
            float errorZ = Mathf.Abs(0.5f * (hNorth + hSouth) - centerY);
            planarityError = Mathf.Max(errorX, errorZ);
        }

        /// <summary>
        /// Highest ground or wall top found along the segment, never below the heights at its ends.
        /// </summary>
        public float SampleMaxWallTopAlongSegment(Vector2 a, Vector2 b)
        {
            if (!IsValid) return 0f;

            bool hasWallTops = WallTopY != null && WallTopY.Length == Walkable.Length;
            float distance = Vector2.Distance(a, b);
            // The spacing is at least 0.25 units or half a cell, and there are at most 128 steps.
            // Example with the defaults: the step is 0.453, so a 10-unit segment takes ceil(22.07)
            // = 23 steps and 24 points. Segments longer than about 58 units are sampled more
            // sparsely.
            float step = Mathf.Max(0.25f, CellSize * 0.5f);
            int steps = Mathf.Clamp(Mathf.CeilToInt(distance / step), 1, 128);
            // Starting from the blended heights at both ends keeps the result at or above them,
            // even when every point along the segment lies off the grid.
            float maxY = Mathf.Max(SampleHeight(a), SampleHeight(b));

            for (int i = 0; i <= steps; i++)
            {
                Vector2 point = Vector2.Lerp(a, b, (float)i / steps);
                // Points outside the grid are skipped, not treated as walls.
                if (!WorldToCell(point, out int cx, out int cz)) continue;
                int index = cz * Resolution + cx;
                // Walkable cells use their raw cell height, not a blended one; blocked cells use
                // the higher of ground and wall top when wall tops exist.
                float y = (Walkable[index] == 0 && hasWallTops) ? Mathf.Max(HeightY[index], WallTopY[index]) : HeightY[index];
                if (y > maxY) maxY = y;
            }
            return maxY;
        }

        /// <summary>
        /// Builds <see cref="WallClearance"/> (two-pass chamfer distance to the nearest blocked cell)
        /// and <see cref="WallNormal"/> (Sobel gradient of the clearance, pointing away from walls).
        /// </summary>
        public void ComputeDistanceFieldAndNormals()
        {
            // Only Walkable is needed. When this check fails, any existing clearance and normal
            // arrays are left untouched.
            if (Resolution < 2 || Walkable == null || Walkable.Length != Resolution * Resolution) return;

            int n = Resolution;
            int count = n * n;
            float straight = CellSize;
            // Chamfer weights in world units: one cell straight and sqrt(2) cells diagonally, so
            // the result approximates Euclidean distance.
            float diagonal = straight * 1.4142135f;

            // Arrays are reallocated only on a size mismatch; otherwise they are overwritten in
            // place.
            if (WallClearance == null || WallClearance.Length != count) WallClearance = new float[count];
            if (WallNormal == null || WallNormal.Length != count) WallNormal = new Vector2[count];

            for (int i = 0; i < count; i++)
            {
                // Blocked cells seed the field with 0, and 1e6 stands for "not yet reached".
                WallClearance[i] = Walkable[i] != 0 ? 1e+06f : 0f;
            }

            // Forward pass
            for (int z = 0; z < n; z++)
            {
                // The forward scan takes the minimum over the left, upper-left, up and upper-right
                // neighbours, which are already final in this scan order. The backward pass covers
                // the other four, so together the two passes cover all eight. Example: a walkable
                // cell just right of a blocked cell gets 0.90625 with the defaults.
                int row = z * n;
                for (int x = 0; x < n; x++)
                {
                    int i = row + x;
                    float d = WallClearance[i];
                    // Blocked cells are skipped, so they stay at 0 as sources.
                    if (d <= 0f) continue;
                    if (x > 0) d = Mathf.Min(d, WallClearance[i - 1] + straight);
                    if (z > 0)
                    {
                        d = Mathf.Min(d, WallClearance[i - n] + straight);
                        if (x > 0) d = Mathf.Min(d, WallClearance[i - n - 1] + diagonal);
                        if (x < n - 1) d = Mathf.Min(d, WallClearance[i - n + 1] + diagonal);
                    }
                    WallClearance[i] = d;
                }
            }

            // Backward pass
            for (int z = n - 1; z >= 0; z--)
            {
                // Mirrors the forward pass from the opposite corner and keeps the smaller of the
                // two results.
                int row = z * n;
                for (int x = n - 1; x >= 0; x--)
                {
                    int i = row + x;
                    float d = WallClearance[i];
                    if (d <= 0f) continue;
                    if (x < n - 1) d = Mathf.Min(d, WallClearance[i + 1] + straight);
                    if (z < n - 1)
                    {
                        d = Mathf.Min(d, WallClearance[i + n] + straight);
                        if (x > 0) d = Mathf.Min(d, WallClearance[i + n - 1] + diagonal);
                        if (x < n - 1) d = Mathf.Min(d, WallClearance[i + n + 1] + diagonal);
                    }
                    WallClearance[i] = d;
                }
            }

            // Normals
            for (int z = 0; z < n; z++)
            {
                // Neighbour indices are clamped, so at the grid border the kernel reuses edge
                // cells and reads no index outside the array.
                int zPrev = Mathf.Max(0, z - 1);
                int zNext = Mathf.Min(n - 1, z + 1);
                for (int x = 0; x < n; x++)
                {
                    int xPrev = Mathf.Max(0, x - 1);
                    int xNext = Mathf.Min(n - 1, x + 1);

                    float c00 = WallClearance[zPrev * n + xPrev];
                    float c10 = WallClearance[zPrev * n + x];
                    float c20 = WallClearance[zPrev * n + xNext];
                    float c01 = WallClearance[z * n + xPrev];
                    float c21 = WallClearance[z * n + xNext];
                    float c02 = WallClearance[zNext * n + xPrev];
                    float c12 = WallClearance[zNext * n + x];
                    float c22 = WallClearance[zNext * n + xNext];

                    // Sobel kernel: gradX is the weighted (1, 2, 1) right column minus the left
                    // column, and gradZ is row z + 1 minus row z - 1. The gradient points toward
                    // larger clearance. Example: a wall column on the left with open cells on the
                    // right gives a positive gradX, so the normal points +x.
                    float gradX = c20 + 2f * c21 + c22 - (c00 + 2f * c01 + c02);
                    float gradZ = c02 + 2f * c12 + c22 - (c00 + 2f * c10 + c20);
                    Vector2 gradient = new Vector2(gradX, gradZ);
                    // The normal is zero where the clearance is uniform, such as wide open areas
                    // all at 1e6, inside solid blocks all at 0, or where opposing walls cancel.
                    WallNormal[z * n + x] = gradient.sqrMagnitude > 1e-06f ? gradient.normalized : Vector2.zero;
                }
            }
        }

        /// <summary>
        /// Keeps an agent inside the grid bounds and out of walls, pushing it along the wall normal
        /// when its clearance is too small. Reports whether a wall was hit and the combined wall normal.
        /// </summary>
        public Vector2 ClampAndResolve(Vector2 pos, float agentRadius, out bool hitWall, out Vector2 wallNormal)
        {
            hitWall = false;
            wallNormal = Vector2.zero;
            if (!IsValid) return pos;

            float cell = CellSize;
            // The inner bounds keep the agent one cell plus its radius inside the grid edge.
            // Example with the defaults and radius 0.5: minX = -116 + 0.90625 + 0.5 = -114.59375.
            float minX = MinX + cell + agentRadius;
            float maxX = MinX + Span - cell - agentRadius;
            float minZ = MinZ + cell + agentRadius;
            float maxZ = MinZ + Span - cell - agentRadius;

            // Each axis is clamped on its own, so a corner adds two unit normals that are
            // normalised into a diagonal at the end.
            if (pos.x < minX)
            {
                pos.x = minX;
                hitWall = true;
                wallNormal += Vector2.right;
            }
            else if (pos.x > maxX)
            {
                pos.x = maxX;
                hitWall = true;
                wallNormal += Vector2.left;
            }
            if (pos.y < minZ)
            {
                pos.y = minZ;
                hitWall = true;
                wallNormal += Vector2.up;
            }
            else if (pos.y > maxZ)
            {
                pos.y = maxZ;
                hitWall = true;
                wallNormal += Vector2.down;
            }

            bool hasField = WallClearance != null && WallClearance.Length == Walkable.Length
                && WallNormal != null && WallNormal.Length == Walkable.Length;

            // At most two push steps run, because one push along a normal can leave the agent too
            // close to another wall. Each step can end the loop early.
            for (int iteration = 0; iteration < 2; iteration++)
            {
                // Reached if the position is still off the grid after clamping or a push; it then
                // snaps to the nearest walkable cell within 16 units.
                if (!WorldToCell(pos, out int cx, out int cz))
                {
                    pos = ResolveNearestWalkable(pos, agentRadius, 16f);
                    hitWall = true;
                    break;
                }

                int index = cz * Resolution + cx;
                // Inside a blocked cell, the position snaps to a walkable cell within 12 units.
                // The reported normal is the push direction, or the field normal when the search
                // returned the position unchanged.
                if (Walkable[index] == 0)
                {
                    Vector2 resolved = ResolveNearestWalkable(pos, agentRadius, 12f);
                    Vector2 push = resolved - pos;
                    if (push.sqrMagnitude > 1e-06f)
                    {
                        wallNormal += push.normalized;
                    }
                    else if (hasField && WallNormal[index].sqrMagnitude > 0.0001f)
                    {
                        wallNormal += WallNormal[index];
                    }
                    pos = resolved;
                    hitWall = true;
                    break;
                }

                if (!hasField) break;

                float clearance = WallClearance[index];
                // The required clearance adds half a cell to the radius. Example: radius 0.5 and
                // cell 0.90625 need 0.953; a clearance of 0.906 pushes the agent about 0.047 units
                // along the wall normal.
                float required = agentRadius + cell * 0.5f;
                if (clearance >= required) break;

                Vector2 direction = WallNormal[index];
                // With a flat gradient, the direction falls back to pointing toward the nearest
                // walkable cell within 6 units, then to +x.
                if (direction.sqrMagnitude < 0.0001f)
                {
                    Vector2 toWalkable = ResolveNearestWalkable(pos, agentRadius, 6f) - pos;
                    direction = toWalkable.sqrMagnitude > 1e-06f ? toWalkable.normalized : Vector2.right;
                }
                pos += direction * (required - clearance);
                wallNormal += direction;
                hitWall = true;
            }

            // Last check: an off-grid or blocked result gets one more 8-unit search. The search
            // returns its input when it finds nothing, so the result can still be blocked.
            if (!WorldToCell(pos, out int finalX, out int finalZ) || Walkable[finalZ * Resolution + finalX] == 0)
            {
                Vector2 finalResolved = ResolveNearestWalkable(pos, agentRadius, 8f);
                Vector2 finalPush = finalResolved - pos;
                if (finalPush.sqrMagnitude > 1e-06f)
                {
                    wallNormal += finalPush.normalized;
                }
                pos = finalResolved;
                hitWall = true;
            }

            // Pushes in opposite directions can cancel. The normal is then returned as zero even
            // though hitWall is true.
            if (hitWall && wallNormal.sqrMagnitude > 1e-06f)
            {
                wallNormal.Normalize();
            }
            return pos;
        }

        /// <summary>
        /// Searches outward in square rings for the nearest walkable cell center, preferring cells with
        /// enough wall clearance for the agent; falls back to any walkable cell two rings after the first one found.
        /// </summary>
        public Vector2 ResolveNearestWalkable(Vector2 pos, float agentRadius, float maxSearchRadius = 14f)
        {
            if (!IsValid) return pos;

            float cell = CellSize;
            float cellsPerUnit = Resolution / Span;
            // The start cell is clamped onto the grid, so off-grid positions search outward from
            // the nearest edge cell instead of failing as WorldToCell would.
            int cx = Mathf.Clamp(Mathf.FloorToInt((pos.x - MinX) * cellsPerUnit), 0, Resolution - 1);
            int cz = Mathf.Clamp(Mathf.FloorToInt((pos.y - MinZ) * cellsPerUnit), 0, Resolution - 1);
            bool hasClearance = WallClearance != null && WallClearance.Length == Walkable.Length;
            float minClearance = agentRadius * 0.85f;

            int startIndex = cz * Resolution + cx;
            // A valid start returns pos itself and is not snapped to the cell centre. A walkable
            // start cell with too little clearance is never a candidate, because the rings begin
            // at 1.
            if (Walkable[startIndex] != 0 && (!hasClearance || WallClearance[startIndex] >= minClearance))
            {
                return pos;
            }

            // Example with the defaults: a 14-unit search over 0.90625-unit cells gives
            // ceil(15.45) = 16 rings.
            int maxRing = Mathf.Clamp(Mathf.CeilToInt(maxSearchRadius / cell), 1, Resolution - 1);
            bool foundClear = false;
            Vector2 bestClear = pos;
            float bestClearDistSq = float.MaxValue;
            bool foundAny = false;
            int firstAnyRing = -1;
            Vector2 bestAny = pos;
            float bestAnyDistSq = float.MaxValue;

            for (int ring = 1; ring <= maxRing; ring++)
            {
                int xMin = Mathf.Max(0, cx - ring);
                int xMax = Mathf.Min(Resolution - 1, cx + ring);
                int zMin = Mathf.Max(0, cz - ring);
                int zMax = Mathf.Min(Resolution - 1, cz + ring);

                for (int z = zMin; z <= zMax; z++)
                {
                    for (int x = xMin; x <= xMax; x++)
                    {
                        // Only the perimeter of each square ring is visited; inner cells were
                        // covered by earlier rings.
                        if (z != zMin && z != zMax && x != xMin && x != xMax) continue;

                        int index = z * Resolution + x;
                        if (Walkable[index] == 0) continue;

                        Vector2 center = CellToWorld(x, z);
                        // Candidates are ranked by squared distance from the original position to
                        // each cell centre.
                        float distSq = (center - pos).sqrMagnitude;
                        if (distSq < bestAnyDistSq)
                        {
                            bestAnyDistSq = distSq;
                            bestAny = center;
                            foundAny = true;
                            if (firstAnyRing < 0) firstAnyRing = ring;
                        }
                        if ((!hasClearance || WallClearance[index] >= minClearance) && distSq < bestClearDistSq)
                        {
                            bestClearDistSq = distSq;
                            bestClear = center;
                            foundClear = true;
                        }
                    }
                }

                // Returns in the first ring that holds a clear cell, taking the closest cell in
                // that ring.
                if (foundClear) return bestClear;
                // If walkable cells exist but none has enough clearance, the search goes on for
                // two more rings and then returns the nearest walkable cell seen. Example: the
                // first walkable cell in ring 3 means a return after ring 5.
                if (foundAny && firstAnyRing > 0 && ring >= firstAnyRing + 2) return bestAny;
            }

            // After all rings, returns the nearest walkable cell, or pos when there is none.
            return foundAny ? bestAny : pos;
        }

        /// <summary>
        /// Walks the grid cells along the segment (DDA). Returns true with the hit point and normal
        /// at the first blocked or out-of-bounds cell.
        /// </summary>
        public bool RaycastWall(Vector2 from, Vector2 to, out Vector2 hitPos, out Vector2 hitNormal)
        {
            hitPos = to;
            hitNormal = Vector2.zero;
            if (!IsValid) return false;

            Vector2 delta = to - from;
            float length = delta.magnitude;
            // A zero-length ray reports a hit only if its start is off the grid or blocked, with a
            // fixed +x normal.
            if (length < 0.0001f)
            {
                if (!WorldToCell(from, out int sx, out int sz) || Walkable[sz * Resolution + sx] == 0)
                {
                    hitPos = from;
                    hitNormal = Vector2.right;
                    return true;
                }
                return false;
            }

            float cell = CellSize;
            float invCell = 1f / cell;
            Vector2 dir = delta / length;
            float gridX = (from.x - MinX) * invCell;
            float gridZ = (from.y - MinZ) * invCell;
            int x = Mathf.FloorToInt(gridX);
            int z = Mathf.FloorToInt(gridZ);
            int endX = Mathf.FloorToInt((to.x - MinX) * invCell);
            int endZ = Mathf.FloorToInt((to.y - MinZ) * invCell);
            int stepX = dir.x > 0f ? 1 : dir.x < 0f ? -1 : 0;
            int stepZ = dir.y > 0f ? 1 : dir.y < 0f ? -1 : 0;
            // tDelta is the ray distance needed to cross one cell, and tMax is the distance to the
            // next boundary, both in world units. Example: with dir (1, 0), cell 0.90625 and gridX
            // 10.25, tMaxX = 0.75 * 0.90625 = 0.68 and tDeltaX = 0.906.
            float tDeltaX = stepX != 0 ? Mathf.Abs(cell / dir.x) : float.MaxValue;
            float tDeltaZ = stepZ != 0 ? Mathf.Abs(cell / dir.y) : float.MaxValue;
            float nextBoundaryX = stepX > 0 ? x + 1 : x;
            float nextBoundaryZ = stepZ > 0 ? z + 1 : z;
            float tMaxX = stepX != 0 ? Mathf.Abs((nextBoundaryX - gridX) * cell / dir.x) : float.MaxValue;
            float tMaxZ = stepZ != 0 ? Mathf.Abs((nextBoundaryZ - gridZ) * cell / dir.y) : float.MaxValue;

            bool hasNormals = WallNormal != null && WallNormal.Length == Walkable.Length;

            // A ray starting off the grid or in a blocked cell hits at from. It uses the cell's
            // field normal when that is strong, and otherwise points back along the ray.
            if (x < 0 || x >= Resolution || z < 0 || z >= Resolution || Walkable[z * Resolution + x] == 0)
            {
                hitPos = from;
                hitNormal = -dir;
                if (x >= 0 && x < Resolution && z >= 0 && z < Resolution && hasNormals
                    && WallNormal[z * Resolution + x].sqrMagnitude > 0.01f)
                {
                    hitNormal = WallNormal[z * Resolution + x];
                }
                return true;
            }

            // The step count is capped, so the loop ends even if the end cell is never hit
            // exactly.
            int maxSteps = Resolution * 2 + 4;
            for (int i = 0; i < maxSteps; i++)
            {
                // The end cell was already tested when the ray stepped into it, so reaching it
                // means the segment is clear.
                if (x == endX && z == endZ) return false;

                float t;
                bool steppedX;
                // On ties the ray steps in z.
                if (tMaxX < tMaxZ)
                {
                    t = tMaxX;
                    tMaxX += tDeltaX;
                    x += stepX;
                    steppedX = true;
                }
                else
                {
                    t = tMaxZ;
                    tMaxZ += tDeltaZ;
                    z += stepZ;
                    steppedX = false;
                }

                // A boundary beyond the segment's end means no hit.
                if (t > length) return false;

                if (x < 0 || x >= Resolution || z < 0 || z >= Resolution || Walkable[z * Resolution + x] == 0)
                {
                    hitPos = from + dir * t;
                    // The face normal points against the step just taken. It is blended half and
                    // half with the field normal only when that normal faces back toward the ray
                    // (dot > 0.1).
                    Vector2 normal = steppedX ? new Vector2(-stepX, 0f) : new Vector2(0f, -stepZ);
                    if (x >= 0 && x < Resolution && z >= 0 && z < Resolution && hasNormals)
                    {
                        Vector2 fieldNormal = WallNormal[z * Resolution + x];
                        if (fieldNormal.sqrMagnitude > 0.01f && Vector2.Dot(fieldNormal, -dir) > 0.1f)
                        {
                            normal = (normal * 0.5f + fieldNormal * 0.5f).normalized;
                        }
                    }
                    hitNormal = normal;
                    return true;
                }
            }
            return false;
        }

        public bool HasLineOfSight(Vector2 from, Vector2 to)
        {
            // Also false when from itself is blocked or off the grid, because RaycastWall reports
            // that as a hit.
            return !RaycastWall(from, to, out _, out _);
        }
    }
}

/*
 * Defines the arena's collision and stealth shapes and a map asset that answers spatial queries on
 * the ground plane, where a Vector2 holds world (x, z). Each grid-backed query asks NavGrid first
 * when it is present and valid, and otherwise falls back to flat ground, the Brushes list and the
 * circle obstacles. Movement goes through ClampAndResolveObstacles, which ResolveNearestWalkable
 * and the spawn and spell-target helpers reuse. RaycastWall merges grid hits and circle hits for
 * line of sight and for spell clamping. ComputeBlastLeapLanding and EvaluateCliffClearingArcY
 * together shape a leap that lands on walkable ground and clears walls.
 */
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// A blocking disc: Radius pushes agents out in ClampAndResolveObstacles and stops rays in
    /// RaycastWall.
    /// </summary>
    [System.Serializable]
    public struct CircleObstacle
    {
        public string Label;
        public Vector2 Center;
        public float Radius;

        public CircleObstacle(string label, Vector2 center, float radius)
        {
            Label = label;
            Center = center;
            Radius = radius;
        }
    }

    /// <summary>LoL-style brush grass: hides champions from vision but remains attackable.</summary>
    [System.Serializable]
    public struct BrushZone
    {
        /// <summary>
        /// GetBrushId returns 0 to mean no brush, so a zone with Id 0 cannot be told apart from
        /// open ground.
        /// </summary>
        public byte Id;
        public string Label;
        public Vector2 Center;
        public float Radius;
        public Vector2 Start;
        public Vector2 End;
        public float HalfWidth;

        /// <summary>
        /// Circular bush: Start and End both equal center, so the segment has zero length and
        /// ContainsPoint tests a disc of HalfWidth, which equals radius.
        /// </summary>
        public BrushZone(byte id, string label, Vector2 center, float radius)
        {
            Id = id;
            Label = label;
            Center = center;
            Radius = radius;
            Start = center;
            End = center;
            HalfWidth = radius;
        }

        /// <summary>
        /// Segment bush: half width is raised to at least 0.8. Center and Radius form a bounding
        /// circle; start (0,0), end (6,0) and halfWidth 1 give center (3,0) and radius 3 + 1 = 4.
        /// </summary>
        public BrushZone(byte id, string label, Vector2 start, Vector2 end, float halfWidth)
        {
            Id = id;
            Label = label;
            Start = start;
            End = end;
            HalfWidth = Mathf.Max(0.8f, halfWidth);
            Center = (start + end) * 0.5f;
            Radius = Vector2.Distance(start, end) * 0.5f + HalfWidth;
        }

        /// <summary>Capsule test on ground (x,z) plane for segment bushes; legacy circular bushes still use center+radius.</summary>
        public bool ContainsPoint(Vector2 p)
        {
            // A near-zero HalfWidth, as in a default-constructed struct, falls back to Radius as
            // the thickness.
            float thick = HalfWidth > 0.01f ? HalfWidth : Radius;
            Vector2 seg = End - Start;
            float lenSq = seg.sqrMagnitude;
            // Degenerate segment: a plain disc test around Center that compares squared distances,
            // so no square root is needed.
            if (lenSq < 0.0001f)
            {
                float dx = p.x - Center.x;
                float dy = p.y - Center.y;
                return dx * dx + dy * dy <= thick * thick;
            }
            // Projects p onto the segment and clamps to its ends. With Start (0,0), End (4,0) and
            // p (6,1): dot 24 / lenSq 16 = 1.5, clamped to 1, closest (4,0), squared distance 5,
            // which is compared with thick².
            float u = Mathf.Clamp01(Vector2.Dot(p - Start, seg) / lenSq);
            Vector2 closest = Start + seg * u;
            float ex = p.x - closest.x;
            float ey = p.y - closest.y;
            return ex * ex + ey * ey <= thick * thick;
        }
    }

    /// <summary>
    /// The array fields start empty rather than null. Each query still checks for null, because
    /// serialized or assigned values may replace them.
    /// </summary>
    [CreateAssetMenu(fileName = "DefaultArenaMapData", menuName = "MellaLix/Arena Map Data")]
    public class ArenaMapData : ScriptableObject
    {
        /// <summary>
        /// The arena is the square [-HalfExtent, HalfExtent] on both axes; the clamping methods
        /// shrink it by the agent radius.
        /// </summary>
        [Header("Arena Bounds")] public float HalfExtent = 65f;

        [Header("Blue Fountain Sanctuary (SW Corner)")] public Vector2 FountainCenter = new Vector2(-44f, -44f);
        public float FountainRadius = 12.5f;

        [Header("Perimeter & Jungle Rift Spawn Portals")] public Vector2[] SpawnPortals = System.Array.Empty<Vector2>();

        [Header("Static Rift Obstacles (Turrets, Nexus, Inhibitors & Rock Pillars)")] public CircleObstacle[] Obstacles = System.Array.Empty<CircleObstacle>();

        [Header("Interactive Rift Blast Cones")] public Vector2[] BlastConeSpots = System.Array.Empty<Vector2>();

        [Header("LoL Tall-Grass Brush Zones (Fog of War Stealth)")] public BrushZone[] Brushes = System.Array.Empty<BrushZone>();

        /// <summary>
        /// Optional baked grid. When it is null or not IsValid: height is 0, water is never
        /// reported, wall tops are 0, brushes come from Brushes, and walls are only the circle
        /// obstacles and the bounds.
        /// </summary>
        [Header("Baked 3D Summoner's Rift Nav/Height/LoS Grid")]
        public RiftNavGridData NavGrid;

        /// <summary>
        /// Overwrites bounds, fountain, portals, obstacles and blast cones with a fixed layout.
        /// Brushes and NavGrid are left as they are.
        /// </summary>
        public void InitializeDefaultRiftLayout()
        {
            HalfExtent = 65f;
            FountainCenter = new Vector2(-44f, -44f);
            FountainRadius = 12.5f;

            SpawnPortals = new Vector2[]
            {
                new Vector2(46f, 46f), new Vector2(54f, 10f), new Vector2(10f, 54f),
                new Vector2(-46f, 44f), new Vector2(44f, -46f), new Vector2(54f, -22f),
                new Vector2(-22f, 54f), new Vector2(28f, 52f)
            };

            Obstacles = new CircleObstacle[]
            {
                new CircleObstacle("Turret_SW_Inner", new Vector2(-24f, -24f), 2.7f),
                new CircleObstacle("Turret_NE_Inner", new Vector2(24f, 24f), 2.7f),
                new CircleObstacle("Turret_NW_Flank", new Vector2(-26f, 22f), 2.6f),
                new CircleObstacle("Turret_SE_Flank", new Vector2(26f, -22f), 2.6f),
                new CircleObstacle("Rock_NW_1", new Vector2(-40f, 12f), 3.4f),
                new CircleObstacle("Rock_NW_2", new Vector2(-12f, 40f), 3.4f),
                new CircleObstacle("Rock_SE_1", new Vector2(40f, -12f), 3.4f),
                new CircleObstacle("Rock_SE_2", new Vector2(12f, -40f), 3.4f),
                new CircleObstacle("Rock_NE_1", new Vector2(42f, 26f), 3.2f),
                new CircleObstacle("Rock_NE_2", new Vector2(26f, 42f), 3.2f),
                new CircleObstacle("Fountain_Obelisk", new Vector2(-48f, -48f), 2.4f)
            };

            BlastConeSpots = new Vector2[]
            {
                new Vector2(-17f, -23f), new Vector2(17f, 23f), new Vector2(-19f, 20f),
                new Vector2(19f, -20f), new Vector2(-10f, 10f), new Vector2(10f, -10f)
            };
        }

        /// <summary>
        /// Bounds only, ignoring the grid and the obstacles. The limit never drops below 1, so a
        /// very large radius still leaves a 2 m square. HalfExtent 65 with radius 0.55 gives
        /// ±64.45.
        /// </summary>
        public Vector2 ClampToBoundsOnly(Vector2 pos, float agentRadius)
        {
            float b = Mathf.Max(1f, HalfExtent - agentRadius);
            pos.x = Mathf.Clamp(pos.x, -b, b);
            pos.y = Mathf.Clamp(pos.y, -b, b);
            return pos;
        }

        /// <summary>
        /// Overload that drops the hit flag and the wall normal.
        /// </summary>
        public Vector2 ClampAndResolveObstacles(Vector2 pos, float agentRadius)
        {
            bool hitWall;
            Vector2 wallNormal;
            return ClampAndResolveObstacles(pos, agentRadius, out hitWall, out wallNormal);
        }

        /// <summary>World-space height sample for ground snapping. Falls back to flat 0.</summary>
        public float SampleHeight(Vector2 pos)
        {
            if (NavGrid == null || !NavGrid.IsValid) return 0f;
            return NavGrid.SampleHeight(pos);
        }

        /// <summary>Average vertex height around a character, its dihedral-averaged face normal, and slope diagnostics.</summary>
        public void SampleGroundGeometry(Vector2 pos, float sampleRadius, out float centerY, out Vector3 normal, out float planarityError, out bool allWalkable)
        {
            // Without a valid grid, the ground reads as flat at height 0 with an up normal, and
            // everything is walkable.
            if (NavGrid != null && NavGrid.IsValid)
            {
                NavGrid.SampleGroundGeometry(pos, sampleRadius, out centerY, out normal, out planarityError, out allWalkable);
                return;
            }
            centerY = 0f;
            normal = Vector3.up;
            planarityError = 0f;
            allWalkable = true;
        }

        public bool IsInWater(Vector2 pos)
        {
            return NavGrid != null && NavGrid.IsValid && NavGrid.IsInWater(pos);
        }

        /// <summary>Highest wall top (m) overlapping the horizontal segment from→to, scanning the baked LoS grid.
        /// Returns 0 when the segment crosses no wall cells (safe for flat blend arcs).</summary>
        public float SampleMaxWallTopAlongSegment(Vector2 from, Vector2 to)
        {
            if (NavGrid == null || !NavGrid.IsValid) return 0f;
            return NavGrid.SampleMaxWallTopAlongSegment(from, to);
        }

        /// <summary>Brush zone id at a world position (grass stealth), or 0 for no brush.</summary>
        public byte GetBrushId(Vector2 pos)
        {
            // A valid grid takes precedence and the Brushes list is ignored. Otherwise, where
            // zones overlap, the first listed zone that contains the point wins.
            if (NavGrid != null && NavGrid.IsValid) return NavGrid.GetBrushId(pos);
            if (Brushes != null)
            {
                for (int i = 0; i < Brushes.Length; i++)
                    if (Brushes[i].ContainsPoint(pos)) return Brushes[i].Id;
            }
            return 0;
        }

        /// <summary>Snaps a point to the nearest walkable cell (~16 m) for landing on cliff tops / ramps from low ground.</summary>
        public Vector2 ResolveNearestWalkable(Vector2 pos, float agentRadius)
        {
            // The grid search uses a fixed radius of 16. Its result still goes through the full
            // clamp, so bounds and circle obstacles apply; without a grid only the clamp runs.
            if (NavGrid != null && NavGrid.IsValid)
            {
                pos = NavGrid.ResolveNearestWalkable(pos, agentRadius, 16f);
                return ClampAndResolveObstacles(pos, agentRadius);
            }
            return ClampAndResolveObstacles(pos, agentRadius);
        }

        /// <summary>True 3D wall raycast against the baked Summoner's Rift LoS grid + legacy circle obstacles.</summary>
        public bool RaycastWall(Vector2 from, Vector2 to, out Vector2 hitPos, out Vector2 hitNormal)
        {
            // bestSq starts at the full segment length squared, so only hits on the segment count,
            // and the nearest of the grid and circle hits is reported.
            bool hit = false;
            hitPos = to;
            hitNormal = Vector2.zero;
            float bestSq = (to - from).sqrMagnitude;

            Vector2 wallPos, wallNormal;
            if (NavGrid != null && NavGrid.IsValid && NavGrid.RaycastWall(from, to, out wallPos, out wallNormal))
            {
                float d = (wallPos - from).sqrMagnitude;
                if (d <= bestSq)
                {
                    bestSq = d;
                    hitPos = wallPos;
                    hitNormal = wallNormal;
                    hit = true;
                }
            }

            // Each circle is tested by solving |from + t·seg − center|² = r², written as a·t² +
            // b·t + c = 0 with the coefficients below.
            if (Obstacles != null)
            {
                Vector2 seg = to - from;
                float segLenSq = seg.sqrMagnitude;
                if (segLenSq > 0.000001f)
                {
                    for (int i = 0; i < Obstacles.Length; i++)
                    {
                        CircleObstacle ob = Obstacles[i];
                        Vector2 m = from - ob.Center;
                        float a = segLenSq;
                        float b = 2f * Vector2.Dot(m, seg);
                        float c = m.sqrMagnitude - ob.Radius * ob.Radius;
                        // c <= 0 means from is inside or on the circle. It returns at once with
                        // distance zero, which no hit can beat, and the normal points from the
                        // center to from.
                        if (c <= 0f)
                        {
                            hitPos = from;
                            hitNormal = m.sqrMagnitude > 0.000001f ? m.normalized : (-seg.normalized);
                            return true;
                        }

                        // A negative discriminant means the infinite line misses the circle.
                        float disc = b * b - 4f * a * c;
                        if (disc < 0f) continue;

                        float sqrt = Mathf.Sqrt(disc);
                        // The smaller root is the entry point; t outside [0,1] means the entry
                        // lies before from or past to. From (0,0) to (10,0) with a circle at (5,0)
                        // r 1: a=100, b=−100, c=24, disc=400, t=(100−20)/200=0.4, hit (4,0),
                        // normal (−1,0).
                        float t = (-b - sqrt) / (2f * a);
                        if (t < 0f || t > 1f) continue;

                        Vector2 candidate = from + seg * t;
                        float candidateSq = (candidate - from).sqrMagnitude;
                        if (candidateSq >= bestSq) continue;

                        bestSq = candidateSq;
                        hitPos = candidate;
                        Vector2 outward = candidate - ob.Center;
                        hitNormal = outward.sqrMagnitude > 0.000001f ? outward.normalized : (-seg.normalized);
                        hit = true;
                    }
                }
            }

            return hit;
        }

        /// <summary>
        /// Sight is blocked by anything RaycastWall reports, including standing inside a circle
        /// obstacle.
        /// </summary>
        public bool HasLineOfSight(Vector2 from, Vector2 to)
        {
            return !RaycastWall(from, to, out _, out _);
        }

        /// <summary>Stops ground-target spells before a wall so they fire into open lanes, not through geometry.</summary>
        public Vector2 ClampSpellTargetBeforeWall(Vector2 origin, Vector2 rawTarget, float wallClearance = 0.65f)
        {
            // A blocked target is pulled back to the hit point plus wallClearance along the wall
            // normal, or toward the origin if the normal is near zero. Every result is then
            // resolved against obstacles with a fixed radius of 0.5.
            Vector2 safe = rawTarget;
            if (RaycastWall(origin, rawTarget, out Vector2 hitPos, out Vector2 normal))
            {
                Vector2 outward = normal.sqrMagnitude > 0.001f ? normal.normalized : (origin - rawTarget).normalized;
                safe = hitPos + outward * wallClearance;
            }
            return ClampAndResolveObstacles(safe, 0.5f);
        }

        public Vector2 ComputeBlastLeapLanding(
            Vector2 start,
            Vector2 awayDir,
            float distance,
            float agentRadius,
            out float requiredArcPeak)
        {
            // A zero direction defaults to +y. The landing is pushed out along dir, clamped to
            // bounds, then snapped to a walkable cell and resolved against obstacles.
            Vector2 dir = awayDir.sqrMagnitude > 0.0001f ? awayDir.normalized : Vector2.up;
            Vector2 rawLanding = start + dir * distance;
            Vector2 bounded = ClampToBoundsOnly(rawLanding, agentRadius);
            Vector2 landing = ResolveNearestWalkable(bounded, agentRadius);

            float startY = SampleHeight(start);
            float landY = SampleHeight(landing);
            float wallH = SampleMaxWallTopAlongSegment(start, landing);
            // Peak height is relative to the straight start-to-land line. Start height 0, land
            // height 4 and a wall top of 9 give midY 2 and a peak of max(4.2, 9.2) = 9.2.
            float midY = (startY + landY) * 0.5f;
            // Ensure the arc overshoots ANY wall cells along the path by at least 2.2 m for clean cliff clearance.
            requiredArcPeak = Mathf.Max(4.2f, (wallH - midY) + 2.2f);
            return landing;
        }

        /// <summary>Airborne height for a cliff-clearing blend arc t∈[0,1]: endpoints sit on the true Y ramp, the middle lifts off.</summary>
        public static float EvaluateCliffClearingArcY(float startY, float endY, float t01, float peakHeight)
        {
            // Height is the straight line plus sin(πt)^0.55 × peakHeight. The exponent below 1
            // flattens the top so the body stays high longer. Lift is 0 at t=0 and t=1 and 1 at
            // t=0.5. Max(0, …) keeps t outside [0,1] from producing NaN.
            float linearY = Mathf.Lerp(startY, endY, t01);
            float lift = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t01 * Mathf.PI)), 0.55f);
            return linearY + lift * peakHeight;
        }

        /// <summary>
        /// Order: grid clamp, square bounds, a push out of each circle in array order, then bounds
        /// again, since a push can land outside. The normals of all corrections are summed, so a
        /// corner gives a diagonal normal.
        /// </summary>
        public Vector2 ClampAndResolveObstacles(Vector2 pos, float agentRadius, out bool hitWall, out Vector2 wallNormal)
        {
            hitWall = false;
            wallNormal = Vector2.zero;

            if (NavGrid != null && NavGrid.IsValid)
            {
                bool hitNav;
                Vector2 navNormal;
                pos = NavGrid.ClampAndResolve(pos, agentRadius, out hitNav, out navNormal);
                if (hitNav)
                {
                    hitWall = true;
                    wallNormal += navNormal;
                }
            }

            // HalfExtent 65 with radius 0.55: an x of 70 becomes 64.45 and adds a (−1,0) normal.
            float bound = Mathf.Max(1f, HalfExtent - agentRadius);
            if (pos.x < -bound) { pos.x = -bound; hitWall = true; wallNormal += Vector2.right; }
            else if (pos.x > bound) { pos.x = bound; hitWall = true; wallNormal += Vector2.left; }
            if (pos.y < -bound) { pos.y = -bound; hitWall = true; wallNormal += Vector2.up; }
            else if (pos.y > bound) { pos.y = bound; hitWall = true; wallNormal += Vector2.down; }

            if (Obstacles != null)
            {
                for (int i = 0; i < Obstacles.Length; i++)
                {
                    CircleObstacle ob = Obstacles[i];
                    float minDist = ob.Radius + agentRadius;
                    Vector2 diff = pos - ob.Center;
                    float distSq = diff.sqrMagnitude;
                    if (distSq < minDist * minDist)
                    {
                        float dist = Mathf.Sqrt(distSq);
                        // A point exactly at a circle's center is pushed out along +x.
                        Vector2 out_ = dist > 0.0001f ? diff / dist : Vector2.right;
                        pos = ob.Center + out_ * minDist;
                        hitWall = true;
                        wallNormal += out_;
                    }
                }
            }

            if (pos.x < -bound) { pos.x = -bound; hitWall = true; wallNormal += Vector2.right; }
            else if (pos.x > bound) { pos.x = bound; hitWall = true; wallNormal += Vector2.left; }
            if (pos.y < -bound) { pos.y = -bound; hitWall = true; wallNormal += Vector2.up; }
            else if (pos.y > bound) { pos.y = bound; hitWall = true; wallNormal += Vector2.down; }

            // Opposing normals can cancel. A near-zero sum is left unnormalized while hitWall
            // stays true.
            if (hitWall && wallNormal.sqrMagnitude > 0.0001f)
                wallNormal.Normalize();

            return pos;
        }

        /// <summary>
        /// A plain disc test that does not use the grid; a point on the edge counts as inside.
        /// </summary>
        public bool IsInFountain(Vector2 pos)
        {
            return (pos - FountainCenter).sqrMagnitude <= FountainRadius * FountainRadius;
        }

        public Vector2 GetBlueFountainSpawnPosition(float agentRadius = 0.55f)
        {
            // In the default layout the obelisk lies about 5.66 from the fountain center, more
            // than 2.4 + 0.55, so without a grid the center is returned unchanged.
            return ClampAndResolveObstacles(FountainCenter, agentRadius);
        }

        public Vector2 PickSafeSpawnPortal(Vector2 playerPos, float minSafeDist, System.Random rng, float preferredMaxDist = 64f, int preferredQuadrant = -1)
        {
            // With no portals, returns the fixed point (40, 40).
            if (SpawnPortals == null || SpawnPortals.Length == 0) return new Vector2(40f, 40f);

            int count = SpawnPortals.Length;
            // A random start index rotates every pass, so portals that are equally valid are
            // picked at random; a null rng always starts at index 0.
            int offset = rng != null ? rng.Next(count) : 0;
            float sqNear = minSafeDist * minSafeDist;
            // The upper distance limit applies only when preferredMaxDist exceeds minSafeDist;
            // otherwise the band has no upper end.
            float sqPref = preferredMaxDist > minSafeDist ? preferredMaxDist * preferredMaxDist : float.MaxValue;

            // Prefer a portal lying in the requested quadrant relative to the player.
            if (preferredQuadrant >= 0)
            {
                // Quadrant bit 0 is set when the portal's x ≥ the player's x, and bit 1 when its y
                // ≥ the player's y. Masking with 3 wraps larger values, so 5 acts as 1.
                int targetQuad = preferredQuadrant & 3;
                for (int k = 0; k < count; k++)
                {
                    Vector2 p = SpawnPortals[(offset + k) % count];
                    if (IsInFountain(p)) continue;

                    Vector2 diff = p - playerPos;
                    float dSq = diff.sqrMagnitude;
                    if (dSq < sqNear || dSq > sqPref) continue;

                    int quad = (diff.x >= 0f ? 1 : 0) | (diff.y >= 0f ? 2 : 0);
                    if (quad == targetQuad)
                    {
                        return p;
                    }
                }
            }

            // Pass 1: Safe portals within the preferred distance band (excludes Fountain)
            for (int k = 0; k < count; k++)
            {
                // Pass 1 returns the first portal, starting from the random offset, that lies
                // inside the distance band and outside the fountain.
                Vector2 p = SpawnPortals[(offset + k) % count];
                if (IsInFountain(p)) continue;
                float dSq = (p - playerPos).sqrMagnitude;
                if (dSq >= sqNear && dSq <= sqPref) return p;
            }

            // Pass 2: Closest portal outside the safe radius (excludes Fountain), else the farthest portal
            Vector2 closest = SpawnPortals[offset];
            // closest tracks the nearest portal outside the fountain that is at least minSafeDist
            // away. realFallback tracks the farthest portal, the fountain included, and is used
            // only when no such portal exists.
            float closestDSq = float.MaxValue;
            Vector2 realFallback = SpawnPortals[offset];
            float maxFallbackDSq = -1f;

            for (int k = 0; k < count; k++)
            {
                Vector2 p = SpawnPortals[(offset + k) % count];
                float dSq = (p - playerPos).sqrMagnitude;

                if (dSq >= sqNear && dSq < closestDSq && !IsInFountain(p))
                {
                    closestDSq = dSq;
                    closest = p;
                }

                // The strict > keeps the first of several equally far portals in rotated order.
                if (dSq > maxFallbackDSq)
                {
                    maxFallbackDSq = dSq;
                    realFallback = p;
                }
            }

            return closestDSq < float.MaxValue ? closest : realFallback;
        }
    }
}

/*
 * Builds, once per Initialize, a set of global shader textures derived from the arena nav grid,
 * and keeps a runtime fog-of-war texture in step with a RiftFogOfWar instance. The static textures
 * are an RGBA environment map (water band, contact occlusion, floor height, feature shadow), a
 * canopy coverage map and a tileable noise LUT with mips. Initialize must run first: it destroys
 * any previous textures, creates the fog and its R8 or RGBA32 texture, builds the static maps,
 * caches brush renderers by id, binds the shader globals and does a first upload. Update then
 * accumulates frame time and, every 0.05 s or when the viewer's brush changes, runs a vision pass,
 * uploads DisplayAlpha and moves a colour tint from the previous brush's renderers to the new one.
 * The static maps come from Chamfer distance transforms that carry the nearest source's value,
 * separable max windows, short ray marches and 3x3 binomial blurs; OnDestroy zeroes the parameter
 * globals and destroys every texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MellaLix.Core;

namespace MellaLix.VFX
{
    /// <summary>
    /// Rift Arena Monochrome Fog-of-War Renderer.
    /// 
    /// 1) Runtime FoW texture upload (R8, RGBA32 fallback), updated at 20Hz or when the viewer's brush changes.
    /// 2) One-time static RGBA32 environment map (4 channels).
    /// 3) One-time static canopy coverage map (R8, RGBA32 fallback).
    /// 4) One-time static 128x128 RGBA32 tileable painterly LUT with mipmaps.
    /// 5) Brush tint, applied only to the brush the viewer stands in.
    /// </summary>
    public class RiftFogOfWarRenderer : MonoBehaviour
    {
        /// <summary>
        /// Floor heights are stored in the environment map's B byte as (y - EnvFloorMinY) /
        /// EnvFloorSpanY, clamped to 0..1. So y = -3 gives 0, y = 5 gives 255 and y = 1 gives 0.5,
        /// which becomes 128. Reading a byte back gives y = B / 255 * 8 - 3.
        /// </summary>
        public const float EnvFloorMinY = -3f;
        public const float EnvFloorSpanY = 8f;

        // ── Shader property names ─────────────────────────────────────────────
        private static readonly int PropFowTex     = Shader.PropertyToID("_RiftFowTex");
        private static readonly int PropFowParams  = Shader.PropertyToID("_RiftFowParams");
        private static readonly int PropEnvMapTex  = Shader.PropertyToID("_RiftEnvMap");
        private static readonly int PropEnvMapParams = Shader.PropertyToID("_RiftEnvMapParams");
        private static readonly int PropCanopyMapTex    = Shader.PropertyToID("_RiftCanopyMap");
        private static readonly int PropCanopyParams    = Shader.PropertyToID("_RiftCanopyParams");
        private static readonly int PropPainterlyLutTex = Shader.PropertyToID("_RiftPainterlyLut");
        private static readonly int PropBaseColor       = Shader.PropertyToID("_BaseColor");

        /// <summary>
        /// Stays null until Initialize gets a valid nav grid, and is set back to null when a later
        /// Initialize gets an invalid one; every public entry point checks it first.
        /// </summary>
        public RiftFogOfWar Fog { get; private set; }

        private Transform _player;
        private Texture2D _fowTex;
        private Texture2D _envMapTex;
        private Texture2D _canopyMapTex;
        private Texture2D _painterlyLutTex;
        /// <summary>
        /// Decided in Initialize from SystemInfo. It selects how UploadTexture feeds bytes to the
        /// FoW texture.
        /// </summary>
        private bool _fowUsesR8;
        /// <summary>
        /// RGBA staging buffer of texSize * texSize * 4 bytes, allocated only when R8 is
        /// unsupported. UploadTexture writes only every fourth byte (R), so G, B and A stay 0 for
        /// the buffer's lifetime.
        /// </summary>
        private byte[] _rgbaFallbackBuffer;
        public Texture2D EnvMapTexture => _envMapTex;
        public Texture2D CanopyMapTexture => _canopyMapTex;
        public Texture2D PainterlyLutTexture => _painterlyLutTex;

        /// <summary>
        /// Brush id 0 means "not in any brush", so any positive id counts as being inside one.
        /// </summary>
        public bool IsPlayerInBrush => Fog != null && Fog.LastViewerBrush > 0;
        public byte PlayerBrushId => Fog == null ? (byte)0 : Fog.LastViewerBrush;
        private MaterialPropertyBlock _mpb;
        /// <summary>
        /// Brush id, parsed from the name of a child of brushesRoot, mapped to every Renderer under
        /// those children. Several children with the same id share one list.
        /// </summary>
        private readonly Dictionary<byte, List<Renderer>> _brushRenderers = new Dictionary<byte, List<Renderer>>();
        /// <summary>
        /// Id of the brush whose renderers currently carry the tint, or 0 for none. Update also
        /// compares it against Fog's brush to decide whether to update early.
        /// </summary>
        private byte _lastDimmedBrush;
        private bool _enabled;
        /// <summary>
        /// Seconds accumulated since the last vision pass; it is reset to 0 whenever Update runs
        /// one.
        /// </summary>
        private float _updateAccum;
        private const float UpdateInterval = 1f / 20f; // 20Hz update for smooth texture transitions

        private void Awake()
        {
            // UpdateBrushFade also creates the block lazily if this field is still null when it
            // runs.
            _mpb = new MaterialPropertyBlock();
        }

        /// <summary>
        /// brushesRoot is optional; without it no renderers are cached and brush tinting does
        /// nothing.
        /// </summary>
        public void Initialize(ArenaMapData mapData, Transform player, Transform brushesRoot = null)
        {
            _player = player;
            // All four textures are destroyed before anything is rebuilt, so calling Initialize
            // again for a new map replaces the previous textures instead of leaking them.
            CleanupTexture();

            // With no usable grid the component disables itself. The three parameter vectors are
            // zeroed, so their inverse-span component becomes 0, and Update returns at once while
            // _enabled is false.
            if (mapData == null || mapData.NavGrid == null || !mapData.NavGrid.IsValid)
            {
                _enabled = false;
                Fog = null;
                _rgbaFallbackBuffer = null;
                Shader.SetGlobalVector(PropFowParams, Vector4.zero);
                Shader.SetGlobalVector(PropEnvMapParams, Vector4.zero);
                Shader.SetGlobalVector(PropCanopyParams, Vector4.zero);
                return;
            }

            // Initialize grid tracking
            int resAt256 = mapData.NavGrid.Resolution >= 128 ? 2 : 1;
            Fog = new RiftFogOfWar(mapData.NavGrid, resAt256, 28f);
            // The FoW texture is square, with GridSize texels per side, matching the length of the
            // DisplayAlpha array that UploadTexture loads.
            int texSize = Fog.GridSize;

            // Prefer single-channel R8 FoW texture over RGBA32.
            _fowUsesR8 = SystemInfo.SupportsTextureFormat(TextureFormat.R8);

            // Created without mips and in linear colour space (last argument true), so uploaded
            // bytes reach the shader unchanged. Clamp keeps bilinear sampling at the border from
            // wrapping to the opposite edge.
            _fowTex = new Texture2D(texSize, texSize,
                _fowUsesR8 ? TextureFormat.R8 : TextureFormat.RGBA32,
                false, true)
            {
                name = "RiftFowTex_Runtime",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };

            // RGBA32 fallback staging buffer — only needed when R8 is unavailable.
            _rgbaFallbackBuffer = _fowUsesR8 ? null : new byte[texSize * texSize * 4];

            // 1) Build and cache static environmental map ONCE
            BuildStaticEnvMap(mapData);

            // 2) Cache brush renderer sub-structures for O(1) fade updates
            CacheBrushRenderers(brushesRoot);

            // Set only after every texture exists, so Update never touches a half-built state.
            _enabled = true;

            // Bind shader globals
            Shader.SetGlobalTexture(PropFowTex, _fowTex);
            // Packs the fog grid origin and inverse span. For example, MinX = -120 with Span = 240
            // gives (-120, MinZ, 0.0041667, 1).
            Shader.SetGlobalVector(PropFowParams, new Vector4(
                Fog.MinX,
                Fog.MinZ,
                1f / Fog.Span,
                1f
            ));

            // Initial synchronous update
            if (_player != null)
            {
                // The first pass uses an elapsed time of 1 s and uploads at once. Without a player
                // the FoW texture keeps its initial contents until ForceUpdateNow or
                // ResetForNewRun uploads it.
                Fog.UpdateVision(new Vector2(_player.position.x, _player.position.z), 1f);
                UploadTexture();
            }
        }

        /// <summary>
        /// Runs once per Initialize and works purely on CPU arrays of res * res cells indexed j *
        /// res + i. Each stage feeds later ones: the floor height (skyVal), obstacle mask, relief
        /// and window-max fields are reused by the canopy builder at the end.
        /// </summary>
        private void BuildStaticEnvMap(ArenaMapData mapData)
        {
            var clearSw = System.Diagnostics.Stopwatch.StartNew();
            var grid = mapData.NavGrid;
            int res = grid.Resolution;
            int totalCells = res * res;
            float cellSize = grid.CellSize;
            // Distance units along the 8 Chamfer rays.
            float diagDist = cellSize * Mathf.Sqrt(2f);

            float minX = grid.MinX;
            float minZ = grid.MinZ;

            // ================================================================
            // Sky occlusion + contact occlusion, canopy
            // + water depth / feature shadow bands, built with
            // 8-neighbour Chamfer distance transforms on the nav grid.
            // ================================================================

            // 1. Initial Cost Field Setup (0 for walkable, large value for walls)
            float[] skyDist = new float[totalCells];
            float[] skyVal = new float[totalCells];
            for (int i = 0; i < totalCells; i++)
            {
                if (grid.Walkable[i] != 0)
                {
                    skyDist[i] = 0f;
                    skyVal[i] = grid.HeightY[i];
                }
                else
                {
                    skyDist[i] = 1000000f;
                    skyVal[i] = 0f;
                }
            }

            // 2. Chamfer transform propagating 8-neighbor distance and the nearest walkable floor height.
            PropagateChamferValue(res, cellSize, diagDist, skyDist, skyVal);

            // 3. Occlusion and low cover relief fields from obstacles and walkable relief
            bool[] obsMask = new bool[totalCells];
            var obstacles = mapData.Obstacles;
            if (obstacles != null)
            {
                for (int o = 0; o < obstacles.Length; o++)
                {
                    var obs = obstacles[o];
                    float expandedRadius = obs.Radius + 1.25f;
                    float sqrRadius = expandedRadius * expandedRadius;
                    int minI = Mathf.Max(0, Mathf.FloorToInt((obs.Center.x - expandedRadius - minX) / cellSize));
                    int maxI = Mathf.Min(res - 1, Mathf.CeilToInt((obs.Center.x + expandedRadius - minX) / cellSize));
                    int minJ = Mathf.Max(0, Mathf.FloorToInt((obs.Center.y - expandedRadius - minZ) / cellSize));
                    int maxJ = Mathf.Min(res - 1, Mathf.CeilToInt((obs.Center.y + expandedRadius - minZ) / cellSize));

                    for (int j = minJ; j <= maxJ; j++)
                    {
                        // Cell centres sit half a cell in from the cell's minimum corner.
                        float lookZ = minZ + (j + 0.5f) * cellSize;
                        float dz = lookZ - obs.Center.y;
                        for (int i = minI; i <= maxI; i++)
                        {
                            float lookX = minX + (i + 0.5f) * cellSize;
                            float dx = lookX - obs.Center.x;
                            if (dx * dx + dz * dz <= sqrRadius)
                            {
                                obsMask[j * res + i] = true;
                            }
                        }
                    }
                }
            }

            // relH is wall height above the draped floor, and stays 0 elsewhere. lookH is the
            // height each cell shows to the occlusion rays below.
            float[] relH = new float[totalCells];
            float[] lookH = new float[totalCells];

            for (int j = 0; j < res; j++)
            {
                float lookZ = minZ + (j + 0.5f) * cellSize;
                // Cells whose centre has |x| or |z| greater than 114.2 are treated like obstacle
                // cells here and in the later source tests.
                bool isOOB = Mathf.Abs(lookZ) > 114.2f;
                int row = j * res;
                for (int i = 0; i < res; i++)
                {
                    int idx = row + i;
                    float lookX = minX + (i + 0.5f) * cellSize;
                    bool isWalkable = grid.Walkable[idx] != 0;
                    bool isObs = obsMask[idx] || isOOB || Mathf.Abs(lookX) > 114.2f;

                    // Walkable cells keep their own height. Obstacle and out-of-bounds cells take
                    // the draped floor, so they never stand above a nearby viewer and cast no ray
                    // occlusion. Only the remaining wall cells are raised to their top.
                    if (isWalkable)
                    {
                        lookH[idx] = grid.HeightY[idx];
                    }
                    else if (isObs)
                    {
                        lookH[idx] = skyVal[idx];
                    }
                    else
                    {
                        // WallTopY is read only when its length matches the grid, and never lowers
                        // a cell below its HeightY. Without it, walls fall back to HeightY.
                        float wallTopY = mapData.NavGrid.WallTopY != null && mapData.NavGrid.WallTopY.Length == totalCells
                            ? Mathf.Max(mapData.NavGrid.WallTopY[idx], grid.HeightY[idx])
                            : grid.HeightY[idx];
                        lookH[idx] = wallTopY;
                        float rh = wallTopY - skyVal[idx]; // relative wall height above draped floor/mid-cover
                        // Walls at or below the draped floor add no relief.
                        if (rh > 0f)
                        {
                            relH[idx] = rh;
                        }
                    }
                }
            }

            // 4. Compute SSAO occlusion directly at each cell
            float[] ssaoRaw = new float[totalCells];

            // 8 directions of 6 steps each. Distances, squared distances and weights are
            // precomputed per (direction, step) slot so the per-cell loop only reads them.
            const int rayCount = 8;
            const int rayLength = 6;
            
            int[] rayDirX = { 1, 1, 0, -1, -1, -1, 0, 1 };
            int[] rayDirZ = { 0, 1, 1, 1, 0, -1, -1, -1 };

            float[] rayDist = new float[rayCount * rayLength];
            float[] rayDist2 = new float[rayCount * rayLength];
            float[] rayWeight = new float[rayCount * rayLength];
            for (int dir = 0; dir < rayCount; dir++)
            {
                // Diagonal directions advance sqrt(2) cells per step.
                float dirLen = (rayDirX[dir] != 0 && rayDirZ[dir] != 0) ? Mathf.Sqrt(2f) : 1f;
                
                for (int s = 1; s <= rayLength; s++)
                {
                    int rayIdx = dir * rayLength + (s - 1);
                    float dist = s * cellSize * dirLen;
                    rayDist[rayIdx] = dist;
                    rayDist2[rayIdx] = dist * dist;
                    // Weight falls linearly from 1 at 0.9 units to 0 at 6.5 units, then maps to
                    // 0.36..1. With cellSize 1: step 1 (1.0 units) gives 0.989, straight step 6 (6
                    // units) gives 0.417, and diagonal step 6 (8.49 units) bottoms out at 0.36.
                    float wt = Mathf.Clamp01(1f - (dist - 0.9f) / 5.6f);
                    rayWeight[rayIdx] = 0.36f + 0.64f * wt;
                }
            }

            for (int j = 0; j < res; j++)
            {
                int row = j * res;

                for (int i = 0; i < res; i++)
                {
                    int idx = row + i;

                    // Cells more than 4.6 units from walkable floor, deep inside walls, are
                    // skipped and keep ssaoRaw = 0.
                    if (skyDist[idx] > 4.6f)
                    {
                        continue;
                    }

                    // Eye point 0.34 above the cell's draped floor; only samples that rise above
                    // it occlude.
                    float viewerHeight = skyVal[idx] + 0.34f;
                    float sumMax = 0f;

                    for (int dir = 0; dir < rayCount; dir++)
                    {
                        int dx = rayDirX[dir];
                        int dz = rayDirZ[dir];
                        int rayBase = dir * rayLength;
                        float maxElevation = 0f;
                        int jx = i;
                        int jz = j;

                        for (int s = 0; s < rayLength; s++)
                        {
                            jx += dx;
                            jz += dz;

                            // Casting to uint turns a negative index into a huge value, so one
                            // compare rejects both sides of the grid. The ray stops at the grid
                            // edge.
                            if ((uint)jx >= (uint)res || (uint)jz >= (uint)res)
                            {
                                break;
                            }

                            int sampleIdx = jz * res + jx;
                            float heightDelta = lookH[sampleIdx] - viewerHeight;
                            // A sample at or below the eye is passed over, but the ray keeps
                            // going, so a taller sample further out can still count.
                            if (heightDelta <= 0f)
                            {
                                continue;
                            }

                            int rayIdx = rayBase + s;
                            // Sine of the elevation angle, scaled by the step weight. A sample 1
                            // unit above the eye at 1 unit away gives 1 / sqrt(2) * 0.989 = 0.699.
                            float denom = Mathf.Sqrt(heightDelta * heightDelta + rayDist2[rayIdx]);
                            float elevation = heightDelta / denom * rayWeight[rayIdx];

                            if (elevation > maxElevation)
                            {
                                maxElevation = elevation;
                            }
                        }

                        // Only the strongest sample of each direction counts; the eight maxima are
                        // summed.
                        sumMax += maxElevation;
                    }
                    
                    // The mean of the eight maxima, boosted by 1.66 and clamped. Two directions at
                    // 0.699 with the rest 0 give 1.398 / 8 * 1.66 = 0.29, and all eight at 0.699
                    // saturate to 1.
                    ssaoRaw[idx] = Mathf.Clamp01(sumMax * (1f / rayCount) * 1.66f);
                }
            }

            // 5. 7x7 max window of wall relief (separable X then Z pass)
            float[] winMaxX = new float[totalCells];
            float[] winMaxZ = new float[totalCells];

            for (int j = 0; j < res; j++)
            {
                int row = j * res;
                for (int i = 0; i < res; i++)
                {
                    float maxInWindow = 0f;
                    int iStart = Mathf.Max(0, i - 3);
                    int iEnd = Mathf.Min(res - 1, i + 3);
                    for (int k = iStart; k <= iEnd; k++)
                    {
                        float val = relH[row + k];
                        if (val > maxInWindow) maxInWindow = val;
                    }
                    winMaxX[row + i] = maxInWindow;
                }
            }

            for (int j = 0; j < res; j++)
            {
                int jStart = Mathf.Max(0, j - 3);
                int jEnd = Mathf.Min(res - 1, j + 3);
                int row = j * res;
                for (int i = 0; i < res; i++)
                {
                    float maxInWindow = 0f;
                    for (int k = jStart; k <= jEnd; k++)
                    {
                        float val = winMaxX[k * res + i];
                        if (val > maxInWindow) maxInWindow = val;
                    }
                    winMaxZ[row + i] = maxInWindow;
                }
            }

            // 6. Contact/creep occlusion fields, 8-neighbour Chamfer.
            float[] contactVal = new float[totalCells];
            float[] contactDist = new float[totalCells];
            for (int j = 0; j < res; j++)
            {
                float lookZ = minZ + (j + 0.5f) * cellSize;
                bool isOOB = Mathf.Abs(lookZ) > 114.2f;
                int row = j * res;
                for (int i = 0; i < res; i++)
                {
                    int idx = row + i;
                    float lookX = minX + (i + 0.5f) * cellSize;
                    bool isSourceCell = grid.Walkable[idx] == 0
                        && !obsMask[idx]
                        && !isOOB
                        && Mathf.Abs(lookX) <= 114.2f
                        && (relH[idx] >= 1.15f || winMaxZ[idx] >= 1.85f);
                    if (isSourceCell)
                    {
                        contactDist[idx] = 0f;
                        contactVal[idx] = Mathf.Max(relH[idx], winMaxZ[idx] * 0.85f);
                    }
                    else
                    {
                        contactDist[idx] = 1000000f;
                        contactVal[idx] = 0f;
                    }
                }
            }
            // Gives every cell the distance to its nearest contact source and that source's
            // strength.
            PropagateChamferValue(res, cellSize, diagDist, contactDist, contactVal);

            float[] contactRaw = new float[totalCells];
            for (int i = 0; i < totalCells; i++)
            {
                float contactMonoRaw = 0f;
                // The falloff is 1 at a source and reaches 0 at 2.1 units. Strength maps values
                // 0.8..3.9 to 0..1, clamped to 0.44..1. At a source with value 2.35 this gives 1 *
                // 0.5 * 0.58 = 0.29.
                if (contactDist[i] < 2.15f)
                {
                    float radius = SmoothStep(2.1f, 0f, contactDist[i]);
                    float strength = Mathf.Clamp((contactVal[i] - 0.8f) / 3.1f, 0.44f, 1f);
                    contactMonoRaw = Mathf.Pow(radius, 1.35f) * strength * 0.58f;
                }
                // Screen-blends contact with 48% of the ray occlusion: 0.29 with ssao 0.5 gives 1
                // - 0.71 * 0.76 = 0.46. Cells beyond 2.15 units still get the ssao term.
                contactRaw[i] = 1f - (1f - contactMonoRaw) * (1f - ssaoRaw[i] * 0.48f);
            }

            // 7. Painterly terrain/feature bands.
            //   Brush entry bands and structure rings are max-blended into
            //   the contact channel; then the water depth band and the
            //   feature shadow (cast over the water band) are built.

            var brushes = mapData.Brushes;
            if (brushes != null)
            {
                for (int bIdx = 0; bIdx < brushes.Length; bIdx++)
                {
                    var brush = brushes[bIdx];
                    // HalfWidth at or below 0.01 counts as unset, and the brush radius is used
                    // instead.
                    float halfWidth = brush.HalfWidth > 0.01f ? brush.HalfWidth : brush.Radius;
                    // The band is full strength within halfWidth - 0.4 of the brush axis (never
                    // below 0) and gone at halfWidth + 0.22.
                    float outerDist = halfWidth + 0.22f;
                    float innerDist = Mathf.Max(0f, halfWidth - 0.4f);

                    float minBX = Mathf.Min(brush.Start.x, brush.End.x) - outerDist;
                    float maxBX = Mathf.Max(brush.Start.x, brush.End.x) + outerDist;
                    float minBZ = Mathf.Min(brush.Start.y, brush.End.y) - outerDist;
                    float maxBZ = Mathf.Max(brush.Start.y, brush.End.y) + outerDist;

                    int bMinI = Mathf.Max(0, Mathf.FloorToInt((minBX - minX) / cellSize));
                    int bMaxI = Mathf.Min(res - 1, Mathf.CeilToInt((maxBX - minX) / cellSize));
                    int bMinJ = Mathf.Max(0, Mathf.FloorToInt((minBZ - minZ) / cellSize));
                    int bMaxJ = Mathf.Min(res - 1, Mathf.CeilToInt((maxBZ - minZ) / cellSize));

                    // A segment shorter than 0.01 units (squared length under 0.0001) is handled
                    // as a point, which avoids dividing by a near-zero length.
                    Vector2 seg = brush.End - brush.Start;
                    float segLenSq = seg.sqrMagnitude;

                    for (int j = bMinJ; j <= bMaxJ; j++)
                    {
                        float lookZ = minZ + (j + 0.5f) * cellSize;
                        int rowIdx = j * res;
                        for (int i = bMinI; i <= bMaxI; i++)
                        {
                            float lookX = minX + (i + 0.5f) * cellSize;
                            float dist;
                            if (segLenSq < 0.0001f)
                            {
                                float dx = lookX - brush.Start.x;
                                float dz = lookZ - brush.Start.y;
                                dist = Mathf.Sqrt(dx * dx + dz * dz);
                            }
                            else
                            {
                                // Projects the cell centre onto the segment, clamps t to 0..1 and
                                // measures to that closest point, giving a capsule-shaped
                                // distance.
                                float t = Mathf.Clamp01(((lookX - brush.Start.x) * seg.x + (lookZ - brush.Start.y) * seg.y) / segLenSq);
                                float nx = lookX - (brush.Start.x + seg.x * t);
                                float nz = lookZ - (brush.Start.y + seg.y * t);
                                dist = Mathf.Sqrt(nx * nx + nz * nz);
                            }

                            // Reversed edges make SmoothStep fall from 1 at innerDist to 0 at
                            // outerDist. With halfWidth 1 (outer 1.22, inner 0.6), a cell 0.91
                            // away sits at t = 0.5 and gets 0.5 * 0.52 = 0.26. The band only
                            // raises contactRaw, never lowers it.
                            float val = SmoothStep(outerDist, innerDist, dist) * 0.52f;
                            int idx = rowIdx + i;
                            if (val > contactRaw[idx])
                            {
                                contactRaw[idx] = val;
                            }
                        }
                    }
                }
            }

            // Structure footprints (turrets, inhibitors, nexus) add a soft ring.
            if (obstacles != null)
            {
                for (int o = 0; o < obstacles.Length; o++)
                {
                    var obs = obstacles[o];
                    // An obstacle counts as a structure only when its label contains Turret,
                    // Inhibitor or Nexus, ignoring case; unlabelled obstacles are skipped.
                    if (string.IsNullOrEmpty(obs.Label))
                    {
                        continue;
                    }
                    bool isStructure = obs.Label.IndexOf("Turret", StringComparison.OrdinalIgnoreCase) >= 0
                        || obs.Label.IndexOf("Inhibitor", StringComparison.OrdinalIgnoreCase) >= 0
                        || obs.Label.IndexOf("Nexus", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (!isStructure)
                    {
                        continue;
                    }

                    // SmoothStep clamps to 1 below ringInner, so every cell within 0.86 * radius
                    // gets the full 0.54, fading to 0 at radius + 0.55.
                    float ringInner = obs.Radius * 0.86f;
                    float ringOuter = obs.Radius + 0.55f;
                    int minI = Mathf.Max(0, Mathf.FloorToInt((obs.Center.x - ringOuter - minX) / cellSize));
                    int maxI = Mathf.Min(res - 1, Mathf.CeilToInt((obs.Center.x + ringOuter - minX) / cellSize));
                    int minJ = Mathf.Max(0, Mathf.FloorToInt((obs.Center.y - ringOuter - minZ) / cellSize));
                    int maxJ = Mathf.Min(res - 1, Mathf.CeilToInt((obs.Center.y + ringOuter - minZ) / cellSize));

                    for (int j = minJ; j <= maxJ; j++)
                    {
                        float dz = minZ + (j + 0.5f) * cellSize - obs.Center.y;
                        int rowIdx = j * res;
                        for (int i = minI; i <= maxI; i++)
                        {
                            float dx = minX + (i + 0.5f) * cellSize - obs.Center.x;
                            float dist = Mathf.Sqrt(dx * dx + dz * dz);
                            float val = SmoothStep(ringOuter, ringInner, dist) * 0.54f;
                            if (val > contactRaw[rowIdx + i])
                            {
                                contactRaw[rowIdx + i] = val;
                            }
                        }
                    }
                }
            }

            float[] contactSmooth = new float[totalCells];
            // Blurs into a separate array because BinomialSmooth3x3 reads neighbours that an
            // in-place write would already have changed.
            BinomialSmooth3x3(res, contactRaw, contactSmooth);

            // The water mask is used only when its length matches the grid; otherwise the water
            // band and feature shadow stay 0 everywhere.
            bool hasWaterMask = grid.IsWater != null && grid.IsWater.Length == totalCells;
            float[] waterShoreRaw = new float[totalCells];
            {
                // Water depth ramp: a shore band up to waterShoreBandMaxWorld
                // from the water edge, then an open-water ramp beyond it.
                const float waterShoreBandMaxWorld = 1.2f;

                // Inverted seeding: land cells are the distance-0 sources and water cells start
                // very large. Propagation then gives each water cell its distance to the nearest
                // shore.
                float[] dist = new float[totalCells];
                for (int i = 0; i < totalCells; i++)
                {
                    bool isWater = hasWaterMask && grid.IsWater[i] != 0;
                    dist[i] = isWater ? 1000000f : 0f;
                }
                if (hasWaterMask)
                {
                    PropagateChamferDistOnly(res, cellSize, diagDist, dist);
                    for (int i = 0; i < totalCells; i++)
                    {
                        if (grid.IsWater[i] != 0)
                        {
                            float waterDist = dist[i];
                            // Shore ramps 0.18 to 0.36 over the first 1.2 units; open water ramps
                            // 0.36 to 1 over the next 6.8 units. Both give 0.36 at 1.2 units, so
                            // the curve is continuous, and 4.6 units in gives 0.36 + 0.5 * 0.64 =
                            // 0.68.
                            float shore = Mathf.Lerp(0.18f, 0.36f, Mathf.Clamp01(waterDist / waterShoreBandMaxWorld));
                            float open = Mathf.Lerp(0.36f, 1.00f, Mathf.Clamp01((waterDist - waterShoreBandMaxWorld) / 6.8f));
                            waterShoreRaw[i] = waterDist <= waterShoreBandMaxWorld ? shore : open;
                        }
                    }
                }
            }

            // 3x3 binomial blur of the water band.
            float[] waterShoreSmooth = new float[totalCells];
            BinomialSmooth3x3(res, waterShoreRaw, waterShoreSmooth);

            // Brush height lift used by the feature shadow occluders.
            float[] brushLift = new float[totalCells];
            if (brushes != null)
            {
                for (int bIdx = 0; bIdx < brushes.Length; bIdx++)
                {
                    var brush = brushes[bIdx];
                    float halfWidth = brush.HalfWidth > 0.01f ? brush.HalfWidth : brush.Radius;
                    float liftOuter = halfWidth + 0.35f;
                    float liftInner = Mathf.Max(0f, halfWidth - 0.25f);

                    int bMinI = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(brush.Start.x, brush.End.x) - liftOuter - minX) / cellSize));
                    int bMaxI = Mathf.Min(res - 1, Mathf.CeilToInt((Mathf.Max(brush.Start.x, brush.End.x) + liftOuter - minX) / cellSize));
                    int bMinJ = Mathf.Max(0, Mathf.FloorToInt((Mathf.Min(brush.Start.y, brush.End.y) - liftOuter - minZ) / cellSize));
                    int bMaxJ = Mathf.Min(res - 1, Mathf.CeilToInt((Mathf.Max(brush.Start.y, brush.End.y) + liftOuter - minZ) / cellSize));

                    Vector2 seg = brush.End - brush.Start;
                    float segLenSq = seg.sqrMagnitude;

                    for (int j = bMinJ; j <= bMaxJ; j++)
                    {
                        float lookZ = minZ + (j + 0.5f) * cellSize;
                        int rowIdx = j * res;
                        for (int i = bMinI; i <= bMaxI; i++)
                        {
                            float lookX = minX + (i + 0.5f) * cellSize;
                            float dist;
                            if (segLenSq < 0.0001f)
                            {
                                float dx = lookX - brush.Start.x;
                                float dz = lookZ - brush.Start.y;
                                dist = Mathf.Sqrt(dx * dx + dz * dz);
                            }
                            else
                            {
                                float t = Mathf.Clamp01(((lookX - brush.Start.x) * seg.x + (lookZ - brush.Start.y) * seg.y) / segLenSq);
                                float nx = lookX - (brush.Start.x + seg.x * t);
                                float nz = lookZ - (brush.Start.y + seg.y * t);
                                dist = Mathf.Sqrt(nx * nx + nz * nz);
                            }

                            // Cells past liftOuter would get 0 from SmoothStep anyway; the test
                            // only skips the work.
                            if (dist <= liftOuter)
                            {
                                float lift = SmoothStep(liftOuter, liftInner, dist) * 1.45f;
                                int idx = rowIdx + i;
                                if (lift > brushLift[idx])
                                {
                                    brushLift[idx] = lift;
                                }
                            }
                        }
                    }
                }
            }

            // Feature shadow cast over the water band by walls and brushes.
            float[] featureShadowRaw = new float[totalCells];
            if (hasWaterMask)
            {
                // Each (faces[f], caps[f]) pair is a unit-length direction pointing into +Z with
                // an increasing tilt toward +X. faceWs weights the middle direction double, and
                // the three weights sum to 1.
                float[] faces = { 0f, 0.258819f, 0.5f };
                float[] caps = { 1.0f, 0.965926f, 0.866025f };
                float[] faceWs = { 0.25f, 0.5f, 0.25f };
                for (int j = 0; j < res; j++)
                {
                    int row = j * res;
                    for (int i = 0; i < res; i++)
                    {
                        int idx = row + i;
                        // Only cells with a smoothed water value above 0.01 are marched, so dry
                        // cells and the shore fringe left by blurring stay 0.
                        if (waterShoreSmooth[idx] <= 0.01f) continue;
                        float floorY = skyVal[idx];
                        float totalCoverage = 0f;
                        for (int f = 0; f < 3; f++)
                        {
                            float dirX = faces[f];
                            float dirZ = caps[f];
                            float faceAcc = 0f;
                            for (int s = 1; s <= 16; s++)
                            {
                                // Marches up to 16 steps of 1.05 world units (16.8 units in
                                // total), converting each to the nearest cell. The march stops at
                                // the grid edge and passes over obstacle cells.
                                float d = s * 1.05f;
                                int si = Mathf.RoundToInt(i + dirX * (d / cellSize));
                                int sj = Mathf.RoundToInt(j + dirZ * (d / cellSize));
                                if (si < 0 || si >= res || sj < 0 || sj >= res) break;
                                int sIdx = sj * res + si;
                                if (obsMask[sIdx]) continue;
                                // Occluder height is the cell's ray height plus any brush lift,
                                // measured from the water cell's own draped floor. Only rises
                                // above 0.35 cast shadow.
                                float occluderRel = lookH[sIdx] + brushLift[sIdx] - floorY;
                                if (occluderRel > 0.35f)
                                {
                                    // Rise over run, mapped from 0.08..0.8 to 0..1, times a
                                    // distance factor that is 1 up to 1.5 units and falls to a
                                    // 0.35 floor by 18. For example, 2 units high at 2.1 away
                                    // gives a slope of 0.952, which saturates to 1, and a distance
                                    // factor of 0.976.
                                    float angle = occluderRel / d;
                                    float distDecay = Mathf.Clamp01(1f - (d - 1.5f) / 16.5f);
                                    float cov = Mathf.Clamp01((angle - 0.08f) / 0.72f) * (0.35f + 0.65f * distDecay);
                                    if (cov > faceAcc) faceAcc = cov;
                                }
                            }
                            // The strongest hit per direction is weighted and summed. Because the
                            // weights sum to 1, the clamp below only guards rounding.
                            totalCoverage += faceAcc * faceWs[f];
                        }
                        featureShadowRaw[idx] = Mathf.Clamp01(totalCoverage);
                    }
                }
            }

            // Two 3x3 binomial blur passes of the feature shadow.
            float[] featureShadowTmp    = new float[totalCells];
            float[] featureShadowSmooth = new float[totalCells];
            // Two blur passes alternate between two arrays, so input and output are never the same
            // array.
            BinomialSmooth3x3(res, featureShadowRaw,  featureShadowTmp);
            BinomialSmooth3x3(res, featureShadowTmp,  featureShadowSmooth);

            // Pack into RGBA32: R = water depth band, G = contact occlusion,
            // B = normalized floor height, A = feature shadow.
            byte[] colors = new byte[totalCells * 4];
            for (int i = 0; i < totalCells; i++)
            {
                int ptr = i * 4;
                colors[ptr] = (byte)Mathf.Clamp(Mathf.RoundToInt(waterShoreSmooth[i] * 255f), 0, 255);
                colors[ptr + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(contactSmooth[i] * 255f), 0, 255);
                float heightNorm = Mathf.Clamp01((skyVal[i] - EnvFloorMinY) / EnvFloorSpanY);
                colors[ptr + 2] = (byte)Mathf.Clamp(Mathf.RoundToInt(heightNorm * 255f), 0, 255);
                colors[ptr + 3] = (byte)Mathf.Clamp(Mathf.RoundToInt(featureShadowSmooth[i] * 255f), 0, 255);
            }

            // Sized by the nav grid's resolution, not the fog grid, so its texels line up
            // one-to-one with nav cells.
            _envMapTex = new Texture2D(res, res, TextureFormat.RGBA32, false, true)
            {
                name = "RiftEnvMap_256_Static",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // LoadRawTextureData needs exactly res * res * 4 bytes. Apply with
            // makeNoLongerReadable = true uploads the data and drops the CPU copy, so this texture
            // cannot be rewritten later.
            _envMapTex.LoadRawTextureData(colors);
            _envMapTex.Apply(false, true);

            // 8. Bind to global Shader variables
            Shader.SetGlobalTexture(PropEnvMapTex, _envMapTex);
            // Uses the nav grid's own origin and span, which need not equal the fog grid's values
            // bound in Initialize.
            Shader.SetGlobalVector(PropEnvMapParams, new Vector4(
                minX,
                minZ,
                1f / grid.Span,
                1f
            ));

            // ================================================================
            // CANOPY DOUBLE SHADOW (_RiftCanopyMap, R8 →
            // RGBA32 when R8 unavailable). See BuildCanopyCoverageGrid for
            // coverage semantics.
            // ================================================================
            byte[] canopyPixels = BuildCanopyCoverageGrid(mapData, skyVal, obsMask, relH, winMaxZ);
            // Checked separately from the FoW format. The RGBA fallback puts coverage in R, sets A
            // to 255 and leaves G and B at 0.
            bool canopyUsesR8 = SystemInfo.SupportsTextureFormat(TextureFormat.R8);
            if (canopyUsesR8)
            {
                _canopyMapTex = new Texture2D(res, res, TextureFormat.R8, false, true)
                {
                    name = "RiftCanopyMap_256_Static",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                _canopyMapTex.LoadRawTextureData(canopyPixels);
            }
            else
            {
                var packed = new byte[totalCells * 4];
                for (int i = 0; i < totalCells; i++)
                {
                    int ptr = i * 4;
                    packed[ptr] = canopyPixels[i];
                    packed[ptr + 3] = 255;
                }
                _canopyMapTex = new Texture2D(res, res, TextureFormat.RGBA32, false, true)
                {
                    name = "RiftCanopyMap_256_Static",
                    filterMode = FilterMode.Bilinear,
                    wrapMode = TextureWrapMode.Clamp
                };
                _canopyMapTex.LoadRawTextureData(packed);
            }
            // Non-readable after upload, like the environment map.
            _canopyMapTex.Apply(false, true);
            Shader.SetGlobalTexture(PropCanopyMapTex, _canopyMapTex);
            Shader.SetGlobalVector(PropCanopyParams, new Vector4(minX, minZ, 1f / grid.Span, 1f));

            // The LUT uses no map data, yet it is rebuilt on every Initialize because
            // CleanupTexture destroyed the previous one.
            BuildStaticPainterlyLut();

            clearSw.Stop();
            // The timing covers the environment map, canopy map and LUT together.
            Debug.Log($"[Stage5D+6D] Built static {res}x{res} _RiftEnvMap RGBA32 + _RiftCanopyMap {(canopyUsesR8 ? "R8" : "RGBA32")} + 128x128 _RiftPainterlyLut in {clearSw.Elapsed.TotalMilliseconds:F2} ms (FoW format={(_fowUsesR8 ? "R8" : "RGBA32")}).");
        }

        /// <summary>
        /// Builds the tileable 128x128 RGBA32 painterly LUT with a box-filtered mip chain.
        /// R = broad strata noise, G = strata blended with rotated mottling noise,
        /// B and A = two independent fine noise layers.
        /// </summary>
        private void BuildStaticPainterlyLut()
        {
            // Four channels of 128x128 floats. They are built, normalised, and then
            // box-downsampled level by level into the mip chain.
            const int baseRes = 128;
            float[] rBase = new float[baseRes * baseRes];
            float[] gBase = new float[baseRes * baseRes];
            float[] aBase = new float[baseRes * baseRes];
            float[] bBase = new float[baseRes * baseRes];
            for (int y = 0; y < baseRes; y++)
            {
                // u and v are texel centres in 0..1. Every term below repeats after exactly one
                // unit in u and in v, which keeps the texture tileable.
                float v = (y + 0.5f) / baseRes;
                int row = y * baseRes;
                for (int x = 0; x < baseRes; x++)
                {
                    float u = (x + 0.5f) / baseRes;
                    int idx = row + x;
                    // Domain warp with whole-number frequencies in u and v: a full period of u or
                    // v shifts each sine or cosine argument by a whole turn, so the warp wraps
                    // seamlessly.
                    float curR = Mathf.Sin(2f * Mathf.PI * (2f * v + u)) * 0.03625f;
                    float curG = Mathf.Cos(2f * Mathf.PI * (2f * u - v)) * 0.03625f;
                    float worldX = u + curR;
                    float worldZ = v + curG;
                    float rawR = SamplePeriodicAxisNoise(worldX, worldZ, 16, 0f);
                    // G mixes R's 16-period noise with rotated noise that is warped the opposite
                    // way at 31% strength, so the two channels correlate without matching.
                    float rawG = SamplePeriodicRotatedNoise(u - curR * 0.31f, v - curG * 0.31f, 15, 34, 3f);
                    rBase[idx] = rawR;
                    gBase[idx] = rawR * 0.62f + rawG * 0.38f;
                    float curB = Mathf.Sin(2f * Mathf.PI * (v + 2f * u)) * 0.022f;
                    float curA = Mathf.Cos(2f * Mathf.PI * (2f * u - v)) * 0.022f;
                    // B and A share a period of 20 but use different seeds and opposite warp
                    // signs, so they come out as independent layers.
                    bBase[idx] = SamplePeriodicAxisNoise(u + curB, v + curA, 20, 7f);
                    aBase[idx] = SamplePeriodicAxisNoise(u - curB * 0.65f, v - curA * 0.65f, 20, 13f);
                }
            }
            // Each channel is remapped to the given mean and standard deviation so that the noise
            // contrast does not depend on the hash.
            NormalizeLutChannel(rBase, 0.506f, 0.215f);
            NormalizeLutChannel(gBase, 0.504f, 0.157f);
            NormalizeLutChannel(bBase, 0.5f, 0.218f);
            NormalizeLutChannel(aBase, 0.5f, 0.218f);

            // Mipmaps are requested but filled by hand below; Repeat wrap matches the tileable
            // content.
            _painterlyLutTex = new Texture2D(baseRes, baseRes, TextureFormat.RGBA32, true, true)
            {
                name = "RiftPainterlyLut_128_Static",
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Repeat,
                anisoLevel = 1
            };

            // A full mip chain for 128 texels has 8 levels, from 128 down to 1.
            int lutMipCount = _painterlyLutTex.mipmapCount;
            int mipRes = baseRes;
            float[] mr = rBase;
            float[] mg = gBase;
            float[] mb = bBase;
            float[] ma = aBase;
            for (int mip = 0; mip < lutMipCount; mip++)
            {
                int px = mipRes * mipRes;
                var packed = new byte[px * 4];
                for (int i = 0; i < px; i++)
                {
                    int ptr = i * 4;
                    packed[ptr] = (byte)Mathf.Clamp(Mathf.RoundToInt(mr[i] * 255f), 0, 255);
                    packed[ptr + 1] = (byte)Mathf.Clamp(Mathf.RoundToInt(mg[i] * 255f), 0, 255);
                    packed[ptr + 2] = (byte)Mathf.Clamp(Mathf.RoundToInt(mb[i] * 255f), 0, 255);
                    packed[ptr + 3] = (byte)Mathf.Clamp(Mathf.RoundToInt(ma[i] * 255f), 0, 255);
                }
                _painterlyLutTex.SetPixelData(packed, mip);

                // Stops after uploading the last level so no downsample is made for a level that
                // does not exist.
                if (mip + 1 >= lutMipCount)
                {
                    break;
                }
                int nextRes = Mathf.Max(1, mipRes >> 1);
                float[] rn = new float[nextRes * nextRes];
                float[] gn = new float[nextRes * nextRes];
                float[] bn = new float[nextRes * nextRes];
                float[] an = new float[nextRes * nextRes];
                // mipRes is always a power of two here, so the mask wraps indices. Odd source
                // indices such as 2k + 1 always stay below mipRes, so each output averages its own
                // 2x2 block, for example 0.2, 0.4, 0.6, 0.8 giving 0.5.
                int mask = mipRes - 1;
                for (int j = 0; j < nextRes; j++)
                {
                    int j0 = (j * 2) & mask;
                    int j1 = (j * 2 + 1) & mask;
                    int rowA = j0 * mipRes;
                    int rowB = j1 * mipRes;
                    int dst = j * nextRes;
                    for (int k = 0; k < nextRes; k++)
                    {
                        int i0 = (k * 2) & mask;
                        int i1 = (k * 2 + 1) & mask;
                        int a = rowA + i0;
                        int b = rowA + i1;
                        int c = rowB + i0;
                        int d = rowB + i1;
                        int out0 = dst + k;
                        rn[out0] = (mr[a] + mr[b] + mr[c] + mr[d]) * 0.25f;
                        gn[out0] = (mg[a] + mg[b] + mg[c] + mg[d]) * 0.25f;
                        bn[out0] = (mb[a] + mb[b] + mb[c] + mb[d]) * 0.25f;
                        an[out0] = (ma[a] + ma[b] + ma[c] + ma[d]) * 0.25f;
                    }
                }
                mipRes = nextRes;
                mr = rn;
                mg = gn;
                mb = bn;
                ma = an;
            }
            // updateMipmaps is false so Unity keeps the hand-built levels, and the texture becomes
            // non-readable.
            _painterlyLutTex.Apply(false, true);
            Shader.SetGlobalTexture(PropPainterlyLutTex, _painterlyLutTex);
        }

        /// <summary>
        /// Affine remap to a target mean and standard deviation, computed in double for accuracy
        /// over 16384 samples. With mean 0.45, std 0.1 and targets 0.5 / 0.2, a value of 0.55
        /// becomes 0.1 * 2 + 0.5 = 0.7. The final clamp can shift the resulting statistics
        /// slightly, and the 0.0001 floor keeps a constant channel from dividing by zero.
        /// </summary>
        private static void NormalizeLutChannel(float[] ch, float targetMean, float targetStd)
        {
            int n = ch.Length;
            double sum = 0d;
            for (int i = 0; i < n; i++)
            {
                sum += ch[i];
            }
            float mean = (float)(sum / n);
            double varSum = 0d;
            for (int i = 0; i < n; i++)
            {
                double dv = ch[i] - mean;
                varSum += dv * dv;
            }
            float meanStd = Mathf.Max(0.0001f, Mathf.Sqrt((float)(varSum / n)));
            float scale = targetStd / meanStd;
            for (int i = 0; i < n; i++)
            {
                ch[i] = Mathf.Clamp01((ch[i] - mean) * scale + targetMean);
            }
        }

        /// <summary>
        /// Deterministic hash from a float pair to 0..1: identical inputs always give identical
        /// outputs. The fractional parts taken at the start and end keep every intermediate value
        /// bounded.
        /// </summary>
        private static float PainterlyHash21Det(float px, float py)
        {
            float qx = px * 0.1031f;
            qx -= Mathf.Floor(qx);
            float qy = py * 0.1031f;
            qy -= Mathf.Floor(qy);

            float r3x = qx;
            float h = qx * (qy + 33.33f) + qy * (r3x + 33.33f) + r3x * (qx + 33.33f);
            qx += h;
            qy += h;
            r3x += h;
            float v = (qx + qy) * r3x;
            return v - Mathf.Floor(v);
        }

        /// <summary>
        /// Value noise with smoothstep-weighted bilinear blending of hashed lattice corners.
        /// Lattice indices wrap modulo period, so u = 1.03 with period 16 lands on the same cell as
        /// u = 0.03 and the noise tiles across the unit square.
        /// </summary>
        private static float SamplePeriodicAxisNoise(float u, float v, int period, float seed)
        {
            float base2Fx = u * period;
            float base2Fy = v * period;
            int ix0 = Mathf.FloorToInt(base2Fx);
            int iy0 = Mathf.FloorToInt(base2Fy);
            float tx = base2Fx - ix0;
            float ty = base2Fy - iy0;
            float wx = tx * tx * (3f - 2f * tx);
            float wy = ty * ty * (3f - 2f * ty);

            // Double modulo keeps indices non-negative: -1 with period 16 becomes 15.
            int pix0 = ((ix0 % period) + period) % period;
            int pix1 = (pix0 + 1) % period;
            int piy0 = ((iy0 % period) + period) % period;
            int piy1 = (piy0 + 1) % period;

            // The seed shifts the hash inputs by 17 * seed and 31 * seed, giving a different
            // pattern per seed; seed 0 adds nothing.
            float sx = seed * 17f;
            float sy = seed * 31f;

            float rXY00 = PainterlyHash21Det(pix0 + sx, piy0 + sy);
            float rXY10 = PainterlyHash21Det(pix1 + sx, piy0 + sy);
            float rXY01 = PainterlyHash21Det(pix0 + sx, piy1 + sy);
            float rXY11 = PainterlyHash21Det(pix1 + sx, piy1 + sy);

            return Mathf.Lerp(Mathf.Lerp(rXY00, rXY10, wx), Mathf.Lerp(rXY01, rXY11, wx), wy);
        }

        /// <summary>
        /// Rotates (u, v) by the integer matrix [[rotA, rotB], [-rotB, rotA]] and folds each
        /// lattice point (ix, iy) to one index, rotA * ix - rotB * iy, modulo rotA² + rotB² (1381
        /// for 15 and 34). Adding 1 to u moves the lattice by (rotA, -rotB), which changes that
        /// index by exactly rotA² + rotB², so the noise still tiles.
        /// </summary>
        private static float SamplePeriodicRotatedNoise(float u, float v, int rotA, int rotB, float seed)
        {
            int wUv = rotA * rotA + rotB * rotB;
            float ru = u * rotA + v * rotB;
            float rv = -u * rotB + v * rotA;

            int ix0 = Mathf.FloorToInt(ru);
            int iy0 = Mathf.FloorToInt(rv);
            float tx = ru - ix0;
            float ty = rv - iy0;
            float wx = tx * tx * (3f - 2f * tx);
            float wy = ty * ty * (3f - 2f * ty);

            int ax0 = ((rotA * ix0 - rotB * iy0) % wUv + wUv) % wUv;
            // Neighbour corners follow from the same formula: +1 in ix adds rotA, and +1 in iy
            // subtracts rotB.
            int ax1 = (ax0 + rotA) % wUv;
            int ay0 = ((ax0 - rotB) % wUv + wUv) % wUv;
            int ay1 = (ay0 + rotA) % wUv;

            float seedOffset = seed * 19.7f;

            // Each corner's hash takes its folded index and that index modulo 37, both shifted by
            // 19.7 * seed.
            float qx00 = ax0 + seedOffset, qy00 = (ax0 % 37) + seedOffset;
            float rXY00 = PainterlyHash21Det(qx00, qy00);

            float qx10 = ax1 + seedOffset, qy10 = (ax1 % 37) + seedOffset;
            float rXY10 = PainterlyHash21Det(qx10, qy10);

            float qx01 = ay0 + seedOffset, qy01 = (ay0 % 37) + seedOffset;
            float rXY01 = PainterlyHash21Det(qx01, qy01);

            float qx11 = ay1 + seedOffset, qy11 = (ay1 % 37) + seedOffset;
            float rXY11 = PainterlyHash21Det(qx11, qy11);

            return Mathf.Lerp(Mathf.Lerp(rXY00, rXY10, wx), Mathf.Lerp(rXY01, rXY11, wx), wy);
        }

        /// <summary>
        /// Canopy coverage (one byte per nav cell) for the arena nav grid:
        /// wall relief near walkable floor, masked away from the two corner
        /// bases, shaped by a central trunk/cross mask and faded around
        /// obstacles.
        /// </summary>
        public static byte[] BuildCanopyCoverageGrid(ArenaMapData mapData)
        {
            if (mapData == null || mapData.NavGrid == null || !mapData.NavGrid.IsValid)
            {
                // Returns an empty array, not null, for missing or invalid grids, so callers can
                // check Length.
                return Array.Empty<byte>();
            }

            var grid = mapData.NavGrid;
            int res = grid.Resolution;
            int totalCells = res * res;
            float cellSize = grid.CellSize;
            float diagDist = cellSize * Mathf.Sqrt(2f);
            float minX = grid.MinX;
            float minZ = grid.MinZ;

            float[] skyDist = new float[totalCells];
            float[] skyVal = new float[totalCells];
            for (int i = 0; i < totalCells; i++)
            {
                if (grid.Walkable[i] != 0)
                {
                    skyDist[i] = 0f;
                    skyVal[i] = grid.HeightY[i];
                }
                else
                {
                    skyDist[i] = 1000000f;
                    skyVal[i] = 0f;
                }
            }
            PropagateChamferValue(res, cellSize, diagDist, skyDist, skyVal);

            var floorY = skyVal;

            bool[] obsMask = new bool[totalCells];
            var obstacles = mapData.Obstacles;
            if (obstacles != null)
            {
                for (int o = 0; o < obstacles.Length; o++)
                {
                    var obs = obstacles[o];
                    float expandedRadius = obs.Radius + 1.25f;
                    float sqrRadius = expandedRadius * expandedRadius;
                    int minI = Mathf.Max(0, Mathf.FloorToInt((obs.Center.x - expandedRadius - minX) / cellSize));
                    int maxI = Mathf.Min(res - 1, Mathf.CeilToInt((obs.Center.x + expandedRadius - minX) / cellSize));
                    int minJ = Mathf.Max(0, Mathf.FloorToInt((obs.Center.y - expandedRadius - minZ) / cellSize));
                    int maxJ = Mathf.Min(res - 1, Mathf.CeilToInt((obs.Center.y + expandedRadius - minZ) / cellSize));

                    for (int j = minJ; j <= maxJ; j++)
                    {
                        float lookZ = minZ + (j + 0.5f) * cellSize;
                        float dz = lookZ - obs.Center.y;
                        for (int i = minI; i <= maxI; i++)
                        {
                            float lookX = minX + (i + 0.5f) * cellSize;
                            float dx = lookX - obs.Center.x;
                            if (dx * dx + dz * dz <= sqrRadius)
                            {
                                obsMask[j * res + i] = true;
                            }
                        }
                    }
                }
            }

            float[] relH = new float[totalCells];
            for (int j = 0; j < res; j++)
            {
                float lookZ = minZ + (j + 0.5f) * cellSize;
                bool isOOB = Mathf.Abs(lookZ) > 114.2f;
                int row = j * res;
                for (int i = 0; i < res; i++)
                {
                    int idx = row + i;
                    float lookX = minX + (i + 0.5f) * cellSize;
                    bool isWalkable = grid.Walkable[idx] != 0;
                    if (!isWalkable && !obsMask[idx] && !isOOB && Mathf.Abs(lookX) <= 114.2f)
                    {
                        float wallTopY = mapData.NavGrid.WallTopY != null && mapData.NavGrid.WallTopY.Length == totalCells
                            ? Mathf.Max(mapData.NavGrid.WallTopY[idx], grid.HeightY[idx])
                            : grid.HeightY[idx];
                        float rh = wallTopY - floorY[idx];
                        if (rh > 0f)
                        {
                            relH[idx] = rh;
                        }
                    }
                }
            }

            float[] winMaxX = new float[totalCells];
            float[] winMaxZ = new float[totalCells];
            for (int j = 0; j < res; j++)
            {
                int row = j * res;
                for (int i = 0; i < res; i++)
                {
                    float maxInWindow = 0f;
                    int iStart = Mathf.Max(0, i - 3);
                    int iEnd = Mathf.Min(res - 1, i + 3);
                    for (int k = iStart; k <= iEnd; k++)
                    {
                        float val = relH[row + k];
                        if (val > maxInWindow) maxInWindow = val;
                    }
                    winMaxX[row + i] = maxInWindow;
                }
            }
            for (int j = 0; j < res; j++)
            {
                int jStart = Mathf.Max(0, j - 3);
                int jEnd = Mathf.Min(res - 1, j + 3);
                int row = j * res;
                for (int i = 0; i < res; i++)
                {
                    float maxInWindow = 0f;
                    for (int k = jStart; k <= jEnd; k++)
                    {
                        float val = winMaxX[k * res + i];
                        if (val > maxInWindow) maxInWindow = val;
                    }
                    winMaxZ[row + i] = maxInWindow;
                }
            }

            return BuildCanopyCoverageGrid(mapData, floorY, obsMask, relH, winMaxZ);
        }

        /// <summary>
        /// Returns one byte per nav cell. Coverage is spread from tall wall cells by a
        /// value-carrying Chamfer transform, shaped by two corner masks and a centre/diagonal mask,
        /// faded near obstacles, blurred twice and quantised.
        /// </summary>
        private static byte[] BuildCanopyCoverageGrid(
            ArenaMapData mapData,
            float[] floorY,
            bool[] obsMask,
            float[] relH,
            float[] lookH)
        {
            var grid = mapData.NavGrid;
            int res = grid.Resolution;
            int totalCells = res * res;
            float cellSize = grid.CellSize;
            float diagDist = cellSize * Mathf.Sqrt(2f);
            float minX = grid.MinX;
            float minZ = grid.MinZ;
            bool hasWaterMask = grid.IsWater != null && grid.IsWater.Length == totalCells;

            float[] mainMask = new float[totalCells];
            float[] windMask = new float[totalCells];
            float[] relLift = new float[totalCells];
            float[] obsSkip = new float[totalCells];

            for (int j = 0; j < res; j++)
            {
                float lookZ = minZ + (j + 0.5f) * cellSize;
                bool isOOB = Mathf.Abs(lookZ) > 114.2f;
                int row = j * res;
                for (int i = 0; i < res; i++)
                {
                    int idx = row + i;
                    float lookX = minX + (i + 0.5f) * cellSize;
                    // Top-left corner mask: the product is near 1 where x + z < -120, x < -54 and
                    // z < -54. It is max-combined with a disc around (-112, -112) that is full
                    // inside 62 units and gone at 72.
                    float xAlign = SmoothStep(-108f, -120f, lookX + lookZ)
                        * SmoothStep(-44f, -54f, lookX)
                        * SmoothStep(-44f, -54f, lookZ);
                    float tlx = lookX - (-112f), tlz = lookZ - (-112f);
                    float tlDist = Mathf.Sqrt(tlx * tlx + tlz * tlz);
                    float tlMask = SmoothStep(72f, 62f, tlDist);
                    float tl = Mathf.Max(xAlign, tlMask);
                    // Mirror of the top-left masks around (112, 112).
                    float xAlignInv = SmoothStep(108f, 120f, lookX + lookZ)
                        * SmoothStep(44f, 54f, lookX)
                        * SmoothStep(44f, 54f, lookZ);
                    float brx = lookX - 112f, brz = lookZ - 112f;
                    float brDist = Mathf.Sqrt(brx * brx + brz * brz);
                    float brMask = SmoothStep(72f, 62f, brDist);
                    float br = Mathf.Max(xAlignInv, brMask);
                    // Coverage allowed outside both corners: 0 at (-112, -112), 1 at the origin,
                    // where all four corner terms are 0.
                    float maskBase = Mathf.Clamp01(1f - Mathf.Max(tl, br));
                    mainMask[idx] = maskBase;

                    // Central trunk falloff, cut by a cross band along the diagonal.
                    float trunkR = 7.6f;
                    float rootR = 11.2f;
                    float trunkDist = Mathf.Sqrt(lookX * lookX + lookZ * lookZ);
                    float trunkMask = SmoothStep(trunkR, rootR, trunkDist);
                    float crossWide = Mathf.Sqrt(2f) * 0.5f;
                    // crossDist is the perpendicular distance to the x = z diagonal. Cells within
                    // 4.8 of that line and with alongDist under 28 are fully cleared. For example,
                    // (20, 20) gets windMask 0, while (40, -40) is 56.6 off the line and keeps 1.
                    float crossDist = Mathf.Abs(lookX - lookZ) * crossWide;
                    float alongDist = Mathf.Abs(lookX + lookZ) * 0.5f;
                    float crossTaper = SmoothStep(7.2f, 4.8f, crossDist);
                    float alongTaper = SmoothStep(36f, 28f, alongDist);
                    windMask[idx] = trunkMask * Mathf.Clamp01(1f - crossTaper * alongTaper);

                    // Canopy sources are wall cells outside obstacles and out-of-bounds areas
                    // where the corner mask exceeds 0.25, with relief of at least 1.45 or a window
                    // max of at least 2.05. These thresholds are stricter than the contact
                    // sources'.
                    if (grid.Walkable[idx] == 0
                        && !obsMask[idx]
                        && !isOOB
                        && Mathf.Abs(lookX) <= 114.2f
                        && maskBase > 0.25f
                        && (relH[idx] >= 1.45f || lookH[idx] >= 2.05f))
                    {
                        obsSkip[idx] = 0f;
                        relLift[idx] = Mathf.Max(relH[idx], lookH[idx] * 0.85f);
                    }
                    else
                    {
                        obsSkip[idx] = 1000000f;
                        relLift[idx] = 0f;
                    }
                }
            }

            // Reuses obsSkip as the distance field, so afterwards it holds each cell's distance to
            // the nearest canopy source, and relLift holds that source's lift.
            PropagateChamferValue(res, cellSize, diagDist, obsSkip, relLift);

            float[] canopyRaw = new float[totalCells];
            for (int i = 0; i < totalCells; i++)
            {
                if (hasWaterMask && grid.IsWater[i] != 0)
                {
                    continue;
                }
                float cMask = mainMask[i] * windMask[i];
                if (cMask <= 0.001f)
                {
                    continue;
                }
                // Taller sources reach further: the fade end grows from 7.6 at lift 1.45 to a cap
                // of 9. With lift 2 and a distance of 5, the fade end is 7.886, SmoothStep gives
                // 0.539, and the relief scale is clamped up to 0.64, giving 0.345 * cMask.
                float obsFade = Mathf.Clamp(7.6f + (relLift[i] - 1.45f) * 0.52f, 7.6f, 9f);
                if (obsSkip[i] >= obsFade)
                {
                    continue;
                }
                // Lift maps from 1.1..3.2 to 0..1 but is clamped to at least 0.64, so any
                // qualifying source gives noticeable coverage.
                float strictReliefScale = Mathf.Clamp((relLift[i] - 1.1f) / 2.1f, 0.64f, 1f);
                canopyRaw[i] = SmoothStep(obsFade, 2.4f, obsSkip[i]) * strictReliefScale * cMask;
            }

            var obstacles = mapData.Obstacles;
            if (obstacles != null)
            {
                for (int o = 0; o < obstacles.Length; o++)
                {
                    var obs = obstacles[o];
                    // Clear the canopy around each obstacle with a radial fade.
                    float punchR = obs.Radius + 1.5f;
                    float punchInner = obs.Radius * 0.75f;
                    int minI = Mathf.Max(0, Mathf.FloorToInt((obs.Center.x - punchR - minX) / cellSize));
                    int maxI = Mathf.Min(res - 1, Mathf.CeilToInt((obs.Center.x + punchR - minX) / cellSize));
                    int minJ = Mathf.Max(0, Mathf.FloorToInt((obs.Center.y - punchR - minZ) / cellSize));
                    int maxJ = Mathf.Min(res - 1, Mathf.CeilToInt((obs.Center.y + punchR - minZ) / cellSize));

                    for (int j = minJ; j <= maxJ; j++)
                    {
                        float lookZ = minZ + (j + 0.5f) * cellSize;
                        float dz = lookZ - obs.Center.y;
                        int row = j * res;
                        for (int i = minI; i <= maxI; i++)
                        {
                            float lookX = minX + (i + 0.5f) * cellSize;
                            float dx = lookX - obs.Center.x;
                            float dist = Mathf.Sqrt(dx * dx + dz * dz);
                            if (dist < punchR)
                            {
                                canopyRaw[row + i] *= SmoothStep(punchInner, punchR, dist);
                            }
                        }
                    }
                }
            }

            float[] canopyTmp = new float[totalCells];
            float[] canopySmooth = new float[totalCells];
            // Blurs ping-pong between two arrays, so no pass reads and writes the same one.
            BinomialSmooth3x3(res, canopyRaw, canopyTmp);
            BinomialSmooth3x3(res, canopyTmp, canopySmooth);

            var pixels = new byte[totalCells];
            for (int i = 0; i < totalCells; i++)
            {
                // Multiplying by windMask again re-clears the trunk and diagonal cells that the
                // blurs spread coverage into. Water, masked-out corners and values below 0.004
                // (about one 8-bit step) are written as 0.
                float combined = canopySmooth[i] * windMask[i];
                if ((hasWaterMask && grid.IsWater[i] != 0) || mainMask[i] <= 0.001f || combined < 0.004f)
                {
                    pixels[i] = 0;
                    continue;
                }
                pixels[i] = (byte)Mathf.Clamp(Mathf.RoundToInt(combined * 255f), 0, 255);
            }
            return pixels;
        }

        /// <summary>Hermite smoothstep on x in [edge0, edge1] (matches HLSL convention).</summary>
        private static float SmoothStep(float edge0, float edge1, float x)
        {
            // Calls such as SmoothStep(outer, inner, d) pass edge0 > edge1, which turns this into
            // a falloff: 1 when d is at or inside inner, 0 when d is at or past outer.
            float t = Mathf.Clamp01((x - edge0) / (edge1 - edge0));
            return t * t * (3f - 2f * t);
        }

        /// <summary>
        /// 2-pass 8-neighbour Chamfer distance transform that also carries
        /// the value of the nearest source cell along with the distance.
        /// </summary>
        private static void PropagateChamferValue(
            int n,
            float cs,
            float diag,
            float[] dist,
            float[] val)
        {
            // Forward pass (top-left to bottom-right)
            for (int j = 0; j < n; j++)
            {
                int row = j * n;
                // prevRow is negative on the first row, but it is read only under j > 0.
                int prevRow = (j - 1) * n;
                for (int i = 0; i < n; i++)
                {
                    int idx = row + i;
                    float minDist = dist[idx];
                    float minVal = val[idx];

                    // West neighbor (i-1, j)
                    if (i > 0)
                    {
                        float altDist = dist[idx - 1] + cs;
                        if (altDist < minDist)
                        {
                            minDist = altDist;
                            minVal = val[idx - 1];
                        }
                    }

                    if (j > 0)
                    {
                        // North neighbor (i, j-1)
                        float altDist = dist[prevRow + i] + cs;
                        if (altDist < minDist)
                        {
                            minDist = altDist;
                            minVal = val[prevRow + i];
                        }

                        // North-West neighbor (i-1, j-1)
                        if (i > 0)
                        {
                            altDist = dist[prevRow + i - 1] + diag;
                            if (altDist < minDist)
                            {
                                minDist = altDist;
                                minVal = val[prevRow + i - 1];
                            }
                        }

                        // North-East neighbor (i+1, j-1)
                        if (i < n - 1)
                        {
                            altDist = dist[prevRow + i + 1] + diag;
                            if (altDist < minDist)
                            {
                                minDist = altDist;
                                minVal = val[prevRow + i + 1];
                            }
                        }
                    }

                    dist[idx] = minDist;
                    val[idx] = minVal;
                }
            }

            // Backward pass (bottom-right to top-left)
            for (int j = n - 1; j >= 0; j--)
            {
                int row = j * n;
                // nextRow points past the array on the last row, but it is read only under j < n -
                // 1.
                int nextRow = (j + 1) * n;
                for (int i = n - 1; i >= 0; i--)
                {
                    int idx = row + i;
                    float minDist = dist[idx];
                    float minVal = val[idx];

                    // East neighbor (i+1, j)
                    if (i < n - 1)
                    {
                        float altDist = dist[idx + 1] + cs;
                        if (altDist < minDist)
                        {
                            minDist = altDist;
                            minVal = val[idx + 1];
                        }
                    }

                    if (j < n - 1)
                    {
                        // South neighbor (i, j+1)
                        float altDist = dist[nextRow + i] + cs;
                        if (altDist < minDist)
                        {
                            minDist = altDist;
                            minVal = val[nextRow + i];
                        }

                        // South-East neighbor (i+1, j+1)
                        if (i < n - 1)
                        {
                            altDist = dist[nextRow + i + 1] + diag;
                            if (altDist < minDist)
                            {
                                minDist = altDist;
                                minVal = val[nextRow + i + 1];
                            }
                        }

                        // South-West neighbor (i-1, j+1)
                        if (i > 0)
                        {
                            altDist = dist[nextRow + i - 1] + diag;
                            if (altDist < minDist)
                            {
                                minDist = altDist;
                                minVal = val[nextRow + i - 1];
                            }
                        }
                    }

                    dist[idx] = minDist;
                    val[idx] = minVal;
                }
            }
        }

        /// <summary>
        /// Distance-only 8-neighbour Chamfer (distance values, no payload min).
        /// Used for the water depth band.
        /// </summary>
        private static void PropagateChamferDistOnly(int n, float cs, float diag, float[] dist)
        {
            for (int j = 0; j < n; j++)
            {
                int row = j * n;
                int prevRow = (j - 1) * n;
                for (int i = 0; i < n; i++)
                {
                    int idx = row + i;
                    float d = dist[idx];
                    if (i > 0) d = Mathf.Min(d, dist[idx - 1] + cs);
                    if (j > 0)
                    {
                        d = Mathf.Min(d, dist[prevRow + i] + cs);
                        if (i > 0)       d = Mathf.Min(d, dist[prevRow + i - 1] + diag);
                        if (i < n - 1)   d = Mathf.Min(d, dist[prevRow + i + 1] + diag);
                    }
                    dist[idx] = d;
                }
            }
            for (int j = n - 1; j >= 0; j--)
            {
                int row = j * n;
                int nextRow = (j + 1) * n;
                for (int i = n - 1; i >= 0; i--)
                {
                    int idx = row + i;
                    float d = dist[idx];
                    if (i < n - 1) d = Mathf.Min(d, dist[idx + 1] + cs);
                    if (j < n - 1)
                    {
                        d = Mathf.Min(d, dist[nextRow + i] + cs);
                        if (i < n - 1)   d = Mathf.Min(d, dist[nextRow + i + 1] + diag);
                        if (i > 0)       d = Mathf.Min(d, dist[nextRow + i - 1] + diag);
                    }
                    dist[idx] = d;
                }
            }
        }

        /// <summary>
        /// 3x3 binomial blur [1,2,1;2,4,2;1,2,1]/16 with edge clamp.
        /// </summary>
        private static void BinomialSmooth3x3(int n, float[] src, float[] dst)
        {
            for (int j = 0; j < n; j++)
            {
                int jm = j > 0 ? (j - 1) * n : 0;
                int jc = j * n;
                int jp = j < n - 1 ? (j + 1) * n : (n - 1) * n;
                for (int i = 0; i < n; i++)
                {
                    int im = i > 0 ? i - 1 : 0;
                    int ip = i < n - 1 ? i + 1 : n - 1;
                    dst[jc + i] = (src[jm + im] + 2f * src[jm + i] + src[jm + ip]
                                  + 2f * src[jc + im] + 4f * src[jc + i] + 2f * src[jc + ip]
                                  + src[jp + im] + 2f * src[jp + i] + src[jp + ip]) * 0.0625f;
                }
            }
        }

        public void ForceUpdateNow(Vector2 viewerPosXZ)
        {
            // Does nothing until Initialize has succeeded. It leaves _updateAccum untouched, so
            // the next Update may run another pass soon after.
            if (!_enabled || Fog == null) return;
            // Passes an elapsed time of 2 s instead of real frame time, then uploads and updates
            // the tint at once.
            Fog.UpdateVision(viewerPosXZ, 2f);
            UploadTexture();
            UpdateBrushFade(Fog.LastViewerBrush);
        }

        public void ResetForNewRun()
        {
            if (Fog == null)
            {
                return;
            }
            // Clears the fog state, then reseeds it from the player's position so the texture does
            // not stay fully cleared until the next Update.
            Fog.ResetAll();
            if (_player != null)
            {
                Fog.UpdateVision(new Vector2(_player.position.x, _player.position.z), 1f);
                UploadTexture();
            }
            // Runs even with no player, so the tint is brought in line with whatever brush Fog now
            // reports.
            UpdateBrushFade(PlayerBrushId);
        }

        private void Update()
        {
            // Stays idle until Initialize succeeds and while the player transform is missing or
            // destroyed.
            if (!_enabled || Fog == null || _player == null) return;

            float dt = Time.deltaTime;
            // Zero-length frames, such as a paused time scale, neither accumulate time nor trigger
            // a pass.
            if (dt <= 0f) return;

            _updateAccum += dt;
            Vector2 viewerPosXZ = new Vector2(_player.position.x, _player.position.z);
            // Fog's brush from its previous vision pass is compared with the brush currently
            // tinted; any mismatch forces a pass now instead of waiting for the 0.05 s interval.
            bool brushChanged = Fog.LastViewerBrush != _lastDimmedBrush;

            if (_updateAccum >= UpdateInterval || brushChanged)
            {
                // The real accumulated time is passed on: at 30 fps, two frames add up to 0.0667
                // s, which crosses the interval and is handed to UpdateVision as is.
                float elapsed = _updateAccum;
                _updateAccum = 0f;
                Fog.UpdateVision(viewerPosXZ, elapsed);
                UploadTexture();
                UpdateBrushFade(Fog.LastViewerBrush);
            }
        }

        /// <summary>
        /// Copies the fog's current bytes to the GPU. In the R8 path, DisplayAlpha must hold
        /// exactly texSize * texSize bytes for LoadRawTextureData to accept it.
        /// </summary>
        private void UploadTexture()
        {
            if (_fowTex == null || Fog == null) return;
            byte[] px = Fog.DisplayAlpha;
            if (_fowUsesR8)
            {
                _fowTex.LoadRawTextureData(px);
            }
            else if (_rgbaFallbackBuffer != null)
            {
                int N = px.Length;
                // Writes only the R byte of each RGBA texel; the rest of the staging buffer is
                // never changed.
                for (int i = 0; i < N; i++) _rgbaFallbackBuffer[i * 4] = px[i];
                _fowTex.LoadRawTextureData(_rgbaFallbackBuffer);
            }
            // Unlike the static maps, this texture is left readable, so it can be reloaded on
            // every pass.
            _fowTex.Apply(false, false);
        }

        /// <summary>
        /// Looks only at direct children of brushesRoot. It reads the second '_'-separated part of
        /// each name as the id, so Brush_3 and Brush_3_Left both map to 3, while names with no
        /// second part, id 0, non-numbers or values above 255 are skipped. Inactive child renderers
        /// are included.
        /// </summary>
        private void CacheBrushRenderers(Transform brushesRoot)
        {
            _brushRenderers.Clear();
            if (brushesRoot == null) return;

            for (int i = 0; i < brushesRoot.childCount; i++)
            {
                Transform child = brushesRoot.GetChild(i);
                string[] parts = child.name.Split('_');
                if (parts.Length >= 2 && byte.TryParse(parts[1], out byte brushId) && brushId > 0)
                {
                    Renderer[] renderers = child.GetComponentsInChildren<Renderer>(true);
                    if (!_brushRenderers.TryGetValue(brushId, out var list))
                    {
                        list = new List<Renderer>(renderers.Length);
                        _brushRenderers[brushId] = list;
                    }
                    list.AddRange(renderers);
                }
            }
        }

        /// <summary>
        /// Does nothing when the id has not changed. Otherwise it removes the property block from
        /// the previous brush's renderers and applies a fixed _BaseColor tint to the new brush's
        /// renderers.
        /// </summary>
        private void UpdateBrushFade(byte activeBrushId)
        {
            if (activeBrushId == _lastDimmedBrush) return;

            if (_mpb == null) _mpb = new MaterialPropertyBlock();

            // Restore previous brush renderers to their material color
            if (_lastDimmedBrush > 0 && _brushRenderers.TryGetValue(_lastDimmedBrush, out var prevList))
            {
                for (int i = 0; i < prevList.Count; i++)
                {
                    if (prevList[i] != null)
                    {
                        // Passing null removes the whole property block, not just the tint.
                        prevList[i].SetPropertyBlock(null);
                    }
                }
            }

            // Tint newly active brush sub-structures
            if (activeBrushId > 0 && _brushRenderers.TryGetValue(activeBrushId, out var currList))
            {
                _mpb.Clear();
                _mpb.SetColor(PropBaseColor, new Color(0.54f, 0.70f, 0.72f, 1.00f));
                for (int i = 0; i < currList.Count; i++)
                {
                    // Renderers destroyed since caching compare equal to null under Unity's
                    // overloaded operator and are skipped.
                    if (currList[i] != null)
                    {
                        currList[i].SetPropertyBlock(_mpb);
                    }
                }
            }

            // Recorded even when the id has no cached renderers, so Update's brush-change check
            // still settles.
            _lastDimmedBrush = activeBrushId;
        }

        /// <summary>
        /// Destroy is used in play mode and DestroyImmediate otherwise, since deferred Destroy is
        /// not allowed outside play mode. Each field is nulled so UploadTexture and later cleanups
        /// treat it as gone.
        /// </summary>
        private void CleanupTexture()
        {
            if (_fowTex != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_fowTex);
                }
                else
                {
                    DestroyImmediate(_fowTex);
                }
                _fowTex = null;
            }
            if (_envMapTex != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_envMapTex);
                }
                else
                {
                    DestroyImmediate(_envMapTex);
                }
                _envMapTex = null;
            }
            if (_canopyMapTex != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_canopyMapTex);
                }
                else
                {
                    DestroyImmediate(_canopyMapTex);
                }
                _canopyMapTex = null;
            }
            if (_painterlyLutTex != null)
            {
                if (Application.isPlaying)
                {
                    Destroy(_painterlyLutTex);
                }
                else
                {
                    DestroyImmediate(_painterlyLutTex);
                }
                _painterlyLutTex = null;
            }
        }

        private void OnDestroy()
        {
            // The parameter vectors are zeroed before the textures are destroyed.
            Shader.SetGlobalVector(PropFowParams, Vector4.zero);
            Shader.SetGlobalVector(PropEnvMapParams, Vector4.zero);
            Shader.SetGlobalVector(PropCanopyParams, Vector4.zero);
            CleanupTexture();
        }
    }
}

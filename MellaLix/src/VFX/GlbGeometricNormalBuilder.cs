/*
 * Rebuilds vertex normals on runtime copies of readable meshes whose normal stream is missing or
 * mostly zero, NaN or infinite, and swaps those copies into skinned mesh renderers and mesh
 * filters. The hierarchy, scene and single-renderer entry points first remember each renderer's
 * original mesh, then call GetOrBuildNormalMesh. That method clones the source, fills its normals
 * according to the mode, can also pack smoothed normals into tangents for outlines, and caches the
 * clone. The main algorithm sums angle-weighted face normals per vertex, buckets triangle corners
 * by quantized position, and merges neighbours that lie within the crease angle. Static
 * dictionaries shared by every call hold the cache, stats, originals and built-mesh ids; clearing,
 * eviction and pruning keep them in step, and a domain-reload hook resets them.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using UnityEngine;
using UnityEngine.Rendering;
namespace MellaLix.VFX
{
    /// <summary>
    /// Reconstructs vertex normals for meshes whose topology is intact but whose
    /// normal stream came out as NaN / zero (common on GLB/glTF imports via
    /// GLTFast and some third-party path-traced exports). Pure RuntimeMesh path —
    /// no shader, pipeline, or asset mutation.
    /// </summary>
    [Serializable]
    public struct NormalBuildStats
    {
        /// <summary>
        /// Filled by GetOrBuildNormalMesh. When the source is null or unreadable, or no work is
        /// needed, only meshName, mode and creaseAngleDeg are set. mode holds the enum's ToString
        /// text, and creaseAngleDeg is the requested value before clamping.
        /// </summary>
        public string meshName;
        public string mode;
        public float creaseAngleDeg;
        public int vertexCount;
        public int triangleCount;
        public int subMeshCount;
        public bool sourceHadNormalAttribute;
        /// <summary>
        /// Counts source normals whose squared length is finite and above 1e-4, meaning a length
        /// above 0.01.
        /// </summary>
        public int sourceValidNormalCount;
        /// <summary>
        /// Counts output normals whose squared length lies strictly between 0.98 and 1.02, roughly
        /// unit length. All others go to outputZeroOrNanCount.
        /// </summary>
        public int outputValidNormalCount;
        public int outputZeroOrNanCount;
        public float minNormalLength;
        public float maxNormalLength;
        /// <summary>
        /// The counters from here to fallbackUpVertices come from
        /// ComputeCreaseAngleWeightedNormals. In NaiveRecalculateNormals mode only
        /// fallbackUpVertices is set.
        /// </summary>
        public int weldedSeamVertices;
        public int preservedHardEdgeVertices;
        public int backToBackRejectedPairs;
        public int degenerateTriangles;
        public int fallbackUpVertices;
        public long sourceMeshRuntimeBytes;
        public long clonedMeshRuntimeBytes;
        /// <summary>
        /// Three 4-byte floats per vertex. For example, 1000 vertices give 12000 bytes.
        /// </summary>
        public long normalStreamExactBytes;
        /// <summary>GC.GetTotalMemory(false) delta. Noisy; prefer Profiler/session tools for regressions.</summary>
        public long managedAllocDeltaBytes;
        /// <summary>
        /// Zeroed on a cache hit, together with managedAllocDeltaBytes.
        /// </summary>
        public double buildTimeMs;
        public bool cacheHit;
    }

    public static class GlbGeometricNormalBuilder
    {
        /// <summary>
        /// Quantized position plus submesh group. Two corners share a key only when each
        /// coordinate, multiplied by 1/weldEpsilon and rounded, gives the same integer and the
        /// group matches.
        /// </summary>
        private struct SpatialVertexKey : IEquatable<SpatialVertexKey>
        {
            public int SubMesh;
            public int X, Y, Z;
            public bool Equals(SpatialVertexKey other) => SubMesh == other.SubMesh && X == other.X && Y == other.Y && Z == other.Z;
            public override bool Equals(object obj) => obj is SpatialVertexKey other && Equals(other);

            /// <summary>
            /// Multiply-xor mixing of the four fields. Keys that are equal always produce the same
            /// hash.
            /// </summary>
            public override int GetHashCode() => ((SubMesh * 397 ^ X) * 397 ^ Y) * 397 ^ Z;
        }

        /// <summary>
        /// Identifies one cached clone. weldEpsilon is not part of the key, so calls that differ
        /// only in epsilon share one entry.
        /// </summary>
        private struct CacheKey : IEquatable<CacheKey>
        {
            public EntityId SourceEntityId;
            public GlbNormalReconstructionMode Mode;
            /// <summary>
            /// The crease angle, clamped to 0–180, then multiplied by 10 and rounded. For example,
            /// 60 and 60.04 both give 600, so they share one clone, and 200 clamps to 1800.
            /// </summary>
            public int CreaseTenthsDeg;
            public bool RespectSubmeshes;
            public bool IncludeOutlineTangents;
            public bool Equals(CacheKey other) => SourceEntityId == other.SourceEntityId && Mode == other.Mode
                && CreaseTenthsDeg == other.CreaseTenthsDeg && RespectSubmeshes == other.RespectSubmeshes
                && IncludeOutlineTangents == other.IncludeOutlineTangents;
            public override bool Equals(object obj) => obj is CacheKey other && Equals(other);

            public override int GetHashCode() => (((SourceEntityId.GetHashCode() * 397 ^ (int)Mode) * 397 ^ CreaseTenthsDeg) * 397
                ^ (RespectSubmeshes ? 1 : 0)) * 397 ^ (IncludeOutlineTangents ? 2 : 0);
        }

        /// <summary>
        /// These three defaults are read by ApplyToHierarchyIfEnabled and
        /// EnsureCharacterOutlineNormals. ResetOnDomainReload restores them.
        /// </summary>
        public static bool RuntimeEnabled = true;
        public static GlbNormalReconstructionMode DefaultMode = GlbNormalReconstructionMode.CreaseAngleWeighted;
        public static float DefaultCreaseAngleDeg = 60f;

        /// <summary>
        /// Owns the cloned meshes. Only ClearCache and EvictSourceMesh destroy them. CachedStats
        /// always receives the same keys on insert and removal.
        /// </summary>
        private static readonly Dictionary<CacheKey, Mesh> CachedMeshes = new Dictionary<CacheKey, Mesh>(64);
        private static readonly Dictionary<CacheKey, NormalBuildStats> CachedStats = new Dictionary<CacheKey, NormalBuildStats>(64);
        /// <summary>
        /// Maps a renderer id to the mesh it showed before any clone was assigned. Rebuilds
        /// therefore start from that mesh and never from a previous clone.
        /// </summary>
        private static readonly Dictionary<EntityId, Mesh> OriginalMeshByRendererId = new Dictionary<EntityId, Mesh>(128);
        /// <summary>Weak lifecycle hooks; entries are pruned when the renderer or original mesh is destroyed.</summary>
        private static readonly Dictionary<EntityId, Component> TrackedRendererById = new Dictionary<EntityId, Component>(128);
        /// <summary>
        /// Ids of every clone made here. ResolveAndTrackOriginalMesh uses them to tell that a
        /// renderer is showing one of its own outputs rather than a new import.
        /// </summary>
        private static readonly HashSet<EntityId> BuiltMeshIds = new HashSet<EntityId>(64);

        /// <summary>
        /// Live number of cached rebuilt meshes, not a cumulative build counter.
        /// Renderer lifecycle and character replacement operations can change this value.
        /// </summary>
        public static int CachedUniqueMeshCount => CachedMeshes.Count;
        /// <summary>
        /// Counts entries in the originals map, not in the component map.
        /// </summary>
        public static int TrackedRendererCount => OriginalMeshByRendererId.Count;

        public static bool IsRendererTracked(Component rendererOrMeshFilter)
            => rendererOrMeshFilter != null && OriginalMeshByRendererId.ContainsKey(rendererOrMeshFilter.GetEntityId());

        public static bool IsBuiltMesh(Mesh mesh) => mesh != null && BuiltMeshIds.Contains(mesh.GetEntityId());

        /// <summary>
        /// Runs at SubsystemRegistration, before any scene loads. Static state left over from a
        /// previous play session, for example when domain reload is disabled, is cleared before
        /// use.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetOnDomainReload()
        {
            ClearCache();
            RuntimeEnabled = true;
            DefaultMode = GlbNormalReconstructionMode.CreaseAngleWeighted;
            DefaultCreaseAngleDeg = 60f;
        }

        /// <summary>
        /// Destroys every cached clone: Destroy in play mode, DestroyImmediate in edit mode, where
        /// Destroy is not allowed. It then empties all five collections. Renderer assignments are
        /// left as they are.
        /// </summary>
        public static void ClearCache()
        {
            foreach (var kv in CachedMeshes)
            {
                if (kv.Value != null)
                {
                    if (Application.isPlaying) UnityEngine.Object.Destroy(kv.Value);
                    else UnityEngine.Object.DestroyImmediate(kv.Value);
                }
            }
            CachedMeshes.Clear();
            CachedStats.Clear();
            OriginalMeshByRendererId.Clear();
            TrackedRendererById.Clear();
            BuiltMeshIds.Clear();
        }

        /// <summary>
        /// Returns the mesh to build from and records it as this renderer's original. If a live
        /// original is already stored and the renderer shows either that original or one of the
        /// clones, the stored original is returned. Example: a renderer first seen with mesh M and
        /// later showing the clone of M still resolves to M. Any other current mesh replaces the
        /// stored entry.
        /// </summary>
        private static Mesh ResolveAndTrackOriginalMesh(Component rendererOrMeshFilter, Mesh currentMesh)
        {
            if (rendererOrMeshFilter == null || currentMesh == null)
                return null;

            var rid = rendererOrMeshFilter.GetEntityId();
            if (OriginalMeshByRendererId.TryGetValue(rid, out var existingOriginal) && existingOriginal != null)
            {
                if (currentMesh == existingOriginal || BuiltMeshIds.Contains(currentMesh.GetEntityId()))
                {
                    // Refreshes the component reference so that pruning sees a live renderer for
                    // this id.
                    TrackedRendererById[rid] = rendererOrMeshFilter;
                    return existingOriginal;
                }
                // Importer / GLTFast replaced the reference mesh — treat as new original.
            }

            // This is reached on first sight, when the stored original was destroyed, or when the
            // renderer now shows an unrelated mesh.
            OriginalMeshByRendererId[rid] = currentMesh;
            TrackedRendererById[rid] = rendererOrMeshFilter;
            return currentMesh;
        }

        /// <summary>
        /// Drops tracking for one renderer (or MeshFilter). Optionally restores
        /// the remembered original shared mesh. Cache entries are not mutated.
        /// </summary>
        public static bool InvalidateRenderer(Component rendererOrMeshFilter, bool restoreOriginalMesh = false)
        {
            // The return value reports whether the renderer was tracked. Only SkinnedMeshRenderer
            // and MeshFilter can have their original restored; any other component is just
            // untracked.
            if (rendererOrMeshFilter == null) return false;
            var rid = rendererOrMeshFilter.GetEntityId();
            bool had = OriginalMeshByRendererId.TryGetValue(rid, out var original);
            if (had && restoreOriginalMesh && original != null)
            {
                if (rendererOrMeshFilter is SkinnedMeshRenderer smr && smr.sharedMesh != original)
                    smr.sharedMesh = original;
                else if (rendererOrMeshFilter is MeshFilter mf && mf.sharedMesh != original)
                    mf.sharedMesh = original;
            }
            // Removal happens whether or not a restore was requested or possible, so the next
            // resolve treats the renderer's current mesh as its original.
            OriginalMeshByRendererId.Remove(rid);
            TrackedRendererById.Remove(rid);
            return had;
        }

        /// <summary>Invalidate every MeshFilter / SkinnedMeshRenderer under root.</summary>
        public static int InvalidateHierarchy(GameObject root, bool restoreOriginalMeshes = false)
        {
            // Inactive children are included. The count covers only components that were tracked.
            if (root == null) return 0;
            int n = 0;
            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (InvalidateRenderer(smr, restoreOriginalMeshes)) n++;
            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
                if (InvalidateRenderer(mf, restoreOriginalMeshes)) n++;
            return n;
        }

        /// <summary>Prune weak entries whose Unity object has been destroyed.</summary>
        public static int PruneDestroyedRenderersAndMeshes()
        {
            // Dead keys are collected first and removed afterwards, because removing entries from
            // a Dictionary while enumerating it throws. A renderer entry is dead when its
            // component is missing or destroyed, or its original mesh is destroyed.
            int removed = 0;
            List<EntityId> deadRenderers = null;
            foreach (var kv in OriginalMeshByRendererId)
            {
                TrackedRendererById.TryGetValue(kv.Key, out var comp);
                if (comp == null || kv.Value == null)
                {
                    deadRenderers ??= new List<EntityId>();
                    deadRenderers.Add(kv.Key);
                }
            }
            if (deadRenderers != null)
            {
                for (int i = 0; i < deadRenderers.Count; i++)
                {
                    OriginalMeshByRendererId.Remove(deadRenderers[i]);
                    TrackedRendererById.Remove(deadRenderers[i]);
                    removed++;
                }
            }

            // Second pass: cache entries whose clone was destroyed elsewhere. Both passes add to
            // the single returned count.
            List<CacheKey> deadCache = null;
            foreach (var kv in CachedMeshes)
            {
                if (kv.Value == null)
                {
                    deadCache ??= new List<CacheKey>();
                    deadCache.Add(kv.Key);
                }
            }
            if (deadCache != null)
            {
                for (int i = 0; i < deadCache.Count; i++)
                {
                    CachedMeshes.Remove(deadCache[i]);
                    CachedStats.Remove(deadCache[i]);
                    removed++;
                }
            }
            return removed;
        }

        /// <summary>Remove cache entries derived from a specific source mesh (Unity id).</summary>
        public static int EvictSourceMesh(Mesh sourceMesh)
        {
            // Matches cache keys by source id, whatever their mode or flags. Each live clone is
            // dropped from BuiltMeshIds and destroyed. Renderers still assigned those clones are
            // not changed here.
            if (sourceMesh == null) return 0;
            var sid = sourceMesh.GetEntityId();
            List<CacheKey> keys = null;
            foreach (var kv in CachedMeshes)
                if (kv.Key.SourceEntityId == sid)
                {
                    keys ??= new List<CacheKey>();
                    keys.Add(kv.Key);
                }
            if (keys == null) return 0;
            int n = 0;
            for (int i = 0; i < keys.Count; i++)
            {
                var key = keys[i];
                if (CachedMeshes.TryGetValue(key, out var built) && built != null)
                {
                    BuiltMeshIds.Remove(built.GetEntityId());
                    if (Application.isPlaying) UnityEngine.Object.Destroy(built);
                    else UnityEngine.Object.DestroyImmediate(built);
                }
                CachedMeshes.Remove(key);
                CachedStats.Remove(key);
                // Counts every removed key, including keys whose clone was already destroyed.
                n++;
            }
            return n;
        }

        /// <summary>Recook a character hierarchy: invalidate tracking, prune dead keys, re-apply.</summary>
        public static int RebuildHierarchy(GameObject root, bool retagToonInking = true)
        {
            // The order matters. Tracking is dropped without restoring, so renderers keep their
            // current mesh. Dead entries are pruned. Then ApplyToHierarchyIfEnabled runs, which
            // returns 0 when RuntimeEnabled is false. A renderer now untracked whose current mesh
            // already has valid normals, such as an existing clone, is skipped there and keeps
            // that mesh. Only renderers whose mesh still needs reconstruction are rebuilt.
            if (root == null) return 0;
            InvalidateHierarchy(root, restoreOriginalMeshes: false);
            PruneDestroyedRenderersAndMeshes();
            int n = ApplyToHierarchyIfEnabled(root);
            if (retagToonInking) RiftToonInking.RefreshCharacterHierarchy(root, null, null);
            return n;
        }

        /// <summary>
        /// Header fields are filled for any non-null mesh. Per-vertex counts need CPU-readable
        /// data, so an unreadable mesh returns after runtimeMemoryBytes.
        /// </summary>
        public static MeshNormalAuditInfo AuditMesh(Mesh mesh)
        {
            var info = default(MeshNormalAuditInfo);
            if (mesh == null) return info;
            info.meshName = mesh.name ?? "";
            info.vertexCount = mesh.vertexCount;
            info.subMeshCount = mesh.subMeshCount;
            info.isReadable = mesh.isReadable;
            info.hasNormalAttribute = mesh.HasVertexAttribute(VertexAttribute.Normal);
            info.hasTangentAttribute = mesh.HasVertexAttribute(VertexAttribute.Tangent);
            info.runtimeMemoryBytes = UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(mesh);

            if (!mesh.isReadable) return info;

            int tris = 0;
            // Only submeshes with Triangles topology count, which matches what
            // ComputeCreaseAngleWeightedNormals walks. This total sizes its corner pool.
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var desc = mesh.GetSubMesh(s);
                if (desc.topology == MeshTopology.Triangles)
                    tris += desc.indexCount / 3;
            }
            info.triangleCount = tris;

            var normals = mesh.normals;
            info.normalArrayLength = normals != null ? normals.Length : 0;
            if (normals != null)
                for (int i = 0; i < normals.Length; i++)
                {
                    var n = normals[i];
                    float sq = n.sqrMagnitude;
                    // NaN, infinite, or length at most 0.01 (squared length 1e-4) counts as zero.
                    if (float.IsNaN(sq) || float.IsInfinity(sq) || sq <= 1e-4f)
                        info.zeroNormalCount++;
                    else
                        info.validNormalCount++;
                }

            var uv = mesh.uv;
            info.uv0Count = uv != null ? uv.Length : 0;
            var bw = mesh.boneWeights;
            info.boneWeightCount = bw != null ? bw.Length : 0;
            var bindposes = mesh.bindposes;
            info.bindposeCount = bindposes != null ? bindposes.Length : 0;
            return info;
        }

        /// <summary>True when the mesh lacks usable normals (empty, zero, or NaN-dominant).</summary>
        public static bool NeedsNormalReconstruction(Mesh mesh)
        {
            // Null, unreadable or empty meshes report false, since nothing can be rebuilt. A
            // missing normal attribute or an array of the wrong length reports true.
            if (mesh == null || !mesh.isReadable || mesh.vertexCount == 0) return false;
            if (!mesh.HasVertexAttribute(VertexAttribute.Normal)) return true;
            var normals = mesh.normals;
            if (normals == null || normals.Length != mesh.vertexCount) return true;
            int valid = 0;
            for (int i = 0; i < normals.Length; i++)
            {
                float sq = normals[i].sqrMagnitude;
                if (!float.IsNaN(sq) && !float.IsInfinity(sq) && sq > 1e-4f) valid++;
            }
            // Integer division. With 101 vertices the limit is 50, so reconstruction is needed
            // only when at most 49 normals are valid.
            return valid < mesh.vertexCount / 2;
        }

        /// <summary>
        /// Returns the source itself when it is null or unreadable, or when mode is Off and no
        /// outline tangents are asked for. Otherwise it returns a cached or newly built clone and
        /// stores it under the key.
        /// </summary>
        public static Mesh GetOrBuildNormalMesh(Mesh sourceMesh, GlbNormalReconstructionMode mode, float creaseAngleDeg,
            out NormalBuildStats stats, bool respectSubmeshBoundaries = true, float weldEpsilon = 1e-4f,
            bool includeOutlineTangents = false)
        {
            stats = new NormalBuildStats { meshName = sourceMesh != null ? sourceMesh.name : "", mode = mode.ToString(), creaseAngleDeg = creaseAngleDeg };
            if (sourceMesh == null || !sourceMesh.isReadable) return sourceMesh;
            if (mode == GlbNormalReconstructionMode.Off && !includeOutlineTangents) return sourceMesh;

            var key = new CacheKey
            {
                SourceEntityId = sourceMesh.GetEntityId(),
                Mode = mode,
                CreaseTenthsDeg = Mathf.RoundToInt(Mathf.Clamp(creaseAngleDeg, 0f, 180f) * 10f),
                RespectSubmeshes = respectSubmeshBoundaries,
                IncludeOutlineTangents = includeOutlineTangents
            };
            // A cached clone that was destroyed compares equal to null, so it falls through and is
            // rebuilt under the same key.
            if (CachedMeshes.TryGetValue(key, out var cached) && cached != null)
            {
                // The stats are copied from the original build and marked as a hit, with timing
                // and allocation zeroed.
                stats = CachedStats[key];
                stats.cacheHit = true;
                stats.buildTimeMs = 0;
                stats.managedAllocDeltaBytes = 0;
                return cached;
            }

            long heapBefore = GC.GetTotalMemory(false);
            var sw = Stopwatch.StartNew();
            // The audit provides the triangle count for sizing the corner pool and the source
            // figures used in stats.
            var audit = AuditMesh(sourceMesh);

            var clone = UnityEngine.Object.Instantiate(sourceMesh);
            // The name suffix uses the unclamped angle rounded to whole degrees.
            clone.name = includeOutlineTangents
                ? $"{sourceMesh.name}_5A_{mode}_{Mathf.RoundToInt(creaseAngleDeg)}_Ink"
                : $"{sourceMesh.name}_5A_{mode}_{Mathf.RoundToInt(creaseAngleDeg)}";
            // DontSave keeps the runtime clone out of saved scenes and assets.
            clone.hideFlags = HideFlags.DontSave;

            Vector3[] normals;
            int welded = 0, preserved = 0, backBack = 0, degen = 0, fallback = 0;

            // Off is reached here only when outline tangents were requested. The clone keeps its
            // existing normals unless they are missing or have the wrong length; only then are
            // crease-weighted normals computed.
            if (mode == GlbNormalReconstructionMode.Off)
            {
                normals = clone.normals;
                if (normals == null || normals.Length != clone.vertexCount)
                {
                    normals = ComputeCreaseAngleWeightedNormals(sourceMesh, audit.triangleCount, Mathf.Clamp(creaseAngleDeg, 0f, 180f),
                        respectSubmeshBoundaries, weldEpsilon, out welded, out preserved, out backBack, out degen, out fallback);
                    clone.normals = normals;
                }
            }
            else if (mode == GlbNormalReconstructionMode.NaiveRecalculateNormals)
            {
                // Unity's own recalculation. Each entry that is not finite or has length 0.001 or
                // less becomes Vector3.up and is counted as a fallback; every other entry is
                // normalized.
                clone.RecalculateNormals();
                normals = clone.normals;
                if (normals == null || normals.Length != clone.vertexCount)
                    normals = new Vector3[clone.vertexCount];
                for (int i = 0; i < normals.Length; i++)
                {
                    if (!IsValidUnitOrNonZero(normals[i])) { normals[i] = Vector3.up; fallback++; }
                    else normals[i].Normalize();
                }
                clone.normals = normals;
            }
            else
            {
                // BlindPositionWeld forces 180 degrees, which welds every coincident corner, and
                // ignores submesh boundaries. All other modes use the clamped crease angle and the
                // caller's boundary flag.
                float angle = mode == GlbNormalReconstructionMode.BlindPositionWeld ? 180f : Mathf.Clamp(creaseAngleDeg, 0f, 180f);
                bool respect = mode == GlbNormalReconstructionMode.BlindPositionWeld ? false : respectSubmeshBoundaries;
                normals = ComputeCreaseAngleWeightedNormals(sourceMesh, audit.triangleCount, angle, respect, weldEpsilon,
                    out welded, out preserved, out backBack, out degen, out fallback);
                clone.normals = normals;
            }

            if (includeOutlineTangents)
            {
                // Replaces any existing tangents with smoothed normals for outlines. These use
                // their own fixed 135-degree crease.
                clone.tangents = ComputeSmoothOutlineTangents(sourceMesh, audit.triangleCount, weldEpsilon);
            }

            // markNoLongerReadable is false, so the clone stays CPU-readable for later audits and
            // rebuilds.
            clone.UploadMeshData(false);

            sw.Stop();
            long heapAfter = GC.GetTotalMemory(false);
            // The heap can shrink during the build if a collection runs, so a negative delta is
            // reported as 0.
            long managedDelta = heapAfter > heapBefore ? heapAfter - heapBefore : 0;

            int valid = 0, invalid = 0;
            float minLen = float.MaxValue, maxLen = 0f;
            for (int i = 0; i < normals.Length; i++)
            {
                float sq = normals[i].sqrMagnitude;
                if (!float.IsNaN(sq) && !float.IsInfinity(sq) && sq > 0.98f && sq < 1.02f)
                {
                    float len = Mathf.Sqrt(sq);
                    if (len < minLen) minLen = len;
                    if (len > maxLen) maxLen = len;
                    valid++;
                }
                else invalid++;
            }
            // Without this, minLen would still be float.MaxValue when no normal passed.
            if (valid == 0) minLen = 0f;

            long clonedBytes = UnityEngine.Profiling.Profiler.GetRuntimeMemorySizeLong(clone);

            stats = new NormalBuildStats
            {
                meshName = sourceMesh.name ?? "",
                mode = mode.ToString(),
                creaseAngleDeg = creaseAngleDeg,
                vertexCount = audit.vertexCount,
                triangleCount = audit.triangleCount,
                subMeshCount = audit.subMeshCount,
                sourceHadNormalAttribute = audit.hasNormalAttribute,
                sourceValidNormalCount = audit.validNormalCount,
                outputValidNormalCount = valid,
                outputZeroOrNanCount = invalid,
                minNormalLength = minLen,
                maxNormalLength = maxLen,
                weldedSeamVertices = welded,
                preservedHardEdgeVertices = preserved,
                backToBackRejectedPairs = backBack,
                degenerateTriangles = degen,
                fallbackUpVertices = fallback,
                sourceMeshRuntimeBytes = audit.runtimeMemoryBytes,
                clonedMeshRuntimeBytes = clonedBytes,
                normalStreamExactBytes = (long)audit.vertexCount * 12L,
                managedAllocDeltaBytes = managedDelta,
                buildTimeMs = sw.Elapsed.TotalMilliseconds,
                cacheHit = false
            };

            CachedMeshes[key] = clone;
            CachedStats[key] = stats;
            // Registering the id lets ResolveAndTrackOriginalMesh recognise this clone later and
            // map it back to its source.
            BuiltMeshIds.Add(clone.GetEntityId());
            return clone;
        }
        /// <summary>
        /// Returns one unit normal per vertex. Pass one adds each non-degenerate triangle's face
        /// normal, weighted by corner angle, to each of its corner vertices, and files each corner
        /// in a bucket keyed by quantized position. Pass two starts every vertex from its own sum
        /// and then adds the face contributions of other vertices in the same bucket that pass the
        /// crease test. Vertices in no usable triangle get Vector3.up. The out counters feed
        /// NormalBuildStats.
        /// </summary>
        private static Vector3[] ComputeCreaseAngleWeightedNormals(Mesh mesh, int totalTriangleCount, float creaseAngleDeg,
            bool respectSubmeshBoundaries, float weldEpsilon,
            out int weldedSeamVertices, out int preservedHardEdgeVertices, out int backToBackRejectedPairs,
            out int degenerateTriangles, out int fallbackUpVertices)
        {
            weldedSeamVertices = 0; preservedHardEdgeVertices = 0; backToBackRejectedPairs = 0;
            degenerateTriangles = 0; fallbackUpVertices = 0;

            var vertices = mesh.vertices;
            int vCount = vertices.Length;
            int subCount = mesh.subMeshCount;
            var result = new Vector3[vCount];
            if (vCount == 0) return result;

            // The epsilon floor of 1e-6 caps the scale at 1e6. Example: with weldEpsilon 1e-4 the
            // scale is 10000, so coordinate 0.12346 becomes 1234.6 and rounds to 1235. A vertex at
            // 0.12347 lands in the same cell.
            float invEps = 1f / Mathf.Max(1e-6f, weldEpsilon);
            // Example: 60 degrees gives a threshold of 0.5. At 179.9 degrees or more the threshold
            // is -1.1, below any dot product of unit vectors, and weldAll bypasses the test
            // anyway.
            float thresholdCos = creaseAngleDeg >= 179.9f ? -1.1f : Mathf.Cos(creaseAngleDeg * Mathf.Deg2Rad);
            bool weldAll = creaseAngleDeg >= 179.9f;

            // Intrusive linked list over per-triangle corner records: corners are
            // pushed onto the head of their per-spatial-key bucket, stored in a
            // flat pool plus one Dictionary<struct key, int head>.
            var accum = new Vector3[vCount];
            var touched = new bool[vCount];
            // -1 means not yet assigned. The first submesh that touches a vertex fixes the key
            // group used to look it up in pass two.
            var vertexSub = new int[vCount];
            for (int i = 0; i < vCount; i++) vertexSub[i] = -1;

            // Three corners per counted triangle, with a minimum of 3. AddCorner doubles the pool
            // if it overflows.
            var corners = new CornerNode[Math.Max(3, totalTriangleCount * 3)];
            int cornerCount = 0;
            var cornerIndexByKey = new Dictionary<SpatialVertexKey, int>(vCount); // spatial key -> corner-chain head

            for (int s = 0; s < subCount; s++)
            {
                if (mesh.GetTopology(s) != MeshTopology.Triangles) continue;
                var tris = mesh.GetTriangles(s);
                // With the flag off every submesh uses group 0, so coincident corners from
                // different submeshes share buckets.
                int subKey = respectSubmeshBoundaries ? s : 0;

                for (int i = 0; i + 2 < tris.Length; i += 3)
                {
                    int a = tris[i], b = tris[i + 1], c = tris[i + 2];
                    // Triangles that reference a vertex past the array are skipped whole.
                    if (a >= vCount || b >= vCount || c >= vCount) continue;

                    var pa = vertices[a]; var pb = vertices[b]; var pc = vertices[c];
                    var e1 = pb - pa; var e2 = pc - pa; var e3 = pc - pb;
                    var rawNormal = Vector3.Cross(e1, e2);
                    float area2 = rawNormal.magnitude;
                    // The cross product's length is twice the triangle's area. Triangles below
                    // 1e-10 are counted and contribute nothing, so their vertices can end up
                    // untouched.
                    if (area2 < 1e-10f) { degenerateTriangles++; continue; }
                    var faceNormal = rawNormal / area2;

                    float l1 = e1.magnitude; float l2 = e2.magnitude; float l3 = e3.magnitude;
                    // Each corner is weighted by its interior angle. A uses AB and AC, B uses BA
                    // and BC, and C uses CA and CB. Example: a right angle at A gives weights of
                    // about 1.571, 0.785 and 0.785 radians.
                    float angleA = SafeCornerAngle(e1, e2, l1, l2);
                    float angleB = SafeCornerAngle(-e1, e3, l1, l3);
                    float angleC = SafeCornerAngle(-e2, -e3, l2, l3);

                    AddCorner(a, pa, faceNormal, angleA, subKey, invEps, accum, touched, vertexSub, cornerIndexByKey, ref corners, ref cornerCount);
                    AddCorner(b, pb, faceNormal, angleB, subKey, invEps, accum, touched, vertexSub, cornerIndexByKey, ref corners, ref cornerCount);
                    AddCorner(c, pc, faceNormal, angleC, subKey, invEps, accum, touched, vertexSub, cornerIndexByKey, ref corners, ref cornerCount);
                }
            }

            // This is each vertex's own normalized sum, used as the reference direction in the
            // crease tests. A cancelled sum becomes up.
            var vertNormal = new Vector3[vCount];
            var hasNormal = new bool[vCount];
            for (int v = 0; v < vCount; v++)
            {
                if (!touched[v]) continue;
                float mag = accum[v].magnitude;
                vertNormal[v] = mag > 1e-8f ? accum[v] / mag : Vector3.up;
                hasNormal[v] = true;
            }

            for (int v = 0; v < vCount; v++)
            {
                // Vertices used by no valid triangle have no sum to start from.
                if (!hasNormal[v]) { result[v] = Vector3.up; fallbackUpVertices++; continue; }

                var myNormal = vertNormal[v];
                // Starting from the vertex's own sum, and skipping its own corners below, counts
                // each of its own faces exactly once.
                var weightedSum = accum[v];
                bool welded = false;
                bool preserved = false;

                // The key is built from the vertex's own position and first group, so the chain
                // lists every corner filed in that cell and group.
                var key = MakeSpatialKey(vertexSub[v], vertices[v], invEps);
                if (cornerIndexByKey.TryGetValue(key, out int chainIndex))
                    for (int ci = chainIndex; ci >= 0;)
                    {
                        var ch = corners[ci];
                        ci = ch.Next;
                        int other = ch.VertexIndex;
                        if (other == v) continue;

                        if (weldAll)
                        {
                            weightedSum += ch.FaceNormal * ch.Weight;
                            welded = true;
                            continue;
                        }

                        // Both the neighbour's face and the neighbour vertex's own normal must lie
                        // within the crease of this vertex's normal. Example at 60 degrees: a face
                        // at 90 degrees gives a dot of 0, below 0.5, so it is kept apart as a hard
                        // edge.
                        float faceDot = Vector3.Dot(ch.FaceNormal, myNormal);
                        float vertDot = Vector3.Dot(vertNormal[other], myNormal);
                        if (faceDot >= thresholdCos && vertDot >= thresholdCos)
                        {
                            weightedSum += ch.FaceNormal * ch.Weight;
                            welded = true;
                        }
                        else
                        {
                            preserved = true;
                            // A dot below -0.5 means the directions differ by more than 120
                            // degrees, as with the two sides of a thin sheet.
                            if (faceDot < -0.5f || vertDot < -0.5f) backToBackRejectedPairs++;
                        }
                    }

                // These counters count vertices, not corner pairs.
                if (welded) weldedSeamVertices++;
                if (preserved) preservedHardEdgeVertices++;

                float sum = weightedSum.magnitude;
                // If the merged sum cancels or is not finite, the vertex keeps its own normal,
                // which is counted under the same fallback counter.
                if (sum > 1e-6f && !float.IsNaN(sum) && !float.IsInfinity(sum))
                    result[v] = weightedSum / sum;
                else
                {
                    result[v] = myNormal;
                    fallbackUpVertices++;
                }
            }

            return result;
        }

        /// <summary>
        /// Smooth welded normals (135° crease, submesh boundaries ignored) packed
        /// into tangent xyz with w = 1, for outline extrusion.
        /// </summary>
        public static Vector4[] ComputeSmoothOutlineTangents(Mesh mesh, float weldEpsilon = 1e-4f)
        {
            // Null or unreadable meshes give an empty array. Otherwise it counts
            // Triangles-topology indices to size the corner pool and delegates to the private
            // overload.
            if (mesh == null || !mesh.isReadable) return Array.Empty<Vector4>();
            int tris = 0;
            for (int s = 0; s < mesh.subMeshCount; s++)
            {
                var d = mesh.GetSubMesh(s);
                if (d.topology == MeshTopology.Triangles) tris += d.indexCount / 3;
            }
            return ComputeSmoothOutlineTangents(mesh, tris, weldEpsilon);
        }

        /// <summary>
        /// Uses a 135-degree crease (cosine about -0.707), so only very sharp folds stay split, and
        /// ignores submesh boundaries so seams between materials weld. Each result is renormalized,
        /// falls back to up, and is stored with w = 1.
        /// </summary>
        private static Vector4[] ComputeSmoothOutlineTangents(Mesh mesh, int totalTriangleCount, float weldEpsilon)
        {
            var normals = ComputeCreaseAngleWeightedNormals(mesh, totalTriangleCount, creaseAngleDeg: 135f,
                respectSubmeshBoundaries: false, weldEpsilon,
                out _, out _, out _, out _, out _);
            var tangents = new Vector4[normals.Length];
            for (int i = 0; i < normals.Length; i++)
            {
                var n = normals[i];
                float sq = n.sqrMagnitude;
                if (float.IsNaN(sq) || float.IsInfinity(sq) || sq < 1e-6f) n = Vector3.up;
                else n *= 1f / Mathf.Sqrt(sq);
                tangents[i] = new Vector4(n.x, n.y, n.z, 1f);
            }
            return tangents;
        }

        /// <summary>
        /// Applies welded vertex normals (when RuntimeEnabled and the mesh needs
        /// reconstruction) together with per-vertex outline tangents to a renderer.
        /// Returns false if there is no mesh or the mesh is not readable.
        /// </summary>
        public static bool EnsureCharacterOutlineNormals(Renderer renderer)
        {
            // Builds an outline-tangent clone for one renderer. Reconstruction uses DefaultMode
            // only when RuntimeEnabled is set and the original needs it; otherwise Off is used,
            // which still clones and adds tangents. It returns true when the clone was assigned or
            // was already in place. A skinned renderer without a mesh falls through to the
            // MeshFilter branch.
            if (renderer == null) return false;
            if (renderer is SkinnedMeshRenderer smr && smr.sharedMesh != null)
            {
                var src = ResolveAndTrackOriginalMesh(smr, smr.sharedMesh);
                if (src == null || !src.isReadable) return false;
                var built = GetOrBuildNormalMesh(src, RuntimeEnabled && NeedsNormalReconstruction(src)
                    ? DefaultMode : GlbNormalReconstructionMode.Off,
                    DefaultCreaseAngleDeg, out _, includeOutlineTangents: true);
                if (built != null && smr.sharedMesh != built)
                {
                    smr.sharedMesh = built;
                    return true;
                }
                return built != null;
            }
            // Non-skinned renderers are handled through a MeshFilter on the same GameObject.
            if (renderer.TryGetComponent(out MeshFilter mf) && mf.sharedMesh != null)
            {
                var src = ResolveAndTrackOriginalMesh(mf, mf.sharedMesh);
                if (src == null || !src.isReadable) return false;
                var built = GetOrBuildNormalMesh(src, RuntimeEnabled && NeedsNormalReconstruction(src)
                    ? DefaultMode : GlbNormalReconstructionMode.Off,
                    DefaultCreaseAngleDeg, out _, includeOutlineTangents: true);
                if (built != null && mf.sharedMesh != built)
                {
                    mf.sharedMesh = built;
                    return true;
                }
                return built != null;
            }
            return false;
        }

        /// <summary>
        /// Adds the weighted face normal to the vertex's own sum and pushes a new corner onto the
        /// head of its bucket's chain. The dictionary always holds the newest index, and each node
        /// links to the previous head, or -1 for the first node.
        /// </summary>
        private static void AddCorner(int vIdx, Vector3 pos, Vector3 faceNormal, float angleWeight, int subKey, float invEps,
            Vector3[] ownAccum, bool[] vertexTouched, int[] vertexSubmesh,
            Dictionary<SpatialVertexKey, int> headByKey, ref CornerNode[] cornerPool, ref int cornerCursor)
        {
            ownAccum[vIdx] += faceNormal * angleWeight;
            vertexTouched[vIdx] = true;
            if (vertexSubmesh[vIdx] < 0) vertexSubmesh[vIdx] = subKey;

            // Corners appended earlier keep their indices after the resize, so the chain links
            // stay valid.
            if (cornerCursor >= cornerPool.Length)
                Array.Resize(ref cornerPool, cornerPool.Length * 2);

            var key = MakeSpatialKey(subKey, pos, invEps);
            int head = headByKey.TryGetValue(key, out int prev) ? prev : -1;
            cornerPool[cornerCursor] = new CornerNode
            {
                VertexIndex = vIdx,
                FaceNormal = faceNormal,
                Weight = angleWeight,
                Next = head,
            };
            headByKey[key] = cornerCursor;
            cornerCursor++;
        }

        private static SpatialVertexKey MakeSpatialKey(int subKey, Vector3 p, float invEps)
            => new SpatialVertexKey
            {
                SubMesh = subKey,
                X = Mathf.RoundToInt(p.x * invEps),
                Y = Mathf.RoundToInt(p.y * invEps),
                Z = Mathf.RoundToInt(p.z * invEps),
            };

        /// <summary>
        /// Returns the angle between two edges in radians. A zero-length edge gives a fixed 0.01.
        /// Clamping the cosine keeps Acos from returning NaN on rounding overshoot, and the 1e-4
        /// floor keeps every weight positive.
        /// </summary>
        private static float SafeCornerAngle(Vector3 a, Vector3 b, float lenA, float lenB)
        {
            float denom = lenA * lenB;
            if (denom < 1e-10f) return 0.01f;
            float cos = Mathf.Clamp(Vector3.Dot(a, b) / denom, -1f, 1f);
            return Mathf.Max(1e-4f, Mathf.Acos(cos));
        }

        private static bool IsValidUnitOrNonZero(Vector3 n)
        {
            float sq = n.sqrMagnitude;
            // Accepts any finite vector longer than 0.001 (squared length 1e-6), whether or not it
            // is unit length.
            return !float.IsNaN(sq) && !float.IsInfinity(sq) && sq > 1e-6f;
        }

        /// <summary>
        /// Applies DefaultMode / DefaultCreaseAngleDeg when RuntimeEnabled and the source mesh needs reconstruction.
        /// </summary>
        public static int ApplyToHierarchyIfEnabled(GameObject root)
        {
            if (!RuntimeEnabled || root == null) return 0;
            return ApplyToHierarchy(root, DefaultMode, DefaultCreaseAngleDeg);
        }

        /// <summary>
        /// Skinned renderers are processed first, then mesh filters, and inactive objects are
        /// included. In a rebuild mode, renderers that are not tracked and whose current mesh is
        /// fine are skipped before tracking, so they never enter the maps. Off restores each
        /// tracked renderer's original and leaves the others unchanged. The return value counts
        /// reassignments only.
        /// </summary>
        public static int ApplyToHierarchy(GameObject root, GlbNormalReconstructionMode mode, float creaseAngleDeg = 60f,
            List<NormalBuildStats> statsOut = null, bool respectSubmeshBoundaries = true)
        {
            if (root == null) return 0;
            int replaced = 0;

            foreach (var smr in root.GetComponentsInChildren<SkinnedMeshRenderer>(true))
            {
                if (smr == null || smr.sharedMesh == null) continue;
                if (mode != GlbNormalReconstructionMode.Off && !IsRendererTracked(smr) && !NeedsNormalReconstruction(smr.sharedMesh))
                    continue;
                var src = ResolveAndTrackOriginalMesh(smr, smr.sharedMesh);
                if (src == null) continue;

                if (mode == GlbNormalReconstructionMode.Off)
                {
                    if (smr.sharedMesh != src) { smr.sharedMesh = src; replaced++; }
                    continue;
                }
                // Checked again on the resolved original, which can differ from the mesh the
                // renderer shows now.
                if (!NeedsNormalReconstruction(src)) continue;

                bool includeOutline = RiftToonInking.IsCharacterOutlineTagged(smr);
                var built = GetOrBuildNormalMesh(src, mode, creaseAngleDeg, out var st, respectSubmeshBoundaries,
                    includeOutlineTangents: includeOutline);
                if (built != null && smr.sharedMesh != built) { smr.sharedMesh = built; replaced++; }
                // Stats are added only for renderers that reached a build or cache lookup.
                statsOut?.Add(st);
            }

            foreach (var mf in root.GetComponentsInChildren<MeshFilter>(true))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                if (mode != GlbNormalReconstructionMode.Off && !IsRendererTracked(mf) && !NeedsNormalReconstruction(mf.sharedMesh))
                    continue;
                var src = ResolveAndTrackOriginalMesh(mf, mf.sharedMesh);
                if (src == null) continue;

                if (mode == GlbNormalReconstructionMode.Off)
                {
                    if (mf.sharedMesh != src) { mf.sharedMesh = src; replaced++; }
                    continue;
                }
                if (!NeedsNormalReconstruction(src)) continue;

                // A MeshFilter carries no outline tag, so the tag is read from a Renderer on the
                // same GameObject.
                bool includeOutline = mf.TryGetComponent(out Renderer r) && RiftToonInking.IsCharacterOutlineTagged(r);
                var built = GetOrBuildNormalMesh(src, mode, creaseAngleDeg, out var st, respectSubmeshBoundaries,
                    includeOutlineTangents: includeOutline);
                if (built != null && mf.sharedMesh != built) { mf.sharedMesh = built; replaced++; }
                statsOut?.Add(st);
            }
            return replaced;
        }

        /// <summary>Applies the mode to every SkinnedMeshRenderer / MeshFilter in the loaded scenes, inactive ones included.</summary>
        public static int ApplyToAllSceneRenderers(GlbNormalReconstructionMode mode, float creaseAngleDeg = 60f,
            List<NormalBuildStats> statsOut = null, bool respectSubmeshBoundaries = true)
        {
            // Unlike ApplyToHierarchy, every scene renderer with a mesh is resolved and tracked
            // before the needs check, so all of them enter the maps. In other respects the logic
            // matches ApplyToHierarchy.
            int replaced = 0;
            foreach (var smr in UnityEngine.Object.FindObjectsByType<SkinnedMeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (smr == null || smr.sharedMesh == null) continue;
                var src = ResolveAndTrackOriginalMesh(smr, smr.sharedMesh);
                if (src == null) continue;

                if (mode == GlbNormalReconstructionMode.Off)
                {
                    if (smr.sharedMesh != src) { smr.sharedMesh = src; replaced++; }
                    continue;
                }
                if (!NeedsNormalReconstruction(src)) continue;

                bool includeOutline = RiftToonInking.IsCharacterOutlineTagged(smr);
                var built = GetOrBuildNormalMesh(src, mode, creaseAngleDeg, out var st, respectSubmeshBoundaries,
                    includeOutlineTangents: includeOutline);
                if (built != null && smr.sharedMesh != built) { smr.sharedMesh = built; replaced++; }
                statsOut?.Add(st);
            }
            foreach (var mf in UnityEngine.Object.FindObjectsByType<MeshFilter>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (mf == null || mf.sharedMesh == null) continue;
                var src = ResolveAndTrackOriginalMesh(mf, mf.sharedMesh);
                if (src == null) continue;

                if (mode == GlbNormalReconstructionMode.Off)
                {
                    if (mf.sharedMesh != src) { mf.sharedMesh = src; replaced++; }
                    continue;
                }
                if (!NeedsNormalReconstruction(src)) continue;

                bool includeOutline = mf.TryGetComponent(out Renderer r) && RiftToonInking.IsCharacterOutlineTagged(r);
                var built = GetOrBuildNormalMesh(src, mode, creaseAngleDeg, out var st, respectSubmeshBoundaries,
                    includeOutlineTangents: includeOutline);
                if (built != null && mf.sharedMesh != built) { mf.sharedMesh = built; replaced++; }
                statsOut?.Add(st);
            }
            return replaced;
        }

        // Intrusive singly-linked list node: every corner of every triangle is a
        // fixed-size struct cell in a flat pool. `Next` stores the chain index
        // (or -1 for the end of a bucket).
        private struct CornerNode
        {
            /// <summary>
            /// Index of the vertex that owns this corner. Pass two uses it to skip a vertex's own
            /// corners.
            /// </summary>
            public int VertexIndex;
            /// <summary>
            /// Unit normal of the corner's triangle.
            /// </summary>
            public Vector3 FaceNormal;
            /// <summary>
            /// Interior angle at this corner in radians, always at least 1e-4.
            /// </summary>
            public float Weight;
            /// <summary>
            /// Pool index of the next corner in the same bucket, or -1 at the end.
            /// </summary>
            public int Next;
        }
    }
}

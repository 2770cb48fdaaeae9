using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Process-wide pointer cache for lazily loaded skin visual profiles.
    /// Supports a fast path for declared Inspector-linked profiles and a lazy
    /// path for Resources-loaded generated profiles.
    ///
    /// Consumers acquire a lease via <see cref="GetCachedVisualProfile"/> /
    /// <see cref="TryAcquireVisualProfile"/> and must release it through
    /// <see cref="ReleaseVisualProfile"/> when the runtime dataset report
    /// transitions away from Loaded.
    ///
    /// Shared identifier/path precedence:
    /// <list type="number">
    ///   <item>Explicit Inspector <see cref="SkinVisualProfileSO"/> (no lease).</item>
    ///   <item>Internal process cache hit (ref-counted lease).</item>
    ///   <item><see cref="Resources.Load{T}(string)"/> at the declared path, cached afterwards.</item>
    ///   <item>Caller-side Vanilla fallback wired by the Adapter (not handled here).</item>
    /// </list>
    /// </summary>
    public static class SkinAssetLoader
    {
        /// <summary>
        /// Keys compare case-insensitively, so "SkinA" and "skina" share one entry and one lease
        /// count. Each of the three caches is keyed by skin id only.
        /// </summary>
        private static readonly Dictionary<string, LoadedVisualEntry> LoadedVisuals =
            new Dictionary<string, LoadedVisualEntry>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, LoadedVfxEntry> LoadedVfxProfiles =
            new Dictionary<string, LoadedVfxEntry>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, LoadedAudioEntry> LoadedAudioProfiles =
            new Dictionary<string, LoadedAudioEntry>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// At most one async visual load per skin id is in flight; later callers join it instead of
        /// starting a second request.
        /// </summary>
        private static readonly Dictionary<string, PendingAsyncLoad> PendingVisualLoads =
            new Dictionary<string, PendingAsyncLoad>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Keys already warned about. It is cleared only by ClearAll, so each failure warns once
        /// per reset.
        /// </summary>
        private static readonly HashSet<string> LoggedFailureKeys =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Lazy entries dropped since the last flush. It is reset only when an unload actually
        /// starts, or by ClearAll without a trigger.
        /// </summary>
        private static int _pendingUnloadCount;
        /// <summary>
        /// The unload in progress is kept so overlapping flush requests reuse it instead of
        /// stacking another.
        /// </summary>
        private static AsyncOperation _activeUnloadOp;

        /// <summary>
        /// Maximum number of deferred profile releases to batch before
        /// automatically triggering <see cref="Resources.UnloadUnusedAssets"/>.
        /// Set to <c>0</c> to disable automatic flush (callers manage it).
        /// </summary>
        public static int AutoFlushDeferredUnloadThreshold = 4;

        /// <summary>Number of deferred releases accumulated since the last flush.</summary>
        public static int PendingUnloadCount => _pendingUnloadCount;

        /// <summary>
        /// Fired immediately before a lazy-loaded visual profile is removed from the cache.
        /// Consumers MUST subscribe (and call <see cref="VisualProfileResharper.CleanupSpawnedVisuals"/>)
        /// so that visual instances that depend on the profile's texture/material/prefab
        /// are destroyed before the source becomes unreachable.
        /// </summary>
        public static event Action<SkinVisualProfileSO> OnVisualProfileReleasing;

        /// <summary>Lazy-loaded (generated) profiles currently cached.</summary>
        public static int LoadedLazyVisualCount
        {
            get
            {
                int count = 0;
                // Linear scan on every read. Unity's overloaded null check also skips entries
                // whose asset has been destroyed.
                foreach (KeyValuePair<string, LoadedVisualEntry> pair in LoadedVisuals)
                {
                    if (pair.Value.IsLazyLoaded && pair.Value.Profile != null)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>Every cached entry including Inspector-linked passthroughs.</summary>
        public static int TotalCachedVisualCount => LoadedVisuals.Count;

        /// <summary>Lazy-loaded (generated) VFX profiles currently cached.</summary>
        public static int LoadedLazyVfxCount
        {
            get
            {
                int count = 0;
                foreach (KeyValuePair<string, LoadedVfxEntry> pair in LoadedVfxProfiles)
                {
                    if (pair.Value.IsLazyLoaded && pair.Value.Profile != null)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>
        /// Returns the already-acquired VFX profile for a given skin.
        /// Returns null when no profile is available in cache.
        /// </summary>
        public static SkinVfxProfileSO GetCachedVfxProfile(CharacterSkinDefinitionSO skin)
        {
            // A null skin or blank id returns null. This method never takes a lease.
            if (skin == null || string.IsNullOrWhiteSpace(skin.SkinId))
            {
                return null;
            }

            if (LoadedVfxProfiles.TryGetValue(skin.SkinId, out LoadedVfxEntry entry) && entry.Profile != null)
            {
                return entry.Profile;
            }

            return null;
        }

        /// <summary>True when a profile for the given skin is currently cached.</summary>
        public static bool IsVfxLoaded(string skinId)
        {
            return !string.IsNullOrWhiteSpace(skinId) &&
                   LoadedVfxProfiles.TryGetValue(skinId, out LoadedVfxEntry entry) &&
                   entry.Profile != null;
        }

        /// <summary>
        /// Returns the current lease count for a cached VFX profile.
        /// Useful for diagnostics and tests.
        /// </summary>
        public static int GetVfxLeaseCount(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId) || !LoadedVfxProfiles.TryGetValue(skinId, out LoadedVfxEntry entry))
            {
                return 0;
            }

            return entry.RefCount;
        }

        /// <summary>
        /// Attempts to obtain a VFX profile for the skin using the same
        /// 3-level precedence: explicit Inspector passthrough, lazy cache hit, or
        /// Resources fallback.  A lease is taken on every success.
        /// </summary>
        public static bool TryAcquireVfxProfile(CharacterSkinDefinitionSO skin, out SkinVfxProfileSO profile, out bool acquiredLazyLease)
        {
            profile = null;
            acquiredLazyLease = false;

            if (skin == null)
            {
                return false;
            }

            // An Inspector link returns true without touching the cache or lease count, and
            // acquiredLazyLease stays false. Releasing that id finds no entry and does nothing.
            if (skin.VfxProfile != null)
            {
                profile = skin.VfxProfile;
                return true;
            }

            string skinId = skin.SkinId;
            string resourcePath = skin.VfxProfileResourcePath;
            // Both values are required: the id is the cache key and the path is the load source.
            if (string.IsNullOrWhiteSpace(skinId) || string.IsNullOrWhiteSpace(resourcePath))
            {
                return false;
            }

            // Every successful cache hit adds one lease, and each one needs exactly one matching
            // Release call.
            if (LoadedVfxProfiles.TryGetValue(skinId, out LoadedVfxEntry entry) && entry.Profile != null)
            {
                entry.RefCount++;
                profile = entry.Profile;
                acquiredLazyLease = entry.IsLazyLoaded;
                return true;
            }

            // Synchronous load that blocks the calling frame. A missing asset is not cached, so
            // each later call tries again.
            SkinVfxProfileSO loaded = Resources.Load<SkinVfxProfileSO>(resourcePath);
            if (loaded == null)
            {
                // The "vfx:" prefix keeps this key apart from audio and visual failures on the
                // same path.
                LogFailureOnce(
                    $"vfx:{resourcePath}",
                    $"[SkinAssetLoader] Failed to lazy-load SkinVfxProfileSO at Resources/'{resourcePath}' for skin '{skinId}'; falling back to Vanilla VFX.");
                return false;
            }

            // The new entry starts with the caller's single lease.
            LoadedVfxProfiles[skinId] = new LoadedVfxEntry
            {
                SkinId = skinId,
                ResourcePath = resourcePath,
                Profile = loaded,
                RefCount = 1,
                IsLazyLoaded = true
            };

            profile = loaded;
            acquiredLazyLease = true;
            return true;
        }

        /// <summary>
        /// Releases one lease on a VFX profile. When the last lease is
        /// dropped and the entry is lazy-loaded, the pointer is forgotten and the unload queued.
        /// </summary>
        public static AsyncOperation ReleaseVfxProfile(string skinId, bool unloadUnusedAssets = false)
        {
            if (string.IsNullOrWhiteSpace(skinId))
            {
                return null;
            }

            if (!LoadedVfxProfiles.TryGetValue(skinId, out LoadedVfxEntry entry))
            {
                return null;
            }

            // Clamped at zero, so an extra release cannot push the count negative.
            entry.RefCount = Math.Max(0, entry.RefCount - 1);

            // Non-lazy entries stay cached even with zero leases.
            if (entry.RefCount > 0 || !entry.IsLazyLoaded)
            {
                return null;
            }

            // Removal only forgets the pointer. Memory is freed later, when UnloadUnusedAssets
            // runs.
            LoadedVfxProfiles.Remove(skinId);
            _pendingUnloadCount++;

            // With the default threshold of 4, releases 1 to 3 return null and the 4th starts a
            // flush that resets the counter. A threshold of 0 or less never forces a flush.
            bool flushForced = AutoFlushDeferredUnloadThreshold > 0
                && _pendingUnloadCount >= AutoFlushDeferredUnloadThreshold;

            return (unloadUnusedAssets || flushForced) ? UnloadUnusedSkinAssetsIfNeeded(unloadUnusedAssets) : null;
        }

        /// <summary>Lazy-loaded (generated) audio profiles currently cached.</summary>
        public static int LoadedLazyAudioCount
        {
            get
            {
                int count = 0;
                foreach (KeyValuePair<string, LoadedAudioEntry> pair in LoadedAudioProfiles)
                {
                    if (pair.Value.IsLazyLoaded && pair.Value.Profile != null)
                    {
                        count++;
                    }
                }
                return count;
            }
        }

        /// <summary>Returns the cached audio profile for a given skin, or null.</summary>
        public static SkinAudioProfileSO GetCachedAudioProfile(CharacterSkinDefinitionSO skin)
        {
            if (skin == null || string.IsNullOrWhiteSpace(skin.SkinId))
            {
                return null;
            }

            if (LoadedAudioProfiles.TryGetValue(skin.SkinId, out LoadedAudioEntry entry) && entry.Profile != null)
            {
                return entry.Profile;
            }

            return null;
        }

        /// <summary>True when an audio profile for the given skin is currently cached.</summary>
        public static bool IsAudioLoaded(string skinId)
        {
            return !string.IsNullOrWhiteSpace(skinId) &&
                   LoadedAudioProfiles.TryGetValue(skinId, out LoadedAudioEntry entry) &&
                   entry.Profile != null;
        }

        /// <summary>Current lease count for diagnostics.</summary>
        public static int GetAudioLeaseCount(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId) || !LoadedAudioProfiles.TryGetValue(skinId, out LoadedAudioEntry entry))
            {
                return 0;
            }

            return entry.RefCount;
        }

        /// <summary>
        /// Attempts to obtain an audio profile for the skin using the standard
        /// 3-level precedence: Inspector passthrough -> cache hit -> Resources fallback.
        /// </summary>
        public static bool TryAcquireAudioProfile(CharacterSkinDefinitionSO skin, out SkinAudioProfileSO profile, out bool acquiredLazyLease)
        {
            profile = null;
            acquiredLazyLease = false;

            if (skin == null)
            {
                return false;
            }

            if (skin.AudioProfile != null)
            {
                profile = skin.AudioProfile;
                return true;
            }

            string skinId = skin.SkinId;
            string resourcePath = skin.AudioProfileResourcePath;
            if (string.IsNullOrWhiteSpace(skinId) || string.IsNullOrWhiteSpace(resourcePath))
            {
                return false;
            }

            // Same lease rules as the VFX cache.
            if (LoadedAudioProfiles.TryGetValue(skinId, out LoadedAudioEntry entry) && entry.Profile != null)
            {
                entry.RefCount++;
                profile = entry.Profile;
                acquiredLazyLease = entry.IsLazyLoaded;
                return true;
            }

            SkinAudioProfileSO loaded = Resources.Load<SkinAudioProfileSO>(resourcePath);
            if (loaded == null)
            {
                // The "audio:" prefix keeps audio failures separate in the shared log set.
                LogFailureOnce(
                    $"audio:{resourcePath}",
                    $"[SkinAssetLoader] Failed to lazy-load SkinAudioProfileSO at Resources/'{resourcePath}' for skin '{skinId}'; falling back to Vanilla audio.");
                return false;
            }

            LoadedAudioProfiles[skinId] = new LoadedAudioEntry
            {
                SkinId = skinId,
                ResourcePath = resourcePath,
                Profile = loaded,
                RefCount = 1,
                IsLazyLoaded = true
            };

            profile = loaded;
            acquiredLazyLease = true;
            return true;
        }

        /// <summary>Releases one lease on an audio profile.</summary>
        public static AsyncOperation ReleaseAudioProfile(string skinId, bool unloadUnusedAssets = false)
        {
            if (string.IsNullOrWhiteSpace(skinId))
            {
                return null;
            }

            if (!LoadedAudioProfiles.TryGetValue(skinId, out LoadedAudioEntry entry))
            {
                return null;
            }

            // Mirrors ReleaseVfxProfile: clamp, keep non-lazy entries, count the drop, and flush
            // at the threshold.
            entry.RefCount = Math.Max(0, entry.RefCount - 1);

            if (entry.RefCount > 0 || !entry.IsLazyLoaded)
            {
                return null;
            }

            LoadedAudioProfiles.Remove(skinId);
            _pendingUnloadCount++;

            bool flushForced = AutoFlushDeferredUnloadThreshold > 0
                && _pendingUnloadCount >= AutoFlushDeferredUnloadThreshold;

            return (unloadUnusedAssets || flushForced) ? UnloadUnusedSkinAssetsIfNeeded(unloadUnusedAssets) : null;
        }

        // ------------------------------------------------------------
        // Static reset guard: clears caches on enter-playmode so that no
        // state survives when domain reload is disabled.
        // ------------------------------------------------------------
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics()
        {
            // ClearAll runs first so that release hooks still attached can clean up before the
            // subscriber list is dropped.
            ClearAll();
            OnVisualProfileReleasing = null;
        }

        /// <summary>
        /// Returns the already-acquired profile for a given skin.  Returns null
        /// when no profile is available in cache (Inspector link or lazy load).
        /// The Adapter is responsible for triggering load via
        /// <see cref="TryAcquireVisualProfile"/> or the Coroutine path.
        /// </summary>
        public static SkinVisualProfileSO GetCachedVisualProfile(CharacterSkinDefinitionSO skin)
        {
            if (skin == null || string.IsNullOrWhiteSpace(skin.SkinId))
            {
                return null;
            }

            if (LoadedVisuals.TryGetValue(skin.SkinId, out LoadedVisualEntry entry) && entry.Profile != null)
            {
                return entry.Profile;
            }

            return null;
        }

        /// <summary>True when a profile for the given skin is currently cached (Inspector or lazy).</summary>
        public static bool IsVisualLoaded(string skinId)
        {
            return !string.IsNullOrWhiteSpace(skinId) &&
                   LoadedVisuals.TryGetValue(skinId, out LoadedVisualEntry entry) &&
                   entry.Profile != null;
        }

        /// <summary>
        /// Returns the current lease count for a cached visual profile.
        /// Useful for diagnostics and tests; returns 0 when absent.
        /// </summary>
        public static int GetLeaseCount(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId) || !LoadedVisuals.TryGetValue(skinId, out LoadedVisualEntry entry))
            {
                return 0;
            }

            return entry.RefCount;
        }

        /// <summary>
        /// Snapshot of skin ids that currently hold a lazy-loaded profile.
        /// Used by diagnostics to surface "Loaded Lazy Visual Profiles" in the
        /// runtime report. Linear scan; cost is O(visible-skin-count).
        /// </summary>
        public static string[] GetLoadedLazySkinIds()
        {
            // Ids come back with the casing of the first acquirer, because the dictionary keeps
            // the key as first inserted.
            List<string> ids = new List<string>(LoadedVisuals.Count);
            foreach (KeyValuePair<string, LoadedVisualEntry> pair in LoadedVisuals)
            {
                if (pair.Value.IsLazyLoaded && pair.Value.Profile != null)
                {
                    ids.Add(pair.Key);
                }
            }
            return ids.ToArray();
        }

        /// <summary>
        /// Attempts to obtain a visual profile for the skin. Follows the
        /// 3-level precedence: explicit Inspector link, internal cache hit, or
        /// <see cref="Resources.Load{T}(string)"/> fallback. Returns false when
        /// no usable profile can be produced; the caller must keep the
        /// vanilla-fallback contract. On a successful lazy load, the entry transitions
        /// to lease counting and <c>acquiredLazyLease</c> is true.
        /// </summary>
        public static bool TryAcquireVisualProfile(CharacterSkinDefinitionSO skin, out SkinVisualProfileSO profile, out bool acquiredLazyLease)
        {
            profile = null;
            acquiredLazyLease = false;

            if (skin == null)
            {
                return false;
            }

            if (skin.VisualProfile != null)
            {
                profile = skin.VisualProfile;
                // A linked profile with neither model asset nor prefab returns false, yet the out
                // profile still holds it. Callers must trust the return value, not a null check.
                return profile.VisualModelAsset != null || profile.CharacterPrefab != null;
            }

            string skinId = skin.SkinId;
            string resourcePath = skin.VisualProfileResourcePath;
            if (string.IsNullOrWhiteSpace(skinId) || string.IsNullOrWhiteSpace(resourcePath))
            {
                // Keyed by skin id, with "null" substituted so a missing id still gets a stable
                // log key.
                LogFailureOnce(
                    skinId ?? "null",
                    $"[SkinAssetLoader] Skin '{skinId}' has no VisualProfile or VisualProfileResourcePath; falling back to Vanilla.");
                return false;
            }

            if (LoadedVisuals.TryGetValue(skinId, out LoadedVisualEntry entry) && entry.Profile != null)
            {
                entry.RefCount++;
                profile = entry.Profile;
                acquiredLazyLease = entry.IsLazyLoaded;
                return true;
            }

            SkinVisualProfileSO loaded = Resources.Load<SkinVisualProfileSO>(resourcePath);
            // A profile with no model asset and no prefab counts as a failure and is not cached.
            if (loaded == null || (loaded.VisualModelAsset == null && loaded.CharacterPrefab == null))
            {
                LogFailureOnce(
                    resourcePath,
                    $"[SkinAssetLoader] Failed to lazy-load valid SkinVisualProfileSO at Resources/'{resourcePath}' for skin '{skinId}'; falling back to Vanilla.");
                return false;
            }

            LoadedVisuals[skinId] = new LoadedVisualEntry
            {
                SkinId = skinId,
                ResourcePath = resourcePath,
                Profile = loaded,
                RefCount = 1,
                IsLazyLoaded = true
            };

            profile = loaded;
            acquiredLazyLease = true;
            return true;
        }

        /// <summary>
        /// Asynchronous variant of <see cref="TryAcquireVisualProfile"/>. Returns a
        /// <see cref="ResourceRequest"/> whose <c>completed</c> handler invokes
        /// <paramref name="onCompleted"/> exactly once with the resolved profile
        /// and a flag indicating whether a new lease was acquired.
        ///
        /// Inspector passthrough and cache hits resolve synchronously and still
        /// invoke the callback before this method returns.
        /// </summary>
        public static ResourceRequest AcquireVisualProfileAsync(
            CharacterSkinDefinitionSO skin,
            Action<SkinVisualProfileSO, bool> onCompleted)
        {
            if (skin == null)
            {
                // The callback fires before return, and the returned request is null. Callers must
                // not wait on the request to learn of completion.
                if (onCompleted != null) onCompleted(null, false);
                return null;
            }

            if (skin.VisualProfile != null)
            {
                bool valid = skin.VisualProfile.VisualModelAsset != null ||
                             skin.VisualProfile.CharacterPrefab != null;
                // An Inspector link never takes a lease. An unusable linked profile is reported as
                // null.
                if (onCompleted != null) onCompleted(valid ? skin.VisualProfile : null, false);
                return null;
            }

            string skinId = skin.SkinId;
            string resourcePath = skin.VisualProfileResourcePath;
            if (string.IsNullOrWhiteSpace(skinId) || string.IsNullOrWhiteSpace(resourcePath))
            {
                LogFailureOnce(
                    skinId ?? "null",
                    $"[SkinAssetLoader] Async load skipped: skin '{skinId}' has no VisualProfileResourcePath.");
                if (onCompleted != null) onCompleted(null, false);
                return null;
            }

            if (LoadedVisuals.TryGetValue(skinId, out LoadedVisualEntry cached) && cached.Profile != null)
            {
                // The lease is taken before the callback so a handler that releases immediately
                // stays balanced.
                cached.RefCount++;
                if (onCompleted != null) onCompleted(cached.Profile, cached.IsLazyLoaded);
                return null;
            }

            // Joiners take no lease now. Leases are added on completion, one per registered
            // callback.
            if (PendingVisualLoads.TryGetValue(skinId, out PendingAsyncLoad pending))
            {
                // A null callback joining here is not counted and therefore receives no lease.
                if (onCompleted != null) pending.Callbacks.Add(onCompleted);
                return pending.Request;
            }

            ResourceRequest request = Resources.LoadAsync<SkinVisualProfileSO>(resourcePath);
            PendingAsyncLoad tracker = new PendingAsyncLoad
            {
                SkinId = skinId,
                ResourcePath = resourcePath,
                Request = request
            };
            if (onCompleted != null) tracker.Callbacks.Add(onCompleted);
            // Registered before subscribing to completion so that any caller arriving during the
            // load finds it.
            PendingVisualLoads[skinId] = tracker;

            request.completed += _ => CompleteAsyncVisualLoad(tracker);
            return request;
        }

        private static void CompleteAsyncVisualLoad(PendingAsyncLoad tracker)
        {
            // Removed first, so calls made from the callbacks hit the cache or start a fresh load
            // rather than this finished one.
            PendingVisualLoads.Remove(tracker.SkinId);
            SkinVisualProfileSO loaded = tracker.Request?.asset as SkinVisualProfileSO;

            // Every waiter gets (null, false) and nothing is cached.
            if (loaded == null || (loaded.VisualModelAsset == null && loaded.CharacterPrefab == null))
            {
                LogFailureOnce(
                    tracker.ResourcePath,
                    $"[SkinAssetLoader] Async load failed for '{tracker.SkinId}' at Resources/'{tracker.ResourcePath}'; falling back to Vanilla.");

                for (int i = 0; i < tracker.Callbacks.Count; i++)
                {
                    tracker.Callbacks[i]?.Invoke(null, false);
                }
                return;
            }

            // If a synchronous acquire filled the cache during the async load, that entry is
            // reused so all leases accumulate on one record.
            if (!LoadedVisuals.TryGetValue(tracker.SkinId, out LoadedVisualEntry entry) || entry.Profile == null)
            {
                // Starts at zero because the waiters' leases are added just below.
                entry = new LoadedVisualEntry
                {
                    SkinId = tracker.SkinId,
                    ResourcePath = tracker.ResourcePath,
                    Profile = loaded,
                    RefCount = 0,
                    IsLazyLoaded = true
                };
                LoadedVisuals[tracker.SkinId] = entry;
            }

            // Three waiting callbacks add 3 leases and need 3 releases. With no callbacks, 1 lease
            // is still taken.
            int waiters = Math.Max(1, tracker.Callbacks.Count);
            entry.RefCount += waiters;

            for (int i = 0; i < tracker.Callbacks.Count; i++)
            {
                // The flag is true because every waiter now holds its own lease.
                tracker.Callbacks[i]?.Invoke(entry.Profile, true);
            }
        }

        /// <summary>
        /// Releases one lease on a profile. When the last lease is dropped
        /// and the entry is lazy-loaded, the pointer is forgotten and the actual
        /// unload is deferred. Inspector-linked profiles are never released here.
        ///
        /// Returns the async unload operation when a flush was requested or the
        /// deferred-block counter crossed <see cref="AutoFlushDeferredUnloadThreshold"/>.
        /// Callers in tests or diagnostics may inspect it; runtime callers may ignore it.
        /// </summary>
        public static AsyncOperation ReleaseVisualProfile(string skinId, bool unloadUnusedAssets = false)
        {
            if (string.IsNullOrWhiteSpace(skinId))
            {
                return null;
            }

            if (!LoadedVisuals.TryGetValue(skinId, out LoadedVisualEntry entry))
            {
                return null;
            }

            entry.RefCount = Math.Max(0, entry.RefCount - 1);

            if (entry.RefCount > 0 || !entry.IsLazyLoaded)
            {
                return null;
            }

            // Captured before removal so the hook still receives the profile.
            SkinVisualProfileSO releasedProfile = entry.Profile;
            // Removed before the hook runs, so handlers that query the cache already see the skin
            // as unloaded.
            LoadedVisuals.Remove(skinId);
            _pendingUnloadCount++;

            if (releasedProfile != null)
            {
                try
                {
                    // Hook exceptions are logged and swallowed so the release still counts and the
                    // flush decision still runs.
                    OnVisualProfileReleasing?.Invoke(releasedProfile);
                }
                catch (Exception ex)
                {
                    Debug.LogWarning($"[SkinAssetLoader] Release hook warning for '{skinId}': {ex.Message}");
                }
            }

            bool flushForced = AutoFlushDeferredUnloadThreshold > 0
                && _pendingUnloadCount >= AutoFlushDeferredUnloadThreshold;

            return (unloadUnusedAssets || flushForced) ? UnloadUnusedSkinAssetsIfNeeded(unloadUnusedAssets) : null;
        }

        /// <summary>
        /// Forces an immediate <see cref="Resources.UnloadUnusedAssets"/> when there has been
        /// at least one prior lazy release since the last flush, or unconditionally when
        /// <paramref name="force"/> is true. Returns the async operation, or null when no
        /// flush was scheduled.
        /// </summary>
        /// <remarks>
        /// Callers must hook <see cref="OnVisualProfileReleasing"/> and call
        /// <see cref="VisualProfileResharper.CleanupSpawnedVisuals"/> before invoking this
        /// method, otherwise <see cref="Resources.UnloadUnusedAssets"/> will be a no-op for
        /// any source profile still bound to a scene instance.
        /// </remarks>
        public static AsyncOperation UnloadUnusedSkinAssetsIfNeeded(bool force = false)
        {
            // Without force, nothing is flushed when no lazy entry was dropped since the last
            // flush.
            if (!force && _pendingUnloadCount <= 0)
            {
                return null;
            }

            // A running unload is returned as-is. The counter is not reset, so those releases
            // carry over to the next flush.
            if (_activeUnloadOp != null && !_activeUnloadOp.isDone)
            {
                return _activeUnloadOp;
            }

            // Reset before starting, so releases made during this unload count toward the next
            // one.
            _pendingUnloadCount = 0;
            _activeUnloadOp = Resources.UnloadUnusedAssets();
            return _activeUnloadOp;
        }

        /// <summary>
        /// Drops every cached entry. Useful for tests, scene teardown or
        /// domain-reload guards. Lazy entries become eligible for GC on the
        /// next <see cref="Resources.UnloadUnusedAssets"/> pass.
        /// </summary>
        public static AsyncOperation ClearAll(bool triggerUnloadUnused = false)
        {
            if (LoadedVisuals.Count > 0)
            {
                // Notify any active visual root BEFORE we forget the source pointers, otherwise
                // tearing the cache down will silently leave dangling references in scene resharpers.
                List<LoadedVisualEntry> entries = new List<LoadedVisualEntry>(LoadedVisuals.Values);
                LoadedVisuals.Clear();
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i].IsLazyLoaded && entries[i].Profile != null)
                    {
                        _pendingUnloadCount++;
                        // One failing hook must not stop notification of the remaining entries.
                        try { OnVisualProfileReleasing?.Invoke(entries[i].Profile); }
                        catch { /* hook contract: best-effort, never breaks the loader */ }
                    }
                }
            }

            if (LoadedVfxProfiles.Count > 0)
            {
                // VFX and audio entries are dropped without any notification hook.
                LoadedVfxProfiles.Clear();
            }

            if (LoadedAudioProfiles.Count > 0)
            {
                LoadedAudioProfiles.Clear();
            }

            PendingVisualLoads.Clear();
            // Failure warnings will be logged again after a reset.
            LoggedFailureKeys.Clear();

            if (!triggerUnloadUnused)
            {
                // Without a trigger, the pending count and the tracked operation are discarded and
                // no unload starts.
                _pendingUnloadCount = 0;
                _activeUnloadOp = null;
                return null;
            }

            // Forced, so the unload runs even when the counter is zero.
            return UnloadUnusedSkinAssetsIfNeeded(force: true);
        }

        private static void LogFailureOnce(string key, string message)
        {
            // HashSet.Add returns false for a key already present (case-insensitive), which
            // suppresses repeat warnings.
            if (LoggedFailureKeys.Add(key))
            {
                Debug.LogWarning(message);
            }
        }

        /// <summary>
        /// A class rather than a struct so that RefCount changes made through a TryGetValue result
        /// update the stored record.
        /// </summary>
        private sealed class LoadedVisualEntry
        {
            public string SkinId;
            public string ResourcePath;
            public SkinVisualProfileSO Profile;
            public int RefCount;
            public bool IsLazyLoaded;
        }

        private sealed class LoadedVfxEntry
        {
            public string SkinId;
            public string ResourcePath;
            public SkinVfxProfileSO Profile;
            public int RefCount;
            public bool IsLazyLoaded;
        }

        private sealed class LoadedAudioEntry
        {
            public string SkinId;
            public string ResourcePath;
            public SkinAudioProfileSO Profile;
            public int RefCount;
            public bool IsLazyLoaded;
        }

        private sealed class PendingAsyncLoad
        {
            public string SkinId;
            public string ResourcePath;
            public ResourceRequest Request;
            public readonly List<Action<SkinVisualProfileSO, bool>> Callbacks = new List<Action<SkinVisualProfileSO, bool>>(2);
        }
    }
}

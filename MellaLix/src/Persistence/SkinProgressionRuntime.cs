/*
 * Keeps the saved skin progression in a static, lazily loaded SkinProgressionData and makes it the
 * source of unlock answers for CharacterSkinCatalog through a private provider. Most public calls
 * go through EnsureLoaded, which reads the JSON save file, installs the provider and pushes the
 * effective selected skin to the catalog. Run notifications track the waves cleared in the current
 * run. NotifyWaveCleared raises the best single-run record and grants milestone skins, and
 * RedeemCode grants skins through a swappable backend; both save to disk and raise events. An
 * isolated test session points the save path elsewhere and resets the state, and
 * EndIsolatedTestSession must run afterwards to return to the normal path.
 */
using System;
using System.IO;
using MellaLix.Core;
using MellaLix.Core.Redemption;
using MellaLix.Core.Skins;
using UnityEngine;

namespace MellaLix.Persistence
{
    /// <summary>
    /// Runtime holder for meta skin progression.
    /// Loads/saves <see cref="SkinProgressionData"/> and wires CharacterSkinCatalog.
    /// </summary>
    public static class SkinProgressionRuntime
    {
        /// <summary>
        /// Milestone skins whose condition key matches this, ignoring case, unlock based on waves
        /// cleared in a single run.
        /// </summary>
        public const string SingleRunWavesClearedConditionKey = "single_run_waves_cleared";

        /// <summary>
        /// A single instance, so EnsureLoaded can compare the catalog's provider by reference and
        /// reinstall it.
        /// </summary>
        private static readonly RuntimeUnlockProvider ProviderInstance = new RuntimeUnlockProvider();
        private static SkinProgressionData _data;
        /// <summary>
        /// EnsureLoaded skips reading only when this is true and _data is not null.
        /// </summary>
        private static bool _loaded;
        private static readonly LocalRewardCodeBackend DefaultCodeBackend = new LocalRewardCodeBackend();
        /// <summary>
        /// The setter and getter both fall back to the default backend, so this is never seen as
        /// null.
        /// </summary>
        private static IRewardCodeBackend _codeBackend = DefaultCodeBackend;
        /// <summary>
        /// Kept in memory only; only the best record derived from it is saved.
        /// </summary>
        private static int _currentRunWavesCleared;
        private static bool _isRunActive;
        private static bool _isolatedTestMode;
        private static string _isolatedTestPath;

        public static event Action<CharacterSkinDefinitionSO> OnSkinUnlocked;
        public static event Action<string> OnSelectedSkinChanged;
        public static event Action<RedeemResult> OnRewardCodeRedeemed;

        public static string SavePath
        {
            get
            {
                // In test mode the path may be null; Load then reads nothing and Save writes
                // nothing.
                if (_isolatedTestMode)
                    return _isolatedTestPath;
                return GameSavePaths.GetSaveFilePath("skins_progression.json");
            }
        }

        /// <summary>Waves cleared in the current run (HUD / single-run threshold tracking).</summary>
        public static int CurrentRunWavesCleared => _currentRunWavesCleared;

        public static bool IsRunActive => _isRunActive;

        public static bool IsInIsolatedTestSession => _isolatedTestMode;

        /// <summary>Active code redemption backend (Dev/CI swaps to local/file backends; revert after tests).</summary>
        public static IRewardCodeBackend CodeBackend
        {
            get => _codeBackend ?? DefaultCodeBackend;
            // Assigning null restores the default local backend.
            set => _codeBackend = value ?? DefaultCodeBackend;
        }

        public static SkinProgressionData Data
        {
            get
            {
                EnsureLoaded();
                return _data;
            }
        }

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so statics left over from an
        /// earlier play session in the editor are cleared.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void ResetStatics()
        {
            _data = null;
            _loaded = false;
            _currentRunWavesCleared = 0;
            _isRunActive = false;
            _isolatedTestMode = false;
            _isolatedTestPath = null;
            _codeBackend = DefaultCodeBackend;
            // Subscribers are dropped too, so handlers from an earlier session are not invoked.
            OnSkinUnlocked = null;
            OnSelectedSkinChanged = null;
            OnRewardCodeRedeemed = null;
        }

        public static void EnsureLoaded()
        {
            if (_loaded && _data != null)
            {
                // Reinstalls the provider if anything replaced it in the catalog after the load.
                if (CharacterSkinCatalog.UnlockProvider != ProviderInstance)
                    CharacterSkinCatalog.UnlockProvider = ProviderInstance;
                return;
            }
            Load();
        }

        public static void Load()
        {
            string json = string.Empty;
            string path = SavePath;
            try
            {
                // A missing file or a failed read leaves json empty, and that value is passed to
                // FromJsonOrDefault.
                if (!string.IsNullOrEmpty(path) && File.Exists(path))
                    json = File.ReadAllText(path);
            }
            catch
            {
                // ignore corrupt read
            }

            _data = SkinProgressionData.FromJsonOrDefault(json);
            // Must be set before SyncCatalogActiveSelection, whose call chain reaches
            // EnsureLoaded; otherwise that call would run Load again.
            _loaded = true;
            CharacterSkinCatalog.UnlockProvider = ProviderInstance;
            SyncCatalogActiveSelection();
        }

        public static void Save()
        {
            if (_data == null)
                return;
            // The data is sanitized before it is written.
            _data.Sanitize();
            string path = SavePath;
            if (string.IsNullOrEmpty(path))
                return;
            try
            {
                string dir = Path.GetDirectoryName(path);
                // Creates the save folder on the first save.
                if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
                    Directory.CreateDirectory(dir);
                File.WriteAllText(path, _data.ToJson());
            }
            catch
            {
                // ignore write failures (device may be read-only)
            }
        }

        /// <summary>Manual test hook: isolated temp save per test, never touches production path.</summary>
        public static void BeginIsolatedTestSession(string tempFilePath = null, bool loadExistingTempFile = false)
        {
            _isolatedTestMode = true;
            _isolatedTestPath = tempFilePath;
            _currentRunWavesCleared = 0;
            _isRunActive = false;
            _codeBackend = DefaultCodeBackend;
            // Loaded state is cleared first, so the branch below decides how the data is filled.
            _loaded = false;
            _data = null;

            // Load reads from SavePath, which is now the temp file.
            if (loadExistingTempFile && !string.IsNullOrEmpty(tempFilePath))
            {
                Load();
                return;
            }

            // Otherwise starts from fresh data, marked loaded so nothing is read from disk.
            _data = new SkinProgressionData();
            _loaded = true;
            CharacterSkinCatalog.UnlockProvider = ProviderInstance;
            SyncCatalogActiveSelection();
        }

        public static void EndIsolatedTestSession()
        {
            _isolatedTestMode = false;
            _isolatedTestPath = null;
            _currentRunWavesCleared = 0;
            _isRunActive = false;
            _codeBackend = DefaultCodeBackend;
            // The next access reloads from the normal save path.
            _loaded = false;
            _data = null;
            CharacterSkinCatalog.ClearCache();
        }

        public static bool IsSkinOwnedAndUnlocked(CharacterSkinDefinitionSO skin)
        {
            if (skin == null)
                return false;
            // Check order matters: baseline skins skip release availability, DefaultUnlocked skins
            // still need it, and only milestone and code skins consult the save data.
            if (skin.IsVanillaBaseline)
                return true;
            if (!skin.IsAvailableInCurrentRelease)
                return false;
            if (skin.Unlock.Mode == SkinUnlockMode.DefaultUnlocked)
                return true;
            EnsureLoaded();
            return _data.HasUnlockedSkin(skin.SkinId);
        }

        public static SkinAccessStatus GetSkinAccessStatus(CharacterSkinDefinitionSO skin)
        {
            if (skin == null)
                return SkinAccessStatus.UnavailableHidden;
            // Baseline skins skip the release checks, so they can only report Equipped or Unlocked.
            if (!skin.IsVanillaBaseline)
            {
                if (skin.ReleaseAvailability == SkinReleaseAvailability.FutureMultiplayerUpdate)
                    return SkinAccessStatus.UnavailableFutureMultiplayer;
                if (skin.ReleaseAvailability == SkinReleaseAvailability.Hidden)
                    return SkinAccessStatus.UnavailableHidden;
            }

            // For example, a non-baseline Hidden skin has already returned UnavailableHidden; an
            // available skin that is not owned returns LockedRedeemCode in RedeemCode mode and
            // LockedMilestone in any other mode.
            bool owned = IsSkinOwnedAndUnlocked(skin);
            if (owned)
            {
                string effective = GetEffectiveSelectedSkinId(skin.ChampionId);
                // The match ignores case, so a saved id with different casing still counts as
                // equipped.
                bool isEquipped = string.Equals(effective, skin.SkinId, StringComparison.OrdinalIgnoreCase);
                return isEquipped ? SkinAccessStatus.Equipped : SkinAccessStatus.Unlocked;
            }

            if (skin.Unlock.Mode == SkinUnlockMode.RedeemCode)
                return SkinAccessStatus.LockedRedeemCode;
            return SkinAccessStatus.LockedMilestone;
        }

        public static string GetEffectiveSelectedSkinId(string championId = "vex")
        {
            EnsureLoaded();
            CharacterSkinRegistrySO registry = CharacterSkinCatalog.GetRegistry(championId);
            if (registry == null || registry.DefaultSkin == null)
                return "vex_classic";

            ResolvedCharacterSkin resolved =
                registry.ResolveSkinOrDefault(_data.SelectedVexSkinId, ProviderInstance);
            if (!resolved.IsValid)
                return registry.DefaultSkin.SkinId;
            return resolved.SkinId;
        }

        public static bool TrySelectSkin(string skinId, string championId = "vex")
        {
            EnsureLoaded();
            CharacterSkinRegistrySO registry = CharacterSkinCatalog.GetRegistry(championId);
            if (registry == null)
                return false;

            CharacterSkinDefinitionSO skin = registry.FindById(skinId);
            // Release availability is checked here because baseline skins bypass it inside
            // IsSkinOwnedAndUnlocked.
            if (skin == null || !skin.IsAvailableInCurrentRelease || !IsSkinOwnedAndUnlocked(skin))
                return false;

            // The data, catalog and disk are updated before the event fires, so listeners see the
            // saved selection.
            _data.SelectedVexSkinId = skin.SkinId;
            CharacterSkinCatalog.SetActiveSkinId(skin.SkinId, championId);
            Save();
            OnSelectedSkinChanged?.Invoke(skin.SkinId);
            return true;
        }

        public static void NotifyNewRunStarted()
        {
            EnsureLoaded();
            // Starting a run resets the per-run counter but leaves the saved best record.
            _currentRunWavesCleared = 0;
            _isRunActive = true;
        }

        public static void NotifyRunEnded()
        {
            // Only the run counters are reset; nothing is loaded or saved.
            _currentRunWavesCleared = 0;
            _isRunActive = false;
        }

        /// <summary>
        /// Call after a horde wave clears (Post-Arena). Updates per-run count and evaluates milestone unlocks.
        /// Returns the newly unlocked skin, if any.
        /// </summary>
        public static CharacterSkinDefinitionSO NotifyWaveCleared(int clearedWaveNumber)
        {
            EnsureLoaded();
            // A wave clear without a prior NotifyNewRunStarted still starts counting a run.
            if (!_isRunActive)
                _isRunActive = true;

            // Counts the calls made since the run started.
            _currentRunWavesCleared++;
            bool dirty = false;
            // For example, with a best of 12, reaching 13 raises the best to 13 and marks the data
            // for saving.
            if (_currentRunWavesCleared > _data.BestSingleRunWavesCleared)
            {
                _data.BestSingleRunWavesCleared = _currentRunWavesCleared;
                dirty = true;
            }

            CharacterSkinDefinitionSO unlocked = null;
            // Uses the registry that the catalog returns when no champion id is given.
            CharacterSkinRegistrySO registry = CharacterSkinCatalog.GetRegistry();
            if (registry != null && registry.Skins != null)
            {
                for (int i = 0; i < registry.Skins.Length; i++)
                {
                    CharacterSkinDefinitionSO candidate = registry.Skins[i];
                    if (candidate == null || candidate.IsVanillaBaseline)
                        continue;
                    if (!candidate.IsAvailableInCurrentRelease)
                        continue;
                    if (candidate.Unlock.Mode != SkinUnlockMode.GameplayMilestone)
                        continue;
                    if (!string.Equals(
                            candidate.Unlock.ConditionKey,
                            SingleRunWavesClearedConditionKey,
                            StringComparison.OrdinalIgnoreCase))
                        continue;

                    // A non-positive threshold falls back to 25, so such a skin unlocks on the
                    // 25th wave cleared in one run.
                    int required = candidate.Unlock.RequiredThreshold > 0
                        ? candidate.Unlock.RequiredThreshold
                        : 25;
                    if (_currentRunWavesCleared < required)
                        continue;
                    // Skins already owned are skipped, so each one unlocks only once.
                    if (_data.HasUnlockedSkin(candidate.SkinId))
                        continue;

                    _data.AddUnlockedSkin(candidate.SkinId);
                    // If several skins unlock in one call, all of them are saved, but only the
                    // last in registry order is returned and announced.
                    unlocked = candidate;
                    dirty = true;
                }
            }

            // A single save covers both the new record and any unlocks.
            if (dirty)
                Save();

            if (unlocked != null)
                OnSkinUnlocked?.Invoke(unlocked);

            return unlocked;
        }

        public static RedeemResult RedeemCode(string rawInput)
        {
            EnsureLoaded();
            CharacterSkinDefinitionSO unlockedSkin = null;
            // The evaluator receives a check for codes already redeemed and a callback that
            // applies a successful redemption. The callback records the code, grants the target
            // skin if it is a character skin available in this release, and saves.
            RedeemResult result = RewardCodeEvaluator.Redeem(
                rawInput,
                CodeBackend,
                codeId => _data.HasRedeemedCode(codeId),
                def =>
                {
                    _data.AddRedeemedCode(def.NormalizedCodeId);
                    if (def.RewardKind == RewardCodeKind.CharacterSkin && !string.IsNullOrWhiteSpace(def.RewardTargetId))
                    {
                        CharacterSkinRegistrySO registry = CharacterSkinCatalog.GetRegistry();
                        CharacterSkinDefinitionSO target = registry != null ? registry.FindById(def.RewardTargetId) : null;
                        if (target != null && target.IsAvailableInCurrentRelease)
                        {
                            _data.AddUnlockedSkin(target.SkinId);
                            unlockedSkin = target;
                        }
                    }
                    Save();
                });

            // Events fire after Redeem returns, the unlock first. The redeem event fires for every
            // result, including failures.
            if (unlockedSkin != null)
                OnSkinUnlocked?.Invoke(unlockedSkin);
            OnRewardCodeRedeemed?.Invoke(result);
            return result;
        }

        public static string FormatMilestoneProgressLabel(CharacterSkinDefinitionSO skin)
        {
            if (skin == null || skin.Unlock.Mode != SkinUnlockMode.GameplayMilestone)
                return string.Empty;
            int required = skin.Unlock.RequiredThreshold > 0 ? skin.Unlock.RequiredThreshold : 25;
            // Clamped so the label never goes past the requirement; for example, 30 waves against
            // 25 shows 25/25. Only the run counter is read, so nothing is loaded.
            int current = Mathf.Clamp(_currentRunWavesCleared, 0, required);
            return string.Format("Progress: {0}/{1} waves this run", current, required);
        }

        private static void SyncCatalogActiveSelection()
        {
            // Always syncs the vex champion's selection.
            string effective = GetEffectiveSelectedSkinId();
            CharacterSkinCatalog.SetActiveSkinId(effective, "vex");
        }

        /// <summary>
        /// Answers the catalog's unlock queries with IsSkinOwnedAndUnlocked.
        /// </summary>
        private sealed class RuntimeUnlockProvider : ISkinUnlockProvider
        {
            public bool IsSkinUnlocked(CharacterSkinDefinitionSO skin)
            {
                return SkinProgressionRuntime.IsSkinOwnedAndUnlocked(skin);
            }
        }
    }
}

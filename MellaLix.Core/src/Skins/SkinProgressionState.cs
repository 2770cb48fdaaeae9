/*
 * Defines how skins unlock and stores a player's skin progress. SkinUnlockDescriptor describes a
 * skin's unlock rule, and DefaultSkinUnlockProvider decides unlock from the skin definition alone.
 * SkinProgressionData is the JSON record of the selected skin, unlocked skin ids, redeemed code
 * ids and the best single-run wave count. It runs Sanitize on construction, before ToJson and
 * after a successful parse, so null lists, blank or duplicate ids and a missing vex_classic entry
 * are repaired at each of those points. Id comparisons here are ordinal and case-insensitive.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    [Serializable]
    public struct SkinUnlockDescriptor
    {
        public SkinUnlockMode Mode;

        [Tooltip("Data-driven identifier for milestone or reward-code matching (e.g. 'single_run_waves_cleared').")]
        public string ConditionKey;

        [Tooltip("Configurable data-driven threshold for milestone unlocks (e.g. 25 waves cleared in a single run).")]
        public int RequiredThreshold;

        [Tooltip("Player-facing unlock requirement or future availability message shown in the SKINS screen.")]
        public string DisplayHint;

        /// <summary>
        /// Returns a new value on each access. Its DefaultUnlocked mode is the mode that
        /// DefaultSkinUnlockProvider accepts for skins other than the baseline.
        /// </summary>
        public static SkinUnlockDescriptor DefaultFree => new SkinUnlockDescriptor
        {
            Mode = SkinUnlockMode.DefaultUnlocked,
            ConditionKey = string.Empty,
            RequiredThreshold = 0,
            DisplayHint = string.Empty
        };
    }

    /// <summary>
    /// Null skins are locked. The Vanilla baseline is always unlocked, whatever its availability.
    /// Other skins need both AvailableInCurrentVersion release and DefaultUnlocked mode, so no
    /// other unlock mode ever unlocks here.
    /// </summary>
    public sealed class DefaultSkinUnlockProvider : ISkinUnlockProvider
    {
        /// <summary>
        /// The provider holds no state, so this single shared instance can serve every caller.
        /// </summary>
        public static readonly DefaultSkinUnlockProvider Instance = new DefaultSkinUnlockProvider();

        public bool IsSkinUnlocked(CharacterSkinDefinitionSO skin)
        {
            if (skin == null) return false;
            if (skin.IsVanillaBaseline) return true;
            return skin.ReleaseAvailability == SkinReleaseAvailability.AvailableInCurrentVersion &&
                   skin.Unlock.Mode == SkinUnlockMode.DefaultUnlocked;
        }
    }

    /// <summary>
    /// Public fields are what JsonUtility writes and reads, so renaming one changes the saved JSON
    /// key.
    /// </summary>
    [Serializable]
    public class SkinProgressionData
    {
        public const int CurrentSchemaVersion = 1;

        public int SchemaVersion = CurrentSchemaVersion;
        public string SelectedVexSkinId = "vex_classic";
        public List<string> UnlockedSkinIds = new List<string>();
        public List<string> RedeemedCodeIds = new List<string>();
        public int BestSingleRunWavesCleared = 0;

        /// <summary>
        /// Field initializers run before this body, so Sanitize sees empty lists and inserts
        /// vex_classic into UnlockedSkinIds at once.
        /// </summary>
        public SkinProgressionData()
        {
            Sanitize();
        }

        public void Sanitize()
        {
            // Older schema numbers are raised to the current one. Higher numbers are kept as they
            // are.
            if (SchemaVersion < CurrentSchemaVersion) SchemaVersion = CurrentSchemaVersion;

            if (UnlockedSkinIds == null) UnlockedSkinIds = new List<string>();
            if (RedeemedCodeIds == null) RedeemedCodeIds = new List<string>();

            // Lists are trimmed and deduplicated before the vex_classic check, so that check sees
            // clean values.
            DeduplicateInPlace(UnlockedSkinIds);
            DeduplicateInPlace(RedeemedCodeIds);

            // Ensure Vanilla Vex always remains unlocked and selectable
            if (!ContainsIgnoreCase(UnlockedSkinIds, "vex_classic"))
            {
                // Inserted at the front so the baseline comes first in the list.
                UnlockedSkinIds.Insert(0, "vex_classic");
            }

            // Only a blank selection is replaced. A selected id missing from UnlockedSkinIds is
            // left as it is.
            if (string.IsNullOrWhiteSpace(SelectedVexSkinId)) SelectedVexSkinId = "vex_classic";
            if (BestSingleRunWavesCleared < 0) BestSingleRunWavesCleared = 0;
        }

        public bool HasUnlockedSkin(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId)) return false;
            // vex_classic reports as unlocked even if the list somehow lacks it.
            if (string.Equals(skinId, "vex_classic", StringComparison.OrdinalIgnoreCase)) return true;
            return ContainsIgnoreCase(UnlockedSkinIds, skinId);
        }

        public bool AddUnlockedSkin(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId)) return false;
            // Trimmed before both the check and the store. Once "Foo" is stored, " foo " returns
            // false as already present.
            string id = skinId.Trim();
            if (ContainsIgnoreCase(UnlockedSkinIds, id)) return false;
            UnlockedSkinIds.Add(id);
            return true;
        }

        /// <summary>
        /// Trims the argument but does no other normalization. Matching ignores case.
        /// </summary>
        public bool HasRedeemedCode(string normalizedCodeId)
        {
            if (string.IsNullOrWhiteSpace(normalizedCodeId)) return false;
            return ContainsIgnoreCase(RedeemedCodeIds, normalizedCodeId.Trim());
        }

        public bool AddRedeemedCode(string normalizedCodeId)
        {
            if (string.IsNullOrWhiteSpace(normalizedCodeId)) return false;
            string id = normalizedCodeId.Trim();
            if (ContainsIgnoreCase(RedeemedCodeIds, id)) return false;
            RedeemedCodeIds.Add(id);
            return true;
        }

        public string ToJson()
        {
            // Sanitizes this instance itself before serializing, so calling ToJson can change the
            // object's fields. The true argument asks JsonUtility for indented output.
            Sanitize();
            return JsonUtility.ToJson(this, true);
        }

        /// <summary>
        /// Blank input, a null parse result and a thrown exception all yield a fresh default
        /// instance, so this never returns null.
        /// </summary>
        public static SkinProgressionData FromJsonOrDefault(string json)
        {
            if (string.IsNullOrWhiteSpace(json)) return new SkinProgressionData();
            try
            {
                SkinProgressionData parsed = JsonUtility.FromJson<SkinProgressionData>(json);
                if (parsed == null) return new SkinProgressionData();
                parsed.Sanitize();
                return parsed;
            }
            catch
            {
                return new SkinProgressionData();
            }
        }

        private static bool ContainsIgnoreCase(List<string> list, string value)
        {
            if (list == null || string.IsNullOrEmpty(value)) return false;
            for (int i = 0; i < list.Count; i++)
            {
                if (string.Equals(list[i], value, StringComparison.OrdinalIgnoreCase)) return true;
            }
            return false;
        }

        /// <summary>
        /// Walks backwards so RemoveAt never shifts an entry not yet visited. Because of that, the
        /// last occurrence of a duplicate survives. For example, ["A", "b", "a"] keeps "a" at index
        /// 2 and "b" at index 1, then drops "A", giving ["b", "a"]. Blank entries are removed, and
        /// the rest are stored trimmed.
        /// </summary>
        private static void DeduplicateInPlace(List<string> list)
        {
            if (list == null) return;
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (int i = list.Count - 1; i >= 0; i--)
            {
                string val = list[i];
                if (string.IsNullOrWhiteSpace(val))
                {
                    list.RemoveAt(i);
                    continue;
                }
                string trimmed = val.Trim();
                list[i] = trimmed;
                if (!seen.Add(trimmed)) list.RemoveAt(i);
            }
        }
    }
}

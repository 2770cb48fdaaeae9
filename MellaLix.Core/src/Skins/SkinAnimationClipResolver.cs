/*
 * Supplies the data types and static rules behind SkinAnimationClipMap. NormalizeClipName and
 * HasAnmSuffix define the .anm convention the map uses to build and compare keys.
 * SkinClipAmbiguity records one collision, and SkinAnimationValidationReport gathers the outcome
 * of checking a list of clip names and formats it as one log line. Two fixed name lists give clips
 * expected for the vex champion, and every name in the .anm-affected list also appears in the
 * gameplay-required list.
 */
using System;
using System.Collections.Generic;
using System.Text;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Describes one normalized clip-key collision encountered while indexing a source legacy animation.
    /// Emitted by <see cref="SkinAnimationClipMap.RegisterRawClipName"/>.
    /// </summary>
    public readonly struct SkinClipAmbiguity
    {
        /// <summary>
        /// For an exact duplicate name, ChosenRawName and ConflictingRawName are the same string.
        /// </summary>
        public readonly string NormalizedKey;
        public readonly string ChosenRawName;
        public readonly string ConflictingRawName;

        public SkinClipAmbiguity(string normalizedKey, string chosenRawName, string conflictingRawName)
        {
            NormalizedKey = normalizedKey;
            ChosenRawName = chosenRawName;
            ConflictingRawName = conflictingRawName;
        }

        /// <summary>
        /// Used by FormatDiagnosticSummary, whose string.Join calls ToString on each entry.
        /// </summary>
        public override string ToString()
        {
            return $"'{NormalizedKey}' matched both '{ChosenRawName}' (selected) and '{ConflictingRawName}'";
        }
    }

    /// <summary>
    /// Result of <see cref="SkinAnimationClipMap.ValidateRequiredClips"/>: separates missing-from-source critical clips
    /// from normalization-resolved ones so diagnostics can explain the .anm suffix issue precisely.
    /// </summary>
    public sealed class SkinAnimationValidationReport
    {
        public int TotalSourceClips;
        public int UniqueNormalizedClips;
        public readonly List<string> MissingCriticalClips = new List<string>();
        public readonly List<string> ResolvedViaNormalization = new List<string>();
        public readonly List<SkinClipAmbiguity> AmbiguousClips = new List<SkinClipAmbiguity>();

        /// <summary>
        /// Any ambiguity fails the report, even one settled by preferring the unsuffixed name;
        /// names resolved through normalization do not.
        /// </summary>
        public bool IsValid => MissingCriticalClips.Count == 0 && AmbiguousClips.Count == 0;

        /// <summary>
        /// Example: 80 clips, 79 unique keys, 2 normalized, none missing and one ambiguity give
        /// "[SkinAnimation] clips=80 (uniqueNormalized=79), normalizedCritical=2,
        /// missingCritical=0, ambiguous=1 | Ambiguous: ...". The Missing and Ambiguous parts appear
        /// only when they are non-empty.
        /// </summary>
        public string FormatDiagnosticSummary(string contextLabel = "SkinAnimation")
        {
            var sb = new StringBuilder();
            sb.Append($"[{contextLabel}] clips={TotalSourceClips} (uniqueNormalized={UniqueNormalizedClips}), ");
            sb.Append($"normalizedCritical={ResolvedViaNormalization.Count}, ");
            sb.Append($"missingCritical={MissingCriticalClips.Count}, ");
            sb.Append($"ambiguous={AmbiguousClips.Count}");

            if (MissingCriticalClips.Count > 0)
            {
                sb.Append(" | Missing: " + string.Join(", ", MissingCriticalClips));
            }

            if (AmbiguousClips.Count > 0)
            {
                sb.Append(" | Ambiguous: " + string.Join("; ", AmbiguousClips));
            }

            return sb.ToString();
        }
    }

    /// <summary>
    /// Static helpers for the .anm-suffix clip naming convention and the lists of critical Vex clips
    /// checked by <see cref="SkinAnimationClipMap.ValidateRequiredClips"/>.
    /// </summary>
    public static class SkinAnimationClipResolver
    {
        public const string AnmSuffix = ".anm";

        /// <summary>
        /// Trims, then removes a trailing .anm of any case while keeping the rest of the name's
        /// case; the map's dictionary makes keys case-insensitive. "Idle_Loop.ANM " gives
        /// "Idle_Loop". ".anm" alone is not shortened because the name must be longer than the
        /// suffix, and blank input gives an empty string.
        /// </summary>
        public static string NormalizeClipName(string rawClipName)
        {
            if (string.IsNullOrWhiteSpace(rawClipName))
            {
                return string.Empty;
            }

            string trimmed = rawClipName.Trim();
            if (trimmed.Length > AnmSuffix.Length && trimmed.EndsWith(AnmSuffix, StringComparison.OrdinalIgnoreCase))
            {
                return trimmed.Substring(0, trimmed.Length - AnmSuffix.Length);
            }

            return trimmed;
        }

        /// <summary>
        /// Applies the same trim and length rule as NormalizeClipName, so it is true exactly when
        /// normalizing would remove a suffix.
        /// </summary>
        public static bool HasAnmSuffix(string rawClipName)
        {
            if (string.IsNullOrWhiteSpace(rawClipName))
            {
                return false;
            }

            string trimmed = rawClipName.Trim();
            return trimmed.Length > AnmSuffix.Length &&
                   trimmed.EndsWith(AnmSuffix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Critical clips whose source names may carry the .anm suffix; SkinAnimationClipMap resolves them via normalization.
        /// </summary>
        public static readonly string[] VexAnmAffectedCriticalClips = new string[]
        {
            "Attack_Passive",
            "Homeguard",
            "KnockUp_Start",
            "Run_Haste",
            "Run_Haste_Start",
            "Spell2_Moving",
            "Spell4_Attack",
            "Spell4_Cast",
            "Spell4_Dash"
        };

        /// <summary>
        /// Canonical Vex clip names that gameplay expects to find on the source animation.
        /// </summary>
        public static readonly string[] VexGameplayRequiredClips = new string[]
        {
            "Idle_Loop",
            "Idle_Hold",
            "Run_Base",
            "Run_Haste",
            "Run_Haste_Start",
            "Run_Slow",
            "Homeguard",
            "Spawn",
            "Attack1_Start",
            "Attack2_Start",
            "Crit_Start",
            "Attack_Passive",
            "Spell1_Base",
            "Spell1_Run",
            "Spell2_BASE",
            "Spell2_Moving",
            "Spell3_0",
            "Spell4_Cast",
            "Spell4_Dash",
            "Spell4_Attack",
            "KnockUp_Start",
            "KnockUp_Loop",
            "Stunned",
            "Death",
            "Dance_Base"
        };
    }
}

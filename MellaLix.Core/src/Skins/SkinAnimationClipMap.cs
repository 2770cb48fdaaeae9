/*
 * Indexes the clip names found on a legacy Animation, or given as a list, so a requested name can
 * be turned into the name the clip is actually stored under. Each raw name goes into an exact,
 * case-sensitive set and also under a normalized key (trimmed, .anm removed, case ignored);
 * collisions on either are logged as ambiguities rather than rejected. Lookups first pass the
 * request through the optional visual profile's clip aliases, then try an exact match, then the
 * normalized key. ValidateRequiredClips runs these lookups over a list of names and fills a
 * SkinAnimationValidationReport.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Bidirectional index between stable canonical clip names (used by gameplay runtime, e.g. "Idle_Loop")
    /// and the raw clip names of a source legacy animation (which may carry an ".anm" suffix).
    ///
    /// Animation.Play("Idle_Loop") fails when the clip is stored under a suffixed name. This map enables stable
    /// runtime naming while keeping source-asset names intact, and detects collisions between raw clips that
    /// are identical after normalization.
    /// </summary>
    public sealed class SkinAnimationClipMap
    {
        /// <summary>
        /// Counts distinct exact raw names; a repeated raw name is not added twice.
        /// </summary>
        public int SourceClipCount => _rawNames.Count;
        /// <summary>
        /// Can be lower than SourceClipCount, for example when "Run_Base" and "Run_Base.anm" share
        /// one key.
        /// </summary>
        public int UniqueNormalizedCount => _normalizedToRaw.Count;
        public IReadOnlyList<string> RawClipNames => _rawNames;
        public IReadOnlyList<SkinClipAmbiguity> Ambiguities => _ambiguities;

        /// <summary>
        /// Exact matches are ordinal, while _normalizedToRaw ignores case. So "spell2_base" misses
        /// here but can still resolve to "Spell2_BASE" through the normalized key.
        /// </summary>
        private readonly HashSet<string> _exactRawNames = new HashSet<string>(StringComparer.Ordinal);
        /// <summary>
        /// Maps each normalized key to the single raw name chosen for it; a later colliding name is
        /// only kept here if it replaces the current one.
        /// </summary>
        private readonly Dictionary<string, string> _normalizedToRaw = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        private readonly List<string> _rawNames = new List<string>(80);
        private readonly List<SkinClipAmbiguity> _ambiguities = new List<SkinClipAmbiguity>();

        /// <summary>
        /// Optional; when null, TryResolve uses requested names as given.
        /// </summary>
        private SkinVisualProfileSO _visualProfile;

        /// <summary>
        /// Iterates the component's AnimationState entries and skips null states and empty names.
        /// </summary>
        public static SkinAnimationClipMap FromAnimation(Animation legacyAnimation,
            SkinVisualProfileSO visualProfile = null)
        {
            var map = new SkinAnimationClipMap { _visualProfile = visualProfile };
            if (legacyAnimation == null)
            {
                return map;
            }

            foreach (AnimationState state in legacyAnimation)
            {
                if (state == null)
                {
                    continue;
                }

                if (!string.IsNullOrEmpty(state.name))
                {
                    map.RegisterRawClipName(state.name);
                }
            }

            return map;
        }

        /// <summary>
        /// Blank names are skipped and the rest are registered in order. That order decides which
        /// raw name wins a collision when neither name, or both, carry .anm.
        /// </summary>
        public static SkinAnimationClipMap FromClipNames(IEnumerable<string> rawClipNames,
            SkinVisualProfileSO visualProfile = null)
        {
            var map = new SkinAnimationClipMap { _visualProfile = visualProfile };
            if (rawClipNames == null)
            {
                return map;
            }

            foreach (string rawName in rawClipNames)
            {
                if (!string.IsNullOrWhiteSpace(rawName))
                {
                    map.RegisterRawClipName(rawName);
                }
            }

            return map;
        }

        /// <summary>
        /// Changes alias mapping for later TryResolve calls without reindexing the clips.
        /// </summary>
        public void SetVisualProfile(SkinVisualProfileSO visualProfile)
        {
            _visualProfile = visualProfile;
        }

        /// <summary>
        /// A blank normalized name is ignored. An exact repeat is recorded as an ambiguity with
        /// itself and not indexed again. A new name whose key is already taken replaces the stored
        /// name only if the stored one has .anm and the new one does not. Example:
        /// "Spell4_Cast.anm" then "Spell4_Cast" stores "Spell4_Cast" and records the .anm name as
        /// the conflict; the reverse order also keeps "Spell4_Cast" and records the same pair.
        /// </summary>
        private void RegisterRawClipName(string rawName)
        {
            string normalized = SkinAnimationClipResolver.NormalizeClipName(rawName);
            if (string.IsNullOrEmpty(normalized))
            {
                return;
            }

            if (!_exactRawNames.Add(rawName))
            {
                _ambiguities.Add(new SkinClipAmbiguity(normalized, rawName, rawName));
                return;
            }

            // Added before the collision check, so colliding names still count in SourceClipCount
            // and appear in RawClipNames.
            _rawNames.Add(rawName);

            if (_normalizedToRaw.TryGetValue(normalized, out string existingRaw))
            {
                bool existingHasSuffix = SkinAnimationClipResolver.HasAnmSuffix(existingRaw);
                bool incomingHasSuffix = SkinAnimationClipResolver.HasAnmSuffix(rawName);
                if (existingHasSuffix && !incomingHasSuffix)
                {
                    // Prefer the name without the .anm suffix.
                    _normalizedToRaw[normalized] = rawName;
                    _ambiguities.Add(new SkinClipAmbiguity(normalized, rawName, existingRaw));
                }
                else
                {
                    _ambiguities.Add(new SkinClipAmbiguity(normalized, existingRaw, rawName));
                }
            }
            else
            {
                _normalizedToRaw[normalized] = rawName;
            }
        }

        public bool TryResolve(string canonicalClipName, out string actualRawClipName)
        {
            return TryResolve(canonicalClipName, out actualRawClipName, out _);
        }

        /// <summary>
        /// If the alias resolves, its result is returned. If not, and the alias differs from the
        /// request, the original request is tried. A blank request returns false with a null name.
        /// </summary>
        public bool TryResolve(string canonicalClipName, out string actualRawClipName, out bool resolvedViaNormalization)
        {
            resolvedViaNormalization = false;
            actualRawClipName = null;

            if (string.IsNullOrWhiteSpace(canonicalClipName))
            {
                return false;
            }

            // Map the canonical name through the visual profile's clip aliases first.
            string effectiveName = _visualProfile != null ? _visualProfile.ResolveClipAlias(canonicalClipName) : canonicalClipName;

            if (TryResolveDirect(effectiveName, out actualRawClipName, out resolvedViaNormalization))
            {
                return true;
            }

            return !string.Equals(effectiveName, canonicalClipName, StringComparison.Ordinal) &&
                   TryResolveDirect(canonicalClipName, out actualRawClipName, out resolvedViaNormalization);
        }

        /// <summary>
        /// Example: with raw clips ["Spell4_Dash.anm"], the request "Spell4_Dash" gets no exact
        /// hit, the key "Spell4_Dash" finds the .anm name, and resolvedViaNormalization is true. A
        /// request that differs only by case also resolves here and is flagged.
        /// </summary>
        private bool TryResolveDirect(string requestedName, out string actualRawClipName, out bool resolvedViaNormalization)
        {
            resolvedViaNormalization = false;
            actualRawClipName = null;

            if (string.IsNullOrWhiteSpace(requestedName))
            {
                return false;
            }

            // Exact raw-name match.
            if (_exactRawNames.Contains(requestedName))
            {
                actualRawClipName = requestedName;
                return true;
            }

            // Fall back to the normalized key (e.g. a bare name matching an .anm-suffixed clip).
            string normalized = SkinAnimationClipResolver.NormalizeClipName(requestedName);
            if (!string.IsNullOrEmpty(normalized) &&
                _normalizedToRaw.TryGetValue(normalized, out string matchedRaw))
            {
                actualRawClipName = matchedRaw;
                resolvedViaNormalization = !string.Equals(matchedRaw, requestedName, StringComparison.Ordinal);
                return true;
            }

            return false;
        }

        /// <summary>
        /// Counts and every ambiguity are copied in even when requiredClips is null.
        /// </summary>
        public SkinAnimationValidationReport ValidateRequiredClips(IEnumerable<string> requiredClips)
        {
            var report = new SkinAnimationValidationReport
            {
                TotalSourceClips = _rawNames.Count,
                UniqueNormalizedClips = _normalizedToRaw.Count
            };

            report.AmbiguousClips.AddRange(_ambiguities);

            if (requiredClips == null)
            {
                return report;
            }

            // A request repeated with any casing is checked once; blank entries are ignored.
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (string requested in requiredClips)
            {
                if (string.IsNullOrWhiteSpace(requested) || !seen.Add(requested))
                {
                    continue;
                }

                // Uses the alias-aware TryResolve, so a name found only through its alias counts
                // as present.
                if (!TryResolve(requested, out _, out bool viaNormalization))
                {
                    report.MissingCriticalClips.Add(requested);
                }
                else if (viaNormalization)
                {
                    report.ResolvedViaNormalization.Add(requested);
                }
            }

            return report;
        }
    }
}

/*
 * Turns renderer material arrays into role-tagged binding plans and writes the chosen override
 * materials back. ClassifyRenderer cleans each material name, detects its alpha mode and hands a
 * primitive to ResolveSingleSlot. That method tries the active profile's bindings first, then the
 * built-in name rules, and otherwise keeps the slot as unknown. InspectHierarchy runs
 * ClassifyRenderer on every non-helper renderer under a root, merges the results and reports the
 * first SkinnedMeshRenderer it meets; BuildPlan applies the same resolution to caller-supplied
 * primitives. ApplyResolvedMaterials then writes known overrides onto one renderer, matching slots
 * by renderer name and index.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Canonical parsing, role classification, and renderer binding service for Summoner's Shadow's multi-part presentation and skins.
    /// 
    /// Built-in source-name heuristics recognize Vex material names, including the idle <c>Body</c> slot and <c>EyeDefault</c>.
    /// </summary>
    public static class SkinSubmeshSemanticBinder
    {
        /// <summary>
        /// Matched case-insensitively anywhere in the GameObject name, so "PlayerSilhouette_01" or
        /// "contactshadow" is treated as a helper.
        /// </summary>
        private static readonly string[] IgnoredHelperRendererTokens =
        {
            "Silhouette",
            "VexShadowVeil",
            "GroundIndicator",
            "ContactShadow",
            "MoveWake",
            "ShieldDome",
            "EliteAura",
            "GloomMarker",
            "AuraVolume"
        };

        public static bool IsAuxiliaryHelperRenderer(Renderer renderer)
        {
            // A null renderer counts as a helper, so InspectHierarchy skips it instead of
            // dereferencing it.
            if (renderer == null)
            {
                return true;
            }

            // Particle, trail and line renderers are skipped whatever their name.
            if (renderer is ParticleSystemRenderer || renderer is TrailRenderer || renderer is LineRenderer)
            {
                return true;
            }

            string objectName = renderer.gameObject.name;
            for (int i = 0; i < IgnoredHelperRendererTokens.Length; i++)
            {
                if (objectName.IndexOf(IgnoredHelperRendererTokens[i], StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Strips the runtime instance suffix from material names (e.g., "EyeDefault (Instance)" -> "EyeDefault").
        /// </summary>
        public static string CleanMaterialName(string rawMaterialName)
        {
            // Null, empty or whitespace-only names become the empty string, which the built-in
            // rules never classify.
            if (string.IsNullOrWhiteSpace(rawMaterialName))
            {
                return string.Empty;
            }

            string clean = rawMaterialName.Trim();
            // Trimming first lets a trailing space not hide the suffix. The literal 11 is the
            // length of " (Instance)", so "EyeDefault (Instance)" (21 chars) keeps 10 chars:
            // "EyeDefault". Only one suffix is removed: "A (Instance) (Instance)" becomes "A
            // (Instance)".
            if (clean.EndsWith(" (Instance)", StringComparison.OrdinalIgnoreCase))
            {
                clean = clean.Substring(0, clean.Length - 11).TrimEnd();
            }

            return clean;
        }

        /// <summary>
        /// Analyzes material render queue metadata and standard float properties ("_Surface", "_AlphaClip") to determine alpha behavior.
        /// </summary>
        public static SkinSourceAlphaMode DetectMaterialAlphaMode(Material mat)
        {
            // A null material slot is reported as Opaque.
            if (mat == null)
            {
                return SkinSourceAlphaMode.Opaque;
            }

            // Checks run in order and the first hit wins, so Blend beats Mask. For example, a
            // material at queue 3000 is Blend even when _AlphaClip is on.
            if (mat.renderQueue >= 2900 || mat.IsKeywordEnabled("_SURFACE_TYPE_TRANSPARENT"))
            {
                return SkinSourceAlphaMode.Blend;
            }

            // Under the URP _Surface convention, 0 is opaque and 1 is transparent; 0.5 splits the
            // two.
            if (mat.HasProperty("_Surface") && mat.GetFloat("_Surface") >= 0.5f)
            {
                return SkinSourceAlphaMode.Blend;
            }

            // Any alpha-clip value above a small epsilon counts as enabled.
            if (mat.HasProperty("_AlphaClip") && mat.GetFloat("_AlphaClip") > 0.001f)
            {
                return SkinSourceAlphaMode.Mask;
            }

            if (mat.IsKeywordEnabled("_ALPHATEST_ON"))
            {
                return SkinSourceAlphaMode.Mask;
            }

            return SkinSourceAlphaMode.Opaque;
        }

        /// <summary>
        /// Resolves raw primitives into role slots using Profile and baked fallbacks.
        /// </summary>
        public static SkinSubmeshBindingPlan BuildPlan(
            IReadOnlyList<SkinSourcePrimitiveInfo> primitives,
            SkinVisualProfileSO activeProfile = null,
            SkinVisualProfileSO fallbackProfile = null)
        {
            var plan = new SkinSubmeshBindingPlan();
            // A null list gives an empty plan with no unknowns.
            if (primitives == null)
            {
                return plan;
            }

            for (int i = 0; i < primitives.Count; i++)
            {
                var prim = primitives[i];
                // Each primitive is resolved on its own, and plan order follows input order.
                var slot = ResolveSingleSlot(prim, activeProfile, fallbackProfile);
                plan.AddSlot(slot);
            }

            return plan;
        }

        /// <summary>
        /// Classifies a renderer's submeshes directly, resolving roles based on material names and aliases.
        /// </summary>
        public static SkinSubmeshBindingPlan ClassifyRenderer(
            Renderer renderer,
            SkinVisualProfileSO activeProfile = null,
            SkinVisualProfileSO fallbackProfile = null)
        {
            var plan = new SkinSubmeshBindingPlan();
            if (renderer == null)
            {
                return plan;
            }

            // Array position i is the submesh slot, so i becomes the SlotIndex later used by
            // ApplyResolvedMaterials.
            Material[] mats = renderer.sharedMaterials;
            if (mats == null || mats.Length == 0)
            {
                return plan;
            }

            string rendererName = renderer.gameObject.name;
            for (int i = 0; i < mats.Length; i++)
            {
                Material mat = mats[i];
                // A null entry gets an empty name and Opaque mode, which the built-in rules cannot
                // classify.
                string cleanName = mat != null ? CleanMaterialName(mat.name) : string.Empty;
                SkinSourceAlphaMode alphaMode = DetectMaterialAlphaMode(mat);
                // The renderer's GameObject name is stored on every slot so that
                // ApplyResolvedMaterials can skip slots meant for another renderer.
                var info = new SkinSourcePrimitiveInfo(i, cleanName, alphaMode, false, rendererName);
                var slot = ResolveSingleSlot(info, activeProfile, fallbackProfile);
                plan.AddSlot(slot);
            }

            return plan;
        }

        /// <summary>
        /// Scans and classifies renderers in a visual hierarchy root, ignoring injected helpers and particles.
        /// Resolves the first valid SkinnedMeshRenderer as the principal skinning source.
        /// </summary>
        public static SkinSubmeshBindingPlan InspectHierarchy(
            GameObject visualRoot,
            out SkinnedMeshRenderer primarySkinnedRenderer,
            SkinVisualProfileSO activeProfile = null,
            SkinVisualProfileSO fallbackProfile = null)
        {
            primarySkinnedRenderer = null;
            var plan = new SkinSubmeshBindingPlan();
            if (visualRoot == null)
            {
                return plan;
            }

            // Passing true includes renderers on inactive children.
            var renderers = visualRoot.GetComponentsInChildren<Renderer>(true);
            for (int r = 0; r < renderers.Length; r++)
            {
                var renderer = renderers[r];
                // Helpers are dropped entirely: no slots, and no unknown-renderer report.
                if (IsAuxiliaryHelperRenderer(renderer))
                {
                    continue;
                }

                // The first SkinnedMeshRenderer in GetComponentsInChildren order becomes primary.
                // Its slots are merged even if some are unknown, and its name is never added to
                // UnknownRendererNames. Later skinned renderers go through the else branch like
                // any other renderer.
                if (primarySkinnedRenderer == null && renderer is SkinnedMeshRenderer skinned)
                {
                    primarySkinnedRenderer = skinned;
                    var rendererPlan = ClassifyRenderer(skinned, activeProfile, fallbackProfile);
                    MergePlan(plan, rendererPlan);
                }
                else
                {
                    var rendererPlan = ClassifyRenderer(renderer, activeProfile, fallbackProfile);
                    // A renderer with no materials yields zero slots, so it lands in the else
                    // branch and its name is reported as unknown although it adds no slots.
                    if (rendererPlan.Slots.Count > 0 && !rendererPlan.HasUnknowns)
                    {
                        // It's a supplemental accessory or prop; merged with its natural roles
                        MergePlan(plan, rendererPlan);
                    }
                    else
                    {
                        // Unresolved renderer; report its name and keep its slots
                        plan.UnknownRendererNames.Add(renderer.gameObject.name);
                        // Merging still happens, so the known slots of a partly resolved renderer
                        // reach the role lists, and its unknown slots get UnknownEntries through
                        // AddSlot.
                        MergePlan(plan, rendererPlan);
                    }
                }
            }

            return plan;
        }

        /// <summary>
        /// Applies resolved override materials to a copy of the renderer's shared material array.
        /// </summary>
        public static int ApplyResolvedMaterials(Renderer renderer, SkinSubmeshBindingPlan plan, bool logUnknownWarnings = true)
        {
            if (renderer == null || plan == null)
            {
                return 0;
            }

            Material[] currentMaterials = renderer.sharedMaterials;
            if (currentMaterials == null || currentMaterials.Length == 0)
            {
                return 0;
            }

            // Works on a copy and assigns the array once, and only when something changed. Slots
            // are matched by SlotIndex, and slots named for another renderer are skipped.
            string targetRendererName = renderer.gameObject.name;
            Material[] updated = (Material[])currentMaterials.Clone();
            int overridesApplied = 0;

            for (int i = 0; i < plan.Slots.Count; i++)
            {
                var slot = plan.Slots[i];
                // Indices outside this renderer's material array are skipped without error.
                if (slot.SlotIndex < 0 || slot.SlotIndex >= updated.Length)
                {
                    continue;
                }

                // A slot with no renderer name applies to any renderer. Otherwise names must match
                // exactly and case-sensitively, so two renderers sharing a GameObject name both
                // receive each other's slots.
                if (!string.IsNullOrEmpty(slot.RendererName) &&
                    !string.Equals(slot.RendererName, targetRendererName, StringComparison.Ordinal))
                {
                    continue;
                }

                // Unknown slots keep their material. Built-in rule slots also have no override, so
                // only profile-matched slots can change anything here.
                if (slot.IsKnown && slot.OverrideMaterial != null)
                {
                    // A slot already showing its override is not counted, so the return value
                    // counts real changes only.
                    if (updated[slot.SlotIndex] != slot.OverrideMaterial)
                    {
                        updated[slot.SlotIndex] = slot.OverrideMaterial;
                        overridesApplied++;
                    }
                }
            }

            // The copied array is assigned once, and only when at least one slot changed.
            if (overridesApplied > 0)
            {
                renderer.sharedMaterials = updated;
            }

            // The warning reflects the whole plan; for a merged plan, unknowns from other
            // renderers also trigger it on this renderer.
            if (logUnknownWarnings && plan.HasUnknowns)
            {
                Debug.LogWarning(plan.FormatDiagnosticSummary("SkinSubmeshBinder:" + renderer.gameObject.name));
            }

            return overridesApplied;
        }

        private static ResolvedSubmeshSlot ResolveSingleSlot(
            SkinSourcePrimitiveInfo prim,
            SkinVisualProfileSO activeProfile,
            SkinVisualProfileSO fallbackProfile)
        {
            // Names are cleaned again because primitives passed to BuildPlan may still carry raw
            // names.
            string cleanName = CleanMaterialName(prim.SourceMaterialName);
            // Only Blend counts as transparent here; Mask-mode sources are treated as opaque.
            bool srcTransparent = prim.AlphaMode == SkinSourceAlphaMode.Blend;

            // 1. Resolve via active profile pattern rules
            if (activeProfile != null && activeProfile.TryMatchSubmeshBinding(cleanName, fallbackProfile, out SkinSubmeshBinding matched))
            {
                // Transparency is kept for these four roles even when the source material is
                // opaque.
                bool isTransp = srcTransparent ||
                                matched.Role == SkinSubmeshRole.SkinFxOverlay ||
                                matched.Role == SkinSubmeshRole.BodyAccessory ||
                                matched.Role == SkinSubmeshRole.EyeActive ||
                                matched.Role == SkinSubmeshRole.UltForm;

                // Inking requires the binding's flag and an opaque source. It is also blocked for
                // six roles, so of the roles named in this file only Body and BodyAccessory can be
                // inked.
                bool includeInk = matched.IncludeInToonInking &&
                                  !srcTransparent &&
                                  matched.Role != SkinSubmeshRole.Shadow &&
                                  matched.Role != SkinSubmeshRole.SkinFxOverlay &&
                                  matched.Role != SkinSubmeshRole.EyeActive &&
                                  matched.Role != SkinSubmeshRole.EyeHidden &&
                                  matched.Role != SkinSubmeshRole.RecallProp &&
                                  matched.Role != SkinSubmeshRole.UltForm;

                return new ResolvedSubmeshSlot(
                    prim.SlotIndex, prim.RendererName, cleanName, prim.AlphaMode, true,
                    matched.Role, matched.OverrideMaterial,
                    matched.IncludeInOccludedSilhouette, includeInk, matched.HiddenByDefault,
                    isTransp, matched.SourceMaterialPattern);
            }

            // 2. Resolve via semantic naming fallback rules
            if (TryClassifyBuiltInSemanticName(cleanName, srcTransparent,
                out SkinSubmeshRole bakedRole, out bool bakedSilhouette, out bool bakedInk,
                out bool bakedHidden, out bool bakedPreserveAlpha, out string bakedPattern))
            {
                return new ResolvedSubmeshSlot(
                    prim.SlotIndex, prim.RendererName, cleanName, prim.AlphaMode, true,
                    bakedRole, null, bakedSilhouette, bakedInk, bakedHidden, bakedPreserveAlpha, bakedPattern);
            }

            // 3. Preserved unknown slot
            return new ResolvedSubmeshSlot(
                prim.SlotIndex, prim.RendererName, cleanName, prim.AlphaMode, false,
                SkinSubmeshRole.Body, null, false, false, false, srcTransparent, string.Empty);
        }

        /// <summary>
        /// Built-in material-name rules used when no profile binding matches.
        /// </summary>
        public static bool TryClassifyBuiltInSemanticName(
            string cleanMaterialName,
            bool sourceTransparent,
            out SkinSubmeshRole role,
            out bool includeInSilhouette,
            out bool includeInToonInking,
            out bool hiddenByDefault,
            out bool preserveTransparency,
            out string matchedPattern)
        {
            // These defaults are what callers receive when the method returns false.
            role = SkinSubmeshRole.Body;
            includeInSilhouette = false;
            includeInToonInking = false;
            hiddenByDefault = false;
            preserveTransparency = sourceTransparent;
            matchedPattern = string.Empty;

            if (string.IsNullOrEmpty(cleanMaterialName))
            {
                return false;
            }

            // Recognized patterns
            if (cleanMaterialName.EndsWith("Fx", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.IndexOf("_Fx", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = SkinSubmeshRole.SkinFxOverlay;
                includeInSilhouette = false;
                includeInToonInking = false;
                hiddenByDefault = false;
                preserveTransparency = sourceTransparent || !cleanMaterialName.Equals("ShadowFx", StringComparison.OrdinalIgnoreCase);
                matchedPattern = "*Fx";
                return true;
            }

            // A name starting with "Recall", or containing "_Recall", is a prop that is hidden by
            // default.
            if (cleanMaterialName.StartsWith("Recall", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.IndexOf("_Recall", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = SkinSubmeshRole.RecallProp;
                includeInSilhouette = false;
                includeInToonInking = false;
                hiddenByDefault = true;
                preserveTransparency = true;
                matchedPattern = "Recall*";
                return true;
            }

            // Any name containing "EyeDefault", such as "Vex_EyeDefault", becomes the active eye.
            // This rule runs before the Eye* rule so the default eye is not hidden.
            if (cleanMaterialName.Equals("EyeDefault", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.IndexOf("EyeDefault", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = SkinSubmeshRole.EyeActive;
                includeInSilhouette = false;
                includeInToonInking = false;
                hiddenByDefault = false;
                preserveTransparency = true;
                matchedPattern = "EyeDefault";
                return true;
            }

            // Other names starting with "Eye" (e.g. "EyeAngry"), names containing "Mat_Hidden",
            // and the exact name "Hidden" become hidden eye slots.
            if (cleanMaterialName.StartsWith("Eye", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.IndexOf("Mat_Hidden", StringComparison.OrdinalIgnoreCase) >= 0 ||
                cleanMaterialName.Equals("Hidden", StringComparison.OrdinalIgnoreCase))
            {
                role = SkinSubmeshRole.EyeHidden;
                includeInSilhouette = false;
                includeInToonInking = false;
                hiddenByDefault = true;
                preserveTransparency = true;
                matchedPattern = "Eye*";
                return true;
            }

            // Matches "Ult", "X_Ult" or "Mat_Ult..." but not a bare "Ultimate", which then falls
            // through to the later rules.
            if (cleanMaterialName.Equals("Ult", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.EndsWith("_Ult", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.IndexOf("Mat_Ult", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = SkinSubmeshRole.UltForm;
                includeInSilhouette = false;
                includeInToonInking = false;
                hiddenByDefault = true;
                preserveTransparency = true;
                matchedPattern = "Ult";
                return true;
            }

            // Shadow slots are never inked or silhouetted, and they keep only the source's own
            // transparency.
            if (cleanMaterialName.Equals("Shadow", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.EndsWith("_Shadow", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.IndexOf("Mat_Shadow", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = SkinSubmeshRole.Shadow;
                includeInSilhouette = false;
                includeInToonInking = false;
                hiddenByDefault = false;
                preserveTransparency = sourceTransparent;
                matchedPattern = "Shadow";
                return true;
            }

            // Accessories join the silhouette and inking only when the source is opaque; "Bow",
            // "X_Bow" or any name containing "Accessory" matches.
            if (cleanMaterialName.Equals("Bow", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.EndsWith("_Bow", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.IndexOf("Accessory", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = SkinSubmeshRole.BodyAccessory;
                includeInSilhouette = !sourceTransparent;
                includeInToonInking = !sourceTransparent;
                hiddenByDefault = false;
                preserveTransparency = sourceTransparent;
                matchedPattern = "Bow";
                return true;
            }

            // Body is the only built-in role that always joins the silhouette. "Bodysuit" does not
            // match, because none of the four tests accepts it.
            if (cleanMaterialName.Equals("Body", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.StartsWith("Body_", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.EndsWith("_Body", StringComparison.OrdinalIgnoreCase) ||
                cleanMaterialName.IndexOf("Mat_Body", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                role = SkinSubmeshRole.Body;
                includeInSilhouette = true;
                includeInToonInking = !sourceTransparent;
                hiddenByDefault = false;
                preserveTransparency = sourceTransparent;
                matchedPattern = "Body";
                return true;
            }

            // No rule matched, so the defaults set above stand.
            return false;
        }

        /// <summary>
        /// Slots are re-added through AddSlot, which rebuilds the target's role lists and
        /// UnknownEntries from the source slots. UnknownRendererNames is copied directly because
        /// AddSlot never fills it.
        /// </summary>
        private static void MergePlan(SkinSubmeshBindingPlan target, SkinSubmeshBindingPlan source)
        {
            if (source == null)
            {
                return;
            }

            for (int i = 0; i < source.Slots.Count; i++)
            {
                target.AddSlot(source.Slots[i]);
            }

            target.UnknownRendererNames.AddRange(source.UnknownRendererNames);
        }
    }
}

/*
 * Immutable value types that describe a skin model's material slots: a source slot as read from a
 * renderer, the slot after resolution with its role and inclusion flags, and a report for a slot
 * that could not be matched. Each constructor turns null string arguments into empty strings, so
 * readers need no null checks on those fields. Material references are stored as given and may be
 * null.
 */
using UnityEngine;

namespace MellaLix.Core.Skins
{
    public readonly struct SkinSourcePrimitiveInfo
    {
        public readonly int SlotIndex;
        public readonly string SourceMaterialName;
        public readonly SkinSourceAlphaMode AlphaMode;
        public readonly bool DoubleSided;
        public readonly string RendererName;

        /// <summary>
        /// Omitted arguments give an opaque, single-sided slot with an empty renderer name.
        /// </summary>
        public SkinSourcePrimitiveInfo(
            int slotIndex,
            string sourceMaterialName,
            SkinSourceAlphaMode alphaMode = SkinSourceAlphaMode.Opaque,
            bool doubleSided = false,
            string rendererName = "")
        {
            SlotIndex = slotIndex;
            SourceMaterialName = sourceMaterialName ?? string.Empty;
            AlphaMode = alphaMode;
            DoubleSided = doubleSided;
            RendererName = rendererName ?? string.Empty;
        }
    }

    public readonly struct ResolvedSubmeshSlot
    {
        public readonly int SlotIndex;
        public readonly string RendererName;
        public readonly string SourceMaterialName;
        public readonly SkinSourceAlphaMode SourceAlphaMode;
        public readonly bool IsKnown;

        /// <summary>
        /// The fields from here down carry the resolution outcome; the fields above echo the source
        /// slot.
        /// </summary>
        public readonly SkinSubmeshRole Role;
        public readonly Material OverrideMaterial;
        public readonly bool IncludeInOccludedSilhouette;
        public readonly bool IncludeInToonInking;
        public readonly bool HiddenByDefault;
        public readonly bool PreserveTransparency;
        public readonly string MatchedPattern;

        public ResolvedSubmeshSlot(
            int slotIndex,
            string rendererName,
            string sourceMaterialName,
            SkinSourceAlphaMode sourceAlphaMode,
            bool isKnown,
            SkinSubmeshRole role,
            Material overrideMaterial,
            bool includeInOccludedSilhouette,
            bool includeInToonInking,
            bool hiddenByDefault,
            bool preserveTransparency,
            string matchedPattern)
        {
            SlotIndex = slotIndex;
            RendererName = rendererName ?? string.Empty;
            SourceMaterialName = sourceMaterialName ?? string.Empty;
            SourceAlphaMode = sourceAlphaMode;
            IsKnown = isKnown;
            Role = role;
            OverrideMaterial = overrideMaterial;
            IncludeInOccludedSilhouette = includeInOccludedSilhouette;
            IncludeInToonInking = includeInToonInking;
            HiddenByDefault = hiddenByDefault;
            PreserveTransparency = preserveTransparency;
            MatchedPattern = matchedPattern ?? string.Empty;
        }
    }

    /// <summary>
    /// One entry per slot that needs reporting, with a free-text reason.
    /// </summary>
    public readonly struct SkinUnknownSubmeshReport
    {
        public readonly string RendererName;
        public readonly int SlotIndex;
        public readonly string SourceMaterialName;
        public readonly string Reason;

        public SkinUnknownSubmeshReport(string rendererName, int slotIndex, string sourceMaterialName, string reason)
        {
            RendererName = rendererName ?? string.Empty;
            SlotIndex = slotIndex;
            SourceMaterialName = sourceMaterialName ?? string.Empty;
            Reason = reason ?? string.Empty;
        }

        /// <summary>
        /// Formats as renderer[slot] ('material'): reason. For example, renderer "Body", slot 2,
        /// material "Mat_A" and reason "no match" give Body[2] ('Mat_A'): no match.
        /// </summary>
        public override string ToString()
        {
            return $"{RendererName}[{SlotIndex}] ('{SourceMaterialName}'): {Reason}";
        }
    }
}

/*
 * Collects the per-slot role decisions made by the binder into one plan. Each slot passed to
 * AddSlot is appended to Slots. A known slot also has its SlotIndex filed into one per-role index
 * list, and an unknown slot gets a report entry instead. Callers read the role lists through
 * GetSlotIndicesForRole, check HasUnknowns and log FormatDiagnosticSummary. AddSlot keeps Slots,
 * the role lists and UnknownEntries in step, but UnknownRendererNames is filled from outside by
 * the binder.
 */
using System.Collections.Generic;
using System.Text;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Role-resolved result of binding source runtime renderer submeshes to Summoner's Shadow's multi-part style presentation.
    /// </summary>
    public sealed class SkinSubmeshBindingPlan
    {
        /// <summary>
        /// Every slot passed to AddSlot, known or unknown, in the order received;
        /// ApplyResolvedMaterials walks this list, not the role lists.
        /// </summary>
        public readonly List<ResolvedSubmeshSlot> Slots = new List<ResolvedSubmeshSlot>(16);

        public readonly List<SkinUnknownSubmeshReport> UnknownEntries = new List<SkinUnknownSubmeshReport>();

        /// <summary>
        /// Names of whole renderers the binder could not fully resolve. AddSlot never writes here;
        /// InspectHierarchy and MergePlan do.
        /// </summary>
        public readonly List<string> UnknownRendererNames = new List<string>();

        // Slot indices grouped by resolved role
        public readonly List<int> BodySlots = new List<int>(2);
        /// <summary>
        /// These lists hold SlotIndex values, which are material-array indices on a renderer, not
        /// positions in Slots. After several renderers are merged, the same index from different
        /// renderers can appear twice in one list.
        /// </summary>
        public readonly List<int> BodyAccessorySlots = new List<int>(2);
        public readonly List<int> ShadowSlots = new List<int>(2);
        public readonly List<int> EyeActiveSlots = new List<int>(2);
        public readonly List<int> EyeHiddenSlots = new List<int>(8);
        public readonly List<int> UltFormSlots = new List<int>(2);
        public readonly List<int> SkinFxOverlaySlots = new List<int>(4);
        public readonly List<int> RecallPropSlots = new List<int>(2);

        /// <summary>
        /// True if either a single slot or a whole renderer went unresolved, so a plan whose slots
        /// are all known can still report unknowns through UnknownRendererNames.
        /// </summary>
        public bool HasUnknowns => UnknownEntries.Count > 0 || UnknownRendererNames.Count > 0;

        public int[] GetSlotIndicesForRole(SkinSubmeshRole role)
        {
            // Each call returns a new array, so changing the result does not change the plan; a
            // role without a list here gives an empty array.
            switch (role)
            {
                case SkinSubmeshRole.Body: return BodySlots.ToArray();
                case SkinSubmeshRole.BodyAccessory: return BodyAccessorySlots.ToArray();
                case SkinSubmeshRole.Shadow: return ShadowSlots.ToArray();
                case SkinSubmeshRole.EyeActive: return EyeActiveSlots.ToArray();
                case SkinSubmeshRole.EyeHidden: return EyeHiddenSlots.ToArray();
                case SkinSubmeshRole.UltForm: return UltFormSlots.ToArray();
                case SkinSubmeshRole.SkinFxOverlay: return SkinFxOverlaySlots.ToArray();
                case SkinSubmeshRole.RecallProp: return RecallPropSlots.ToArray();
                default: return System.Array.Empty<int>();
            }
        }

        internal void AddSlot(ResolvedSubmeshSlot slot)
        {
            Slots.Add(slot);

            // Unknown slots are recorded only in Slots and UnknownEntries, never in a role list.
            // They carry the placeholder role Body, but they are not counted in BodySlots.
            if (!slot.IsKnown)
            {
                UnknownEntries.Add(new SkinUnknownSubmeshReport(
                    slot.RendererName,
                    slot.SlotIndex,
                    slot.SourceMaterialName,
                    "No semantic rule or profile binding matched this material name; original material preserved."));
                return;
            }

            // A role value without a case here leaves the slot in Slots only.
            switch (slot.Role)
            {
                case SkinSubmeshRole.Body:
                    BodySlots.Add(slot.SlotIndex);
                    break;
                case SkinSubmeshRole.BodyAccessory:
                    BodyAccessorySlots.Add(slot.SlotIndex);
                    break;
                case SkinSubmeshRole.Shadow:
                    ShadowSlots.Add(slot.SlotIndex);
                    break;
                case SkinSubmeshRole.EyeActive:
                    EyeActiveSlots.Add(slot.SlotIndex);
                    break;
                case SkinSubmeshRole.EyeHidden:
                    EyeHiddenSlots.Add(slot.SlotIndex);
                    break;
                case SkinSubmeshRole.UltForm:
                    UltFormSlots.Add(slot.SlotIndex);
                    break;
                case SkinSubmeshRole.SkinFxOverlay:
                    SkinFxOverlaySlots.Add(slot.SlotIndex);
                    break;
                case SkinSubmeshRole.RecallProp:
                    RecallPropSlots.Add(slot.SlotIndex);
                    break;
            }
        }

        /// <summary>
        /// Diagnostic breakdown log mapping slots to semantic roles.
        /// </summary>
        public string FormatDiagnosticSummary(string contextLabel = "SkinSubmeshBinder")
        {
            var sb = new StringBuilder();
            // Produces a single line, e.g. "[SkinSubmeshBinder] slots=3 (Body=1, Acc=0, ...)",
            // followed by optional detail sections.
            sb.Append($"[{contextLabel}] slots={Slots.Count} ");
            sb.Append($"(Body={BodySlots.Count}, Acc={BodyAccessorySlots.Count}, Shadow={ShadowSlots.Count}, ");
            sb.Append($"EyeActive={EyeActiveSlots.Count}, EyeHidden={EyeHiddenSlots.Count}, ");
            sb.Append($"Ult={UltFormSlots.Count}, FxOverlay={SkinFxOverlaySlots.Count}, RecallProp={RecallPropSlots.Count}, ");
            sb.Append($"UnknownSlots={UnknownEntries.Count}, UnknownRenderers={UnknownRendererNames.Count})");
            if (UnknownEntries.Count > 0)
            {
                // string.Join formats each report with its ToString, so the text of this section
                // comes from SkinUnknownSubmeshReport.
                sb.Append(" | UnknownSlots: " + string.Join("; ", UnknownEntries));
            }

            if (UnknownRendererNames.Count > 0)
            {
                sb.Append(" | UnknownRenderers: " + string.Join(", ", UnknownRendererNames));
            }

            return sb.ToString();
        }
    }
}

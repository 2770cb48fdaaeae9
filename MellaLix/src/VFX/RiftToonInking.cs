using System.Collections.Generic;
using MellaLix.Core.Skins;
using UnityEngine;

namespace MellaLix.VFX
{
    /// <summary>
    /// Keeps the set of character renderers that take the toon outline, and the global on/off
    /// switch (SettingsData.CharacterInking). Tagged renderers get their outline normals baked by
    /// GlbGeometricNormalBuilder while inking is on.
    /// </summary>
    public static class RiftToonInking
    {
        private static readonly HashSet<Renderer> s_tagged = new HashSet<Renderer>();
        private static bool s_enabled = true;

        public static void SetEnabled(bool enabled)
        {
            if (s_enabled == enabled) return;
            s_enabled = enabled;
            if (!enabled) return;
            foreach (Renderer r in s_tagged)
            {
                if (r != null) GlbGeometricNormalBuilder.EnsureCharacterOutlineNormals(r);
            }
        }

        /// <summary>Tags the given renderers, or every renderer under root when none are given.</summary>
        public static void ApplyToCharacterHierarchy(GameObject root, Renderer[] renderers = null)
        {
            if (root == null) return;
            Renderer[] list = renderers ?? root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < list.Length; i++)
                Tag(list[i]);
        }

        /// <summary>
        /// Drops the outgoing visual's renderers and re-tags root. With a binding plan, only the
        /// renderers whose slots the skin data includes in toon inking are tagged.
        /// </summary>
        public static void RefreshCharacterHierarchy(GameObject root, GameObject outgoingVisual, SkinSubmeshBindingPlan plan)
        {
            UnregisterCharacterHierarchy(outgoingVisual);
            if (root == null) return;
            if (plan == null)
            {
                ApplyToCharacterHierarchy(root);
                return;
            }

            var inked = new HashSet<string>();
            for (int i = 0; i < plan.Slots.Count; i++)
            {
                if (plan.Slots[i].IncludeInToonInking) inked.Add(plan.Slots[i].RendererName);
            }
            Renderer[] list = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < list.Length; i++)
            {
                if (list[i] == null) continue;
                if (inked.Contains(list[i].name)) Tag(list[i]);
                else s_tagged.Remove(list[i]);
            }
        }

        public static void UnregisterCharacterHierarchy(GameObject root)
        {
            if (root == null) return;
            Renderer[] list = root.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < list.Length; i++)
                s_tagged.Remove(list[i]);
        }

        public static bool IsCharacterOutlineTagged(Renderer renderer)
        {
            return s_enabled && renderer != null && s_tagged.Contains(renderer);
        }

        private static void Tag(Renderer r)
        {
            if (r == null || !(r is SkinnedMeshRenderer || r is MeshRenderer)) return;
            if (s_tagged.Add(r) && s_enabled) GlbGeometricNormalBuilder.EnsureCharacterOutlineNormals(r);
        }
    }
}

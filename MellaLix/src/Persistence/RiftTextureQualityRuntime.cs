/*
 * Turns graphics settings into an anisotropic filtering level, applies a filter mode and aniso
 * level to the main textures of scene renderers, and reports filtering statistics by scene
 * category. The apply and audit paths both begin by collecting the textures used by UI graphics,
 * Image sprites and TextMeshPro font atlases. Those textures are never changed, and the audit
 * counts them only in its Ui bucket. The apply path walks every Renderer, inactive ones included,
 * and changes each qualifying Texture2D once. The audit sorts renderers by substrings of a
 * shortened hierarchy path, and its counters need InitStats, then RecordTex, then FinalizeStats,
 * in that order.
 */
using System.Collections.Generic;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace MellaLix.Persistence
{
    /// <summary>Shared anisotropy resolution and texture reporting for Rift.</summary>
    public static class RiftTextureQualityRuntime
    {
        /// <summary>
        /// Counts distinct textures in one category. Point-filtered textures add to Total but to
        /// neither Trilinear nor Bilinear. MinAniso and MaxAniso give the range of anisoLevel seen,
        /// and both are 0 for an empty category.
        /// </summary>
        public struct CategoryTextureStats
        {
            public int Total;
            public int Trilinear;
            public int Bilinear;
            public int WithMipmaps;
            public int MinAniso;
            public int MaxAniso;
        }

        /// <summary>
        /// A texture on a renderer that matches several categories is recorded in only one of them
        /// per material slot, chosen by the order in AuditLoadedSceneTextures.
        /// </summary>
        public struct RuntimeTextureAudit
        {
            public CategoryTextureStats Terrain;
            public CategoryTextureStats CharacterVex;
            public CategoryTextureStats Enemies;
            public CategoryTextureStats Landmarks;
            public CategoryTextureStats Ui;
        }

        public const int DefaultAnisoLevel = 8;

        /// <summary>
        /// Examples: disabled or preset 0 or 1 gives 1; preset 2 with base 8 gives min(4, 8) = 4;
        /// preset 3 with base 20 is clamped to 16.
        /// </summary>
        public static int ResolveAnisoLevelForSettings(bool anisoEnabled, int qualityPreset, int baseAnisoLevel = DefaultAnisoLevel)
        {
            if (!anisoEnabled)
                return 1;
            if (qualityPreset <= 1)
                return 1;
            if (qualityPreset == 2)
                return Mathf.Min(4, baseAnisoLevel);

            return Mathf.Clamp(baseAnisoLevel, 1, 16);
        }

        /// <summary>
        /// The IDs are resolved once, so per-material lookups avoid hashing the string each time.
        /// </summary>
        private static readonly int PropBaseMap = Shader.PropertyToID("_BaseMap");
        private static readonly int PropMainTex = Shader.PropertyToID("_MainTex");

        /// <summary>
        /// Returns how many distinct textures passed every filter, whether or not their values
        /// actually changed. When aniso is off, the target level is 1.
        /// </summary>
        public static int ApplyWorldTextureFiltering(bool enableAniso, int targetAnisoLevel, FilterMode worldFilterMode = FilterMode.Trilinear)
        {
            int targetAniso = enableAniso ? Mathf.Clamp(targetAnisoLevel, 1, 16) : 1;
            // Collected before the scan, so a texture shared by UI and a world material is left
            // untouched.
            var uiProtected = CollectUiProtectedTextures();
            var visited = new HashSet<Texture2D>();
            int count = 0;

            Renderer[] renderers = Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Renderer r in renderers)
            {
                // Particle, trail and line renderers are skipped, and a destroyed Renderer
                // compares equal to null under Unity's overloaded equality.
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                    continue;

                Material[] mats = r.sharedMaterials;
                if (mats == null)
                    continue;

                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null || m.shader == null)
                        continue;

                    string sn = m.shader.name;
                    // Ordinal prefix checks on the shader name keep TextMeshPro, UI and the named
                    // UI shader family out of the scan.
                    if (sn.StartsWith("TextMeshPro/", System.StringComparison.Ordinal) ||
                        sn.StartsWith("UI/", System.StringComparison.Ordinal) ||
                        sn.Contains("OrnateMetallicUI"))
                        continue;

                    // Both properties are tried. A material with different textures in each slot
                    // adds 2, while the same texture in both adds 1 because of the visited set.
                    if (TryApplyToMaterialTex(m, PropBaseMap, uiProtected, visited, worldFilterMode, targetAniso))
                        count++;
                    if (TryApplyToMaterialTex(m, PropMainTex, uiProtected, visited, worldFilterMode, targetAniso))
                        count++;
                }
            }

            return count;
        }

        /// <summary>
        /// A texture enters visited only after the UI and mipmap checks pass, so a rejected texture
        /// never blocks a later check.
        /// </summary>
        private static bool TryApplyToMaterialTex(Material mat, int propId, HashSet<Texture2D> uiProtected, HashSet<Texture2D> visited, FilterMode targetFilter, int targetAniso)
        {
            if (!mat.HasProperty(propId))
                return false;

            Texture2D tex2D = mat.GetTexture(propId) as Texture2D;
            if (tex2D == null || uiProtected.Contains(tex2D))
                return false;

            // Textures with a single mip level are skipped, so only mipmapped textures get the new
            // filter and aniso level.
            if (tex2D.mipmapCount <= 1)
                return false;

            if (!visited.Add(tex2D))
                return false;

            // Each value is compared before it is written, so textures that already match are not
            // modified.
            if (tex2D.filterMode != targetFilter)
                tex2D.filterMode = targetFilter;
            if (tex2D.anisoLevel != targetAniso)
                tex2D.anisoLevel = targetAniso;

            return true;
        }

        /// <summary>
        /// Builds a report by category for the loaded scenes. Textures are deduplicated within each
        /// category, not across categories.
        /// </summary>
        public static RuntimeTextureAudit AuditLoadedSceneTextures()
        {
            var audit = new RuntimeTextureAudit();
            InitStats(ref audit.Terrain);
            InitStats(ref audit.CharacterVex);
            InitStats(ref audit.Enemies);
            InitStats(ref audit.Landmarks);
            InitStats(ref audit.Ui);

            var uiProtected = CollectUiProtectedTextures();
            var terrainSeen = new HashSet<Texture2D>();
            var vexSeen = new HashSet<Texture2D>();
            var enemySeen = new HashSet<Texture2D>();
            var landmarkSeen = new HashSet<Texture2D>();
            var uiSeen = new HashSet<Texture2D>();

            // UI textures are recorded first, and the Ui bucket draws only on this set.
            foreach (Texture2D t in uiProtected)
            {
                if (t == null)
                    continue;
                if (uiSeen.Add(t))
                    RecordTex(ref audit.Ui, t);
            }

            Renderer[] renderers = Object.FindObjectsByType<Renderer>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Renderer r in renderers)
            {
                if (r == null || r is ParticleSystemRenderer || r is TrailRenderer || r is LineRenderer)
                    continue;

                // The path holds at most six names, the renderer and five ancestors, so a category
                // marker placed higher in the hierarchy is not seen.
                string path = GetHierarchyPath(r.transform);
                // Matching is a case-insensitive substring test, and one renderer may set several
                // flags.
                bool vexSubtree = path.IndexOf("VexPlayer", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || path.IndexOf("VexShowcase", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool enemySubtree = path.IndexOf("Enemy_", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool landmarkSubtree = path.IndexOf("LandmarksRoot", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || path.IndexOf("Turret_", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || path.IndexOf("Nexus_", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || path.IndexOf("Inhibitor_", System.StringComparison.OrdinalIgnoreCase) >= 0;
                bool terrainSubtree = path.IndexOf("SummonersRiftMap", System.StringComparison.OrdinalIgnoreCase) >= 0
                    || path.IndexOf("BrushesRoot", System.StringComparison.OrdinalIgnoreCase) >= 0;

                // Renderers outside all four categories are ignored.
                if (!vexSubtree && !enemySubtree && !landmarkSubtree && !terrainSubtree)
                    continue;

                Material[] mats = r.sharedMaterials;
                if (mats == null)
                    continue;

                for (int i = 0; i < mats.Length; i++)
                {
                    Material m = mats[i];
                    if (m == null)
                        continue;

                    // Only one texture per material is audited, unlike the apply path, which can
                    // touch both properties.
                    Texture2D tex = ExtractPrimaryTex2D(m);
                    if (tex == null || uiProtected.Contains(tex))
                        continue;

                    // The order of priority is Vex, Enemies, Landmarks, Terrain. If Add returns
                    // false because the texture is already in the higher category, the chain moves
                    // on to the next matching category.
                    if (vexSubtree && vexSeen.Add(tex))
                        RecordTex(ref audit.CharacterVex, tex);
                    else if (enemySubtree && enemySeen.Add(tex))
                        RecordTex(ref audit.Enemies, tex);
                    else if (landmarkSubtree && landmarkSeen.Add(tex))
                        RecordTex(ref audit.Landmarks, tex);
                    else if (terrainSubtree && terrainSeen.Add(tex))
                        RecordTex(ref audit.Terrain, tex);
                }
            }

            FinalizeStats(ref audit.Terrain);
            FinalizeStats(ref audit.CharacterVex);
            FinalizeStats(ref audit.Enemies);
            FinalizeStats(ref audit.Landmarks);
            FinalizeStats(ref audit.Ui);
            return audit;
        }

        /// <summary>
        /// _BaseMap is preferred. _MainTex is used when _BaseMap is missing or does not hold a
        /// Texture2D, and null is returned if neither does.
        /// </summary>
        private static Texture2D ExtractPrimaryTex2D(Material mat)
        {
            if (mat.HasProperty(PropBaseMap))
            {
                Texture2D t2d = mat.GetTexture(PropBaseMap) as Texture2D;
                if (t2d != null)
                    return t2d;
            }

            if (mat.HasProperty(PropMainTex))
            {
                Texture2D t2d = mat.GetTexture(PropMainTex) as Texture2D;
                if (t2d != null)
                    return t2d;
            }

            return null;
        }

        private static HashSet<Texture2D> CollectUiProtectedTextures()
        {
            var set = new HashSet<Texture2D>();
            Graphic[] graphics = Object.FindObjectsByType<Graphic>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (Graphic g in graphics)
            {
                if (g == null)
                    continue;
                // Both mainTexture and the sprite texture are added, and the set removes
                // duplicates.
                if (g.mainTexture is Texture2D mt)
                    set.Add(mt);
                if (g is Image img && img.sprite != null && img.sprite.texture != null)
                    set.Add(img.sprite.texture);
            }

            TMP_Text[] tmps = Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Include, FindObjectsSortMode.None);
            foreach (TMP_Text tmp in tmps)
            {
                if (tmp == null || tmp.font == null)
                    continue;
                Texture2D fontTex = tmp.font.atlasTexture;
                // ReferenceEquals tests the C# reference directly rather than using Unity's
                // overloaded null comparison.
                if (!ReferenceEquals(fontTex, null))
                    set.Add(fontTex);
            }

            return set;
        }

        /// <summary>
        /// Example: for Mesh under Root/A/B/C/D/E/F, the loop adds F, E, D, C and B, then stops at
        /// depth 5, giving "B/C/D/E/F/Mesh". A null transform gives "".
        /// </summary>
        internal static string GetHierarchyPath(Transform tr)
        {
            if (tr == null)
                return "";
            string path = tr.name;
            Transform p = tr.parent;
            for (int depth = 0; p != null && depth < 5; depth++)
            {
                path = p.name + "/" + path;
                p = p.parent;
            }

            return path;
        }

        private static void InitStats(ref CategoryTextureStats s)
        {
            // int.MaxValue is a sentinel, so the first RecordTex call always lowers MinAniso to a
            // real level.
            s.MinAniso = int.MaxValue;
            s.MaxAniso = 0;
        }

        private static void RecordTex(ref CategoryTextureStats s, Texture2D tex)
        {
            s.Total++;
            if (tex.filterMode == FilterMode.Trilinear)
                s.Trilinear++;
            else if (tex.filterMode == FilterMode.Bilinear)
                s.Bilinear++;
            if (tex.mipmapCount > 1)
                s.WithMipmaps++;
            if (tex.anisoLevel < s.MinAniso)
                s.MinAniso = tex.anisoLevel;
            if (tex.anisoLevel > s.MaxAniso)
                s.MaxAniso = tex.anisoLevel;
        }

        private static void FinalizeStats(ref CategoryTextureStats s)
        {
            // An empty category would otherwise report MinAniso as int.MaxValue, so it is reset to
            // 0 to match MaxAniso.
            if (s.Total == 0)
                s.MinAniso = 0;
        }
    }
}

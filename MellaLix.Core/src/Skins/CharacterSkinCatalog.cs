/*
 * Keeps a process-wide, case-insensitive map from champion id to skin registry asset, plus the
 * chosen skin id for each champion. A skin is resolved by passing the chosen id and the current
 * unlock provider to the registry's ResolveSkinOrDefault. A blank champion id means the default id
 * in every method. Registries arrive through RegisterRegistry or, for the default champion only,
 * through a Resources load on first lookup, which is then cached. ClearCache resets all three
 * pieces of state, including the unlock provider.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    /// <summary>
    /// Loads and caches champion skin registries without making gameplay code depend on ScriptableObject singletons.
    /// </summary>
    public static class CharacterSkinCatalog
    {
        public const string DefaultChampionId = "vex";
        public const string VexRegistryResourcePath = "Skins/VexSkinRegistry";

        /// <summary>
        /// Keys ignore case, so "Vex" and "vex" share one entry, and a later registration for the
        /// same id replaces the earlier one.
        /// </summary>
        private static readonly Dictionary<string, CharacterSkinRegistrySO> Registries =
            new Dictionary<string, CharacterSkinRegistrySO>(StringComparer.OrdinalIgnoreCase);

        private static readonly Dictionary<string, string> ActiveSkinIds =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        private static ISkinUnlockProvider _unlockProvider = DefaultSkinUnlockProvider.Instance;
        public static ISkinUnlockProvider UnlockProvider
        {
            get => _unlockProvider ?? DefaultSkinUnlockProvider.Instance;
            // Assigning null restores the default provider instead of storing null.
            set => _unlockProvider = value ?? DefaultSkinUnlockProvider.Instance;
        }

        public static void RegisterRegistry(CharacterSkinRegistrySO registry)
        {
            // Null registries and blank ids are dropped silently because they give no usable key.
            if (registry == null || string.IsNullOrWhiteSpace(registry.ChampionId))
                return;

            Registries[registry.ChampionId] = registry;
        }

        public static CharacterSkinRegistrySO GetRegistry(string championId = DefaultChampionId)
        {
            var normalized = string.IsNullOrWhiteSpace(championId) ? DefaultChampionId : championId;
            // An entry that compares equal to null, such as a destroyed Unity object, falls
            // through, so the default registry can be loaded again.
            if (Registries.TryGetValue(normalized, out var registry) && registry != null)
                return registry;

            if (string.Equals(normalized, DefaultChampionId, StringComparison.OrdinalIgnoreCase))
            {
                var loaded = Resources.Load<CharacterSkinRegistrySO>(VexRegistryResourcePath);
                if (loaded != null)
                {
                    Registries[normalized] = loaded;
                    return loaded;
                }
            }

            // Other champions with nothing registered get null, and both Resolve methods then
            // return default.
            return null;
        }

        public static void SetActiveSkinId(string skinId, string championId = DefaultChampionId)
        {
            var normalized = string.IsNullOrWhiteSpace(championId) ? DefaultChampionId : championId;
            if (string.IsNullOrWhiteSpace(skinId))
            {
                // A blank skin id clears the choice, so GetActiveSkinId returns null and
                // ResolveActiveSkin passes null to the registry.
                ActiveSkinIds.Remove(normalized);
                return;
            }

            ActiveSkinIds[normalized] = skinId;
        }

        public static string GetActiveSkinId(string championId = DefaultChampionId)
        {
            var normalized = string.IsNullOrWhiteSpace(championId) ? DefaultChampionId : championId;
            return ActiveSkinIds.TryGetValue(normalized, out var value) ? value : null;
        }

        public static ResolvedCharacterSkin ResolveActiveSkin(string championId = DefaultChampionId)
        {
            var registry = GetRegistry(championId);
            if (registry == null)
                return default;

            return registry.ResolveSkinOrDefault(GetActiveSkinId(championId), UnlockProvider);
        }

        public static ResolvedCharacterSkin ResolveSkin(string skinId, string championId = DefaultChampionId)
        {
            var registry = GetRegistry(championId);
            if (registry == null)
                return default;

            return registry.ResolveSkinOrDefault(skinId, UnlockProvider);
        }

        public static void ClearCache()
        {
            Registries.Clear();
            ActiveSkinIds.Clear();
            // The provider is reset too, so a custom unlock provider must be assigned again after
            // clearing.
            _unlockProvider = DefaultSkinUnlockProvider.Instance;
        }
    }
}

/*
 * Holds the skins of one champion and turns a requested skin id into a ResolvedCharacterSkin.
 * FindById searches DefaultSkin first, then the Skins array. ResolveSkinOrDefault first settles on
 * a baseline, then substitutes it for any request that is blank, unknown, not available in this
 * release or not unlocked. The baseline is paired with every result so later profile lookups can
 * fall back to it.
 */
using System;
using UnityEngine;

namespace MellaLix.Core.Skins
{
    [CreateAssetMenu(fileName = "ChampionSkinRegistry", menuName = "MellaLix/Skins/Character Skin Registry")]
    public class CharacterSkinRegistrySO : ScriptableObject
    {
        public string ChampionId = "vex";
        [Tooltip("Authoritative Vanilla baseline skin used whenever a requested skin ID is missing, invalid, or locked.")]
        public CharacterSkinDefinitionSO DefaultSkin;
        [Tooltip("All skins registered for this champion (Vanilla baseline first).")]
        public CharacterSkinDefinitionSO[] Skins = Array.Empty<CharacterSkinDefinitionSO>();

        /// <summary>
        /// Matches case-insensitively on SkinId only; ChampionId is not compared. DefaultSkin wins,
        /// then the first matching array entry, so a duplicate id later in Skins is never returned.
        /// A blank id or no match gives null.
        /// </summary>
        public CharacterSkinDefinitionSO FindById(string skinId)
        {
            if (string.IsNullOrWhiteSpace(skinId))
            {
                return null;
            }

            if (DefaultSkin != null && string.Equals(DefaultSkin.SkinId, skinId, StringComparison.OrdinalIgnoreCase))
            {
                return DefaultSkin;
            }

            if (Skins != null)
            {
                for (int i = 0; i < Skins.Length; i++)
                {
                    CharacterSkinDefinitionSO candidate = Skins[i];
                    if (candidate != null && string.Equals(candidate.SkinId, skinId, StringComparison.OrdinalIgnoreCase))
                    {
                        return candidate;
                    }
                }
            }

            return null;
        }

        public bool ContainsSkin(string skinId)
        {
            return FindById(skinId) != null;
        }

        // Strict fallback routing: never returns null if any valid skin (especially Vanilla baseline) is mounted
        public ResolvedCharacterSkin ResolveSkinOrDefault(string skinId, ISkinUnlockProvider unlockProvider = null)
        {
            // With no baseline at all the result is default: both skins are null and IsValid is
            // false.
            CharacterSkinDefinitionSO vanillaBaseline = ResolveBaseline();
            if (vanillaBaseline == null)
            {
                return default;
            }

            if (string.IsNullOrWhiteSpace(skinId))
            {
                return new ResolvedCharacterSkin(vanillaBaseline, vanillaBaseline);
            }

            CharacterSkinDefinitionSO requested = FindById(skinId);
            if (requested == null)
            {
                return new ResolvedCharacterSkin(vanillaBaseline, vanillaBaseline);
            }

            // Deprecated / deleted skins not supported in current release fall back to Vanilla
            if (!requested.IsAvailableInCurrentRelease)
            {
                return new ResolvedCharacterSkin(vanillaBaseline, vanillaBaseline);
            }

            // When no provider is passed, DefaultSkinUnlockProvider.Instance decides. If that is
            // also null, the unlock check is skipped and the available skin is returned.
            ISkinUnlockProvider provider = unlockProvider ?? DefaultSkinUnlockProvider.Instance;
            if (provider != null && !provider.IsSkinUnlocked(requested))
            {
                return new ResolvedCharacterSkin(vanillaBaseline, vanillaBaseline);
            }
            return new ResolvedCharacterSkin(requested, vanillaBaseline);
        }

        /// <summary>
        /// Picks DefaultSkin, else the first Skins entry flagged IsVanillaBaseline, else the first
        /// non-null entry, else null. Example: Skins = [null, A, B flagged baseline] with no
        /// DefaultSkin yields B.
        /// </summary>
        private CharacterSkinDefinitionSO ResolveBaseline()
        {
            if (DefaultSkin != null)
            {
                return DefaultSkin;
            }

            if (Skins != null)
            {
                for (int i = 0; i < Skins.Length; i++)
                {
                    if (Skins[i] != null && Skins[i].IsVanillaBaseline)
                    {
                        return Skins[i];
                    }
                }

                for (int i = 0; i < Skins.Length; i++)
                {
                    if (Skins[i] != null)
                    {
                        return Skins[i];
                    }
                }
            }

            return null;
        }
    }
}

/*
 * Builds each wave's tuning record from the wave number alone and draws spawn archetypes from it.
 * GetWave appends archetypes to parallel allowed and weight lists as wave thresholds are reached.
 * It also computes the enemy count, health and damage multipliers, spawn interval, elite chance
 * and boss flags. Waves 1 to 20 follow polynomial curves, and later waves grow from the wave-20
 * values. PickWeightedArchetype then draws by weight over those arrays and leaves out archetypes
 * whose live count has reached their preset cap.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    public static class WaveCurveTable
    {
        public static WaveSpec GetWave(int wave)
        {
            // Wave numbers below 1 are treated as wave 1.
            int safeWave = Mathf.Max(1, wave);

            // Index i of weights belongs to index i of allowed. MeleeMinion keeps weight 1 at
            // every wave, while each later archetype ramps linearly over the ten waves after its
            // unlock.
            var allowed = new List<EnemyArchetypeId> { EnemyArchetypeId.MeleeMinion };
            var weights = new List<float> { 1f };
            
            if (safeWave >= 2)
            {
                allowed.Add(EnemyArchetypeId.VoidSkitterer);
                // For example, at wave 7 the weight is Lerp(0.18, 0.36, 0.5) = 0.27.
                weights.Add(Mathf.Lerp(0.18f, 0.36f, Mathf.Clamp01((safeWave - 2) / 10f)));
            }
            if (safeWave >= 3)
            {
                allowed.Add(EnemyArchetypeId.CasterMinion);
                weights.Add(Mathf.Lerp(0.20f, 0.44f, Mathf.Clamp01((safeWave - 3) / 10f)));
            }
            if (safeWave >= 4)
            {
                allowed.Add(EnemyArchetypeId.MurkWolf);
                weights.Add(Mathf.Lerp(0.16f, 0.32f, Mathf.Clamp01((safeWave - 4) / 10f)));
            }
            if (safeWave >= 5)
            {
                allowed.Add(EnemyArchetypeId.KrugSplitter);
                weights.Add(Mathf.Lerp(0.14f, 0.26f, Mathf.Clamp01((safeWave - 5) / 10f)));
            }
            
            // Heavier archetypes join the rotation from wave 7 on.
            if (safeWave >= 7)
            {
                allowed.Add(EnemyArchetypeId.ToxicGromp);
                weights.Add(Mathf.Lerp(0.10f, 0.20f, Mathf.Clamp01((safeWave - 7) / 10f)));
            }
            if (safeWave >= 9)
            {
                allowed.Add(EnemyArchetypeId.SiegeCannon);
                weights.Add(Mathf.Lerp(0.10f, 0.22f, Mathf.Clamp01((safeWave - 9) / 10f)));
            }
            if (safeWave >= 11)
            {
                allowed.Add(EnemyArchetypeId.SuperMinionMecha);
                weights.Add(Mathf.Lerp(0.09f, 0.20f, Mathf.Clamp01((safeWave - 11) / 10f)));
            }

            // Two more archetypes unlock at wave 14+.
            if (safeWave >= 14)
            {
                allowed.Add(EnemyArchetypeId.RiftGolem);
                weights.Add(Mathf.Lerp(0.08f, 0.16f, Mathf.Clamp01((safeWave - 14) / 10f)));
                
                allowed.Add(EnemyArchetypeId.RedBrambleback);
                weights.Add(Mathf.Lerp(0.08f, 0.16f, Mathf.Clamp01((safeWave - 14) / 10f)));
            }


            // This is the wave-20 count (285 + 19^1.18 × 2), used as the base past wave 20, which
            // then adds 32 per extra wave. The curve below gives the same value at wave 20.
            int totalEnemies = Mathf.RoundToInt(285f + Mathf.Pow(19f, 1.18f) * 2f);
            if (safeWave <= 20)
            {
                // For example, wave 1 gives 38 and wave 2 gives 38 + 13 + 2 = 53.
                totalEnemies = Mathf.RoundToInt(38 + ((safeWave - 1) * 13) + Mathf.Pow((safeWave - 1), 1.18f) * 2f);
            }
            else
            {
                totalEnemies += (safeWave - 20) * 32;
            }

            float hpMult = 2.995f + Mathf.Pow(19f, 1.38f) * 0.022f;
            if (safeWave <= 20)
            {
                hpMult = 1f + ((safeWave - 1) * 0.105f) + Mathf.Pow((safeWave - 1), 1.38f) * 0.022f;
            }
            else
            {
                // Beyond wave 20, health compounds by 13% per wave from the wave-20 value, and
                // damage below compounds by 10%.
                hpMult *= Mathf.Pow(1.13f, (float)(safeWave - 20));
            }

            float dmgMult = 2.045f + Mathf.Pow(19f, 1.2f) * 0.007f;
            if (safeWave <= 20)
            {
                dmgMult = 1f + ((safeWave - 1) * 0.055f) + Mathf.Pow((safeWave - 1), 1.2f) * 0.007f;
            }
            else
            {
                dmgMult *= Mathf.Pow(1.10f, (float)(safeWave - 20));
            }
            
            // 0.5 s at wave 1, 0.02 s less per wave, reaching the 0.1 s floor at wave 21.
            float spawnInterval = Mathf.Max(0.1f, 0.5f - (safeWave - 1) * 0.02f);

            // Zero before wave 10, 5% at wave 10, then 2.2% more per wave, capped at 36% from wave
            // 25 on.
            float eliteChance = safeWave < 10 ? 0f : Mathf.Clamp(0.05f + ((safeWave - 10) * 0.022f), 0f, 0.36f);

            // Epic boss every 10th wave; mini boss on waves ending in 5, plus 2 from wave 12 and 6 from wave 16.
            bool hasBoss = safeWave >= 10 && safeWave % 10 == 0;
            int inDecade = safeWave % 10;
            // For example, waves 5, 15 and 25 get a mini boss, wave 12 and wave 22 do, and wave 2
            // does not. A boss wave never also gets a mini boss.
            bool hasMiniBoss = !hasBoss && (inDecade == 5 || (safeWave >= 12 && inDecade == 2) || (safeWave >= 16 && inDecade == 6));

            // Epic bosses cycle every 30 waves: Dragon at 10, Baron at 20, Herald at 30, and
            // Dragon again at 40. On other waves the field holds the dragon as a placeholder.
            var epicRosterIndex = (safeWave / 10 - 1) % 3;
            EnemyArchetypeId epicBoss = hasBoss
                ? epicRosterIndex switch
                {
                    0 => EnemyArchetypeId.BossElementalDragon,
                    1 => EnemyArchetypeId.BossBaronNashor,
                    _ => EnemyArchetypeId.RiftHeraldBoss
                }
                : EnemyArchetypeId.BossElementalDragon;

            return new WaveSpec
            {
                WaveNumber = safeWave,
                TotalEnemies = totalEnemies,
                SpawnInterval = spawnInterval, 
                HpMultiplier = hpMult,
                DamageMultiplier = dmgMult,
                EliteChance = eliteChance,
                HasBoss = hasBoss,
                HasMiniBoss = hasMiniBoss,
                EpicBossArchetype = epicBoss,
                AllowedArchetypes = allowed.ToArray(),
                ArchetypeWeights = weights.ToArray()
            };
        }

        /// <summary>Weighted draw; skips archetypes at or over their live-roster cap when a lookup is provided.</summary>
        public static EnemyArchetypeId PickWeightedArchetype(
            WaveSpec spec,
            System.Random rng,
            System.Func<EnemyArchetypeId, int> activeCountLookup = null)
        {
            // The first pass sums only uncapped weights, so the roll covers just the archetypes
            // that may spawn.
            float total = 0f;
            for (int i = 0; i < spec.AllowedArchetypes.Length; i++)
            {
                var a = spec.AllowedArchetypes[i];
                if (IsCapped(a, activeCountLookup))
                    continue;
                total += spec.ArchetypeWeights[i];
            }

            // When every archetype is capped, the first allowed archetype is returned anyway.
            if (total <= 0.0001f)
                return spec.AllowedArchetypes[0];

            // For example, weights 1, 0.27 and 0.24 give a total of 1.51, and a roll of 1.2 passes
            // the first entry and lands on the second.
            float r = (float)rng.NextDouble() * total;
            float cumulative = 0;
            for (int i = 0; i < spec.AllowedArchetypes.Length; i++)
            {
                var a = spec.AllowedArchetypes[i];
                if (IsCapped(a, activeCountLookup))
                    continue;
                cumulative += spec.ArchetypeWeights[i];
                if (r <= cumulative)
                    return a;
            }

            return spec.AllowedArchetypes[0];
        }

        private static bool IsCapped(EnemyArchetypeId arch, Func<EnemyArchetypeId, int> activeCountLookup)
        {
            if (activeCountLookup == null)
                return false;
            // A preset is built on each check. A cap of zero or less means no limit.
            var d = EnemyArchetypeDefinition.CreatePreset(arch);
            int cap = d.MaxConcurrentCap;
            return cap > 0 && activeCountLookup(arch) >= cap;
        }
    }
}

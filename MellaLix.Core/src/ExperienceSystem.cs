/*
 * Tracks level and XP, turns any surplus XP into levels, and counts each level-up as pending until
 * a consumer drains them one at a time through ConsumeOnePendingLevelUp.
 */
using System;
using UnityEngine;

namespace MellaLix.Core
{
    public class ExperienceSystem
    {
        public int Level { get; private set; } = 1;

        public float CurrentXp { get; private set; }

        public float TotalXpEarned { get; private set; }

        public float XpToNextLevel => ComputeXpRequired(Level);

        public float ProgressNormalized => Mathf.Clamp01(CurrentXp / Mathf.Max(1f, XpToNextLevel));

        public int PendingLevelUps { get; private set; }

        public event Action<int> OnLevelUpReady;

        public void Reset()
        {
            Level = 1;
            CurrentXp = 0;
            TotalXpEarned = 0;
            PendingLevelUps = 0;
        }

        public static float ComputeXpRequired(int level)
        {
            var n = Mathf.Max(0, level - 1);
            // Worked values: level 1 (n=0) needs 130, level 2 needs 130+95+32 = 257, and level 3
            // needs 130+190+105.4, rounded to 425.
            return Mathf.Round(130f + n * 95f + Mathf.Pow(n, 1.72f) * 32f);
        }

        public void AddXp(float amount)
        {
            if (amount <= 0)
            {
                return;
            }

            CurrentXp += amount;
            TotalXpEarned += amount;

            // Loops so that one large award can grant several levels, e.g. 400 XP at level 1
            // leaves 270 at level 2, then 13 at level 3, raising two events.
            while (CurrentXp >= XpToNextLevel)
            {
                CurrentXp -= XpToNextLevel;
                Level++;
                PendingLevelUps++;
                OnLevelUpReady?.Invoke(Level);
            }
        }

        public bool ConsumeOnePendingLevelUp()
        {
            if (PendingLevelUps <= 0)
            {
                return false;
            }

            PendingLevelUps--;
            return true;
        }
    }
}

/*
 * Tracks a 0..1 Doom meter. Tick counts down the augment cooldown and adds a passive trickle.
 * Dashes and detonations add bonuses, and ConsumeDoomForFear empties a full meter. Listeners hear
 * about a full meter and about Fear through two events.
 */
using System;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// Doom: 0..1 bank filled by a passive trickle, perfect dashes and gloom detonations,
    /// and consumed to trigger Fear.
    /// </summary>
    public class DoomGloomSystem
    {
        public bool DoomEngineAugment;
        public float DoomNormalized { get; private set; }

        public bool IsDoomReady => DoomNormalized >= 1f;

        public float DoomEngineCooldownRemaining { get; private set; }

        public event Action OnDoomBecameReady;
        public event Action OnFearTriggered;

        public void Reset()
        {
            DoomNormalized = 0f;
            DoomEngineCooldownRemaining = 0f;
            // Also restores the passive multiplier, so a boost does not carry over after a reset.
            PassiveRechargeMultiplier = 1f;
        }

        public void Tick(float dt)
        {
            if (DoomEngineCooldownRemaining > 0f) DoomEngineCooldownRemaining = Mathf.Max(0f, DoomEngineCooldownRemaining - dt);
            // At multiplier 1 the trickle is 0.025 per second, so an empty meter fills in 40 s.
            if (DoomNormalized < 1f) AddDoom(dt * 0.025f * Mathf.Max(0.5f, PassiveRechargeMultiplier));
        }

        public void AddDoom(float amount)
        {
            if (amount <= 0f) return;
            bool wasReady = IsDoomReady;
            DoomNormalized = Mathf.Clamp01(DoomNormalized + amount);
            // The event fires only when the meter crosses into full. Any gain past 1 is lost.
            if (!wasReady && IsDoomReady) OnDoomBecameReady?.Invoke();
        }

        public bool OnPerfectDash()
        {
            bool doomEngine = false;
            // While the augment is cooling down, a perfect dash gives only the normal 0.42. The
            // return value tells the caller whether the 0.7 bonus was applied.
            if (DoomEngineAugment && DoomEngineCooldownRemaining <= 0f)
            {
                AddDoom(0.7f);
                DoomEngineCooldownRemaining = 8f;
                doomEngine = true;
            }
            else
            {
                AddDoom(0.42f);
            }

            return doomEngine;
        }

        public void OnGloomDetonated(int hopIndex = 0) => AddDoom(hopIndex <= 0 ? 0.1f : 0.025f);

        public bool ConsumeDoomForFear()
        {
            if (!IsDoomReady) return false;
            DoomNormalized = 0f;
            OnFearTriggered?.Invoke();
            return true;
        }

        // Scales the passive per-tick Doom recharge (never below 0.5).
        public float PassiveRechargeMultiplier = 1f;
    }
}

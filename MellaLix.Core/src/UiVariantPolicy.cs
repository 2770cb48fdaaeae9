/*
 * Holds three unrelated static helpers for touch and menu UI. TouchAimEvaluator turns a released
 * drag into an aim direction or a cancel. UiPlatformProfile picks the desktop or mobile-touch
 * layout from a process-wide override, a touch-controls flag and the platform. MenuShowcaseAiBrain
 * maps a snapshot of the showcase character's situation into one frame of move, aim, dash and
 * spell choices, and keeps that character from dying.
 */
using UnityEngine;

namespace MellaLix.Core {
    /// <summary>Touch aim from a drag gesture with a cancel zone.</summary>
    public static class TouchAimEvaluator {
        /// <summary>Aim direction from a released drag; returns false when released inside the cancel zone.</summary>
        public static bool EvaluateDragRelease(Vector2 dragDelta, Vector2 cancelZoneOffset, float cancelRadius, out Vector2 aimDirection) {
            // The cancel test comes first and includes the circle's edge, so a release inside the
            // cancel zone cancels however long the drag is.
            if ((dragDelta - cancelZoneOffset).sqrMagnitude <= cancelRadius * cancelRadius) {
                aimDirection = Vector2.zero;
                return false;
            }

            // Drags shorter than 4 units (squared length under 16) still confirm the cast, but
            // with a zero direction.
            if (dragDelta.sqrMagnitude < 16f) {
                aimDirection = Vector2.zero;
                return true;
            }

            aimDirection = dragDelta.normalized;
            return true;
        }
    }

    /// <summary>Runtime platform profile — mobile layout on mobile platforms or when touch controls are enabled.</summary>
    public static class UiPlatformProfile {
        /// <summary>
        /// A non-null override wins over both platform and touch settings in ResolveMode.
        /// </summary>
        public static UiLayoutMode? ModeOverride { get; private set; }

        private static bool _touchControlsEnabled;

        /// <summary>
        /// Runs at Unity's subsystem-registration stage, so the override and touch flag start
        /// cleared before scenes load.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStatics() {
            ModeOverride = null;
            _touchControlsEnabled = false;
        }

        public static void SetOverride(UiLayoutMode? mode) {
            ModeOverride = mode;
        }

        public static void SetTouchControlsEnabled(bool enabled) {
            _touchControlsEnabled = enabled;
        }

        /// <summary>
        /// Checks the override first; otherwise a mobile platform or enabled touch controls give
        /// MobileTouch, and anything else gives Desktop.
        /// </summary>
        public static UiLayoutMode ResolveMode(bool isMobilePlatform, bool showTouchControls) {
            if (ModeOverride.HasValue) {
                return ModeOverride.Value;
            }

            return (isMobilePlatform || showTouchControls) ? UiLayoutMode.MobileTouch : UiLayoutMode.Desktop;
        }

        /// <summary>
        /// Reads the flag set through SetTouchControlsEnabled, so callers must push setting changes
        /// there for the layout to follow.
        /// </summary>
        public static UiLayoutMode CurrentMode => ResolveMode(Application.isMobilePlatform, _touchControlsEnabled);

        public static bool IsMobileLayout => CurrentMode == UiLayoutMode.MobileTouch;
    }

    /// <summary>Ranged duel autopilot for the menu showcase character.</summary>
    public static class MenuShowcaseAiBrain {
        public const float DefaultMinImmortalHpFraction = 0.45f;

        public static MenuShowcaseAiDecision Evaluate(in MenuShowcaseAiInput input) {
            var d = new MenuShowcaseAiDecision {
                MoveDir = Vector2.zero,
                AimDir = Vector2.up,
                SpellAimOffset = Vector2.up * 6f,
                WantBasic = false,
                WantDash = false,
                WantSpellSlot = -1
            };

            // The arena radius falls back to 18 when the input is 1 or less.
            float R = input.ArenaRadius > 1f ? input.ArenaRadius : 18f;
            Vector2 rel = input.VexPos - input.ArenaCenter;
            float centerDist = rel.magnitude;

            if (!input.HasNearestEnemy) {
                // No enemy: orbit the arena center on a calm sine track.
                float t = input.ElapsedTime * 0.65f;
                // Different x and y frequencies trace a looping path within 6.5 by 5 units of the
                // centre.
                Vector2 orbitTarget = input.ArenaCenter + new Vector2(Mathf.Cos(t) * 6.5f, Mathf.Sin(t * 1.3f) * 5f);
                Vector2 toOrbit = orbitTarget - input.VexPos;
                // Within 0.5 units of the target the character stands still and keeps the default
                // upward aim.
                if (toOrbit.sqrMagnitude > 0.25f) {
                    d.MoveDir = toOrbit.normalized;
                    d.AimDir = d.MoveDir;
                }
                return d;
            }

            Vector2 toEnemy = input.NearestEnemyPos - input.VexPos;
            float dist = toEnemy.magnitude;
            // Falls back to up when the enemy is practically on top of the character.
            Vector2 towardEnemy = dist > 0.01f ? toEnemy / dist : Vector2.up;
            d.AimDir = towardEnemy;
            Vector2 lateral = new Vector2(-towardEnemy.y, towardEnemy.x);
            // Slow sine strafe — duel-style footwork without per-frame direction noise.
            float strafe = Mathf.Sin(input.ElapsedTime * 0.95f) >= 0f ? 1f : -1f;

            // Spell aim prefers the dense cluster centre; if that is within 0.2 units of the
            // character, it aims toward the enemy at a distance clamped to 3 to 10.
            Vector2 aimOffset = input.DenseClusterCenter - input.VexPos;
            if (aimOffset.sqrMagnitude < 0.04f) {
                aimOffset = towardEnemy * Mathf.Clamp(dist, 3f, 10f);
            }

            // Movement is chosen in priority order: outside the arena it heads back to the centre,
            // closer than 4.5 units it backs off, beyond 11 it closes in, and otherwise it circles
            // sideways. Example: at distance 8 inside the arena, the move is 0.8 sideways plus
            // 0.22 toward the enemy before normalising.
            Vector2 move;
            if (centerDist > R) {
                move = (-rel / Mathf.Max(0.01f, centerDist)) * 0.85f + lateral * (strafe * 0.35f);
            } else if (dist < 4.5f) {
                move = (-towardEnemy) * 0.82f + lateral * (strafe * 0.52f);
                // Past 55% of the radius, backing off also pulls toward the centre.
                if (centerDist > R * 0.55f) {
                    move += (-rel / centerDist) * 0.45f;
                }
            } else if (dist > 11f) {
                move = towardEnemy * 0.88f + lateral * (strafe * 0.3f);
            } else {
                move = lateral * (strafe * 0.8f) + towardEnemy * 0.22f;
            }

            d.MoveDir = move.sqrMagnitude > 0.001f ? move.normalized : towardEnemy;

            if (input.CanDash) {
                // Dashes away when three or more enemies are within 5 units or the nearest is
                // within 2.8; past 65% of the radius, the dash also bends toward the centre.
                bool flank = input.EnemiesWithin5m >= 3 || dist < 2.8f;
                if (flank) {
                    d.WantDash = true;
                    Vector2 dashDir = -towardEnemy;
                    if (centerDist > R * 0.65f) {
                        dashDir = (dashDir + (-rel / centerDist)).normalized;
                    }
                    if (dashDir.sqrMagnitude > 0.001f) {
                        d.MoveDir = dashDir.normalized;
                    }
                }
            }

            // Priority: R recast first, then W zone, R lane, E lane, Q harass; basic attack in range.
            if (input.CanRecastR) {
                d.WantSpellSlot = 3;
                d.SpellAimOffset = Vector2.ClampMagnitude(aimOffset, 15f);
            } else if (input.CanCastW && input.EnemiesWithin5m >= 2) {
                d.WantSpellSlot = 1;
                d.SpellAimOffset = towardEnemy * 3f;
            } else if (input.CanCastR && input.EnemiesWithin14m >= 3 && dist >= 5f && dist <= 16f) {
                d.WantSpellSlot = 3;
                d.SpellAimOffset = Vector2.ClampMagnitude(aimOffset, 14f);
            } else if (input.CanCastE && input.EnemiesWithin14m >= 2) {
                d.WantSpellSlot = 2;
                d.SpellAimOffset = Vector2.ClampMagnitude(aimOffset, 10.5f);
            } else if (input.CanCastQ && dist <= 15f) {
                d.WantSpellSlot = 0;
                d.SpellAimOffset = towardEnemy * Mathf.Clamp(dist, 4f, 12f);
            }

            // The basic attack is requested whenever the nearest enemy is within 13.5, independent
            // of any spell choice.
            d.WantBasic = dist <= 13.5f;
            return d;
        }

        /// <summary>
        /// The floor is maxHp (at least 1) times the fraction clamped to 0.1 to 0.95; e.g. max 200
        /// at 0.45 gives 90, so 50 HP returns 90 and 250 returns 200.
        /// </summary>
        public static float ClampImmortalHp(float currentHp, float maxHp, float minFraction = DefaultMinImmortalHpFraction) {
            float safeMax = Mathf.Max(1f, maxHp);
            float floor = safeMax * Mathf.Clamp(minFraction, 0.1f, 0.95f);
            float hp = Mathf.Max(currentHp, floor);
            return Mathf.Clamp(hp, floor, safeMax);
        }

        public static void EnsureImmortalVex(VexCombatLogic logic, float minFraction = DefaultMinImmortalHpFraction) {
            if (logic == null) {
                return;
            }

            // A dead character is reset for a new run rather than healed.
            if (logic.IsDead) {
                logic.ResetRun();
                return;
            }

            // Heals only the shortfall up to the floor; HP above it is left alone.
            float floor = ClampImmortalHp(logic.CurrentHp, logic.Stats.MaxHp, minFraction);
            if (logic.CurrentHp < floor) {
                logic.Heal(floor - logic.CurrentHp);
            }
        }
    }
}

/*
 * Decides whether a Vex voice line may play and which clip to use, without touching audio. A
 * caller maps a game event through TryRequest, or polls TickIdleTaunt, and plays the returned
 * category and clip index. It then reports the clip length to CommitLinePlayed, which moves the
 * speech end time and the next cooldown deadlines forward. Categories must be registered with clip
 * counts first. ResolveCategory maps events to keys with fallbacks, and PickNextIndex draws from a
 * per-category shuffle bag that avoids repeating the last clip across refills. All timing is in
 * caller-supplied seconds, and every random choice comes from one seeded System.Random.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>Result of asking the director to play one Vex VO event.</summary>
    public readonly struct VoiceDispatchDecision
    {
        public readonly bool ShouldPlay;
        public readonly string CategoryKey;
        /// <summary>
        /// -1 when ShouldPlay is false; otherwise an index below the category's registered clip
        /// count.
        /// </summary>
        public readonly int ClipIndex;
        /// <summary>When true, cut whatever Vex is already saying before starting this clip.</summary>
        public readonly bool InterruptCurrent;

        public VoiceDispatchDecision(
            bool shouldPlay,
            string categoryKey = null,
            int clipIndex = -1,
            bool interruptCurrent = false)
        {
            ShouldPlay = shouldPlay;
            CategoryKey = categoryKey;
            ClipIndex = clipIndex;
            InterruptCurrent = interruptCurrent;
        }
    }

    /// <summary>
    /// Pure C# brain for Vex voice lines: event-to-category mapping, anti-repeat shuffle,
    /// and single-voice gating.
    /// No Unity audio calls — wire a MonoBehaviour to ask decisions and play AudioClips.
    /// </summary>
    public class VexVoiceDirector
    {
        /// <summary>Boss shouting over-bus gain (~64% of routine Vex level — clearly big, not deafening).</summary>
        public const float BossVoiceRelativeGain = 0.64f;
        /// <summary>While Vex is mid-line, boss cast shouts duck to this × BossVoiceRelativeGain on the boss bus.</summary>
        public const float BossVoiceDuckUnderVex = 0.42f;

        /// <summary>
        /// All values are seconds. Each Min/Max pair is fed to RangeFloat, so the actual wait is
        /// uniform between the two.
        /// </summary>
        public float MinActionCooldown { get; set; } = 11f;
        public float MaxActionCooldown { get; set; } = 22f;
        /// <summary>
        /// The milestone and recall floors count from the end of the last line, not from the
        /// request.
        /// </summary>
        public float MilestoneFloorCooldown { get; set; } = 5f;
        public float RecallFloorCooldown { get; set; } = 3.5f;
        public float MinIdleSilence { get; set; } = 18f;
        public float MaxIdleSilence { get; set; } = 28f;

        /// <summary>
        /// The registered clip count for each category decides which categories exist; HasCategory
        /// and PickNextIndex both read it.
        /// </summary>
        private readonly Dictionary<string, int> _categoryCounts = new Dictionary<string, int>();
        /// <summary>
        /// Remaining undrawn indices for each category; an empty or missing bag is rebuilt on the
        /// next pick.
        /// </summary>
        private readonly Dictionary<string, List<int>> _shuffleBags = new Dictionary<string, List<int>>();
        /// <summary>
        /// The last pick in each category, used to keep a freshly shuffled bag from starting with
        /// the same clip.
        /// </summary>
        private readonly Dictionary<string, int> _lastPlayedIndex = new Dictionary<string, int>();
        private readonly System.Random _rng;

        /// <summary>
        /// Starts far in the past, so IsSpeaking is false and the default floors pass before any
        /// line has been committed.
        /// </summary>
        private float _speechEndTime = -100f;
        /// <summary>
        /// The action cooldown stays at zero until a reset or a committed line sets it.
        /// </summary>
        private float _nextActionReadyTime;
        private float _nextIdleTauntTime = 20f;
        /// <summary>
        /// Set by ResetForNewRun, or by the first TryRequest or TickIdleTaunt when no reset came
        /// first.
        /// </summary>
        private bool _initialized;

        /// <summary>
        /// With the default seed, every new director makes the same shuffles and rolls for the same
        /// sequence of calls.
        /// </summary>
        public VexVoiceDirector(int seed = 1337)
        {
            _rng = new System.Random(seed);
        }

        public void RegisterCategory(string categoryKey, int clipCount)
        {
            // Empty keys and non-positive counts are ignored. Re-registering drops the bag so the
            // next pick reshuffles with the new count, but the last played index is kept.
            if (string.IsNullOrEmpty(categoryKey) || clipCount <= 0) return;
            _categoryCounts[categoryKey] = clipCount;
            _shuffleBags.Remove(categoryKey);
        }

        /// <summary>
        /// Re-sync a category when its clip count changed after the director was constructed.
        /// A count of zero or less removes the category.
        /// </summary>
        public void SyncCategoryCount(string categoryKey, int clipCount)
        {
            if (string.IsNullOrEmpty(categoryKey)) return;
            if (clipCount <= 0)
            {
                _categoryCounts.Remove(categoryKey);
                _shuffleBags.Remove(categoryKey);
                _lastPlayedIndex.Remove(categoryKey);
                return;
            }
            // An unchanged count returns early so the current bag and the anti-repeat memory
            // survive. TryRequest calls this on every skin remap request.
            if (_categoryCounts.TryGetValue(categoryKey, out int existing) && existing == clipCount) return;
            _categoryCounts[categoryKey] = clipCount;
            _shuffleBags.Remove(categoryKey);
            _lastPlayedIndex.Remove(categoryKey);
        }

        public void NotifySpeechInterrupted(float now)
        {
            _speechEndTime = now;
            // Speech ends now, and the action cooldown is pulled to at most one second away. For
            // example, at now 40 a ready time of 55 becomes 41, while the floors count from 40.
            if (_nextActionReadyTime > now + 1f) _nextActionReadyTime = now + 1f;
        }

        /// <summary>
        /// Prepares cooldown timers for a new run. When preserveOngoingSpeech is set and a line
        /// is still playing, the cooldowns are anchored to that line's real end time so the
        /// next line does not overlap it.
        /// </summary>
        public void ResetForNewRun(float now, bool preserveOngoingSpeech = false)
        {
            _initialized = true;

            // Without preservation, or when the line has already finished, speech is cleared and
            // the first action line may come two seconds later.
            if (!preserveOngoingSpeech || now >= _speechEndTime)
            {
                // Thirty seconds back is well past the default floors, so milestone and recall
                // lines are not held by a previous line.
                _speechEndTime = now - 30f;
                _nextActionReadyTime = now + 2f;
                _nextIdleTauntTime = now + RangeFloat(MinIdleSilence, MaxIdleSilence);
                return;
            }

            // For example, a line ending at 50 gives an action ready time between 61 and 72 with
            // the default cooldowns.
            _nextActionReadyTime = _speechEndTime + RangeFloat(MinActionCooldown, MaxActionCooldown);
            _nextIdleTauntTime = _speechEndTime + RangeFloat(MinIdleSilence, MaxIdleSilence);
        }

        public bool IsSpeaking(float now) => now < _speechEndTime;

        public VoiceDispatchDecision TryRequest(VexVoiceEvent evt, float now)
        {
            // InheritDefault and the sentinel values turn off every skin override, so only the
            // event's natural priority applies.
            return TryRequest(evt, now,
                MellaLix.Core.Skins.SkinVoicePriority.InheritDefault,
                cooldownOverrideSeconds: -1f,
                useInterruptOverride: false,
                interruptOverride: false,
                explicitCategory: null,
                explicitClipCount: -1);
        }

        /// <summary>
        /// Skin-aware variant of TryRequest. Lets the caller override the critical/interrupt
        /// bypass and the floor cooldown per skin.
        ///
        /// cooldownOverrideSeconds: when &gt;= 0, replaces the action/milestone/recall floor
        /// and the rolling action-ready cooldown with a single fixed wait after the previous
        /// line ends.
        ///
        /// explicitCategory/explicitClipCount: when both set, the skin's per-event remap wins
        /// over the default ResolveCategory mapping.
        /// </summary>
        public VoiceDispatchDecision TryRequest(
            VexVoiceEvent evt,
            float now,
            MellaLix.Core.Skins.SkinVoicePriority priorityOverride,
            float cooldownOverrideSeconds = -1f,
            bool useInterruptOverride = false,
            bool interruptOverride = false,
            string explicitCategory = null,
            int explicitClipCount = -1)
        {
            // This initialisation only schedules the first idle taunt and leaves the action
            // cooldown at zero, so an action line can pass the time gate at once.
            if (!_initialized)
            {
                _initialized = true;
                _nextIdleTauntTime = now + RangeFloat(MinIdleSilence, MaxIdleSilence);
            }

            // Natural defaults before skin overrides — Select/Death get the critical bypass,
            // run, wave and boss moments get the milestone floor.
            bool naturallyCritical = evt == VexVoiceEvent.Death
                || evt == VexVoiceEvent.Select;
            bool naturallyMilestone = evt == VexVoiceEvent.RunStart
                || evt == VexVoiceEvent.Respawn
                || evt == VexVoiceEvent.WaveClear
                || evt == VexVoiceEvent.LevelUp
                || evt == VexVoiceEvent.BossEncounter
                || evt == VexVoiceEvent.BossSlain
                || evt == VexVoiceEvent.Overdrive
                || evt == VexVoiceEvent.Interaction;

            // An explicit skin priority replaces both natural flags: only Immediate makes a
            // request critical, and only Milestone forces the milestone floor. For example, Death
            // with Action loses its bypass and waits for the action cooldown.
            bool isCritical = priorityOverride switch
            {
                MellaLix.Core.Skins.SkinVoicePriority.Immediate => true,
                MellaLix.Core.Skins.SkinVoicePriority.Milestone => false,
                MellaLix.Core.Skins.SkinVoicePriority.Action => false,
                MellaLix.Core.Skins.SkinVoicePriority.Idle => false,
                _ => naturallyCritical
            };
            bool isMilestone = priorityOverride switch
            {
                MellaLix.Core.Skins.SkinVoicePriority.Milestone => true,
                MellaLix.Core.Skins.SkinVoicePriority.Immediate => false,
                MellaLix.Core.Skins.SkinVoicePriority.Action => false,
                MellaLix.Core.Skins.SkinVoicePriority.Idle => false,
                _ => naturallyMilestone
            };
            // Critical requests interrupt by default. The override lets a skin choose this
            // separately, and the result both gates the check below and becomes InterruptCurrent.
            bool allowInterrupt = useInterruptOverride ? interruptOverride : isCritical;

            // Critical requests skip every gate and the random roll, but can still fail when no
            // category or clip resolves.
            if (!isCritical)
            {
                // Without interrupt permission, a request made while a line is still playing is
                // refused at once.
                if (!allowInterrupt && now < _speechEndTime) return new VoiceDispatchDecision(false);

                // Only one gate applies, in this order: a non-negative override, then the
                // milestone floor, then the recall floor, and otherwise the rolling action-ready
                // time. With defaults, after a line ends at 30 a milestone may play from 35 and a
                // recall from 33.5.
                if (cooldownOverrideSeconds >= 0f)
                {
                    // Fixed wait after the previous line ends replaces the regular floors.
                    if (now < _speechEndTime + cooldownOverrideSeconds) return new VoiceDispatchDecision(false);
                }
                else if (isMilestone)
                {
                    if (now < _speechEndTime + MilestoneFloorCooldown) return new VoiceDispatchDecision(false);
                }
                else if (evt == VexVoiceEvent.Recall)
                {
                    if (now < _speechEndTime + RecallFloorCooldown) return new VoiceDispatchDecision(false);
                }
                else if (now < _nextActionReadyTime)
                {
                    return new VoiceDispatchDecision(false);
                }

                float chance = GetEventTriggerChance(evt);
                // Events with a chance of 1 skip the roll. Otherwise a uniform draw above the
                // chance refuses, so BasicAttack passes about 16% of the time. A refusal changes
                // no timer, so the next request rolls again.
                if (chance < 0.999f && NextFloat01() > chance)
                {
                    return new VoiceDispatchDecision(false);
                }
            }

            // Skin remap: the explicit category is synced in and wins over the default mapping.
            if (!string.IsNullOrEmpty(explicitCategory) && explicitClipCount > 0)
            {
                // Syncing first means a changed clip count resets the bag before drawing. This
                // path skips ResolveCategory and its fallbacks entirely.
                SyncCategoryCount(explicitCategory, explicitClipCount);
                int explicitIdx = PickNextIndex(explicitCategory);
                if (explicitIdx < 0)
                    return new VoiceDispatchDecision(false);
                return new VoiceDispatchDecision(true, explicitCategory, explicitIdx, allowInterrupt);
            }

            string category = ResolveCategory(evt);
            if (string.IsNullOrEmpty(category))
            {
                return new VoiceDispatchDecision(false);
            }

            int clipIndex = PickNextIndex(category);
            if (clipIndex < 0)
            {
                return new VoiceDispatchDecision(false);
            }

            return new VoiceDispatchDecision(true, category, clipIndex, allowInterrupt);
        }

        /// <summary>Call every frame while gameplay is calm enough for a spontaneous taunt.</summary>
        public VoiceDispatchDecision TickIdleTaunt(float now, bool gameplayActive)
        {
            // The first tick only schedules the initial taunt and always declines.
            if (!_initialized)
            {
                _initialized = true;
                _nextIdleTauntTime = now + RangeFloat(MinIdleSilence, MaxIdleSilence);
                return new VoiceDispatchDecision(false);
            }

            // A taunt needs active gameplay, silence, and a passed taunt deadline. It never
            // interrupts and has no random roll.
            if (!gameplayActive || now < _speechEndTime || now < _nextIdleTauntTime)
            {
                return new VoiceDispatchDecision(false);
            }

            string category = ResolveCategory(VexVoiceEvent.IdleTaunt);
            if (string.IsNullOrEmpty(category))
            {
                // With no resolvable category the deadline moves forward, so the lookup is not
                // repeated every frame.
                _nextIdleTauntTime = now + RangeFloat(MinIdleSilence, MaxIdleSilence);
                return new VoiceDispatchDecision(false);
            }

            int clipIndex = PickNextIndex(category);
            if (clipIndex < 0)
            {
                return new VoiceDispatchDecision(false);
            }

            // Returning a decision moves no timer; CommitLinePlayed must follow once the clip
            // actually plays.
            return new VoiceDispatchDecision(true, category, clipIndex);
        }

        /// <summary>Call immediately after Play() with the clip's real length (seconds).</summary>
        public void CommitLinePlayed(float now, float clipDurationSeconds)
        {
            // A clip of 0 s counts as 0.35 s and a 20 s clip counts as 12 s, so a 20 s clip played
            // at 100 ends speech at 112.
            float clipLen = Mathf.Clamp(clipDurationSeconds, 0.35f, 12f);
            _speechEndTime = now + clipLen;
            // Both deadlines count from the line's end, so with defaults the next action line is
            // 11 to 22 s after it.
            _nextActionReadyTime = _speechEndTime + RangeFloat(MinActionCooldown, MaxActionCooldown);
            _nextIdleTauntTime = _speechEndTime + RangeFloat(MinIdleSilence, MaxIdleSilence);
        }

        public string ResolveCategory(VexVoiceEvent evt)
        {
            // Several events share a category: Dash with PerfectDash, LevelUp with BossEncounter,
            // BossSlain with Overdrive, and WaveClear with ShopBuy. Unlisted events map to
            // vo_idle.
            string preferred = evt switch
            {
                VexVoiceEvent.Select => "vo_select",
                VexVoiceEvent.RunStart => "vo_start",
                VexVoiceEvent.BasicAttack => "vo_attack",
                VexVoiceEvent.Dash => "vo_dash",
                VexVoiceEvent.PerfectDash => "vo_dash",
                VexVoiceEvent.SpellQ => "vo_spell_q",
                VexVoiceEvent.SpellW => "vo_spell_w",
                VexVoiceEvent.SpellE => "vo_spell_e",
                VexVoiceEvent.SpellR1 => "vo_spell_r",
                VexVoiceEvent.SpellR2 => "vo_spell_r2",
                VexVoiceEvent.DoomFear => "vo_doom",
                VexVoiceEvent.MultiKill => "vo_kill",
                VexVoiceEvent.WaveClear => "vo_waveclear",
                VexVoiceEvent.LevelUp => "vo_levelup",
                VexVoiceEvent.BossEncounter => "vo_levelup",
                VexVoiceEvent.BossSlain => "vo_penta",
                VexVoiceEvent.Overdrive => "vo_penta",
                VexVoiceEvent.ShopBuy => "vo_waveclear",
                VexVoiceEvent.IdleTaunt => "vo_idle",
                VexVoiceEvent.Death => "vo_death",
                VexVoiceEvent.Respawn => "vo_respawn",
                VexVoiceEvent.Recall => "vo_recall",
                VexVoiceEvent.Interaction => "vo_interaction",
                _ => "vo_idle"
            };

            // When the preferred key has no clips registered, the fallbacks are vo_levelup
            // (Interaction only), then vo_idle, then vo_attack; null means nothing is playable.
            if (HasCategory(preferred)) return preferred;

            if (evt == VexVoiceEvent.Interaction && HasCategory("vo_levelup")) return "vo_levelup";
            if (HasCategory("vo_idle")) return "vo_idle";
            if (HasCategory("vo_attack")) return "vo_attack";
            return null;
        }

        private bool HasCategory(string key)
            => !string.IsNullOrEmpty(key) && _categoryCounts.TryGetValue(key, out int c) && c > 0;

        /// <summary>
        /// SpellQ, SpellW and SpellE use the 0.42 value of BossVoiceDuckUnderVex as their chance.
        /// Values of 1 never roll in TryRequest.
        /// </summary>
        private static float GetEventTriggerChance(VexVoiceEvent evt)
        {
            return evt switch
            {
                VexVoiceEvent.Select => 1f,
                VexVoiceEvent.Death => 1f,
                VexVoiceEvent.RunStart => 1f,
                VexVoiceEvent.Respawn => 1f,
                VexVoiceEvent.BossSlain => 1f,
                VexVoiceEvent.Interaction => 0.92f,
                VexVoiceEvent.Overdrive => 0.9f,
                VexVoiceEvent.WaveClear => 0.85f,
                VexVoiceEvent.LevelUp => 0.8f,
                VexVoiceEvent.BossEncounter => 0.85f,
                VexVoiceEvent.Recall => 0.72f,
                VexVoiceEvent.SpellR2 => 0.72f,
                VexVoiceEvent.SpellR1 => 0.65f,
                VexVoiceEvent.PerfectDash => 0.55f,
                VexVoiceEvent.DoomFear => 0.48f,
                VexVoiceEvent.MultiKill => 0.45f,
                VexVoiceEvent.SpellQ => BossVoiceDuckUnderVex,
                VexVoiceEvent.SpellW => BossVoiceDuckUnderVex,
                VexVoiceEvent.SpellE => BossVoiceDuckUnderVex,
                VexVoiceEvent.ShopBuy => 0.4f,
                VexVoiceEvent.Dash => 0.34f,
                VexVoiceEvent.BasicAttack => 0.16f,
                VexVoiceEvent.IdleTaunt => 1f,
                _ => 0.35f
            };
        }

        /// <summary>
        /// Draws from the end of a Fisher–Yates-shuffled bag, so each index plays once per cycle.
        /// If a new bag would first hand out the previous pick, that index is swapped to the front.
        /// For example, with three clips and last pick 2, the bag [0,1,2] becomes [2,1,0], so 0 is
        /// drawn next.
        /// </summary>
        private int PickNextIndex(string category)
        {
            if (!_categoryCounts.TryGetValue(category, out int count) || count <= 0) return -1;
            // A single clip needs no bag and is always index 0.
            if (count == 1) return 0;

            if (!_shuffleBags.TryGetValue(category, out List<int> bag) || bag.Count == 0)
            {
                bag = new List<int>(count);
                for (int i = 0; i < count; i++) bag.Add(i);

                for (int i = count - 1; i > 0; i--)
                {
                    // j runs from 0 to i inclusive, which keeps every permutation equally likely.
                    int j = _rng.Next(i + 1);
                    (bag[i], bag[j]) = (bag[j], bag[i]);
                }

                if (_lastPlayedIndex.TryGetValue(category, out int lastIdx) && bag[bag.Count - 1] == lastIdx)
                {
                    (bag[0], bag[bag.Count - 1]) = (bag[bag.Count - 1], bag[0]);
                }

                _shuffleBags[category] = bag;
            }

            int picked = bag[bag.Count - 1];
            bag.RemoveAt(bag.Count - 1);
            _lastPlayedIndex[category] = picked;
            return picked;
        }

        private float NextFloat01() => (float)_rng.NextDouble();

        /// <summary>
        /// The result lies in [min, max) because NextDouble never returns 1.
        /// </summary>
        private float RangeFloat(float min, float max) => min + (max - min) * NextFloat01();
    }
}

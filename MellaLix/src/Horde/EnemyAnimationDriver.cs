/*
 * Plays legacy Animation clips on an enemy based on its simulation state, choosing stun, burrow,
 * emerge or charge, windup, run or idle in priority order. Clip names and wrap modes come from
 * ConfigureBakedClips or the serialized fields, and ResetForPool restores the per-instance state
 * when the object is reused. SetLodTier sets _lodTickThisFrame, which SyncState reads, so
 * SetLodTier is meant to run before SyncState each frame. At tier 0 the component runs itself, at
 * tier 1 it is disabled and advanced by hand on one frame in three, and at tier 2 it is disabled
 * entirely. One-shot clips set a time lock that stops SyncState from overriding them, and
 * PlayDeath locks the driver permanently.
 */
using MellaLix.Core;
using UnityEngine;

namespace MellaLix.Horde
{
    /// <summary>
    /// Drives baked Legacy Animation clips from EnemySimAgent state.
    /// LOD-gated sampling — full animation every frame at tier 0; throttled 1-in-3 Sample() at tier 1;
    /// Proxy (tier 2) disables Animation.
    /// </summary>
    public class EnemyAnimationDriver : MonoBehaviour
    {
        [SerializeField] private Animation _anim;
        /// <summary>
        /// A null or empty clip name means that action has no clip; every play path checks with
        /// IsNullOrEmpty and skips it.
        /// </summary>
        [SerializeField] private string _clipIdle;
        [SerializeField] private string _clipRun;
        [SerializeField] private string _clipAttack;
        [SerializeField] private string _clipSpell;
        [SerializeField] private string _clipBurrow;
        [SerializeField] private string _clipStun;
        [SerializeField] private string _clipDeath;
        /// <summary>
        /// The movement speed at which the run clip plays at speed 1; SyncState divides by it.
        /// </summary>
        [SerializeField] private float _refRunSpeed = 4.6f;

        /// <summary>
        /// Until this Time.time, SyncState lets the current one-shot play; PlayOneShot sets it, and
        /// PlayDeath sets it to float.MaxValue.
        /// </summary>
        private float _actionLockUntil;
        /// <summary>
        /// The loop last started by PlayLoop, and the clip that tier 1 advances by hand; one-shots
        /// clear it so the next PlayLoop always crossfades.
        /// </summary>
        private string _currentLoop = "";
        private int _lodTier;
        private bool _isDead;

        /// <summary>Accumulated delta time for throttled sampling.</summary>
        private float _lodAccumDt;
        /// <summary>
        /// Whether SyncState may act this frame; only SetLodTier writes it.
        /// </summary>
        private bool _lodTickThisFrame = true;

        public string ClipIdle => _clipIdle;
        public string ClipRun => _clipRun;
        public string ClipAttack => _clipAttack;
        public string ClipSpell => _clipSpell;
        public string ClipBurrow => _clipBurrow;
        public string ClipDeath => _clipDeath;

        public void ConfigureBakedClips(
            Animation anim,
            string idle,
            string run,
            string attack,
            string spell,
            string burrow,
            string stun,
            string death,
            float refRunSpeed)
        {
            _anim = anim;
            _clipIdle = idle;
            _clipRun = run;
            _clipAttack = attack;
            _clipSpell = spell;
            _clipBurrow = burrow;
            _clipStun = stun;
            _clipDeath = death;
            // Clamped to at least 1, so the division in SyncState never uses zero or a tiny
            // divisor.
            _refRunSpeed = Mathf.Max(1f, refRunSpeed);

            if (_anim != null)
            {
                // Nothing plays until the driver picks a clip.
                _anim.playAutomatically = false;
                // Unity stops advancing the animation while its renderers are not visible.
                _anim.cullingType = AnimationCullingType.BasedOnRenderers;
                SetWrap(_clipIdle, WrapMode.Loop);
                SetWrap(_clipRun, WrapMode.Loop);
                SetWrap(_clipBurrow, WrapMode.Loop);
                SetWrap(_clipStun, WrapMode.Loop);
                SetWrap(_clipAttack, WrapMode.Once);
                SetWrap(_clipSpell, WrapMode.Once);
                // ClampForever holds the last pose of the death clip.
                SetWrap(_clipDeath, WrapMode.ClampForever);
            }
        }

        private void SetWrap(string clip, WrapMode mode)
        {
            if (_anim == null || string.IsNullOrEmpty(clip)) return;
            // The indexer gives null for a clip name the component does not contain.
            AnimationState st = _anim[clip];
            if (st != null) st.wrapMode = mode;
        }

        /// <summary>Re-resolve Animation after pool reuse.</summary>
        public void ResetForPool()
        {
            _isDead = false;
            // Clearing this makes PlayLoop crossfade to idle even if idle was the last loop
            // played.
            _currentLoop = "";
            _actionLockUntil = 0f;
            _lodTier = 0;
            _lodAccumDt = 0f;
            if (_anim == null)
                _anim = GetComponentInChildren<Animation>(true);
            if (_anim != null)
            {
                // Re-enabled because SetLodTier at tier 1 or 2 may have left it disabled.
                _anim.enabled = true;
                PlayLoop(_clipIdle, 0.05f, 1f);
            }
        }

        /// <summary>
        /// Three-tier LOD for the Animation component:
        ///   0 (Full)     : every frame (enabled = true)
        ///   1 (Throttled): 1-in-3 frames, call Animation.Sample() explicitly
        ///   2 (Proxy)    : disabled
        /// </summary>
        public void SetLodTier(int tier, int agentId)
        {
            if (_anim == null) return;
            // Stored so that SyncState and PlaySpellTrigger can gate on it.
            _lodTier = tier;

            if (tier >= 2)
            {
                _lodTickThisFrame = false;
                if (_anim.enabled) _anim.enabled = false;
                return;
            }

            if (tier == 0)
            {
                _lodTickThisFrame = true;
                if (!_anim.enabled) _anim.enabled = true;
                _lodAccumDt = 0f;
                return;
            }

            // At tier 1 the component is disabled so Unity does not advance it; frame time builds
            // up in _lodAccumDt and is applied in one step.
            if (_anim.enabled) _anim.enabled = false;
            _lodAccumDt += Time.deltaTime;
            // For agentId 7, frame 100 gives 107 % 3 = 2 and skips, and frame 101 gives 108 % 3 =
            // 0 and ticks. The id offset spreads agents over the three frames.
            _lodTickThisFrame = ((Time.frameCount + agentId) % 3) == 0;

            if (_lodTickThisFrame)
            {
                if (!string.IsNullOrEmpty(_currentLoop) && _anim[_currentLoop] != null)
                {
                    AnimationState st = _anim[_currentLoop];
                    st.enabled = true;
                    st.weight = 1f;
                    // Adds all the time since the last tick, scaled by clip speed, so the pace
                    // matches tier 0. For example, three frames of 0.016 at speed 1.25 add 0.06.
                    st.time += _lodAccumDt * st.speed;
                    // Sample applies the pose even though the component is disabled.
                    _anim.Sample();
                }
                // Cleared even when there is no loop clip, so accumulated time never carries past
                // a tick.
                _lodAccumDt = 0f;
            }
        }

        public void SyncState(EnemySimAgent agent)
        {
            // Dead or proxy enemies change nothing here, so the death clip is never replaced.
            if (_isDead || _anim == null || _lodTier >= 2) return;

            // At tier 1, state changes happen only on the frames that are sampled.
            if (_lodTier == 1 && !_lodTickThisFrame)
                return;

            // The first matching case wins: stun, then burrow, then emerge or charge release, then
            // the action lock, then windup, run and idle.
            if (agent.StunRemaining > 0f && !string.IsNullOrEmpty(_clipStun))
            {
                PlayLoop(_clipStun, 0.08f, 1f);
                return;
            }

            if (agent.IsBurrowed && !string.IsNullOrEmpty(_clipBurrow))
            {
                PlayLoop(_clipBurrow, 0.08f, 1.25f);
                return;
            }

            // These two states ignore the action lock and play the spell clip, or the attack clip,
            // as a loop rather than a one-shot.
            if (agent.ActionState == EnemyActionState.Emerging
                || agent.ActionState == EnemyActionState.ChargeRelease)
            {
                string clip = !string.IsNullOrEmpty(_clipSpell) ? _clipSpell : _clipAttack;
                if (!string.IsNullOrEmpty(clip))
                    PlayLoop(clip, 0.08f, 1f);
                return;
            }

            // A running one-shot keeps playing until its lock ends; only the checks above can
            // interrupt it.
            if (Time.time < _actionLockUntil)
                return;

            if (agent.WindupRemaining > 0f)
            {
                string clip = !string.IsNullOrEmpty(_clipAttack) ? _clipAttack : _clipSpell;
                // The lock is windup + 0.15, clamped to the range 0.22 to 0.65. For example,
                // windup 0.3 gives 0.45 and windup 0.01 gives 0.22.
                if (!string.IsNullOrEmpty(clip))
                    PlayOneShot(clip, 0.06f, 1.15f, Mathf.Clamp(agent.WindupRemaining + 0.15f, 0.22f, 0.65f));
                return;
            }

            // Speeds at or below 0.35 count as standing.
            if (agent.MoveSpeedCurrent > 0.35f && !string.IsNullOrEmpty(_clipRun))
            {
                // With a reference of 4.6, speed 2.3 gives 0.5, clamped up to 0.6, and speed 9.2
                // gives 2, clamped down to 1.65.
                float spd = Mathf.Clamp(agent.MoveSpeedCurrent / _refRunSpeed, 0.6f, 1.65f);
                PlayLoop(_clipRun, 0.12f, spd);
                return;
            }

            PlayLoop(_clipIdle, 0.14f, 1f);
        }

        /// <summary>Blocker cast / contact pulse — one-shot attack feedback.</summary>
        public void PlaySpellTrigger(float lockDuration = 0.45f)
        {
            // Uses the same gates as SyncState but not the tier 1 tick check, so it also fires on
            // frames that are not sampled.
            if (_isDead || _anim == null || _lodTier >= 2) return;
            string clip = !string.IsNullOrEmpty(_clipSpell) ? _clipSpell : _clipAttack;
            if (!string.IsNullOrEmpty(clip))
                PlayOneShot(clip, 0.06f, 1.15f, lockDuration);
        }

        public void PlayDeath()
        {
            _isDead = true;
            // Together with _isDead, this stops every later SyncState and PlaySpellTrigger from
            // replacing the death clip.
            _actionLockUntil = float.MaxValue;
            if (_anim == null) return;
            // Re-enabled because tier 1 or 2 may have disabled it, so distant enemies still play
            // their death.
            _anim.enabled = true;
            if (!string.IsNullOrEmpty(_clipDeath) && _anim[_clipDeath] != null)
            {
                var st = _anim[_clipDeath];
                st.wrapMode = WrapMode.ClampForever;
                st.time = 0f;
                st.speed = 1.15f;
                // StopAll ends the other states, so the death pose is not blended with them.
                _anim.CrossFade(_clipDeath, 0.06f, PlayMode.StopAll);
            }
        }

        private void PlayLoop(string clipName, float fade, float speed)
        {
            if (string.IsNullOrEmpty(clipName) || _anim == null) return;
            AnimationState st = _anim[clipName];
            if (st == null) return;
            // Wrap mode and speed are set on every call, so run speed changes take effect without
            // restarting the clip.
            st.wrapMode = WrapMode.Loop;
            st.speed = speed;
            // Crossfades only when the clip changes or nothing is playing, for example after a
            // one-shot ends; otherwise a repeated call would restart the loop each frame.
            if (_currentLoop != clipName || !_anim.isPlaying)
            {
                _currentLoop = clipName;
                _anim.CrossFade(clipName, fade);
            }
        }

        private void PlayOneShot(string clipName, float fade, float speed, float lockSec)
        {
            if (string.IsNullOrEmpty(clipName) || _anim == null) return;
            AnimationState st = _anim[clipName];
            if (st == null) return;
            // Clearing this makes the next PlayLoop restart even the same loop.
            _currentLoop = "";
            st.wrapMode = WrapMode.Once;
            st.speed = speed;
            // Rewinding replays the clip from its start even if the same clip is already playing.
            st.time = 0f;
            _anim.CrossFade(clipName, fade, PlayMode.StopAll);
            _actionLockUntil = Time.time + lockSec;
        }
    }
}

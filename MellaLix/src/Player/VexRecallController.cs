/*
 * Runs Vex's Recall as a three-state machine: Idle, then Channeling for a skin-configured
 * duration, then Winddown, then back to Idle. Handlers on the combat controller's input router and
 * logic, and on skin rebinds, toggle, start or cancel the channel. Update passes frame time to
 * TickRecall, which advances the timer, cancels on movement, basic attacks or blocking combat
 * states, and calls CompleteRecallNow when time runs out. A ground seal, beam column and spark
 * emitter are built once, shown while channeling and driven from channel progress each tick. A
 * showcase path poses the same animation and effects at a fixed progress and holds them there,
 * because Update skips preview state.
 */
using UnityEngine;
using MellaLix.Core;
using MellaLix.Core.Skins;
using MellaLix.VFX;
using MellaLix.Audio;

namespace MellaLix.Player
{
    /// <summary>
    /// VexRecallController — core runtime handler for Vex's universal Recall ability (T key).
    /// Uses VexAnimationDriver clip playback and procedural VFX (orbit sparks, void seal, beam column).
    /// </summary>
    [DisallowMultipleComponent]
    public class VexRecallController : MonoBehaviour
    {
        /// <summary>
        /// Supplies the input router, combat logic and time controller that the handlers subscribe
        /// to and that CanStartRecall and TickRecall poll; when it is null, none of those checks
        /// run.
        /// </summary>
        private VexCombatController _combat;
        /// <summary>
        /// Plays the recall and winddown clips and shows or hides the recall prop; every call on it
        /// is guarded, so recall also runs without animation.
        /// </summary>
        private VexAnimationDriver _anim;
        /// <summary>
        /// Source of the bound skin that ResolveCurrentTheme reads, and of the OnSkinBound event
        /// that cancels an active recall.
        /// </summary>
        private VexSkinBinding _skinBinding;
        /// <summary>
        /// Used only in CompleteRecallNow for the shockwave and impact burst; when it is null,
        /// completion spawns neither.
        /// </summary>
        private VfxPoolManager _vfxPool;

        /// <summary>
        /// Leaves Idle only through TryStartRecall or SetPreviewStateForShowcase, goes from
        /// Channeling to Winddown only in CompleteRecallNow, and returns to Idle through
        /// CancelRecall or the end of winddown in TickRecall.
        /// </summary>
        private RecallState _state = RecallState.Idle;
        /// <summary>
        /// Recall settings copied from the theme at each start; the VFX, audio and completion
        /// effects read from here instead of the live theme.
        /// </summary>
        private MellaLix.Core.Skins.SkinRecallVfxConfig _activeConfig;
        /// <summary>
        /// Starts at 4 seconds; TryStartRecall and the showcase path overwrite it, and
        /// ChannelNormalized divides by it.
        /// </summary>
        private float _channelDuration = 4f;
        /// <summary>
        /// Seconds channeled so far; TickRecall adds frame time to it and completes the recall once
        /// it reaches _channelDuration.
        /// </summary>
        private float _channelElapsed;
        /// <summary>
        /// Counts down during Winddown; when it reaches zero, TickRecall returns the state to Idle.
        /// </summary>
        private float _winddownRemaining;

        // ── Procedural VFX fields ───────────────────────────────────────────
        private float _sparkEmitAccum;
        /// <summary>
        /// Grows by one with every live spark; it sets both the spiral angle and the alternating or
        /// confetti colour choice.
        /// </summary>
        private int _sparkCounter;
        /// <summary>
        /// Parent of every recall visual, created under this transform so the effects follow the
        /// player; inactive except while channeling.
        /// </summary>
        private GameObject _vfxRoot;
        private Transform _sealTransform;
        private Renderer _sealRenderer;
        private Transform _beamTransform;
        private Renderer _beamRenderer;
        private ParticleSystem _sparkPs;

        /// <summary>
        /// Live instance of a skin-supplied VFX prefab, parented under _vfxRoot.
        /// </summary>
        private GameObject _customPrefabInstance;
        /// <summary>
        /// The prefab that _customPrefabInstance was created from; SyncCustomRecallPrefab compares
        /// against it to decide whether to reuse or rebuild the instance.
        /// </summary>
        private GameObject _customPrefabSource;

        // meshes and materials — dispose-safe
        private Material _sealMat;
        /// <summary>
        /// True when the seal material got the custom void-ground shader; this decides whether
        /// UpdateRecallVfxVisuals writes the full shader property set or only a base colour.
        /// </summary>
        private bool _sealIsVoidShader;
        private Material _beamMat;
        /// <summary>
        /// Same role as _sealIsVoidShader, for the beam material and its aura ribbon shader.
        /// </summary>
        private bool _beamIsAuraShader;
        private Mesh _beamMesh;
        private Texture2D _sparkTex;
        /// <summary>
        /// Set through the out parameter of LoadTextureOrFallback; OnDestroy destroys _sparkTex
        /// only when this flag is set.
        /// </summary>
        private bool _ownsSparkTex;
        private Material _sparkMat;

        // reused property blocks for the seal and beam renderers
        private MaterialPropertyBlock _sealMpb;
        /// <summary>
        /// Allocated once in EnsureRecallVfxRoot together with _sealMpb, then cleared and refilled
        /// every visual update so no per-frame allocation happens.
        /// </summary>
        private MaterialPropertyBlock _beamMpb;

        /// <summary>
        /// Lets EnsureInitialized wire the component lazily when no outside caller ran Initialize
        /// first.
        /// </summary>
        private bool _initialized;
        /// <summary>
        /// While true, Update stops ticking, so the showcase pose and frozen sparks stay where
        /// SetPreviewStateForShowcase put them.
        /// </summary>
        private bool _showcasePreview;

        // Resolved at bind time so material-sync during recall stay on-theme
        private MellaLix.VFX.SkinVfxThemeSnapshot _activeTheme
            = MellaLix.VFX.SkinVfxThemeSnapshot.CreateVanillaDefault(0);

        /// <summary>Current state of the recall state machine (Idle, Channeling, Winddown).</summary>
        public RecallState State => _state;

        /// <summary>True when the recall channeling state is active.</summary>
        public bool IsRecalling => _state == RecallState.Channeling;

        /// <summary>True when recall is channeling or in winddown.</summary>
        public bool IsActive => _state != RecallState.Idle;

        /// <summary>Time spent channeling the recall (in seconds).</summary>
        public float ChannelElapsed => _channelElapsed;

        /// <summary>Target duration of the recall channel (in seconds).</summary>
        public float ChannelDuration => _channelDuration;

        /// <summary>Channel progress normalized between 0 and 1.</summary>
        public float ChannelNormalized => _channelDuration > 0.01f ? Mathf.Clamp01(_channelElapsed / _channelDuration) : 0f;

        /// <summary>True when the recall prop is shown by the animation driver.</summary>
        public bool IsRecallPropCurrentlyShown => _anim != null && _anim.IsRecallPropActive;

        /// <summary>Transform root hierarchy parent holding the recall charge ground seal, beam, and sparks.</summary>
        public GameObject RecallVfxRoot => _vfxRoot;

        /// <summary>The current active recall configuration of the skin.</summary>
        public MellaLix.Core.Skins.SkinRecallVfxConfig ActiveRecallConfig => _activeConfig;

        /// <summary>Raised when a recall successfully initiates.</summary>
        public event System.Action<MellaLix.Core.Skins.SkinRecallVfxConfig> OnRecallStarted;

        /// <summary>Raised when the full recall completes and transitions to winddown.</summary>
        public event System.Action<MellaLix.Core.Skins.SkinRecallVfxConfig> OnRecallCompleted;

        /// <summary>Raised when recall is cancelled before completion.</summary>
        public event System.Action<string> OnRecallCancelled;

        /// <summary>
        /// Initializes the recall controller with bound dependencies.
        /// </summary>
        /// <param name="combat">Vex combat controller reference (optional, falls back to GetComponent).</param>
        /// <param name="anim">Vex animation driver reference (optional, falls back to GetComponent).</param>
        /// <param name="skinBinding">Vex skin binding reference (optional, falls back to GetComponent).</param>
        /// <param name="vfxPool">Generic VFX pool manager used for tactile flash rings and gush particles.</param>
        public void Initialize(VexCombatController combat, VexAnimationDriver anim, VexSkinBinding skinBinding, VfxPoolManager vfxPool = null)
        {
            // Removes handlers from the previous dependencies first, so calling Initialize again
            // does not leave duplicate subscriptions on the old or the new objects.
            UnsubscribeEvents();

            // An explicit argument wins; otherwise the component is looked up on this GameObject.
            _combat = combat != null ? combat : GetComponent<VexCombatController>();
            _anim = anim != null ? anim : GetComponent<VexAnimationDriver>();
            _skinBinding = skinBinding != null ? skinBinding : GetComponent<VexSkinBinding>();

            // A null pool leaves the current one in place, so a pool set earlier through
            // SetVfxPool survives re-initialisation.
            if (vfxPool != null)
            {
                _vfxPool = vfxPool;
            }

            SubscribeEvents();
            // Only a starting theme; TryStartRecall and the showcase path resolve the theme again
            // from the skin binding at each start.
            _activeTheme = MellaLix.VFX.SkinVfxThemeRuntime.ActiveVexTheme;
            _initialized = true;
        }

        /// <summary>Assigns the shared VFX pool.</summary>
        public void SetVfxPool(VfxPoolManager vfxPool)
        {
            // May be called before or after Initialize; a later Initialize call with a null pool
            // keeps this value.
            _vfxPool = vfxPool;
        }

        /// <summary>
        /// Applies a skin VFX theme; cancels an active recall when the skin changes.
        /// </summary>
        public void ApplySkinVfxTheme(SkinVfxThemeSnapshot theme)
        {
            // Skin ids are compared ignoring case, so re-applying the same skin with a different
            // theme payload never interrupts a recall in progress.
            bool changed = !string.Equals(_activeTheme.SkinId, theme.SkinId, System.StringComparison.OrdinalIgnoreCase);
            _activeTheme = theme;
            if (changed && _state != RecallState.Idle)
            {
                // Cancels only when the skin id really changed and recall is channeling or winding
                // down.
                CancelRecall("skin_changed");
            }
        }

        private void EnsureInitialized()
        {
            if (!_initialized)
            {
                // Forwards the current pool so a pool assigned through SetVfxPool before the first
                // use is not lost.
                Initialize(GetComponent<VexCombatController>(), GetComponent<VexAnimationDriver>(), GetComponent<VexSkinBinding>(), _vfxPool);
            }
        }

        private void SubscribeEvents()
        {
            // Each group is subscribed only when its source exists; UnsubscribeEvents mirrors
            // these same checks so removal matches what was added.
            if (_combat != null && _combat.InputRouter != null)
            {
                // The recall key toggles; dash and spell presses cancel an active recall.
                _combat.InputRouter.OnRecallPressed += HandleRecallInputPressed;
                _combat.InputRouter.OnDashPressed += HandleCombatActionInterrupt;
                _combat.InputRouter.OnSpellPressed += HandleSpellInterrupt;
            }

            if (_combat != null && _combat.Logic != null)
            {
                // Damage, crowd control and death each cancel through their own handler, and each
                // handler passes its own reason string.
                _combat.Logic.OnPlayerDamaged += HandleDamageInterrupt;
                _combat.Logic.OnPlayerCrowdControlled += HandleCcInterrupt;
                _combat.Logic.OnPlayerDied += HandleDeathInterrupt;
            }

            if (_skinBinding != null)
            {
                _skinBinding.OnSkinBound += HandleSkinBound;
            }
        }

        /// <summary>
        /// Must run against the same _combat and _skinBinding references that were subscribed,
        /// which is why Initialize calls it before reassigning them.
        /// </summary>
        private void UnsubscribeEvents()
        {
            if (_combat != null && _combat.InputRouter != null)
            {
                _combat.InputRouter.OnRecallPressed -= HandleRecallInputPressed;
                _combat.InputRouter.OnDashPressed -= HandleCombatActionInterrupt;
                _combat.InputRouter.OnSpellPressed -= HandleSpellInterrupt;
            }

            if (_combat != null && _combat.Logic != null)
            {
                _combat.Logic.OnPlayerDamaged -= HandleDamageInterrupt;
                _combat.Logic.OnPlayerCrowdControlled -= HandleCcInterrupt;
                _combat.Logic.OnPlayerDied -= HandleDeathInterrupt;
            }

            if (_skinBinding != null)
            {
                _skinBinding.OnSkinBound -= HandleSkinBound;
            }
        }

        // ── Input & Interrupt Handlers ───────────────────────────────────────

        private void HandleRecallInputPressed()
        {
            // Do not allow toggling if paused
            if (_combat != null && _combat.TimeController != null && _combat.TimeController.IsPaused)
            {
                // While paused, the recall key does nothing, neither starting nor cancelling.
                return;
            }

            if (_state == RecallState.Channeling)
            {
                // A second press while channeling cancels. During Winddown the press falls through
                // to TryStartRecall, which raises a "restart" cancel first if starting is allowed.
                CancelRecall("toggled_off");
                return;
            }

            // The bool result is discarded; a blocked start leaves the state unchanged.
            TryStartRecall();
        }

        private void HandleCombatActionInterrupt()
        {
            if (_state != RecallState.Idle)
            {
                // Unlike the recall key, interrupts also cancel during Winddown, ending the
                // winddown clip early.
                CancelRecall("dash");
            }
        }

        private void HandleSpellInterrupt(int slot, Vector2 aimOffset)
        {
            if (_state != RecallState.Idle)
            {
                CancelRecall("spell");
            }
        }

        private void HandleDamageInterrupt(float dmg)
        {
            // Hits of 0.01 or less are ignored, so a zero-damage notification does not interrupt
            // the channel.
            if (_state != RecallState.Idle && dmg > 0.01f)
            {
                CancelRecall("damage");
            }
        }

        private void HandleCcInterrupt(PlayerCcKind ccKind, float duration)
        {
            if (_state != RecallState.Idle)
            {
                CancelRecall("cc");
            }
        }

        private void HandleDeathInterrupt()
        {
            if (_state != RecallState.Idle)
            {
                CancelRecall("death");
            }
        }

        private void HandleSkinBound(MellaLix.Core.Skins.ResolvedCharacterSkin resolved)
        {
            // Cancels before the prop is hidden, so the cancel reason reaches listeners as
            // "skin_changed".
            if (_state != RecallState.Idle)
            {
                CancelRecall("skin_changed");
            }

            if (_anim != null)
            {
                // Hides the prop even when recall was idle, so a prop from the previous skin never
                // stays visible.
                _anim.SetRecallPropActive(false, null);
            }
        }

        // ── Recall Lifecycle ────────────────────────────────────────────────

        /// <summary>
        /// Checks if player can begin recall (not stunned, dead, etc.)
        /// </summary>
        public bool CanStartRecall()
        {
            // Called first so that the combat references below are resolved even if nobody
            // initialised the component.
            EnsureInitialized();

            if (_combat != null && _combat.Logic != null)
            {
                VexCombatLogic logic = _combat.Logic;
                // The same blocking conditions are checked every tick in TickRecall, so a recall
                // that starts can be cancelled later by any of them.
                if (logic.IsDead || logic.IsDashing || logic.IsRDiving || logic.IsBlastLeaping || logic.IsHardCrowdControlled || logic.IsInWindup)
                {
                    return false;
                }
            }

            if (_combat != null && _combat.InputRouter != null)
            {
                Vector2 move = _combat.InputRouter.MoveInput;
                // Movement input above a squared magnitude of 0.01 (a stick deflection of 0.1), or
                // any basic attack input, blocks starting; TickRecall uses the same test to
                // cancel.
                if (move.sqrMagnitude > 0.01f || _combat.InputRouter.BasicHeld || _combat.InputRouter.BasicPressedThisFrame)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Starts recall using the active skin's recall configuration.
        /// </summary>
        /// <param name="overrideDurationSeconds">If greater than 0.05, overrides skin's RecallDurationSeconds.</param>
        public bool TryStartRecall(float overrideDurationSeconds = -1f)
        {
            EnsureInitialized();

            // A blocked start returns false before any state changes, so an active recall keeps
            // running when restarting is not allowed.
            if (!CanStartRecall())
            {
                return false;
            }

            if (_state != RecallState.Idle)
            {
                // Restarting from Channeling or Winddown goes through a full cancel, which raises
                // OnRecallCancelled with "restart" before the new start.
                CancelRecall("restart");
            }

            // The theme is re-resolved at every start, so the effects use the skin that is bound
            // now rather than the one seen in Initialize.
            _activeTheme = ResolveCurrentTheme();
            _activeConfig = _activeTheme.Recall;
            float duration = overrideDurationSeconds > 0.05f
                ? overrideDurationSeconds
                : (_activeConfig.RecallDurationSeconds > 0.05f ? _activeConfig.RecallDurationSeconds : 4.0f);

            // Duration choice, traced: an override of 6 gives 6; an override of -1 with a skin
            // value of 3 gives 3; with a skin value of 0 it falls back to 4 seconds. The same
            // value is passed to the clip so it spans the channel.
            if (_anim != null)
            {
                _anim.PlayRecall(_activeConfig.RecallClipName, 0f, true, duration);
            }

            _channelDuration = duration;
            _channelElapsed = 0f;
            _winddownRemaining = 0f;
            _sparkEmitAccum = 0f;

            // The state becomes Channeling before any VFX call, because UpdateRecallVfxVisuals and
            // TickRecall both read state-driven progress.
            _state = RecallState.Channeling;

            if (_anim != null)
            {
                // Assign recall prop dynamically from the skin config
                if (_activeConfig.UsesRecallProp && _activeConfig.RecallPropMaterial != null)
                {
                    // The prop is shown only when the skin both enables it and provides a
                    // material; otherwise any leftover prop is hidden.
                    _anim.SetRecallPropActive(true, _activeConfig.RecallPropMaterial);
                }
                else
                {
                    _anim.SetRecallPropActive(false, null);
                }
            }

            // Ensure VFX root hierarchy is instantiated & activate
            EnsureRecallVfxRoot();
            // Builds the hierarchy on first use, then shows it at progress 0 with leftover sparks
            // cleared.
            ActivateRecallVfx(0f);

            // Play Audio
            AudioManager.Instance?.StartRecallAudio(_activeConfig.RecallAudioSfxKey, 1f);
            AudioManager.Instance?.TryPlayVexVoice(VexVoiceEvent.Recall);

            OnRecallStarted?.Invoke(_activeConfig);
            return true;
        }

        /// <summary>
        /// Cancels an active recall channel or winddown.
        /// </summary>
        public void CancelRecall(string reason = "cancelled")
        {
            // Every reset below runs even when already idle, but the animation stop and the
            // cancelled event only happen when recall was active.
            bool wasActive = _state != RecallState.Idle;
            _state = RecallState.Idle;
            // Clearing the preview flag lets Update tick again for the next real recall.
            _showcasePreview = false;
            _channelElapsed = 0f;
            _winddownRemaining = 0f;
            _sparkEmitAccum = 0f;

            if (_anim != null)
            {
                _anim.SetRecallPropActive(false, null);
                if (wasActive)
                {
                    _anim.StopRecallAnimation();
                }
            }

            // VFX and recall audio are always torn down, so CancelRecall also serves as a cleanup
            // call from OnDisable and the showcase end.
            DeactivateRecallVfx();
            AudioManager.Instance?.StopRecallAudio();

            if (wasActive)
            {
                // A null reason is reported as "cancelled".
                OnRecallCancelled?.Invoke(reason ?? "cancelled");
            }
        }

        /// <summary>
        /// Completes Recall immediately transitions to winddown clip.
        /// Spawns dual-ring shockwave and upward overcharge particle gush!
        /// </summary>
        public bool CompleteRecallNow()
        {
            // Only a channeling recall completes; calls during Winddown or Idle return false and
            // change nothing.
            if (_state != RecallState.Channeling)
            {
                return false;
            }

            if (_anim != null)
            {
                _anim.SetRecallPropActive(false, null);
            }

            // The channel visuals are hidden before the winddown starts; only the pooled burst
            // below marks completion.
            DeactivateRecallVfx();
            AudioManager.Instance?.PlayRecallCompleteAudio("sfx_recall_complete", 0.92f);

            float winddownDuration = _anim != null 
                ? _anim.PlayRecallWinddown(_activeConfig.RecallWinddownClipName) 
                : 0f;

            // Winddown length, traced: a clip reporting 0.8 seconds gives 0.8; with no clip or
            // animator, a skin value of 0.5 gives 0.5; with neither, 0.4 seconds.
            if (winddownDuration <= 0.01f)
            {
                winddownDuration = _activeConfig.WinddownDurationSeconds > 0.01f 
                    ? _activeConfig.WinddownDurationSeconds 
                    : 0.4f;
            }

            _winddownRemaining = winddownDuration;
            _state = RecallState.Winddown;
            _showcasePreview = false;

            // Both bursts are placed in world space at the player's position at completion, so
            // they stay put if the player moves during winddown.
            if (_vfxPool != null)
            {
                // Dual-ring shockwave expansion
                _vfxPool.SpawnDualShockwave(
                    transform.position + Vector3.up * 0.14f,
                    3.1f,
                    _activeConfig.RingSecondaryColor);

                // Upward overcharge particle gush / Shockwave visual
                _vfxPool.PlayInkImpact(
                    transform.position + Vector3.up * 0.85f,
                    Vector3.up,
                    _activeConfig.BeamColor,
                    scale: 1.15f);
            }

            // Fires after the state is already Winddown, so listeners see the recall as finished.
            OnRecallCompleted?.Invoke(_activeConfig);
            return true;
        }

        /// <summary>
        /// JSON-preview-only entry: plays the real recall pose + VFX mid-cycle without tick timers,
        /// combat state machines, or completion side effects.
        /// </summary>
        /// <param name="normalizedProgress">0..1 progress through the configured recall channel.</param>
        public bool SetPreviewStateForShowcase(float normalizedProgress = 0.48f)
        {
            EnsureInitialized();

            if (_state != RecallState.Idle)
            {
                // Any running recall is cancelled with the "showcase_reset" reason before the
                // preview is posed.
                CancelRecall("showcase_reset");
            }

            _activeTheme = ResolveCurrentTheme();
            _activeConfig = _activeTheme.Recall;
            // Out-of-range progress is clamped, so 1.3 poses the end of the channel and -0.2 poses
            // its start.
            float clampedProgress = Mathf.Clamp01(normalizedProgress);
            float duration = _anim != null
                ? _anim.PlayRecall(_activeConfig.RecallClipName, clampedProgress, true)
                : 4.0f;

            // Manually seek time to the desired showcase fraction.
            if (_anim != null)
            {
                // The clip is seeked directly on the legacy Animation component found in children,
                // including inactive ones.
                Animation animComp = _anim.GetComponentInChildren<Animation>(true);
                string resolvedName = _anim.ResolveClipName(_activeConfig.RecallClipName);
                if (animComp != null && !string.IsNullOrEmpty(resolvedName) && animComp[resolvedName] != null)
                {
                    AnimationState state = animComp[resolvedName];
                    // Seek traced: progress 0.48 on a 2.5 second clip sets time to 1.2; the 0.01
                    // floor keeps a zero-length clip from collapsing the seek.
                    state.time = clampedProgress * Mathf.Max(0.01f, state.length);
                    // Zero speed freezes the clip at that time, and Sample applies the pose right
                    // away without waiting for the next animation update.
                    state.speed = 0f;
                    animComp.Sample();
                }
            }

            // A reported clip length of 0.25 seconds or less is replaced with 4 seconds, so with
            // progress 0.48 elapsed becomes 1.92 and ChannelNormalized reports 0.48.
            _channelDuration = duration > 0.25f ? duration : 4.0f;
            _channelElapsed = _channelDuration * clampedProgress;
            _state = RecallState.Channeling;
            // From here Update ignores this component, so the timer, combat polling and completion
            // never run on the preview.
            _showcasePreview = true;

            if (_anim != null)
            {
                if (_activeConfig.UsesRecallProp && _activeConfig.RecallPropMaterial != null)
                {
                    _anim.SetRecallPropActive(true, _activeConfig.RecallPropMaterial);
                }
                else
                {
                    _anim.SetRecallPropActive(false, null);
                }
            }

            EnsureRecallVfxRoot();
            // Poses the seal and beam at the preview progress, then replaces the emitter's
            // particles with a fixed spiral.
            ActivateRecallVfx(clampedProgress);
            EmitShowcaseRecallSparks(clampedProgress);

            return true;
        }

        /// <summary>
        /// Stops JSON preview playback without treating it as a real dash/combat interrupt.
        /// </summary>
        public void StopPreviewAndCleanup()
        {
            // Shares the full cancel cleanup; the "showcase_end" reason lets listeners tell it
            // apart from gameplay cancels.
            CancelRecall("showcase_end");
        }

        /// <summary>
        /// Ticks the recall channel timer, handles completion, and cancellation from combat state conditions.
        /// </summary>
        public void TickRecall(float dt)
        {
            // Zero or negative steps are ignored, so a paused or frozen caller cannot change the
            // timers.
            if (_state == RecallState.Idle || dt <= 0f)
            {
                return;
            }

            // Cancel if player character is moving (WASD direction input) or performing offensive actions
            if (_combat != null)
            {
                if (_combat.Logic != null)
                {
                    // These checks also run during Winddown, so dying or dashing right after
                    // completion cuts the winddown short through a cancel.
                    if (_combat.Logic.IsDead || _combat.Logic.IsDashing || _combat.Logic.IsRDiving || _combat.Logic.IsBlastLeaping || _combat.Logic.IsHardCrowdControlled || _combat.Logic.IsInWindup)
                    {
                        CancelRecall("combat_state");
                        return;
                    }
                }

                if (_combat.InputRouter != null)
                {
                    Vector2 move = _combat.InputRouter.MoveInput;
                    if (move.sqrMagnitude > 0.01f || _combat.InputRouter.BasicHeld || _combat.InputRouter.BasicPressedThisFrame)
                    {
                        // Moving or attacking cancels in both states; a cancel during Winddown
                        // raises OnRecallCancelled after OnRecallCompleted has already fired for
                        // that recall.
                        CancelRecall("player_input");
                        return;
                    }
                }
            }

            if (_state == RecallState.Channeling)
            {
                _channelElapsed += dt;

                // Synchronize procedural VFX and tactile effects flow
                float norm = ChannelNormalized;
                // Visuals update before the completion check, so the last channel frame still
                // emits sparks before CompleteRecallNow hides them.
                UpdateRecallVfxVisuals(norm, dt);

                // Completion happens on the first tick where elapsed reaches duration; any
                // overshoot in that frame is not carried into the winddown.
                if (_channelElapsed >= _channelDuration)
                {
                    CompleteRecallNow();
                }
            }
            else if (_state == RecallState.Winddown)
            {
                _winddownRemaining -= dt;

                if (_winddownRemaining <= 0f)
                {
                    _winddownRemaining = 0f;
                    // The natural end of winddown returns to Idle without raising any event.
                    _state = RecallState.Idle;

                    if (_anim != null)
                    {
                        _anim.StopRecallAnimation();
                    }
                }
            }
        }

        private void Update()
        {
            // Showcase previews are excluded here only; a direct call to TickRecall still advances
            // a preview.
            if (_state == RecallState.Idle || _showcasePreview)
            {
                return;
            }

            // If time control is paused, tactile channels stop too
            if (_combat != null && _combat.TimeController != null && _combat.TimeController.IsPaused)
            {
                // While paused, the channel and winddown timers stand still instead of counting
                // down.
                return;
            }

            // Frame time here is Unity's scaled delta time.
            TickRecall(UnityEngine.Time.deltaTime);
        }

        private MellaLix.VFX.SkinVfxThemeSnapshot ResolveCurrentTheme()
        {
            // With a bound skin, a fresh snapshot is built from its resolved skin and VFX profile;
            // otherwise the global active Vex theme is used.
            if (_skinBinding != null && _skinBinding.IsBound)
            {
                return MellaLix.VFX.SkinVfxThemeRuntime.BuildSnapshot(
                    _skinBinding.ResolvedSkin,
                    _skinBinding.ActiveVfxProfile);
            }

            return MellaLix.VFX.SkinVfxThemeRuntime.ActiveVexTheme;
        }

        // ════════════════════════════════════════════════════════════════════
        // ── Procedural Recall Visual Details (Finisher Spell Quality) ────────
        // ════════════════════════════════════════════════════════════════════

        /// <summary>
        /// Builds the recall VFX root hierarchy once: the ground seal, sky beam column, and orbiting sparks.
        /// </summary>
        private void EnsureRecallVfxRoot()
        {
            // Built once per component; later calls reuse the same objects, materials and property
            // blocks until OnDestroy.
            if (_vfxRoot != null)
            {
                return;
            }

            // The blocks are created here alongside the root, and UpdateRecallVfxVisuals returns
            // early while the root is null, so they always exist when it uses them.
            _sealMpb = new MaterialPropertyBlock();
            _beamMpb = new MaterialPropertyBlock();

            _vfxRoot = new GameObject("VexRecallVfxRoot");
            _vfxRoot.transform.SetParent(transform, false);
            _vfxRoot.transform.localPosition = Vector3.zero;
            _vfxRoot.transform.localRotation = Quaternion.identity;

            // 1. Ground Void Seal / Rune Disc
            _sealMat = VexVfxFactory.CreateMaterial("VFX/Mat_VexVoidGround", "MellaLix/VexVoidGround", "Universal Render Pipeline/Unlit");
            // Checked against the shader the material actually ended up with, so the flag decides
            // which property names are written later.
            _sealIsVoidShader = VexVfxFactory.IsVexShader(_sealMat, "MellaLix/VexVoidGround");

            GameObject sealObj = GameObject.CreatePrimitive(PrimitiveType.Quad);
            sealObj.name = "RecallGroundSeal";
            Collider sealColl;
            // The quad's default collider is removed so the seal never blocks movement or
            // raycasts; DestroyImmediate is used outside play mode, where Destroy is not allowed.
            if (sealObj.TryGetComponent<Collider>(out sealColl))
            {
                if (Application.isPlaying) UnityEngine.Object.Destroy(sealColl);
                else UnityEngine.Object.DestroyImmediate(sealColl);
            }
            sealObj.transform.SetParent(_vfxRoot.transform, false);
            // Rotating 90 degrees on X lays the quad flat, and the small lift keeps it just above
            // ground level.
            sealObj.transform.localPosition = new Vector3(0f, 0.032f, 0f);
            sealObj.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            sealObj.transform.localScale = new Vector3(3.15f, 3.15f, 1f);

            _sealRenderer = sealObj.GetComponent<Renderer>();
            _sealRenderer.sharedMaterial = _sealMat;
            _sealRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _sealRenderer.receiveShadows = false;
            _sealTransform = sealObj.transform;

            // 2. Soaring Sky Beam Column
            _beamMat = VexVfxFactory.CreateMaterial("VFX/Mat_AuraVolumetricRibbon", "MellaLix/AuraVolumetricRibbon", "Universal Render Pipeline/Unlit");
            _beamIsAuraShader = VexVfxFactory.IsVexShader(_beamMat, "MellaLix/AuraVolumetricRibbon");

            // The beam uses a generated ribbon mesh, owned by this component and destroyed in
            // OnDestroy.
            _beamMesh = VexVfxFactory.BuildAuraRibbonMesh(baseRadius: 0.92f, topRadius: 1.06f, height: 2.75f, rings: 18, horizontalSegments: 2, meshName: "ProcVexRecallBeam");
            
            GameObject beamObj = new GameObject("RecallBeamColumn");
            beamObj.transform.SetParent(_vfxRoot.transform, false);
            beamObj.transform.localPosition = new Vector3(0f, 0.05f, 0f);
            beamObj.transform.localRotation = Quaternion.identity;
            beamObj.transform.localScale = new Vector3(1.15f, 1f, 1.15f);

            MeshFilter beamFilter = beamObj.AddComponent<MeshFilter>();
            beamFilter.sharedMesh = _beamMesh;

            MeshRenderer beamRend = beamObj.AddComponent<MeshRenderer>();
            beamRend.sharedMaterial = _beamMat;
            beamRend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            beamRend.receiveShadows = false;
            beamRend.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            beamRend.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            _beamRenderer = beamRend;
            _beamTransform = beamObj.transform;

            // 3. Orbit Sparks (Confetti / Dynamic Palette spirals)
            _sparkTex = VexVfxFactory.LoadTextureOrFallback("VFX/Textures/Tex_VfxCombatSparkNeedle", () => VexVfxFactory.BuildGlowTexture(64), out _ownsSparkTex);
            // The tint channels above 1 brighten the additive sparks beyond the texture's own
            // values.
            _sparkMat = VexVfxFactory.CreateParticleMaterial(_sparkTex, additive: true, tint: new Color(2.1f, 2.1f, 2.1f, 1f), renderQueue: 3015);

            _sparkPs = VexVfxFactory.CreateEmitter(_vfxRoot.transform, "RecallOrbitSparks", _sparkMat, stretched: false,
                maxParticles: 96, startSize: 1f, startLifetime: 0.15f, gravity: 0f, speed: 0.4f);

            var main = _sparkPs.main;
            // Local simulation space makes the sparks move with the player rather than trailing
            // behind.
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            // These overrides replace the lifetime and size passed to CreateEmitter; the
            // individual emissions set their own values anyway.
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.65f, 1.15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.11f, 0.22f);

            var rend = _sparkPs.GetComponent<ParticleSystemRenderer>();
            if (rend != null)
            {
                rend.renderMode = ParticleSystemRenderMode.Billboard;
                rend.velocityScale = 0f;
                rend.lengthScale = 1f;
            }
            // Started before the root is deactivated, so the emitter is ready once
            // ActivateRecallVfx shows the root.
            _sparkPs.Play();

            _vfxRoot.SetActive(false);
        }

        /// <summary>
        /// Enables the root node and custom skin prefab, resetting positional and particle loop states.
        /// </summary>
        private void ActivateRecallVfx(float normalizedProgress)
        {
            // Without a built root there is nothing to show; callers run EnsureRecallVfxRoot
            // first.
            if (_vfxRoot == null)
            {
                return;
            }

            // The custom prefab is synced before the root is activated, so a swapped prefab never
            // shows the old instance for a frame.
            SyncCustomRecallPrefab(_activeConfig.RecallVfxPrefab);

            _vfxRoot.SetActive(true);

            if (_sparkPs != null)
            {
                // Clearing before Play drops particles left from an earlier recall.
                _sparkPs.Clear(true);
                _sparkPs.Play();
            }

            // A zero dt applies seal and beam values for this progress without emitting sparks.
            UpdateRecallVfxVisuals(normalizedProgress, 0f);
        }

        /// <summary>
        /// Instantiates custom skin-owned recall VFX prefab on demand.
        /// </summary>
        private void SyncCustomRecallPrefab(GameObject desiredPrefab)
        {
            // Same prefab as last time: the existing instance is reactivated, since
            // DeactivateRecallVfx only disables it.
            if (_customPrefabSource == desiredPrefab)
            {
                if (_customPrefabInstance != null)
                {
                    _customPrefabInstance.SetActive(true);
                }
                return;
            }

            // Unload current custom instance if changing source prefabs
            if (_customPrefabInstance != null)
            {
                // Destroy is deferred in play mode; DestroyImmediate is used in edit mode, where
                // Destroy is not allowed.
                if (Application.isPlaying)
                    UnityEngine.Object.Destroy(_customPrefabInstance);
                else
                    UnityEngine.Object.DestroyImmediate(_customPrefabInstance);
                _customPrefabInstance = null;
            }

            // Recorded even when null, so a skin without a custom prefab skips instantiation until
            // a skin with one is bound.
            _customPrefabSource = desiredPrefab;

            if (desiredPrefab != null && _vfxRoot != null)
            {
                _customPrefabInstance = UnityEngine.Object.Instantiate(desiredPrefab, _vfxRoot.transform, false);
                _customPrefabInstance.name = "RecallCustomPrefab";
            }
        }

        /// <summary>
        /// Maps the channel progress onto the seal and beam shader properties through reused MaterialPropertyBlocks.
        /// Generates an upward overcharge spark gush.
        /// </summary>
        private void UpdateRecallVfxVisuals(float norm, float dt)
        {
            // Skipped while the root is hidden, so ticks after a cancel or during Winddown change
            // no visuals and emit no sparks.
            if (_vfxRoot == null || !_vfxRoot.activeSelf)
            {
                return;
            }

            // Ease-in-out progression curve
            float t_out = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(norm * 3.5f + 0.25f));
            // The flare grows linearly with progress, for example 1.275 at half progress, which
            // lifts the seal edge intensity from 3.2 to 4.08.
            float rimFlare = Mathf.Lerp(1.0f, 1.55f, norm);

            // 1. Pulse Void Seal
            if (_sealTransform != null && _sealRenderer != null)
            {
                // The fade-in curve t_out reaches its end fast: at progress 0 it is SmoothStep of
                // 0.25, which is 0.156, giving a seal scale of about 2.86; from progress 0.214 on
                // it is 1, giving a scale of 3.45.
                float scale = Mathf.Lerp(2.75f, 3.45f, t_out);
                _sealTransform.localScale = new Vector3(scale, scale, 1f);
                // The seal turns 160 degrees around the vertical axis over the full channel.
                _sealTransform.localRotation = Quaternion.Euler(90f, norm * 160f, 0f);

                // Cleared each frame so properties from the other shader branch never linger in
                // the reused block.
                _sealMpb.Clear();
                if (_sealIsVoidShader)
                {
                    Color core = _activeTheme.Palette.InkCore;
                    // The core uses the theme palette with its alpha forced to 0.72; the edge and
                    // secondary colours come from the recall config.
                    _sealMpb.SetColor(VexShaderProps.CoreColor, new Color(core.r, core.g, core.b, 0.72f));
                    _sealMpb.SetColor(VexShaderProps.EdgeColor, _activeConfig.RingPrimaryColor);
                    _sealMpb.SetColor(VexShaderProps.SecondaryColor, _activeConfig.RingSecondaryColor);
                    _sealMpb.SetFloat(VexShaderProps.EdgeIntensity, 3.2f * rimFlare);
                    _sealMpb.SetFloat(VexShaderProps.RuneIntensity, 1.55f);
                    _sealMpb.SetFloat(VexShaderProps.SwirlSpeed, 0.85f);
                    _sealMpb.SetFloat(VexShaderProps.PullSpeed, 0.28f);
                    _sealMpb.SetFloat(VexShaderProps.Alpha, 0.92f * t_out);
                }
                else
                {
                    // Fallback for the plain shader: only a base colour whose alpha follows t_out,
                    // reaching 0.85.
                    Color baseCol = _activeConfig.RingPrimaryColor;
                    baseCol.a = 0.85f * t_out;
                    _sealMpb.SetColor(VexShaderProps.BaseColor, baseCol);
                }
                _sealRenderer.SetPropertyBlock(_sealMpb);
            }

            // 2. Pulse Sky Beam Column
            if (_beamTransform != null && _beamRenderer != null)
            {
                // The beam narrows from 1.25 to 1.05 across the channel, while its height scale
                // rises with t_out from 0.75 to 1.35.
                float hBeam = Mathf.Lerp(1.25f, 1.05f, norm);
                float yBeam = Mathf.Lerp(0.75f, 1.35f, t_out);
                _beamTransform.localScale = new Vector3(hBeam, yBeam, hBeam);

                _beamMpb.Clear();
                if (_beamIsAuraShader)
                {
                    Color core = _activeTheme.Palette.InkCore;
                    _beamMpb.SetFloat(VexShaderProps.AuraStyle, 2f); // soul lash / beam mode
                    _beamMpb.SetColor(VexShaderProps.CoreColor, new Color(core.r, core.g, core.b, 0.35f));
                    _beamMpb.SetColor(VexShaderProps.RimColor, _activeConfig.BeamColor);
                    _beamMpb.SetColor(VexShaderProps.SecondaryColor, _activeConfig.RingSecondaryColor);
                    _beamMpb.SetFloat(VexShaderProps.Fade, t_out);
                    _beamMpb.SetFloat(VexShaderProps.Alpha, 0.78f * t_out);
                    _beamMpb.SetFloat(VexShaderProps.Intensity, 1.35f * rimFlare);
                    // Scrolling speeds up from 0.95 at start to 1.45 at completion.
                    _beamMpb.SetFloat(VexShaderProps.ScrollSpeed, 0.95f + norm * 0.5f);
                }
                else
                {
                    Color baseCol = _activeConfig.BeamColor;
                    baseCol.a = 0.45f * t_out;
                    _beamMpb.SetColor(VexShaderProps.BaseColor, baseCol);
                }
                _beamRenderer.SetPropertyBlock(_beamMpb);
            }

            // 3. Emitt overcharge spark gush (Non-allocating rate accumulation)
            if (_sparkPs != null && dt > 0f)
            {
                // Sparks per second: 28 in confetti mode, 18 otherwise.
                float rate = _activeConfig.UseConfettiSparks ? 28f : 18f;
                _sparkEmitAccum += dt * rate;
                // The fractional remainder carries over between frames: at 18 per second and 0.016
                // seconds a frame, about one spark every 3.5 frames; a 0.1 second hitch emits one
                // spark and keeps 0.8.
                while (_sparkEmitAccum >= 1.0f)
                {
                    _sparkEmitAccum -= 1.0f;
                    EmitRecallSpark(norm);
                }
            }
        }

        /// <summary>
        /// Emits an individual spark using old-school EmitParams (non-allocating).
        /// </summary>
        private void EmitRecallSpark(float norm)
        {
            if (_sparkPs == null)
            {
                return;
            }

            _sparkCounter++;
            // Each spark steps the angle by about 2.4 radians, and progress turns the whole
            // pattern one extra revolution across the channel, so consecutive sparks spread around
            // the ring instead of clumping.
            float angle = _sparkCounter * 2.39996f + norm * 6.283f; // Golden ratio spiral swirl
            float radiusOffset = UnityEngine.Random.Range(0.75f, 1.45f);

            // Spawn point: a ring 0.75 to 1.45 units from the centre, 0.08 to 0.45 units above the
            // ground, in the emitter's local space.
            Vector3 pos = new Vector3(
                Mathf.Cos(angle) * radiusOffset,
                UnityEngine.Random.Range(0.08f, 0.45f),
                Mathf.Sin(angle) * radiusOffset);

            // The horizontal part is tangent to the ring, perpendicular to the spawn direction, so
            // sparks swirl around the player while rising at 1.6 to 2.8 units per second.
            Vector3 vel = new Vector3(
                -Mathf.Sin(angle),
                0f,
                Mathf.Cos(angle)) * 0.65f + Vector3.up * UnityEngine.Random.Range(1.6f, 2.8f);

            // Without confetti, the colour alternates on the counter's parity: even counts use the
            // spark colour, odd counts the secondary ring colour.
            Color sparkC = _activeConfig.UseConfettiSparks
                ? _activeTheme.Palette.PickConfettiColor(_sparkCounter, _activeConfig.SparkColor)
                : (((_sparkCounter & 1) == 0) ? _activeConfig.SparkColor : _activeConfig.RingSecondaryColor);

            // Every emission sets its own position, velocity, size, lifetime and colour, and skips
            // the emitter shape, so the spawn point above is used as given.
            var p = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel,
                startSize = _activeConfig.UseConfettiSparks ? UnityEngine.Random.Range(0.14f, 0.24f) : UnityEngine.Random.Range(0.11f, 0.2f),
                startLifetime = UnityEngine.Random.Range(0.65f, 1.15f),
                startColor = Color.Lerp(sparkC, Color.white, 0.22f),
                applyShapeToPosition = false
            };
            _sparkPs.Emit(p, 1);
        }

        /// <summary>
        /// Seeds a deterministic mid-recall spiral for lore/JSON previews so sparks read even though
        /// the preview never ticks the combat channel loop.
        /// </summary>
        private void EmitShowcaseRecallSparks(float norm)
        {
            if (_sparkPs == null)
            {
                return;
            }

            // Any live sparks are cleared so the preview shows only this fixed spiral.
            _sparkPs.Clear(true);
            int burstCount = _activeConfig.UseConfettiSparks ? 28 : 20;
            for (int i = 0; i < burstCount; i++)
            {
                // Fixed spiral: 20 sparks, or 28 in confetti mode, span three turns while
                // tightening and rising. For example, with 20 sparks, spark 10 has a burst
                // progress of 0.5, a radius of 1.05 and a height of 1.285.
                float burstNorm = (float)i / burstCount;
                float angle = burstNorm * Mathf.PI * 6f + norm * 4f;
                float radius = Mathf.Lerp(1.38f, 0.72f, burstNorm);
                float height = Mathf.Lerp(0.12f, 2.45f, burstNorm);
                Color sparkColor = _activeConfig.UseConfettiSparks
                    ? _activeTheme.Palette.PickConfettiColor(i, _activeConfig.SparkColor)
                    : (((i & 1) == 0) ? _activeConfig.SparkColor : _activeConfig.RingSecondaryColor);

                // Sizes repeat in threes, 0.14, 0.17 and 0.20 without confetti, and sparks barely
                // drift, so the pattern stays readable while held still.
                var p = new ParticleSystem.EmitParams
                {
                    position = new Vector3(Mathf.Cos(angle) * radius, height, Mathf.Sin(angle) * radius),
                    velocity = Vector3.up * 0.1f,
                    startSize = _activeConfig.UseConfettiSparks ? 0.18f + (i % 3) * 0.04f : 0.14f + (i % 3) * 0.03f,
                    startLifetime = 2f,
                    startColor = Color.Lerp(sparkColor, Color.white, 0.2f),
                    applyShapeToPosition = false
                };
                _sparkPs.Emit(p, 1);
            }

            // A 0.05 second simulation step without a restart shows the emitted sparks, and Pause
            // then holds them, since the preview never ticks.
            _sparkPs.Simulate(0.05f, true, false);
            _sparkPs.Pause();
        }

        /// <summary>
        /// Disables the VFX hierarchy & all particle systems (called on completion, cancel & safety disable).
        /// </summary>
        private void DeactivateRecallVfx()
        {
            if (_sparkPs != null)
            {
                // Stops emission and removes live sparks at once, so nothing lingers after a
                // cancel or completion.
                _sparkPs.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            // The custom instance is only disabled, so SyncCustomRecallPrefab can reuse it when
            // the same prefab is needed again.
            if (_customPrefabInstance != null)
            {
                _customPrefabInstance.SetActive(false);
            }

            if (_vfxRoot != null)
            {
                _vfxRoot.SetActive(false);
            }
        }

        // ── MonoBehaviour Lifecycle Safety ───────────────────────────────────

        private void OnDisable()
        {
            // Also cancels when idle but the prop is still shown, so disabling the component never
            // leaves the recall prop visible.
            if (_state != RecallState.Idle || IsRecallPropCurrentlyShown)
            {
                CancelRecall("disabled");
            }
        }

        private void OnDestroy()
        {
            // Unsubscribes from the current dependencies so destroyed handlers are never invoked.
            UnsubscribeEvents();
            if (_anim != null)
            {
                _anim.SetRecallPropActive(false, null);
            }
            DeactivateRecallVfx();

            // dispose cached resources
            VexVfxFactory.SafeDestroy(_sealMat);
            VexVfxFactory.SafeDestroy(_beamMat);
            VexVfxFactory.SafeDestroy(_beamMesh);
            VexVfxFactory.SafeDestroy(_sparkMat);
            // The spark texture is destroyed only when the ownership flag is set; otherwise it is
            // left alone.
            if (_ownsSparkTex)
            {
                VexVfxFactory.SafeDestroy(_sparkTex);
            }
        }
    }
}

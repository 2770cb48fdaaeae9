/*
 * Loads SFX, Vex voice, boss voice, music and ambience clips from Resources at startup, then mixes
 * them onto a fixed set of AudioSources that it creates on its own persistent GameObject. Gameplay
 * calls PlaySfx, PlaySpatialSfx, TryPlayVexVoice, TryPlayBossVoice and the recall methods. These
 * resolve clips through the active skin audio profile first, then the vanilla profile, then the
 * Resources pools. Update moves the fade, duck and ambience values toward their targets each frame
 * and pushes them into source volumes through UpdateMusicAndVoiceVolumes, which the volume, skin
 * and play methods also call. Scene loads switch between menu music and arena music, which is
 * either a sample-scheduled intro and loop pair or a rotating playlist.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.SceneManagement;
using MellaLix.Core;
using MellaLix.Core.Skins;

namespace MellaLix.Audio
{
    /// <summary>
    /// Runs as a single DontDestroyOnLoad instance. The volume properties hold raw 0–1 slider
    /// values. They become gains through SfxVoiceThrottle.SliderToPerceptualGain only when a source
    /// volume or mixer parameter is computed.
    /// </summary>
    public class AudioManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake by the first instance. Later copies destroy their own GameObject, so this
        /// keeps pointing at the surviving manager.
        /// </summary>
        public static AudioManager Instance { get; private set; }

        /// <summary>
        /// Slider values in 0–1, clamped by SetVolumes; these defaults apply until the first
        /// SetVolumes call. ArenaMusicVolume drives arena music on its own, while MusicVolume feeds
        /// only menu music and the mixer's MusicVol parameter.
        /// </summary>
        public float MasterVolume { get; private set; } = 0.85f;
        public float MusicVolume { get; private set; } = 0.65f;
        public float ArenaMusicVolume { get; private set; } = 0.25f;
        public float SfxVolume { get; private set; } = 0.88f;
        public float VoiceVolume { get; private set; } = 0.92f;
        /// <summary>
        /// Ceiling for Vex voice line gain (0-1).
        /// </summary>
        public const float VexVoiceGainCeiling = 0.88f;

        /// <summary>
        /// Boss callouts are heard at a fraction of the Vex ceiling (punchy but below Vex comms).
        /// </summary>
        public const float BossVoiceRelativeGain = 0.64f;

        /// <summary>
        /// Matches a trailing underscore followed by digits, so variant clips such as name_1 and
        /// name_2 group under the single pool key name.
        /// </summary>
        private static readonly System.Text.RegularExpressions.Regex TrailingIndexRegex = new System.Text.RegularExpressions.Regex(@"_\d+$", System.Text.RegularExpressions.RegexOptions.Compiled);
        /// <summary>
        /// Keyed by clip name, ignoring case. Each SFX clip is listed under its full name and, when
        /// it has a numeric suffix, also under the stripped name. That way both exact cue lookups
        /// and grouped cue lookups find clips.
        /// </summary>
        private readonly Dictionary<string, List<AudioClip>> _sfxPools = new Dictionary<string, List<AudioClip>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores the last variant index picked for each cue or boss-voice key, so PickVariantIndex
        /// can avoid immediate repeats. It is cleared on a skin change because the new pools may
        /// have different sizes.
        /// </summary>
        private readonly Dictionary<string, int> _lastSfxVariant = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Vex voice and boss voice pools are keyed only by the stripped name. The size of each Vex
        /// pool is registered with the voice director as a category count.
        /// </summary>
        private readonly Dictionary<string, List<AudioClip>> _voicePools = new Dictionary<string, List<AudioClip>>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, List<AudioClip>> _bossVoicePools = new Dictionary<string, List<AudioClip>>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Fallback arena tracks, used only when the intro and loop stem pair is not present.
        /// </summary>
        private readonly List<AudioClip> _arenaMusicPlaylist = new List<AudioClip>();

        /// <summary>
        /// Optional. When it is unassigned, ApplyVolumes skips the mixer parameters and only the
        /// per-source volumes apply.
        /// </summary>
        [SerializeField] private AudioMixer _mixer;
        
        /// <summary>
        /// Menu theme plus the two arena stems. HasSeamlessArenaTheme requires both stems to be
        /// non-null.
        /// </summary>
        private AudioClip _menuMusicClip;
        private AudioClip _arenaIntroClip;
        private AudioClip _arenaLoopClip;
        
        private AudioSource _menuMusicSource;
        private AudioSource _arenaMusicSource;   // legacy playlist fallback (no intro/loop stems)
        private AudioSource _arenaIntroSource;   // seamless A/B: play-once intro
        private AudioSource _arenaLoopSource;    // seamless A/B: gapless loop

        /// <summary>
        /// Set once the intro and loop are handed to PlayScheduled, and cleared by
        /// StopArenaMusicImmediate. Update uses it to schedule the pair only once and to run the
        /// loop restart check. _arenaLoopScheduledDspTime holds the DSP time the loop was scheduled
        /// to start.
        /// </summary>
        private bool   _arenaSeamlessScheduled;
        private double _arenaLoopScheduledDspTime;
        /// <summary>
        /// Set when the playlist source is paused because its volume fell to near zero. This stops
        /// Update from treating the paused source as a finished track and skipping ahead.
        /// </summary>
        private bool   _arenaMusicPausedByVolume;
        
        /// <summary>
        /// Three dedicated emitters outside the SFX pool, each playing one clip at a time: Vex
        /// voice (Unity priority 16), boss callouts (48) and recall audio (40).
        /// </summary>
        private AudioSource _voiceSource;
        private AudioSource _bossVoiceSource;
        private AudioSource _recallSfxSource;
        /// <summary>
        /// Per-cue rate limiter. The constructor limits are defaults only; PlaySfx passes each
        /// cue's own count, window and minimum gap from its mix profile.
        /// </summary>
        private readonly SfxVoiceThrottle _throttle = new SfxVoiceThrottle(maxPerWindow: 3, windowSeconds: 0.12f);
        /// <summary>
        /// Decides whether a Vex line may play and which variant index to use. It is seeded from
        /// the tick count, so the variant order varies between sessions.
        /// </summary>
        private readonly MellaLix.Core.VexVoiceDirector _voiceDirector = new MellaLix.Core.VexVoiceDirector(Environment.TickCount);
        /// <summary>
        /// Gain multiplier taken from the current Vex line's profile, kept in 0.25–1.5 and folded
        /// into the voice source volume.
        /// </summary>
        private float _activeVoiceGainMult = 1f;
        /// <summary>
        /// Recall volume before the slider and duck gains are applied. Each recall start recomputes
        /// it from that cue's profile.
        /// </summary>
        private float _recallBaseVolScale = 0.84f;

        /// <summary>
        /// Six looping ambience beds. Their volumes come from the _cur* ambience levels in
        /// UpdateMusicAndVoiceVolumes.
        /// </summary>
        private AudioSource _ambNatureSource;
        private AudioSource _ambNightSource;
        private AudioSource _ambRainCalmSource;
        private AudioSource _ambRainStormSource;
        private AudioSource _ambWindSource;
        private AudioSource _ambRiverSource;

        /// <summary>
        /// Parallel arrays indexed by pool slot: the source, the unscaled time its clip should end,
        /// and the mix priority of the cue it plays. A slot is busy only while its end time lies in
        /// the future and its source is still playing.
        /// </summary>
        private AudioSource[] _sfxPool;
        private float[] _sfxEndTimes;
        private int[] _sfxPriorities;
        private const int SfxPoolSize = 10;
        /// <summary>
        /// Active skin id and its audio profiles. _activeSkinAudioProfile is searched first, and
        /// _activeVanillaAudioProfile is the fallback for SFX and voice resolution.
        /// </summary>
        private string _activeSkinId;
        private SkinAudioProfileSO _activeSkinAudioProfile;
        private SkinAudioProfileSO _activeVanillaAudioProfile;
        /// <summary>
        /// Next playlist position, kept in 0..Count-1 by AdvanceArenaMusicIndex.
        /// </summary>
        private int _musicIndex = 0;
        /// <summary>
        /// Pitch rise for rapid combo pickups, and the unscaled time of the last combo cue. The
        /// starting value of -10 makes the first pickup count as unrelated to any earlier one.
        /// </summary>
        private float _pickupComboPitchOffset;
        private float _lastPickupTime = -10f;
        private bool _inArenaScene;
        /// <summary>
        /// Muting when unfocused is opt-in. The app is assumed to have focus until Unity reports
        /// otherwise.
        /// </summary>
        private bool _muteWhenUnfocused = false;
        private bool _isAppFocused = true;
        /// <summary>
        /// Smoothed multipliers that Update moves each frame: the voice duck (music and ambience),
        /// the boss duck under Vex voice, and the pause duck. A value of 1 means no ducking.
        /// </summary>
        private float _voiceDuckFactor = 1f;
        private float _bossDuckUnderVex = 1f;
        private float _pauseDuckFactor = 1f;
        private bool _isPausedDucked;
        /// <summary>
        /// Crossfade weights between menu music and the arena layer (arena music plus ambience); 0
        /// is silent and 1 is full.
        /// </summary>
        private float _arenaLayerFade;
        private float _menuMusicFade = 1f;
        /// <summary>
        /// Unscaled time of the last boss spell callout. The starting value of -20 lets the first
        /// callout pass the 7-second cooldown.
        /// </summary>
        private float _lastBossSpellVoiceTime = -20f;
        /// <summary>
        /// Ambience targets, set by SetWeatherAmbience and zeroed outside the arena, plus the
        /// current levels that Update moves toward them at fixed rates.
        /// </summary>
        private float _targetNightAmb, _targetRainAmb, _targetStormAmb, _targetWindAmb, _targetRiverAmb;
        private float _curNightAmb, _curRainAmb, _curStormAmb, _curWindAmb, _curRiverAmb;

        /// <summary>
        /// Enforces a single instance, builds every AudioSource, loads clips and binds the default
        /// skin before the first volume pass.
        /// </summary>
        private void Awake()
        {
            // A second manager destroys its whole GameObject and returns before it creates any
            // sources or touches Instance.
            if (Instance != null && Instance != this)
            {
                Destroy(gameObject);
                return;
            }

            Instance = this;
            // Persists across scene loads, so music and running sounds carry on between scenes.
            DontDestroyOnLoad(gameObject);
            
            // Streaming sources start silent and become audible only once
            // UpdateMusicAndVoiceVolumes gives them a volume. The intro source does not loop and
            // the loop source does. The playlist source's loop flag is set per track later.
            _menuMusicSource = CreateStreamingSource(true, 32);
            _arenaMusicSource = CreateStreamingSource(false, 34);
            _arenaIntroSource = CreateStreamingSource(false, 34);
            _arenaLoopSource = CreateStreamingSource(true, 34);
            _ambNatureSource = CreateStreamingSource(true, 64);
            _ambNightSource = CreateStreamingSource(true, 66);
            _ambRainCalmSource = CreateStreamingSource(true, 70);
            _ambRainStormSource = CreateStreamingSource(true, 72);
            _ambWindSource = CreateStreamingSource(true, 74);
            _ambRiverSource = CreateStreamingSource(true, 76);

            // Every source here is 2D (spatialBlend 0). Stereo placement in this class comes only
            // from panStereo.
            _voiceSource = gameObject.AddComponent<AudioSource>();
            _voiceSource.playOnAwake = false;
            _voiceSource.loop = false;
            _voiceSource.spatialBlend = 0f;
            _voiceSource.priority = 16;
            _bossVoiceSource = gameObject.AddComponent<AudioSource>();
            _bossVoiceSource.playOnAwake = false;
            _bossVoiceSource.loop = false;
            _bossVoiceSource.spatialBlend = 0f;
            _bossVoiceSource.priority = 48;

            _recallSfxSource = gameObject.AddComponent<AudioSource>();
            _recallSfxSource.playOnAwake = false;
            _recallSfxSource.loop = false;
            _recallSfxSource.spatialBlend = 0f;
            _recallSfxSource.priority = 40;

            // Ten shared one-shot emitters, starting at Unity priority 128. PlaySfx overwrites the
            // priority on each play from the cue's mix priority.
            _sfxPool = new AudioSource[SfxPoolSize];
            _sfxEndTimes = new float[SfxPoolSize];
            _sfxPriorities = new int[SfxPoolSize];
            for (int i = 0; i < SfxPoolSize; i++)
            {
                AudioSource s = gameObject.AddComponent<AudioSource>();
                s.playOnAwake = false;
                s.spatialBlend = 0f;
                s.priority = 128;
                _sfxPool[i] = s;
            }

            // Order matters. The pools and stems must exist before binding the default skin, which
            // syncs voice categories from them, and before the scene sync, which decides which
            // music to start.
            LoadResources();
            BindDefaultVanillaAudioBaselineIfAvailable();
            AttachLimiterToActiveListener();

            SceneManager.sceneLoaded += OnSceneLoaded;
            SyncActiveSceneMode(SceneManager.GetActiveScene().name, immediate: true);

            // Apply default volumes
            ApplyVolumes();
        }

        /// <summary>
        /// Adds a silent 2D source with the loop flag and Unity priority chosen for its role. In
        /// Unity, a lower priority number is more important.
        /// </summary>
        private AudioSource CreateStreamingSource(bool loop, int priority)
        {
            AudioSource source = gameObject.AddComponent<AudioSource>();
            source.playOnAwake = false;
            source.loop = loop;
            source.spatialBlend = 0f;
            source.priority = priority;
            source.volume = 0f;
            return source;
        }

        /// <summary>
        /// Only the live instance unhooks the scene callback and unpauses the listener, so a
        /// destroyed duplicate leaves the live manager's state alone.
        /// </summary>
        private void OnDestroy()
        {
            if (Instance == this)
            {
                SceneManager.sceneLoaded -= OnSceneLoaded;
                AudioListener.pause = false;
            }
        }

        private void OnApplicationFocus(bool hasFocus)
        {
            _isAppFocused = hasFocus;
            UpdateUnfocusedMute();
        }

        public void SetMuteWhenUnfocused(bool mute)
        {
            _muteWhenUnfocused = mute;
            UpdateUnfocusedMute();
        }

        /// <summary>
        /// Pauses all audio through AudioListener.pause only when the option is on, the app has
        /// lost focus, and it runs on neither a mobile platform nor in batch mode. Every other
        /// combination unpauses.
        /// </summary>
        private void UpdateUnfocusedMute()
        {
            AudioListener.pause = _muteWhenUnfocused && !_isAppFocused && !Application.isMobilePlatform && !Application.isBatchMode;
        }

        /// <summary>
        /// On every scene load, recall audio is stopped and the soft limiter is attached to the new
        /// scene's listener. Music then switches with a crossfade rather than a jump.
        /// </summary>
        private void OnSceneLoaded(Scene scene, LoadSceneMode mode)
        {
            StopRecallAudio();
            AttachLimiterToActiveListener();
            SyncActiveSceneMode(scene.name, immediate: false);
        }

        private void SyncActiveSceneMode(string sceneName, bool immediate)
        {
            // A scene counts as an arena when its name contains Arena in any letter case, for
            // example ArenaMain or test_arena.
            bool isArenaScene = !string.IsNullOrEmpty(sceneName) && sceneName.IndexOf("Arena", StringComparison.OrdinalIgnoreCase) >= 0;
            _inArenaScene = isArenaScene;
            // The pause duck target is dropped on every scene change, and entering an arena turns
            // gameplay SFX back on.
            _isPausedDucked = false;
            if (isArenaScene)
            {
                SuppressGameplaySfx = false;
            }

            if (immediate)
            {
                // Immediate mode snaps both fades to their end values. Awake uses it so the first
                // scene does not fade in from the field defaults.
                _menuMusicFade = isArenaScene ? 0f : 1f;
                _arenaLayerFade = isArenaScene ? 1f : 0f;
            }
            // Leaving the arena zeroes every weather target so the ambience levels fade down. Menu
            // music starts only if it is not already playing, so returning to the menu does not
            // restart it.
            if (!isArenaScene)
            {
                _targetNightAmb = 0f;
                _targetRainAmb = 0f;
                _targetStormAmb = 0f;
                _targetWindAmb = 0f;
                _targetRiverAmb = 0f;
                if (_menuMusicClip != null && _menuMusicSource != null && !_menuMusicSource.isPlaying)
                {
                    _menuMusicSource.clip = _menuMusicClip;
                    _menuMusicSource.Play();
                }
            }
            else if (HasSeamlessArenaTheme)
            {
                // When both seamless stems exist, they take precedence over the playlist.
                StartSeamlessArenaMusic();
            }
            else if (_arenaMusicPlaylist.Count > 0 && _arenaMusicSource != null && !_arenaMusicSource.isPlaying)
            {
                // The playlist starts only if its source is idle, so a scene sync during play
                // keeps the current track.
                StartNextArenaMusicTrack();
            }

            UpdateMusicAndVoiceVolumes();
        }

        /// <summary>
        /// Adds one AudioSoftLimiter to the first AudioListener found, unless it already has one.
        /// With no listener in the scene, nothing happens.
        /// </summary>
        private static void AttachLimiterToActiveListener()
        {
            AudioListener listener = UnityEngine.Object.FindAnyObjectByType<AudioListener>();
            if (listener != null && listener.GetComponent<AudioSoftLimiter>() == null)
            {
                listener.gameObject.AddComponent<AudioSoftLimiter>();
            }
        }

        /// <summary>
        /// Rebuilds every pool from Resources. Clips are sorted by ordinal name first, so the order
        /// within a pool is stable (hit_1, hit_2, hit_3). A variant index chosen by the voice
        /// director therefore maps to the same clip on every run.
        /// </summary>
        private void LoadResources()
        {
            _sfxPools.Clear();
            AudioClip[] clips = Resources.LoadAll<AudioClip>("Audio/SFX");
            Array.Sort(clips, (a, b) => string.CompareOrdinal(a.name, b.name));
            for (int i = 0; i < clips.Length; i++)
            {
                AudioClip clip = clips[i];
                if (clip == null) continue;
                AddClipToPool(_sfxPools, clip.name, clip);
                // Example: clip sfx_enemy_hit_2 goes into both the sfx_enemy_hit_2 pool and the
                // sfx_enemy_hit pool, while a clip named sfx_dash with no suffix is added only
                // once.
                string stripped = TrailingIndexRegex.Replace(clip.name, "");
                if (!string.Equals(stripped, clip.name, StringComparison.Ordinal))
                {
                    AddClipToPool(_sfxPools, stripped, clip);
                }
            }

            _voicePools.Clear();
            AudioClip[] voiceClips = Resources.LoadAll<AudioClip>("Audio/Voice/Vex");
            Array.Sort(voiceClips, (a, b) => string.CompareOrdinal(a.name, b.name));
            for (int i = 0; i < voiceClips.Length; i++)
            {
                AudioClip clip = voiceClips[i];
                if (clip == null) continue;
                string stripped = TrailingIndexRegex.Replace(clip.name, "");
                AddClipToPool(_voicePools, stripped, clip);
            }
            // Each stripped voice name becomes a director category sized by its number of
            // variants. For example, three vo_idle_N clips register vo_idle with a count of 3.
            foreach (KeyValuePair<string, List<AudioClip>> voicePool in _voicePools)
            {
                _voiceDirector.RegisterCategory(voicePool.Key, voicePool.Value.Count);
            }

            _bossVoicePools.Clear();
            AudioClip[] bossVoiceClips = Resources.LoadAll<AudioClip>("Audio/Voice/Bosses");
            Array.Sort(bossVoiceClips, (a, b) => string.CompareOrdinal(a.name, b.name));
            for (int i = 0; i < bossVoiceClips.Length; i++)
            {
                AudioClip clip = bossVoiceClips[i];
                if (clip == null) continue;
                string stripped = TrailingIndexRegex.Replace(clip.name, "");
                AddClipToPool(_bossVoicePools, stripped, clip);
            }

            // Single clips. Any one that fails to load stays null, which turns off that music
            // path.
            _menuMusicClip = Resources.Load<AudioClip>("Audio/Music/MenuTheme_Main");
            _arenaIntroClip = Resources.Load<AudioClip>("Audio/Music/Arena/ArenaTheme_Intro");
            _arenaLoopClip = Resources.Load<AudioClip>("Audio/Music/Arena/ArenaTheme_Loop");
            _arenaMusicPlaylist.Clear();
            // The arena folder also holds the intro and loop stems, so those are skipped. Names
            // containing Placeholder are skipped too; this check is case-sensitive. The remaining
            // clips form the playlist in load order, without sorting.
            AudioClip[] arenaTracks = Resources.LoadAll<AudioClip>("Audio/Music/Arena");
            for (int trackIndex = 0; trackIndex < arenaTracks.Length; trackIndex++)
            {
                AudioClip track = arenaTracks[trackIndex];
                if (track == null || track.name.Contains("Placeholder") ||
                    string.Equals(track.name, "ArenaTheme_Intro", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(track.name, "ArenaTheme_Loop", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                _arenaMusicPlaylist.Add(track);
            }

            AssignAmbienceClip(_ambNatureSource, "Audio/Ambience/amb_rift_nature_loop");
            AssignAmbienceClip(_ambNightSource, "Audio/Ambience/amb_rift_night_loop");
            AssignAmbienceClip(_ambRainCalmSource, "Audio/Ambience/amb_rain_calm_loop");
            AssignAmbienceClip(_ambRainStormSource, "Audio/Ambience/amb_rain_storm_loop");
            AssignAmbienceClip(_ambWindSource, "Audio/Ambience/amb_storm_wind_loop");
            AssignAmbienceClip(_ambRiverSource, "Audio/Ambience/amb_river_loop");
        }

        /// <summary>
        /// Leaves the source clip null when the resource is absent, and UpdateLoopingSource then
        /// keeps that bed silent.
        /// </summary>
        private static void AssignAmbienceClip(AudioSource src, string resourcePath)
        {
            if (src == null)
            {
                return;
            }
            src.clip = Resources.Load<AudioClip>(resourcePath);
        }

        /// <summary>
        /// Creates the list the first time a key is used and appends to it, so repeated keys gather
        /// all their clips.
        /// </summary>
        private static void AddClipToPool(Dictionary<string, List<AudioClip>> dict, string key, AudioClip clip)
        {
            if (!dict.TryGetValue(key, out List<AudioClip> list))
            {
                list = new List<AudioClip>(4);
                dict[key] = list;
            }
            list.Add(clip);
        }

        /// <summary>
        /// Runs on unscaled time, so fades and ducks keep moving while timescale is zero. It keeps
        /// arena music going, steps every smoothed value toward its target, and ends by rewriting
        /// all source volumes.
        /// </summary>
        private void Update()
        {
            float dt = Time.unscaledDeltaTime;

            if (_inArenaScene)
            {
                // Schedules the stem pair whenever the arena is active and nothing is scheduled.
                // The restart branch fires only once the DSP clock is 0.5 s past the scheduled
                // loop start and both stems are silent. For a loop scheduled at 110.08, no restart
                // can happen before 110.58.
                if (HasSeamlessArenaTheme)
                {
                    if (!_arenaSeamlessScheduled)
                    {
                        StartSeamlessArenaMusic();
                    }
                    else if (_arenaLoopSource != null &&
                             _arenaIntroSource != null &&
                             AudioSettings.dspTime > (_arenaLoopScheduledDspTime + 0.5d) &&
                             !_arenaLoopSource.isPlaying &&
                             !_arenaIntroSource.isPlaying)
                    {
                        // Intro finished without detecting loop start — restart loop as safety net
                        _arenaLoopSource.clip = _arenaLoopClip;
                        _arenaLoopSource.loop = true;
                        _arenaLoopSource.Play();
                    }
                }
                else if (_arenaMusicPlaylist.Count > 0 && _arenaMusicSource != null && !_arenaMusicSource.isPlaying && !_arenaMusicPausedByVolume)
                {
                    StartNextArenaMusicTrack();
                }
            }
            else if (_arenaSeamlessScheduled && _arenaLayerFade <= 0.001f)
            {
                // Outside the arena, the stems stop only after the arena fade has reached zero, so
                // they fade out over the 1.2 s crossfade instead of cutting off.
                StopArenaMusicImmediate();
            }
            
            // A full crossfade takes 1.2 s, because each frame moves the fades by dt/1.2. For
            // example, a 0.12 s frame moves them by 0.1.
            float targetMenuFade = _inArenaScene ? 0f : 1f;
            float targetArenaFade = _inArenaScene ? 1f : 0f;
            _menuMusicFade = Mathf.MoveTowards(_menuMusicFade, targetMenuFade, dt / 1.2f);
            _arenaLayerFade = Mathf.MoveTowards(_arenaLayerFade, targetArenaFade, dt / 1.2f);
            // Weather ambience moves at 0.45 per second, so going from 0 to 1 takes about 2.2 s.
            // The river uses 1.15 per second (about 0.87 s), so changes in proximity are tracked
            // faster.
            float ambLerpSpeed = dt * 0.45f;

            _curNightAmb = Mathf.MoveTowards(_curNightAmb, _targetNightAmb, ambLerpSpeed);
            _curRainAmb = Mathf.MoveTowards(_curRainAmb, _targetRainAmb, ambLerpSpeed);
            _curStormAmb = Mathf.MoveTowards(_curStormAmb, _targetStormAmb, ambLerpSpeed);
            _curWindAmb = Mathf.MoveTowards(_curWindAmb, _targetWindAmb, ambLerpSpeed);
            _curRiverAmb = Mathf.MoveTowards(_curRiverAmb, _targetRiverAmb, dt * 1.15f);

            // Smooth voice ducking (music, world ambience, combat voices)
            bool isVoicePlaying = _voiceSource != null && _voiceSource.isPlaying;
            // The voice duck falls to 0.5 quickly (8.5 per second, about 0.06 s from 1) and
            // recovers more slowly (2.4 per second, about 0.21 s).
            float targetVDuck = isVoicePlaying ? 0.5f : 1.0f;
            float vDuckSpeed = isVoicePlaying ? 8.5f : 2.4f;
            _voiceDuckFactor = Mathf.MoveTowards(_voiceDuckFactor, targetVDuck, dt * vDuckSpeed);

            // Boss callouts must never drown Vex comms — heavier duck than combat SFX.
            float targetBossDuck = isVoicePlaying ? 0.42f : 1.0f;
            // The boss duck reaches 0.42 in about 0.06 s at 10 per second and recovers at 2.5 per
            // second.
            _bossDuckUnderVex = Mathf.MoveTowards(_bossDuckUnderVex, targetBossDuck, dt * (isVoicePlaying ? 10f : 2.5f));

            // Smooth pause ducking
            float targetPDuck = _isPausedDucked ? 0.45f : 1.0f;
            // The pause duck moves at 4 per second, so going from 1 to 0.45 takes about 0.14 s.
            _pauseDuckFactor = Mathf.MoveTowards(_pauseDuckFactor, targetPDuck, dt * 4.0f);

            UpdateMusicAndVoiceVolumes();
        }

        /// <summary>
        /// Schedules the intro and loop on the DSP clock so the loop starts right where the intro
        /// ends. Each call stops any running pair and starts again from the intro.
        /// </summary>
        private void StartSeamlessArenaMusic()
        {
            if (!HasSeamlessArenaTheme || _arenaIntroSource == null || _arenaLoopSource == null)
            {
                return;
            }

            StopArenaMusicImmediate();

            // Requests loading of any stem whose audio data is still unloaded before the pair is
            // scheduled.
            if (_arenaIntroClip.loadState == AudioDataLoadState.Unloaded)
            {
                _arenaIntroClip.LoadAudioData();
            }
            if (_arenaLoopClip.loadState == AudioDataLoadState.Unloaded)
            {
                _arenaLoopClip.LoadAudioData();
            }

            // Length is computed in double from the sample count rather than from the float
            // length. For example, 441000 samples at 44100 Hz is exactly 10 s. It falls back to
            // length when the frequency is zero.
            double introLengthSeconds = _arenaIntroClip.frequency > 0
                ? (double)_arenaIntroClip.samples / _arenaIntroClip.frequency
                : _arenaIntroClip.length;
            // Gives 0.08 s of lead before the intro starts. With dspTime at 100, the intro starts
            // at 100.08, and a 10 s intro puts the loop at 110.08.
            double baseTime = AudioSettings.dspTime + 0.08d;
            double loopStartTime = baseTime + introLengthSeconds;

            _arenaIntroSource.clip = _arenaIntroClip;
            _arenaIntroSource.loop = false;
            _arenaLoopSource.clip = _arenaLoopClip;
            _arenaLoopSource.loop = true;

            _arenaIntroSource.PlayScheduled(baseTime);
            _arenaLoopSource.PlayScheduled(loopStartTime);

            // Volumes are refreshed at once so the newly scheduled stems carry the current arena
            // gain.
            _arenaSeamlessScheduled = true;
            _arenaLoopScheduledDspTime = loopStartTime;
            UpdateMusicAndVoiceVolumes();
        }

        /// <summary>
        /// Stops both stems and clears the schedule state, so Update or a scene sync can reschedule
        /// from the intro. The playlist source is left untouched.
        /// </summary>
        private void StopArenaMusicImmediate()
        {
            if (_arenaIntroSource != null)
            {
                _arenaIntroSource.Stop();
            }
            if (_arenaLoopSource != null)
            {
                _arenaLoopSource.Stop();
            }
            _arenaSeamlessScheduled = false;
            _arenaLoopScheduledDspTime = 0d;
        }

        /// <summary>
        /// Plays the track at the current index, then advances the index. With 3 tracks and index
        /// 2, it plays track 2 and the index wraps to 0. A lone track is set to loop, so Update
        /// never needs to restart it.
        /// </summary>
        private void StartNextArenaMusicTrack()
        {
            if (_arenaMusicPlaylist.Count == 0 || _arenaMusicSource == null)
            {
                return;
            }

            _arenaMusicSource.clip = _arenaMusicPlaylist[_musicIndex % _arenaMusicPlaylist.Count];
            AdvanceArenaMusicIndex();
            _arenaMusicSource.loop = _arenaMusicPlaylist.Count == 1;
            // Clearing the pause flag lets Update notice when this track ends.
            _arenaMusicPausedByVolume = false;
            _arenaMusicSource.Play();
            UpdateMusicAndVoiceVolumes();
        }

        private void AdvanceArenaMusicIndex()
        {
            if (_arenaMusicPlaylist.Count > 0)
            {
                _musicIndex = (_musicIndex + 1) % _arenaMusicPlaylist.Count;
            }
        }

        /// <summary>
        /// Inputs are clamped to 0–1 and set only the targets; the audible levels follow in Update.
        /// Values set outside the arena stay inaudible, because ambience volume is scaled by the
        /// arena fade.
        /// </summary>
        public void SetWeatherAmbience(float nightFactor, float rainWeight, float stormWeight, float windStrength, float riverProximity)
        {
            _targetNightAmb = Mathf.Clamp01(nightFactor);
            _targetRainAmb = Mathf.Clamp01(rainWeight);
            _targetStormAmb = Mathf.Clamp01(stormWeight);
            _targetWindAmb = Mathf.Clamp01(windStrength);
            _targetRiverAmb = Mathf.Clamp01(riverProximity);
        }

        /// <summary>Short distant rift thunder with a random stereo pan.</summary>
        public void PlayThunder(float intensity = 0.85f)
        {
            // Pan is random within ±0.45, and the intensity, clamped to 0.45–1, becomes the volume
            // scale. The thunder profile allows one play per 8 s window with a 6 s minimum gap.
            float pan = UnityEngine.Random.Range(-0.45f, 0.45f);
            PlaySfx("sfx_weather_thunder", Mathf.Clamp(intensity, 0.45f, 1f), pitchSpread: -1f, stereoPan: pan);
        }

        /// <summary>
        /// Master, music and SFX are always replaced. A negative voice or arenaMusic value leaves
        /// that setting as it is, so SetVolumes(1, 0.5, 0.8) keeps the current voice level.
        /// </summary>
        public void SetVolumes(float master, float music, float sfx, float voice = -1f, float arenaMusic = -1f)
        {
            MasterVolume = Mathf.Clamp01(master);
            MusicVolume = Mathf.Clamp01(music);
            SfxVolume = Mathf.Clamp01(sfx);
            if (voice >= 0f) VoiceVolume = Mathf.Clamp01(voice);
            if (arenaMusic >= 0f) ArenaMusicVolume = Mathf.Clamp01(arenaMusic);
            ApplyVolumes();
        }

        /// <summary>
        /// Sets only the target; Update then moves the pause duck toward 0.45 or back to 1.
        /// </summary>
        public void SetPausedDuck(bool ducked)
        {
            _isPausedDucked = ducked;
        }

        /// <summary>
        /// Clears per-run state: throttle windows, voice director timing, boss and recall audio,
        /// and pooled SFX below priority 3. A Vex line already playing is not stopped here; its
        /// playing state is passed to the director instead.
        /// </summary>
        public void ResetForNewRun()
        {
            _throttle.Reset();
            bool voicePlaying = _voiceSource != null && _voiceSource.isPlaying;
            _voiceDirector.ResetForNewRun(Time.unscaledTime, voicePlaying);
            _bossVoiceSource?.Stop();
            StopRecallAudio();
            StopCombatSfxVoices();
            // Resetting to -20 lets the next run's first boss spell callout pass the 7 s cooldown.
            _lastBossSpellVoiceTime = -20f;
            _pickupComboPitchOffset = 0f;
        }

        /// <summary>
        /// Stops and frees every pool slot whose cue priority is below 3. Priority-3 cues such as
        /// UI clicks, level-up and victory are left to finish. Freed slots get an end time of 0, so
        /// PlaySfx treats them as free.
        /// </summary>
        private void StopCombatSfxVoices()
        {
            if (_sfxPool == null)
            {
                return;
            }
            for (int i = 0; i < _sfxPool.Length; i++)
            {
                if (_sfxPriorities[i] < 3)
                {
                    if (_sfxPool[i] != null && _sfxPool[i].isPlaying)
                    {
                        _sfxPool[i].Stop();
                    }
                    _sfxEndTimes[i] = 0f;
                    _sfxPriorities[i] = 0;
                }
            }
        }

        /// <summary>
        /// Takes the vanilla profile from the default skin of the vex registry. If no skin has been
        /// applied yet, that default also becomes the active skin. Nothing changes when the
        /// registry or its default skin is missing.
        /// </summary>
        private void BindDefaultVanillaAudioBaselineIfAvailable()
        {
            CharacterSkinRegistrySO vexRegistry = MellaLix.Core.Skins.CharacterSkinCatalog.GetRegistry("vex");
            if (vexRegistry == null || vexRegistry.DefaultSkin == null)
            {
                return;
            }

            CharacterSkinDefinitionSO defaultSkin = vexRegistry.DefaultSkin;
            _activeVanillaAudioProfile = defaultSkin.AudioProfile;
            if (string.IsNullOrEmpty(_activeSkinId))
            {
                _activeSkinId = defaultSkin.SkinId;
                _activeSkinAudioProfile = defaultSkin.AudioProfile;
                SyncVoiceDirectorCategories();
            }
        }

        public void ApplySkinAudioProfile(ResolvedCharacterSkin resolved, SkinAudioProfileSO activeAudioOverride = null)
        {
            // An invalid resolution gives a null skin id and keeps the current vanilla profile. An
            // explicit override outranks the resolved skin's own audio.
            string nextSkinId = resolved.IsValid ? resolved.SkinId : null;
            SkinAudioProfileSO nextVanillaAudio = resolved.IsValid ? resolved.VanillaAudio : _activeVanillaAudioProfile;
            SkinAudioProfileSO nextActiveAudio = activeAudioOverride != null ? activeAudioOverride : (resolved.IsValid ? resolved.Audio : null);
            // Counts as a change only when a skin was already set and the new id differs, ignoring
            // case. The first assignment, or re-applying the same skin, keeps current sounds
            // playing.
            bool skinChanged = !string.IsNullOrEmpty(_activeSkinId) &&
                               !string.Equals(_activeSkinId, nextSkinId, StringComparison.OrdinalIgnoreCase);

            _activeSkinId = nextSkinId;
            _activeVanillaAudioProfile = nextVanillaAudio;
            bool activeIsVanilla = nextActiveAudio == null || nextActiveAudio == nextVanillaAudio;
            // A valid non-vanilla skin whose active audio is null, or the same object as its
            // vanilla audio, stores null here. Lookups then go straight to the vanilla profile and
            // report a fallback. Otherwise the active audio is stored, or the vanilla profile when
            // there is no active audio.
            _activeSkinAudioProfile = resolved.IsValid && !resolved.IsVanilla && activeIsVanilla ? null : (nextActiveAudio != null ? nextActiveAudio : nextVanillaAudio);

            // On a real change, the old skin's voice, recall and pooled combat SFX are cut and the
            // variant history is cleared, since the new pools may differ in size.
            if (skinChanged)
            {
                if (_voiceSource != null && _voiceSource.isPlaying)
                {
                    _voiceSource.Stop();
                    _voiceDirector.NotifySpeechInterrupted(Time.unscaledTime);
                }
                StopRecallAudio();
                StopCombatSfxVoices();
                _lastSfxVariant.Clear();
            }

            // Director category counts are re-synced after the swap so its variant indices fit the
            // new pools.
            SyncVoiceDirectorCategories();
            UpdateMusicAndVoiceVolumes();
        }

        /// <summary>
        /// Applies skin audio profile references directly, bypassing the
        /// <see cref="MellaLix.Core.Skins.ResolvedCharacterSkin"/> indirection.
        /// A null <paramref name="activeProfile"/> falls back to <paramref name="vanillaFallback"/>.
        /// </summary>
        public void ApplySkinAudioProfiles(string skinId, SkinAudioProfileSO activeProfile, SkinAudioProfileSO vanillaFallback)
        {
            // Uses the same change test and cleanup as ApplySkinAudioProfile, but without the
            // vanilla-skin special case: a non-null active profile is always stored.
            bool skinChanged = !string.IsNullOrEmpty(_activeSkinId) &&
                               !string.Equals(_activeSkinId, skinId, StringComparison.OrdinalIgnoreCase);

            _activeSkinId = skinId;
            _activeVanillaAudioProfile = vanillaFallback;
            _activeSkinAudioProfile = activeProfile != null ? activeProfile : vanillaFallback;

            if (skinChanged)
            {
                if (_voiceSource != null && _voiceSource.isPlaying)
                {
                    _voiceSource.Stop();
                    _voiceDirector.NotifySpeechInterrupted(Time.unscaledTime);
                }
                StopRecallAudio();
                StopCombatSfxVoices();
                _lastSfxVariant.Clear();
            }

            SyncVoiceDirectorCategories();
            UpdateMusicAndVoiceVolumes();
        }

        /// <summary>
        /// Drops all skin audio, so SFX fall back to the Resources pools and voice to the Vex
        /// pools. Vex voice and recall audio are stopped, but pooled SFX keep playing.
        /// </summary>
        public void ClearSkinAudioProfile()
        {
            if (_voiceSource != null && _voiceSource.isPlaying)
            {
                _voiceSource.Stop();
                _voiceDirector.NotifySpeechInterrupted(Time.unscaledTime);
            }
            StopRecallAudio();
            _activeSkinId = null;
            _activeSkinAudioProfile = null;
            _activeVanillaAudioProfile = null;
            // Voice gain returns to 1 because no profile supplies one any more.
            _activeVoiceGainMult = 1f;
            _lastSfxVariant.Clear();
            SyncVoiceDirectorCategories();
            UpdateMusicAndVoiceVolumes();
        }

        /// <summary>
        /// Registers counts in two passes. First come all the Resources voice pools. Then, for each
        /// voice event, the count that the current resolution yields replaces the earlier count
        /// under the same category key. Events that resolve no clips keep their first-pass count.
        /// </summary>
        private void SyncVoiceDirectorCategories()
        {
            foreach (KeyValuePair<string, List<AudioClip>> voicePool in _voicePools)
            {
                _voiceDirector.SyncCategoryCount(voicePool.Key, voicePool.Value.Count);
            }

            VexVoiceEvent[] allEvents = (VexVoiceEvent[])Enum.GetValues(typeof(VexVoiceEvent));
            for (int i = 0; i < allEvents.Length; i++)
            {
                VexVoiceEvent evt = allEvents[i];
                // Loops over every defined VexVoiceEvent, mapped to its legacy category key.
                // Resolution already falls back to the Resources pools, so an event skipped here
                // has no clips anywhere.
                string categoryKey = SkinVoiceEventMapper.GetLegacyCategoryKey(SkinVoiceEventMapper.FromVexVoiceEvent(evt));
                if (!TryResolveSkinVoiceClips(evt, out AudioClip[] clips, out _, out _, out _) || clips.Length == 0)
                {
                    continue;
                }
                _voiceDirector.SyncCategoryCount(categoryKey, clips.Length);
            }
        }

        /// <summary>
        /// Runs the same resolution PlaySfx uses, but without playing, throttling or touching the
        /// variant history.
        /// </summary>
        public bool TryPreviewResolveSfx(string cueId, out AudioClip[] clips, out bool usedFallback, out float gainMultiplier)
        {
            return TryResolveSkinSfxPool(cueId, out clips, out usedFallback, out gainMultiplier);
        }

        public bool TryPreviewResolveVoice(VexVoiceEvent evt, out AudioClip[] clips, out bool usedFallback, out SkinVoiceEventOverride metadata)
        {
            return TryResolveSkinVoiceClips(evt, out clips, out usedFallback, out metadata, out float _);
        }

        /// <summary>
        /// Resolution order is the active skin profile (given the vanilla profile as its own
        /// fallback), then the vanilla profile alone, then nothing. A match in the active profile
        /// that yields no clips returns false without trying the vanilla profile. On false, PlaySfx
        /// falls back to the Resources pools, while the recall methods give up.
        /// </summary>
        private bool TryResolveSkinSfxPool(string cueId, out AudioClip[] clips, out bool usedFallback, out float effectiveGainMultiplier)
        {
            if (!string.IsNullOrEmpty(cueId))
            {
                if (_activeSkinAudioProfile != null &&
                    _activeSkinAudioProfile.TryResolveSfxClips(cueId, _activeVanillaAudioProfile, out clips, out usedFallback, out effectiveGainMultiplier))
                {
                    return clips != null && clips.Length > 0;
                }

                if (_activeVanillaAudioProfile != null &&
                    _activeVanillaAudioProfile.TryResolveSfxClips(cueId, null, out clips, out bool vanillaFallback, out effectiveGainMultiplier))
                {
                    // Clips served by the vanilla profile are always reported as a fallback,
                    // whatever that profile's own flag says.
                    usedFallback = true;
                    return clips != null && clips.Length > 0;
                }
            }

            // On failure the outputs are an empty array, fallback true and a gain of 1, never
            // null.
            clips = Array.Empty<AudioClip>();
            usedFallback = true;
            effectiveGainMultiplier = 1f;
            return false;
        }

        /// <summary>
        /// Follows the same order as SFX resolution, plus a final step into the Resources Vex pools
        /// under the event's legacy category key. It also returns the event's override metadata and
        /// an effective voice gain.
        /// </summary>
        private bool TryResolveSkinVoiceClips(VexVoiceEvent evt, out AudioClip[] clips, out bool usedFallback, out SkinVoiceEventOverride metadata, out float effectiveVoiceGain)
        {
            SkinVoiceEventKey eventKey = SkinVoiceEventMapper.FromVexVoiceEvent(evt);
            if (_activeSkinAudioProfile != null &&
                _activeSkinAudioProfile.TryResolveVoiceClips(eventKey, _activeVanillaAudioProfile, out clips, out usedFallback, out metadata))
            {
                // The gain comes from the profile that actually supplied the clips. Values of 0.01
                // or less count as unset and become 1, and the result is then clamped to 0.25–1.5.
                // For example, 0 gives 1, 0.1 gives 0.25 and 2 gives 1.5.
                float resolvedGain = usedFallback && _activeVanillaAudioProfile != null
                    ? _activeVanillaAudioProfile.VoiceGainMultiplier
                    : _activeSkinAudioProfile.VoiceGainMultiplier;
                effectiveVoiceGain = Mathf.Clamp(resolvedGain > 0.01f ? resolvedGain : 1f, 0.25f, 1.5f);
                return clips != null && clips.Length > 0;
            }

            if (_activeVanillaAudioProfile != null &&
                _activeVanillaAudioProfile.TryResolveVoiceClips(eventKey, null, out clips, out bool vanillaFallback, out metadata))
            {
                usedFallback = true;
                effectiveVoiceGain = Mathf.Clamp(_activeVanillaAudioProfile.VoiceGainMultiplier > 0.01f ? _activeVanillaAudioProfile.VoiceGainMultiplier : 1f, 0.25f, 1.5f);
                return clips != null && clips.Length > 0;
            }

            string legacyCategory = SkinVoiceEventMapper.GetLegacyCategoryKey(eventKey);
            // Legacy clips are copied to a new array and returned with default metadata and a gain
            // of 1.
            if (_voicePools.TryGetValue(legacyCategory, out List<AudioClip> vexList) && vexList.Count > 0)
            {
                clips = vexList.ToArray();
                usedFallback = true;
                metadata = default(SkinVoiceEventOverride);
                effectiveVoiceGain = 1f;
                return true;
            }

            clips = Array.Empty<AudioClip>();
            usedFallback = true;
            metadata = default(SkinVoiceEventOverride);
            effectiveVoiceGain = 1f;
            return false;
        }

        /// <summary>
        /// Recall audio uses the single <c>_recallSfxSource</c> and stops prior recall audio; it is not the
        /// pooled SFX emitter stack (<see cref="PlaySfx"/>).
        /// </summary>
        public bool StartRecallAudio(string sfxCueId = "sfx_recall_start", float volumeScale = 1f)
        {
            // Suppression or a missing source refuses the call before anything stops. Otherwise
            // the previous recall clip is stopped, so only one recall sound ever plays. Unlike
            // PlaySfx, there is no throttle, no slot search and no Resources-pool fallback.
            if (SuppressGameplaySfx || _recallSfxSource == null)
            {
                return false;
            }
            StopRecallAudio();

            // A blank cue id falls back to the default start cue.
            string cue = string.IsNullOrWhiteSpace(sfxCueId) ? "sfx_recall_start" : sfxCueId;
            if (!TryResolveSkinSfxPool(cue, out AudioClip[] clipPool, out bool resolvedFallback, out float skinGain) || clipPool.Length == 0)
            {
                return false;
            }

            int selectedIdx = PickVariantIndex(cue, clipPool.Length);
            AudioClip clip = clipPool[selectedIdx];
            if (clip == null)
            {
                return false;
            }

            CueMixProfile profile = MixTable.TryGetValue(cue, out CueMixProfile p) ? p : DefaultProfile;
            // The base is profile gain × volumeScale (clamped to 0–1.2) × skin gain, capped at
            // 0.85. For sfx_recall_start, 0.84 × 1 × 1 gives 0.84, while a volumeScale of 1.2
            // gives 1.008, which is capped to 0.85.
            _recallBaseVolScale = Mathf.Clamp(profile.BaseGain * Mathf.Clamp(volumeScale, 0f, 1.2f) * skinGain, 0f, 0.85f);

            _recallSfxSource.clip = clip;
            // Pitch and pan are reset because the source keeps them from earlier plays.
            _recallSfxSource.pitch = 1f;
            _recallSfxSource.panStereo = 0f;
            UpdateRecallSourceVolume();
            _recallSfxSource.Play();

            // Recall updates both its own tracking and the general last-SFX tracking, and it
            // counts toward TotalSfxPlayedCount.
            LastRecallSfxClip = clip;
            LastRecallUsedFallback = resolvedFallback;
            LastPlayedSfxCue = cue;
            LastPlayedSfxClip = clip;
            LastSfxUsedFallback = resolvedFallback;
            TotalSfxPlayedCount++;
            return true;
        }

        public bool PlayRecallCompleteAudio(string sfxCueId = "sfx_recall_complete", float volumeScale = 0.92f)
        {
            // Any recall audio is stopped before the suppression check, so even a suppressed call
            // silences a running recall start. A blank cue id is refused rather than defaulted.
            StopRecallAudio();
            if (SuppressGameplaySfx || _recallSfxSource == null || string.IsNullOrWhiteSpace(sfxCueId))
            {
                return false;
            }

            if (!TryResolveSkinSfxPool(sfxCueId, out AudioClip[] clipPool, out bool resolvedFallback, out float skinGain) || clipPool.Length == 0)
            {
                return false;
            }

            int selectedIdx = PickVariantIndex(sfxCueId, clipPool.Length);
            AudioClip clip = clipPool[selectedIdx];
            if (clip == null)
            {
                return false;
            }

            CueMixProfile profile = MixTable.TryGetValue(sfxCueId, out CueMixProfile p) ? p : DefaultProfile;
            _recallBaseVolScale = Mathf.Clamp(profile.BaseGain * Mathf.Clamp(volumeScale, 0f, 1.2f) * skinGain, 0f, 0.85f);

            _recallSfxSource.clip = clip;
            _recallSfxSource.pitch = 1f;
            _recallSfxSource.panStereo = 0f;
            UpdateRecallSourceVolume();
            _recallSfxSource.Play();

            LastRecallSfxClip = clip;
            LastRecallUsedFallback = resolvedFallback;
            LastPlayedSfxCue = sfxCueId;
            LastPlayedSfxClip = clip;
            LastSfxUsedFallback = resolvedFallback;
            TotalSfxPlayedCount++;
            return true;
        }

        /// <summary>
        /// Also clears the clip, so IsRecallAudioPlaying reads false and nothing is left to resume.
        /// </summary>
        public void StopRecallAudio()
        {
            if (_recallSfxSource != null)
            {
                if (_recallSfxSource.isPlaying)
                {
                    _recallSfxSource.Stop();
                }
                _recallSfxSource.clip = null;
            }
        }

        /// <summary>
        /// Recomputed on every volume pass, so slider and pause changes reach a recall sound
        /// already playing. Vex voice ducks it to 72%. With perceptual gains of 1, base 0.84, no
        /// pause and voice playing, the volume is 0.84 × 0.72 ≈ 0.605.
        /// </summary>
        private void UpdateRecallSourceVolume()
        {
            if (_recallSfxSource == null) return;
            float masterGain = SfxVoiceThrottle.SliderToPerceptualGain(MasterVolume);
            float sfxGain = SfxVoiceThrottle.SliderToPerceptualGain(SfxVolume);
            float voiceDuck = (_voiceSource != null && _voiceSource.isPlaying) ? 0.72f : 1f;
            _recallSfxSource.volume = Mathf.Clamp(masterGain * sfxGain * _recallBaseVolScale * _pauseDuckFactor * voiceDuck, 0f, 0.85f);
        }

        /// <summary>
        /// Applies linear-slider → perceptual gain mapping before driving AudioMixer dB, then refreshes the
        /// per-source volumes (see <see cref="UpdateMusicAndVoiceVolumes"/>).
        /// </summary>
        private void ApplyVolumes()
        {
            float perceptualMaster = SfxVoiceThrottle.SliderToPerceptualGain(MasterVolume);
            float perceptualMusic = SfxVoiceThrottle.SliderToPerceptualGain(MusicVolume);
            float perceptualSfx = SfxVoiceThrottle.SliderToPerceptualGain(SfxVolume);

            // These SetFloat calls need MasterVol, MusicVol and SFXVol exposed on the mixer.
            // MusicVol takes the duck factors as they stand at this call; Update does not send
            // them again.
            if (_mixer != null)
            {
                _mixer.SetFloat("MasterVol", SfxVoiceThrottle.LinearToDecibels(perceptualMaster));
                _mixer.SetFloat("MusicVol", SfxVoiceThrottle.LinearToDecibels(perceptualMusic * _pauseDuckFactor * _voiceDuckFactor));
                _mixer.SetFloat("SFXVol", SfxVoiceThrottle.LinearToDecibels(perceptualSfx));
            }
            UpdateMusicAndVoiceVolumes();
        }

        /// <summary>
        /// Rebuilds every managed source volume from the sliders, fades and ducks. Update calls it
        /// each frame, and so does any change that affects gains. Looping sources are paused or
        /// started as their volume crosses near zero.
        /// </summary>
        private void UpdateMusicAndVoiceVolumes()
        {
            float masterGain = SfxVoiceThrottle.SliderToPerceptualGain(MasterVolume);
            float musicGain = SfxVoiceThrottle.SliderToPerceptualGain(MusicVolume);
            float sfxGain = SfxVoiceThrottle.SliderToPerceptualGain(SfxVolume);
            float musicDuck = _pauseDuckFactor * _voiceDuckFactor;

            // Menu music is master × music × ducks × 0.62 × menu fade, capped at 0.88. With all
            // gains and fades at 1 that gives 0.62, and the voice duck halves it to 0.31.
            float menuVol = Mathf.Clamp(masterGain * musicGain * musicDuck * 0.62f * _menuMusicFade, 0f, 0.88f);
            UpdateLoopingSource(_menuMusicSource, _menuMusicClip, menuVol);

            bool hasArenaPlaylist = HasSeamlessArenaTheme || _arenaMusicPlaylist.Count > 0;
            // Arena music uses its own slider with the same 0.62 scale, capped at 0.85. It is 0
            // when there is neither a stem pair nor a playlist.
            float arenaMusicGain = SfxVoiceThrottle.SliderToPerceptualGain(ArenaMusicVolume);
            float arenaVol = hasArenaPlaylist
                ? Mathf.Clamp(masterGain * arenaMusicGain * musicDuck * 0.62f * _arenaLayerFade, 0f, 0.85f)
                : 0f;

            // When the stems are present, both share the arena volume and any playlist track is
            // stopped, so the two kinds of arena music never overlap.
            if (HasSeamlessArenaTheme)
            {
                if (_arenaIntroSource != null)
                {
                    _arenaIntroSource.volume = arenaVol;
                }
                if (_arenaLoopSource != null)
                {
                    _arenaLoopSource.volume = arenaVol;
                }
                if (_arenaMusicSource != null && _arenaMusicSource.isPlaying)
                {
                    _arenaMusicSource.Stop();
                }
            }
            else if (_arenaMusicSource != null)
            {
                _arenaMusicSource.volume = arenaVol;
                // At near-zero volume the playlist source is paused and flagged, so Update does
                // not advance the track. When the volume returns, a source that has a clip but is
                // not playing is unpaused.
                if (arenaVol <= 0.001f)
                {
                    if (_arenaMusicSource.isPlaying)
                    {
                        _arenaMusicSource.Pause();
                        _arenaMusicPausedByVolume = true;
                    }
                }
                else if (_arenaMusicSource.clip != null && !_arenaMusicSource.isPlaying)
                {
                    _arenaMusicSource.UnPause();
                    _arenaMusicPausedByVolume = false;
                }
            }

            // Ambience gain is master × SFX slider × music ducks × arena fade, so the beds are
            // heard only in the arena and fade along with it.
            float sfxDuck = masterGain * sfxGain * musicDuck * _arenaLayerFade;

            // The nature bed's base sinks from 0.58 to 0.44 as the arena music slider rises, and
            // is 0.60 without arena music. Night lowers nature by up to 58% and storm by up to
            // 45%. With night at 1 and storm at 0, nature plays at 0.42 of its base and night at
            // 0.92 of it.
            float natureBase = hasArenaPlaylist ? Mathf.Lerp(0.58f, 0.44f, arenaMusicGain) : 0.60f;
            float natureVol = sfxDuck * natureBase * (1f - _curNightAmb * 0.58f) * (1f - _curStormAmb * 0.45f);
            float nightVol = sfxDuck * (natureBase * 0.92f) * _curNightAmb * (1f - _curStormAmb * 0.65f);

            // Calm rain gives way as storm rises, dropping by up to 72%, while storm rain follows
            // the storm weight directly.
            float rainCalmVol = sfxDuck * 0.52f * Mathf.Clamp01(_curRainAmb * (1f - _curStormAmb * 0.72f));
            float rainStormVol = sfxDuck * 0.58f * _curStormAmb;

            // Wind is silent up to strength 0.30 and rises linearly to full at 1. A strength of
            // 0.65 gives (0.35/0.70) = 0.5, so the wind plays at 0.22 × the ambience gain.
            float windVol = sfxDuck * 0.44f * Mathf.Clamp01((_curWindAmb - 0.30f) / 0.70f);
            // River follows proximity and is lowered by up to 35% in a storm.
            float riverVol = sfxDuck * 0.42f * _curRiverAmb * (1f - _curStormAmb * 0.35f);

            // Each bed passes its own clip, so a bed whose clip is missing stays silent.
            UpdateLoopingSource(_ambNatureSource, _ambNatureSource != null ? _ambNatureSource.clip : null, natureVol);
            UpdateLoopingSource(_ambNightSource, _ambNightSource != null ? _ambNightSource.clip : null, nightVol);
            UpdateLoopingSource(_ambRainCalmSource, _ambRainCalmSource != null ? _ambRainCalmSource.clip : null, rainCalmVol);
            UpdateLoopingSource(_ambRainStormSource, _ambRainStormSource != null ? _ambRainStormSource.clip : null, rainStormVol);
            UpdateLoopingSource(_ambWindSource, _ambWindSource != null ? _ambWindSource.clip : null, windVol);
            UpdateLoopingSource(_ambRiverSource, _ambRiverSource != null ? _ambRiverSource.clip : null, riverVol);

            // Vex voice is master × voice slider × 0.88 ceiling × profile gain, capped at the
            // ceiling. A profile gain above 1 therefore only makes a difference when the sliders
            // are below full. Voice takes no pause duck.
            if (_voiceSource != null)
            {
                float perceptualVoice = SfxVoiceThrottle.SliderToPerceptualGain(VoiceVolume);
                _voiceSource.volume = Mathf.Clamp(masterGain * perceptualVoice * VexVoiceGainCeiling * _activeVoiceGainMult, 0f, VexVoiceGainCeiling);
            }

            // Boss voice sits at 64% of the Vex ceiling (0.88 × 0.64 ≈ 0.563 at full gains) and
            // drops to 42% of that while Vex speaks. It has no skin gain and no cap.
            if (_bossVoiceSource != null)
            {
                float perceptualVoice = SfxVoiceThrottle.SliderToPerceptualGain(VoiceVolume);
                _bossVoiceSource.volume = masterGain * perceptualVoice * VexVoiceGainCeiling * BossVoiceRelativeGain * _bossDuckUnderVex;
            }

            // Recall volume is refreshed in the same pass.
            UpdateRecallSourceVolume();
        }

        /// <summary>
        /// With no clip, or a volume of 0.0015 or less, the source gets volume 0 and is paused
        /// rather than stopped. Otherwise the clip is assigned if it differs, the volume is capped
        /// at 0.85, and playback starts if the source is idle.
        /// </summary>
        private static void UpdateLoopingSource(AudioSource src, AudioClip clip, float targetVol)
        {
            if (src == null)
            {
                return;
            }
            if (clip == null || targetVol <= 0.0015f)
            {
                src.volume = 0f;
                if (src.isPlaying)
                {
                    src.Pause();
                }
                return;
            }
            if (src.clip != clip)
            {
                src.clip = clip;
            }
            src.volume = Mathf.Clamp(targetVol, 0f, 0.85f);
            if (!src.isPlaying)
            {
                src.Play();
            }
        }

        /// <summary>
        /// Single integration point for distance gain + stereo pan in the huge rift so gameplay code does not duplicate geometry metrics.
        /// </summary>
        public void PlaySpatialSfx(string clipName, Vector2 sourceXZ, Vector2 listenerXZ, float maxAudibleDistance = 26f, float volumeScale = 1f)
        {
            // Distance gain and pan come from TryComputeSpatialMix, and a false result plays
            // nothing. The gain multiplies volumeScale, and the cue keeps its own pitch spread.
            if (!SfxVoiceThrottle.TryComputeSpatialMix(sourceXZ, listenerXZ, maxAudibleDistance, out float gainMul, out float pan))
            {
                return;
            }
            PlaySfx(clipName, volumeScale * gainMul, pitchSpread: -1f, stereoPan: pan);
        }

        /// <summary>
        /// Plays a named SFX clip from the cue pool with simultaneous-emitter limiting (priority-aware), a
        /// density-based loudness attenuation, inter-trigger pitch+volume jitter, combo-aware stacking on XP/coin
        /// pickups, and optional stereo pan. Named cues get per-cue mix baselines (<see cref="MixTable"/>); any
        /// unlisted cue falls back to <see cref="DefaultProfile"/>.
        /// </summary>
        /// <param name="pitchSpread">Explicit ±pitch spread override (capped at 0.12); a negative value uses the cue's profile.</param>
        public void PlaySfx(string clipName, float volumeScale = 1f, float pitchSpread = -1f, float stereoPan = 0f)
        {
            // While suppressed, only cue names starting with sfx_ui_ get through.
            if (SuppressGameplaySfx)
            {
                if (string.IsNullOrEmpty(clipName) || !clipName.StartsWith("sfx_ui_", StringComparison.OrdinalIgnoreCase))
                {
                    return;
                }
            }

            if (string.IsNullOrEmpty(clipName))
            {
                return;
            }

            // Skin resolution is tried first. Only when it yields nothing is the name looked up in
            // the Resources pools, exact or stripped. If both fail, the call ends.
            AudioClip[] skinPool = null;
            List<AudioClip> legacyPool = null;
            bool resolvedFallback = false;
            float effectiveSkinGain = 1f;
            if (TryResolveSkinSfxPool(clipName, out AudioClip[] activeSkinPool, out bool skinFallback, out float skinGain) && activeSkinPool.Length > 0)
            {
                skinPool = activeSkinPool;
                resolvedFallback = skinFallback;
                effectiveSkinGain = skinGain;
            }
            else if (!_sfxPools.TryGetValue(clipName, out legacyPool) || legacyPool.Count == 0)
            {
                return;
            }

            float now = Time.unscaledTime;
            // Cue names not in MixTable use DefaultProfile. The throttle check comes after clip
            // resolution, so a cue that cannot resolve never uses up a throttle slot.
            CueMixProfile profile = MixTable.TryGetValue(clipName, out CueMixProfile p) ? p : DefaultProfile;
            if (!_throttle.TryAcquire(clipName, now, profile.MaxPerWindow, profile.WindowSec, profile.MinGapSec))
            {
                return;
            }

            int poolCount = skinPool != null ? skinPool.Length : legacyPool.Count;
            // The variant comes from whichever pool won, and it avoids the previous index when the
            // pool has more than one clip.
            int selectedIdx = PickVariantIndex(clipName, poolCount);
            AudioClip clip = skinPool != null ? skinPool[selectedIdx] : legacyPool[selectedIdx];
            if (clip == null)
            {
                return;
            }

            // One pass over the ten slots counts the busy ones and remembers the first free slot.
            // It also tracks the busy slot with the lowest priority, breaking ties by the earliest
            // end time.
            int activeCount = 0;
            int freeIdx = -1;
            int evictIdx = -1;
            int evictPriority = int.MaxValue;
            float evictEndTime = float.MaxValue;
            for (int i = 0; i < SfxPoolSize; i++)
            {
                bool busy = _sfxEndTimes[i] > now && _sfxPool[i].isPlaying;
                if (busy)
                {
                    activeCount++;
                    if (_sfxPriorities[i] < evictPriority ||
                        (_sfxPriorities[i] == evictPriority && _sfxEndTimes[i] < evictEndTime))
                    {
                        evictPriority = _sfxPriorities[i];
                        evictEndTime = _sfxEndTimes[i];
                        evictIdx = i;
                    }
                }
                else if (freeIdx < 0)
                {
                    freeIdx = i;
                }
            }

            // A free slot is used when there is one. With all ten busy, the call evicts only if
            // its priority is strictly higher. For example, if ten priority-0 hits are playing, a
            // priority-1 dash replaces the hit that ends soonest, but another priority-0 hit is
            // dropped.
            int targetIdx = freeIdx;
            if (targetIdx < 0)
            {
                if (evictIdx >= 0 && profile.Priority > evictPriority)
                {
                    targetIdx = evictIdx;
                }
                else
                {
                    return;
                }
            }

            float masterGain = SfxVoiceThrottle.SliderToPerceptualGain(MasterVolume);
            float sfxGain = SfxVoiceThrottle.SliderToPerceptualGain(SfxVolume);
            // Density attenuation counts the new sound too, so with 4 busy slots it is computed
            // for 5.
            float densityAtten = SfxVoiceThrottle.ComputeDensityAttenuation(activeCount + 1);
            // Cues flagged DuckUnderVoice drop to 78% while Vex speaks. A random factor of
            // 0.94–1.04 makes repeats vary.
            float voiceDuckMul = profile.DuckUnderVoice && _voiceSource != null && _voiceSource.isPlaying ? 0.78f : 1f;
            float jitterMul = UnityEngine.Random.Range(0.94f, 1.04f);
            // The final gain multiplies the sliders, the cue's base gain, volumeScale (clamped to
            // 0–1.15), skin gain, density, duck and jitter, then caps at 0.85. Results of 0.002 or
            // less are not played.
            float finalGain = masterGain * sfxGain * profile.BaseGain *
                              UnityEngine.Mathf.Clamp(volumeScale, 0f, 1.15f) * effectiveSkinGain * densityAtten * voiceDuckMul * jitterMul;
            finalGain = Mathf.Clamp(finalGain, 0f, 0.85f);
            if (finalGain <= 0.002f)
            {
                return;
            }

            // An explicit spread is capped at 0.12, and a negative value means the profile's
            // spread. Pitch is 1 ± spread.
            float spread = pitchSpread >= 0f ? Mathf.Min(pitchSpread, 0.12f) : profile.PitchSpread;
            float jitterPitch = 1f + UnityEngine.Random.Range(-spread, spread);
            // Combo pickups share one timer. Each one within 0.35 s of the last adds 0.025 pitch,
            // up to 0.24, and a longer gap resets the offset to 0. Five quick pickups get offsets
            // of 0, 0.025, 0.05, 0.075 and 0.1.
            if (profile.ComboPitch)
            {
                if (now - _lastPickupTime < 0.35f)
                {
                    _pickupComboPitchOffset = Mathf.Min(0.24f, _pickupComboPitchOffset + 0.025f);
                }
                else
                {
                    _pickupComboPitchOffset = 0f;
                }
                _lastPickupTime = now;
                jitterPitch += _pickupComboPitchOffset;
            }

            AudioSource src = _sfxPool[targetIdx];
            // The slot is stopped first because it may be an evicted sound that is still playing.
            src.Stop();
            src.clip = clip;
            // Pitch is clamped to 0.8–1.32 and pan to ±0.8. Unity priority is 160 − 32 × cue
            // priority, giving 160, 128, 96 and 64 for priorities 0–3, so higher cue priorities
            // get lower and more important Unity values.
            src.pitch = Mathf.Clamp(jitterPitch, 0.8f, 1.32f);
            src.panStereo = Mathf.Clamp(stereoPan, -0.8f, 0.8f);
            src.volume = finalGain;
            src.priority = 160 - (profile.Priority * 32);
            src.Play();
            // The end time is clip length divided by pitch (pitch floored at 0.5), in unscaled
            // time. A 1 s clip at pitch 1.25 ends 0.8 s from now.
            _sfxEndTimes[targetIdx] = now + clip.length / Mathf.Max(0.5f, src.pitch);
            _sfxPriorities[targetIdx] = profile.Priority;

            // These properties expose the last play and a running total for inspection.
            LastPlayedSfxCue = clipName;
            LastPlayedSfxClip = clip;
            LastSfxUsedFallback = resolvedFallback;
            TotalSfxPlayedCount++;
        }

        /// <summary>
        /// Per-cue mix contract. Values are the single source of truth for how loud/chatty each named cue is —
        /// raising or lowering a row here is the only change needed to rebalance a sound, without hunting through
        /// gameplay code. Unlisted cues resolve to <see cref="DefaultProfile"/>.
        /// </summary>
        /// <remarks>
        /// Combat defaults stay modest because a single fight can stack many emitters across different cues; the
        /// per-cue burst window (see <see cref="SfxVoiceThrottle"/>) and density attenuation do the in-the-moment
        /// grouping.
        /// </remarks>
        private static readonly Dictionary<string, CueMixProfile> MixTable = new Dictionary<string, CueMixProfile>(StringComparer.OrdinalIgnoreCase)
        {
            // Combat impact bed (ducked under Vex comms and rate-limited per window)
            ["sfx_enemy_hit"]            = new CueMixProfile(baseGain: 0.58f, minGapSec: 0.055f, maxPerWindow: 2, windowSec: 0.14f, pitchSpread: 0.09f, priority: 0, duckUnderVoice: true),
            ["sfx_enemy_death"]          = new CueMixProfile(baseGain: 0.62f, minGapSec: 0.065f, maxPerWindow: 2, windowSec: 0.16f, pitchSpread: 0.08f, priority: 0, duckUnderVoice: true),
            ["sfx_pickup_gold"]          = new CueMixProfile(baseGain: 0.55f, minGapSec: 0.055f, maxPerWindow: 2, windowSec: 0.15f, pitchSpread: 0.03f, priority: 0, duckUnderVoice: true, comboPitch: true),
            ["sfx_pickup_xp"]            = new CueMixProfile(baseGain: 0.48f, minGapSec: 0.05f,  maxPerWindow: 2, windowSec: 0.14f, pitchSpread: 0.03f, priority: 0, duckUnderVoice: true, comboPitch: true),
            ["sfx_wall_hit"]             = new CueMixProfile(baseGain: 0.52f, minGapSec: 0.07f,  maxPerWindow: 2, windowSec: 0.18f, pitchSpread: 0.08f, priority: 0, duckUnderVoice: true),
            // Terrain locomotion
            ["sfx_water_step"]           = new CueMixProfile(baseGain: 0.56f, minGapSec: 0.22f,  maxPerWindow: 2, windowSec: 0.45f, pitchSpread: 0.09f, priority: 0, duckUnderVoice: true),
            ["sfx_water_splash"]         = new CueMixProfile(baseGain: 0.72f, minGapSec: 0.28f,  maxPerWindow: 1, windowSec: 0.50f, pitchSpread: 0.07f, priority: 1, duckUnderVoice: true),

            // Basic attack
            ["sfx_basic_cast"]           = new CueMixProfile(baseGain: 0.56f, minGapSec: 0.06f,  maxPerWindow: 2, windowSec: 0.16f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),
            ["sfx_basic_bolt"]           = new CueMixProfile(baseGain: 0.72f, minGapSec: 0.055f, maxPerWindow: 2, windowSec: 0.16f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),
            ["sfx_basic_hit"]            = new CueMixProfile(baseGain: 0.66f, minGapSec: 0.055f, maxPerWindow: 2, windowSec: 0.15f, pitchSpread: 0.06f, priority: 1, duckUnderVoice: true),
            ["sfx_basic_crit"]           = new CueMixProfile(baseGain: 0.76f, minGapSec: 0.06f,  maxPerWindow: 2, windowSec: 0.16f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),

            // Gloom / Doom
            ["sfx_gloom_apply"]          = new CueMixProfile(baseGain: 0.60f, minGapSec: 0.095f, maxPerWindow: 2, windowSec: 0.24f, pitchSpread: 0.06f, priority: 0, duckUnderVoice: true),
            ["sfx_gloom_proc"]           = new CueMixProfile(baseGain: 0.74f, minGapSec: 0.06f,  maxPerWindow: 2, windowSec: 0.18f, pitchSpread: 0.06f, priority: 1, duckUnderVoice: true),
            ["sfx_gloom_attack_cast"]    = new CueMixProfile(baseGain: 0.68f, minGapSec: 0.075f, maxPerWindow: 2, windowSec: 0.20f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),
            ["sfx_gloom_attack_launch"]  = new CueMixProfile(baseGain: 0.78f, minGapSec: 0.075f, maxPerWindow: 2, windowSec: 0.20f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),
            ["sfx_gloom_attack_hit"]     = new CueMixProfile(baseGain: 0.80f, minGapSec: 0.075f, maxPerWindow: 2, windowSec: 0.20f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),
            ["sfx_doom_ready"]           = new CueMixProfile(baseGain: 0.82f, minGapSec: 0.50f,  maxPerWindow: 1, windowSec: 1.00f, pitchSpread: 0.02f, priority: 2, duckUnderVoice: false),
            ["sfx_passive_cleave"]       = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.08f,  maxPerWindow: 2, windowSec: 0.22f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),

            // Dash, perfect dash
            ["sfx_dash"]                 = new CueMixProfile(baseGain: 0.72f, minGapSec: 0.08f,  maxPerWindow: 2, windowSec: 0.20f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),
            ["sfx_perfect_dash"]         = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.12f,  maxPerWindow: 1, windowSec: 0.25f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),

            // Defensive hero aura
            ["sfx_homeguard_cast"]       = new CueMixProfile(baseGain: 0.72f, minGapSec: 0.25f,  maxPerWindow: 1, windowSec: 0.60f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),
            ["sfx_homeguard_buff"]       = new CueMixProfile(baseGain: 0.76f, minGapSec: 0.45f,  maxPerWindow: 1, windowSec: 1.00f, pitchSpread: 0.03f, priority: 1, duckUnderVoice: true),

            // Q bolt vs doom-empowered Q bolt
            ["sfx_spell_q_cast"]         = new CueMixProfile(baseGain: 0.82f, minGapSec: 0.08f, maxPerWindow: 2, windowSec: 0.20f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),
            ["sfx_spell_q_launch"]       = new CueMixProfile(baseGain: 0.78f, minGapSec: 0.08f, maxPerWindow: 2, windowSec: 0.20f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),
            ["sfx_spell_q_hit"]          = new CueMixProfile(baseGain: 0.74f, minGapSec: 0.06f, maxPerWindow: 2, windowSec: 0.16f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),
            ["sfx_spell_q_doom_cast"]    = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.09f, maxPerWindow: 1, windowSec: 0.22f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_q_doom_launch"]  = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.09f, maxPerWindow: 1, windowSec: 0.22f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_q_doom_hit"]     = new CueMixProfile(baseGain: 0.82f, minGapSec: 0.07f, maxPerWindow: 2, windowSec: 0.18f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: false),

            // W Gloom Field burst / aura
            ["sfx_spell_w_blast"]        = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.10f,  maxPerWindow: 1, windowSec: 0.25f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_w_doom"]         = new CueMixProfile(baseGain: 0.90f, minGapSec: 0.10f,  maxPerWindow: 1, windowSec: 0.25f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_w_hit"]          = new CueMixProfile(baseGain: 0.80f, minGapSec: 0.11f,  maxPerWindow: 1, windowSec: 0.25f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),
            ["sfx_spell_w_shield_end"]   = new CueMixProfile(baseGain: 0.68f, minGapSec: 0.20f,  maxPerWindow: 1, windowSec: 0.45f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),

            // E Wall / cone eruption
            ["sfx_spell_e_cast"]         = new CueMixProfile(baseGain: 0.76f, minGapSec: 0.08f,  maxPerWindow: 2, windowSec: 0.20f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),
            ["sfx_spell_e_launch"]       = new CueMixProfile(baseGain: 0.80f, minGapSec: 0.09f,  maxPerWindow: 1, windowSec: 0.24f, pitchSpread: 0.04f, priority: 1, duckUnderVoice: true),
            ["sfx_spell_e_erupt"]        = new CueMixProfile(baseGain: 0.88f, minGapSec: 0.10f,  maxPerWindow: 1, windowSec: 0.25f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_e_doom"]         = new CueMixProfile(baseGain: 0.92f, minGapSec: 0.11f,  maxPerWindow: 1, windowSec: 0.28f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),

            // R Fear Engine / Doomstrike
            ["sfx_spell_r_cast"]         = new CueMixProfile(baseGain: 0.88f, minGapSec: 0.12f,  maxPerWindow: 1, windowSec: 0.30f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_r_launch"]       = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.12f,  maxPerWindow: 1, windowSec: 0.30f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_r_hit"]          = new CueMixProfile(baseGain: 0.88f, minGapSec: 0.10f,  maxPerWindow: 1, windowSec: 0.25f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_r2_cast"]        = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.12f,  maxPerWindow: 1, windowSec: 0.30f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_r_dash"]         = new CueMixProfile(baseGain: 0.88f, minGapSec: 0.12f,  maxPerWindow: 1, windowSec: 0.30f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_spell_r_impact"]       = new CueMixProfile(baseGain: 0.94f, minGapSec: 0.14f,  maxPerWindow: 1, windowSec: 0.35f, pitchSpread: 0.02f, priority: 2, duckUnderVoice: false),

            // Player lifecycle, recall and defensive cues
            ["sfx_fear_scream"]          = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.18f,  maxPerWindow: 1, windowSec: 0.45f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),
            ["sfx_vex_death"]            = new CueMixProfile(baseGain: 0.88f, minGapSec: 0.50f,  maxPerWindow: 1, windowSec: 1.00f, pitchSpread: 0.01f, priority: 3, duckUnderVoice: false),
            ["sfx_vex_respawn"]          = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.50f,  maxPerWindow: 1, windowSec: 1.00f, pitchSpread: 0.02f, priority: 2, duckUnderVoice: false),
            ["sfx_recall_start"]         = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.25f,  maxPerWindow: 1, windowSec: 0.50f, pitchSpread: 0.01f, priority: 2, duckUnderVoice: true),
            ["sfx_recall_complete"]      = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.25f,  maxPerWindow: 1, windowSec: 0.50f, pitchSpread: 0.01f, priority: 2, duckUnderVoice: true),
            ["sfx_vex_select"]           = new CueMixProfile(baseGain: 0.82f, minGapSec: 0.40f,  maxPerWindow: 1, windowSec: 0.80f, pitchSpread: 0.01f, priority: 3, duckUnderVoice: false),
            ["sfx_player_hurt"]          = new CueMixProfile(baseGain: 0.80f, minGapSec: 0.14f,  maxPerWindow: 1, windowSec: 0.30f, pitchSpread: 0.06f, priority: 2, duckUnderVoice: false),
            ["sfx_shield_block"]         = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.15f,  maxPerWindow: 1, windowSec: 0.35f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_potion_heal"]          = new CueMixProfile(baseGain: 0.82f, minGapSec: 0.15f,  maxPerWindow: 1, windowSec: 0.35f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_wall_slam"]            = new CueMixProfile(baseGain: 0.92f, minGapSec: 0.09f,  maxPerWindow: 2, windowSec: 0.22f, pitchSpread: 0.05f, priority: 2, duckUnderVoice: false),
            ["sfx_blast_cone"]           = new CueMixProfile(baseGain: 0.92f, minGapSec: 0.12f,  maxPerWindow: 1, windowSec: 0.30f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: false),
            ["sfx_mortar_boom"]          = new CueMixProfile(baseGain: 0.76f, minGapSec: 0.09f,  maxPerWindow: 2, windowSec: 0.22f, pitchSpread: 0.06f, priority: 1, duckUnderVoice: true),

            // Boss lifecycle / tells
            ["sfx_boss_roar"]                    = new CueMixProfile(baseGain: 0.92f, minGapSec: 0.40f, maxPerWindow: 1, windowSec: 0.80f, pitchSpread: 0.03f, priority: 3, duckUnderVoice: false),
            ["sfx_boss_reksai_burrow"]           = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.35f, maxPerWindow: 1, windowSec: 0.70f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_reksai_unburrow"]         = new CueMixProfile(baseGain: 0.90f, minGapSec: 0.35f, maxPerWindow: 1, windowSec: 0.75f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_boss_velkoz_beam"]             = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.45f, maxPerWindow: 1, windowSec: 0.90f, pitchSpread: 0.02f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_velkoz_cast"]             = new CueMixProfile(baseGain: 0.76f, minGapSec: 0.25f, maxPerWindow: 2, windowSec: 0.55f, pitchSpread: 0.05f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_briar_charge"]            = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.30f, maxPerWindow: 1, windowSec: 0.65f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_briar_chomp"]             = new CueMixProfile(baseGain: 0.80f, minGapSec: 0.22f, maxPerWindow: 2, windowSec: 0.50f, pitchSpread: 0.05f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_briar_scream"]            = new CueMixProfile(baseGain: 0.88f, minGapSec: 0.35f, maxPerWindow: 1, windowSec: 0.70f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_boss_warwick_leap"]            = new CueMixProfile(baseGain: 0.88f, minGapSec: 0.30f, maxPerWindow: 1, windowSec: 0.65f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_warwick_howl"]            = new CueMixProfile(baseGain: 0.90f, minGapSec: 0.40f, maxPerWindow: 1, windowSec: 0.80f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_boss_yasuo_tornado"]           = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.30f, maxPerWindow: 1, windowSec: 0.65f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_yasuo_dash"]              = new CueMixProfile(baseGain: 0.76f, minGapSec: 0.18f, maxPerWindow: 2, windowSec: 0.45f, pitchSpread: 0.05f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_dragon_breath"]           = new CueMixProfile(baseGain: 0.92f, minGapSec: 0.50f, maxPerWindow: 1, windowSec: 1.00f, pitchSpread: 0.02f, priority: 2, duckUnderVoice: false),
            ["sfx_boss_dragon_wing"]             = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.35f, maxPerWindow: 1, windowSec: 0.70f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_dragon_meteor"]           = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.30f, maxPerWindow: 1, windowSec: 0.65f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),
            ["sfx_boss_baron_slam"]              = new CueMixProfile(baseGain: 0.90f, minGapSec: 0.35f, maxPerWindow: 1, windowSec: 0.75f, pitchSpread: 0.03f, priority: 2, duckUnderVoice: false),
            ["sfx_boss_baron_swarm"]             = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.35f, maxPerWindow: 1, windowSec: 0.75f, pitchSpread: 0.04f, priority: 2, duckUnderVoice: true),

            // Enemy attack telegraphs
            ["sfx_enemy_melee_swing"]    = new CueMixProfile(baseGain: 0.48f, minGapSec: 0.16f, maxPerWindow: 2, windowSec: 0.38f, pitchSpread: 0.09f, priority: 0, duckUnderVoice: true),
            ["sfx_enemy_caster_cast"]    = new CueMixProfile(baseGain: 0.52f, minGapSec: 0.18f, maxPerWindow: 2, windowSec: 0.42f, pitchSpread: 0.08f, priority: 0, duckUnderVoice: true),
            ["sfx_enemy_wolf_pounce"]    = new CueMixProfile(baseGain: 0.62f, minGapSec: 0.18f, maxPerWindow: 2, windowSec: 0.44f, pitchSpread: 0.08f, priority: 0, duckUnderVoice: true),
            ["sfx_enemy_void_skitter"]   = new CueMixProfile(baseGain: 0.54f, minGapSec: 0.16f, maxPerWindow: 2, windowSec: 0.40f, pitchSpread: 0.09f, priority: 0, duckUnderVoice: true),
            ["sfx_enemy_krug_punch"]     = new CueMixProfile(baseGain: 0.72f, minGapSec: 0.18f, maxPerWindow: 2, windowSec: 0.44f, pitchSpread: 0.08f, priority: 0, duckUnderVoice: true),
            ["sfx_enemy_cannon_fire"]    = new CueMixProfile(baseGain: 0.74f, minGapSec: 0.24f, maxPerWindow: 2, windowSec: 0.52f, pitchSpread: 0.06f, priority: 1, duckUnderVoice: true),
            ["sfx_enemy_acid_spit"]      = new CueMixProfile(baseGain: 0.68f, minGapSec: 0.22f, maxPerWindow: 2, windowSec: 0.48f, pitchSpread: 0.07f, priority: 1, duckUnderVoice: true),
            ["sfx_enemy_golem_slam"]     = new CueMixProfile(baseGain: 0.78f, minGapSec: 0.28f, maxPerWindow: 1, windowSec: 0.55f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),
            ["sfx_enemy_magma_slam"]     = new CueMixProfile(baseGain: 0.80f, minGapSec: 0.28f, maxPerWindow: 1, windowSec: 0.55f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),
            ["sfx_enemy_shield_break"]   = new CueMixProfile(baseGain: 0.84f, minGapSec: 0.14f, maxPerWindow: 2, windowSec: 0.35f, pitchSpread: 0.05f, priority: 2, duckUnderVoice: true),

            // Enemy combat passives / signatures
            ["sfx_enemy_acid_splash"]    = new CueMixProfile(baseGain: 0.74f, minGapSec: 0.16f, maxPerWindow: 2, windowSec: 0.35f, pitchSpread: 0.07f, priority: 1, duckUnderVoice: true),
            ["sfx_enemy_krug_split"]     = new CueMixProfile(baseGain: 0.76f, minGapSec: 0.12f, maxPerWindow: 2, windowSec: 0.30f, pitchSpread: 0.07f, priority: 1, duckUnderVoice: true),
            ["sfx_enemy_mecha_cleave"]   = new CueMixProfile(baseGain: 0.82f, minGapSec: 0.15f, maxPerWindow: 2, windowSec: 0.35f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),

            // Wave lifecycle / level up
            ["sfx_wave_start"]           = new CueMixProfile(baseGain: 0.78f, minGapSec: 0.35f, maxPerWindow: 1, windowSec: 0.70f, pitchSpread: 0.02f, priority: 2, duckUnderVoice: true),
            ["sfx_wave_clear"]           = new CueMixProfile(baseGain: 0.86f, minGapSec: 0.35f, maxPerWindow: 1, windowSec: 0.70f, pitchSpread: 0.02f, priority: 3, duckUnderVoice: false),
            ["sfx_level_up"]             = new CueMixProfile(baseGain: 0.88f, minGapSec: 0.30f, maxPerWindow: 1, windowSec: 0.60f, pitchSpread: 0.02f, priority: 3, duckUnderVoice: false),

            // Shop / UI / run outcome
            ["sfx_shop_buy"]             = new CueMixProfile(baseGain: 0.78f, minGapSec: 0.07f, maxPerWindow: 2, windowSec: 0.18f, pitchSpread: 0.04f, priority: 3, duckUnderVoice: false),
            ["sfx_ui_click"]             = new CueMixProfile(baseGain: 0.58f, minGapSec: 0.045f, maxPerWindow: 2, windowSec: 0.12f, pitchSpread: 0.04f, priority: 3, duckUnderVoice: false),
            ["sfx_victory"]              = new CueMixProfile(baseGain: 0.92f, minGapSec: 0.50f, maxPerWindow: 1, windowSec: 1.00f, pitchSpread: 0.01f, priority: 3, duckUnderVoice: false),
            ["sfx_defeat"]               = new CueMixProfile(baseGain: 0.92f, minGapSec: 0.50f, maxPerWindow: 1, windowSec: 1.00f, pitchSpread: 0.01f, priority: 3, duckUnderVoice: false),

            // World weather pulses are intentionally sparse.
            ["sfx_weather_thunder"]      = new CueMixProfile(baseGain: 0.76f, minGapSec: 6.00f, maxPerWindow: 1, windowSec: 8.00f, pitchSpread: 0.05f, priority: 1, duckUnderVoice: true),
        };

        /// <summary>
        /// Profile for any cue not in MixTable: base gain 0.75, priority 1, ducked under voice, and
        /// at most two plays per 0.15 s window with a 0.06 s gap.
        /// </summary>
        private static readonly CueMixProfile DefaultProfile = new CueMixProfile(
            baseGain: 0.75f,
            minGapSec: 0.06f,
            maxPerWindow: 2,
            windowSec: 0.15f,
            pitchSpread: 0.06f,
            priority: 1,
            duckUnderVoice: true);

        /// <summary>
        /// Fixed mix settings for one cue: gain, throttle limits (minimum gap, count per window,
        /// window length), pitch spread, priority, duck flag and combo flag.
        /// </summary>
        private readonly struct CueMixProfile
        {
            public readonly float BaseGain;
            public readonly float MinGapSec;
            public readonly int MaxPerWindow;
            public readonly float WindowSec;
            public readonly float PitchSpread;
            /// <summary>
            /// Priority runs from 0 (weakest) to 3. StopCombatSfxVoices clears slots below 3, and a
            /// new cue evicts only a strictly lower priority.
            /// </summary>
            public readonly int Priority;
            public readonly bool DuckUnderVoice;
            /// <summary>
            /// Turns on the shared pickup pitch climb in PlaySfx. It defaults to false, and only
            /// the gold and XP pickup rows set it.
            /// </summary>
            public readonly bool ComboPitch;

            public CueMixProfile(float baseGain, float minGapSec, int maxPerWindow, float windowSec, float pitchSpread, int priority, bool duckUnderVoice, bool comboPitch = false)
            {
                BaseGain      = baseGain;
                MinGapSec     = minGapSec;
                MaxPerWindow  = maxPerWindow;
                WindowSec     = windowSec;
                PitchSpread   = pitchSpread;
                Priority      = priority;
                DuckUnderVoice = duckUnderVoice;
                ComboPitch    = comboPitch;
            }
        }

        /// <summary>
        /// Updated by the play methods: the last SFX cue, clip and fallback flag, the last voice
        /// event and clip, the last recall clip, and running totals.
        /// </summary>
        public string LastPlayedSfxCue { get; private set; }
        public AudioClip LastPlayedSfxClip { get; private set; }
        public bool LastSfxUsedFallback { get; private set; }
        public int TotalSfxPlayedCount { get; private set; }
        public VexVoiceEvent LastPlayedVoiceEvent { get; private set; }
        public AudioClip LastPlayedVoiceClip { get; private set; }
        public bool LastVoiceUsedFallback { get; private set; }
        public int TotalVoicePlayedCount { get; private set; }
        public AudioClip LastRecallSfxClip { get; private set; }
        public bool LastRecallUsedFallback { get; private set; }

        /// <summary>
        /// Read-only views of the current skin state and the voice director.
        /// </summary>
        public string ActiveSkinId => _activeSkinId;
        public SkinAudioProfileSO ActiveSkinAudioProfile => _activeSkinAudioProfile;
        public SkinAudioProfileSO ActiveVanillaAudioProfile => _activeVanillaAudioProfile;
        public MellaLix.Core.VexVoiceDirector VoiceDirector => _voiceDirector;
        public bool IsRecallAudioPlaying => _recallSfxSource != null && _recallSfxSource.isPlaying;

        /// <summary>
        /// True while a Vex voice line is playing.
        /// </summary>
        public bool IsVexVoicePlaying => _voiceSource != null && _voiceSource.isPlaying;

        /// <summary>Number of pooled SFX voices currently playing (bounded pool).</summary>
        public int ActiveSfxVoiceCount
        {
            // Counts any pooled source that is still playing, regardless of the end times used for
            // slot reuse.
            get
            {
                if (_sfxPool == null)
                {
                    return 0;
                }
                int n = 0;
                for (int i = 0; i < _sfxPool.Length; i++)
                {
                    if (_sfxPool[i] != null && _sfxPool[i].isPlaying)
                    {
                        n++;
                    }
                }
                return n;
            }
        }

        /// <summary>True when both the arena intro and loop stems are available.</summary>
        public bool HasSeamlessArenaTheme => _arenaIntroClip != null && _arenaLoopClip != null;
        /// <summary>
        /// Seamless-music state for inspection. The scheduled flag stays true until
        /// StopArenaMusicImmediate runs, which can be after the scene has left the arena and the
        /// fade is still running.
        /// </summary>
        public bool IsArenaSeamlessMusicActive => _arenaSeamlessScheduled;
        public double ArenaLoopScheduledDspTime => _arenaLoopScheduledDspTime;
        public AudioClip ArenaIntroClip => _arenaIntroClip;
        public AudioClip ArenaLoopClip => _arenaLoopClip;

        /// <summary>
        /// When true, drops all SFX except UI cues (<c>sfx_ui_*</c>), as well as Vex voice, boss voice and recall audio.
        /// Arena scene sync clears it unless caller re-enables.
        /// </summary>
        public bool SuppressGameplaySfx { get; set; }

        /// <summary>
        /// Play a Vex voice line (combat calls, respawn, victory/defeat) through a single non-overlapping source,
        /// gated by the voice director's per-event cooldowns and variant picks from any registered <c>_N</c> clips.
        /// </summary>
        public bool TryPlayVexVoice(VexVoiceEvent evt)
        {
            // Refused while gameplay audio is suppressed.
            if (SuppressGameplaySfx)
            {
                return false;
            }

            if (_voiceSource == null)
            {
                return false;
            }

            float now = Time.unscaledTime;
            // When clips resolve, whether from a skin profile or the Resources pools, the director
            // receives the event's overrides and the pool size. A cooldown override of 0 or less
            // is passed as -1. Otherwise the director decides from its own categories.
            bool hasSkinClips = TryResolveSkinVoiceClips(evt, out AudioClip[] resolvedSkinClips, out bool resolvedFallback, out SkinVoiceEventOverride eventOverride, out float effectiveVoiceGain);
            // Gives up only when nothing resolves and no Resources voice pools were loaded at all.
            if (!hasSkinClips && _voicePools.Count == 0)
            {
                return false;
            }
            string categoryKey = SkinVoiceEventMapper.GetLegacyCategoryKey(SkinVoiceEventMapper.FromVexVoiceEvent(evt));
            VoiceDispatchDecision decision = hasSkinClips
                ? _voiceDirector.TryRequest(
                    evt,
                    now,
                    eventOverride.PriorityOverride,
                    eventOverride.CooldownOverrideSeconds > 0f ? eventOverride.CooldownOverrideSeconds : -1f,
                    eventOverride.UseInterruptOverride,
                    eventOverride.InterruptOverride,
                    categoryKey,
                    resolvedSkinClips.Length)
                : _voiceDirector.TryRequest(evt, now);
            return ExecuteVoiceDecision(evt, decision, now, hasSkinClips ? resolvedSkinClips : null, resolvedFallback, effectiveVoiceGain);
        }

        /// <summary>
        /// The director decides whether an idle taunt is due. The vo_idle count is re-synced on
        /// each call so its variant index fits the current skin's idle pool.
        /// </summary>
        public void TickVexIdleVoice(bool gameplayActive)
        {
            if (SuppressGameplaySfx)
            {
                return;
            }

            if (_voiceSource == null)
            {
                return;
            }

            float now = Time.unscaledTime;
            bool hasSkinIdleClips = TryResolveSkinVoiceClips(VexVoiceEvent.IdleTaunt, out AudioClip[] skinIdleClips, out bool skinIdleFallback, out SkinVoiceEventOverride skinIdleOverride, out float skinIdleVoiceGain);
            if (!hasSkinIdleClips && _voicePools.Count == 0)
            {
                return;
            }

            if (hasSkinIdleClips)
            {
                _voiceDirector.SyncCategoryCount("vo_idle", skinIdleClips.Length);
            }

            VoiceDispatchDecision decision = _voiceDirector.TickIdleTaunt(now, gameplayActive);
            ExecuteVoiceDecision(VexVoiceEvent.IdleTaunt, decision, now, hasSkinIdleClips ? skinIdleClips : null, skinIdleFallback, skinIdleVoiceGain);
        }

        /// <summary>
        /// Plays what the director chose. The variant index is clamped into the pool, and skin
        /// clips win; otherwise the Resources pool under the decision's category key is used, at a
        /// gain of 1.
        /// </summary>
        private bool ExecuteVoiceDecision(VexVoiceEvent evt, VoiceDispatchDecision decision, float now, AudioClip[] skinClips, bool usedFallback, float voiceGainMult)
        {
            if (!decision.ShouldPlay)
            {
                return false;
            }

            AudioClip clip = null;
            if (skinClips != null && skinClips.Length > 0)
            {
                int slotIdx = Mathf.Clamp(decision.ClipIndex, 0, skinClips.Length - 1);
                clip = skinClips[slotIdx];
            }
            else if (_voicePools.TryGetValue(decision.CategoryKey, out List<AudioClip> vexClipList) && vexClipList.Count > 0)
            {
                int slotIdx = Mathf.Clamp(decision.ClipIndex, 0, vexClipList.Count - 1);
                clip = vexClipList[slotIdx];
                usedFallback = true;
                voiceGainMult = 1f;
            }

            if (clip == null)
            {
                return false;
            }

            // A running line is stopped first only when the decision says to interrupt it.
            if (decision.InterruptCurrent && _voiceSource.isPlaying)
            {
                _voiceSource.Stop();
            }

            _activeVoiceGainMult = Mathf.Clamp(voiceGainMult, 0.25f, 1.5f);
            _voiceSource.clip = clip;
            _voiceSource.pitch = 1f;
            // Refresh source volumes so the new voice gain multiplier applies before playback starts.
            UpdateMusicAndVoiceVolumes();
            _voiceSource.Play();
            // Tells the director when the line started and how long it is, so cooldowns run from
            // actual playback.
            _voiceDirector.CommitLinePlayed(now, clip.length);

            LastPlayedVoiceEvent = evt;
            LastPlayedVoiceClip = clip;
            LastVoiceUsedFallback = usedFallback;
            TotalVoicePlayedCount++;
            return true;
        }

        /// <summary>
        /// Play a boss callout (spawn, signature spell or death) on its own emitter. Spawn and death callouts always
        /// play; spell callouts yield to Vex voice and to a running boss callout, and share a cooldown.
        /// </summary>
        public bool TryPlayBossVoice(EnemyArchetypeId bossId, BossVoiceCue cue)
        {
            // Refused while suppressed, without a boss source, or when no boss clips were loaded.
            if (SuppressGameplaySfx)
            {
                return false;
            }
            if (_bossVoiceSource == null || _bossVoicePools.Count == 0)
            {
                return false;
            }

            // Only the five mapped mini-bosses have callouts; any other archetype returns false.
            string bossSlug = bossId switch
            {
                EnemyArchetypeId.MiniBossEternumRekSai => "reksai",
                EnemyArchetypeId.MiniBossBriar => "briar",
                EnemyArchetypeId.MiniBossVelKoz => "velkoz",
                EnemyArchetypeId.MiniBossWarwick => "warwick",
                EnemyArchetypeId.MiniBossYasuo => "yasuo",
                _ => null
            };
            if (bossSlug == null)
            {
                return false;
            }

            float now = Time.unscaledTime;
            // Spawn and death are critical: they skip the three gates below and cut any running
            // boss line. Spell callouts need Vex to be silent, the boss source idle, and 7 s since
            // the last spell callout.
            bool isCritical = cue == BossVoiceCue.Spawn || cue == BossVoiceCue.Death;
            if (!isCritical && _voiceSource != null && _voiceSource.isPlaying)
            {
                return false;
            }
            if (!isCritical && _bossVoiceSource.isPlaying)
            {
                return false;
            }
            if (!isCritical && now - _lastBossSpellVoiceTime < 7f)
            {
                return false;
            }

            string eventLabel = cue switch
            {
                BossVoiceCue.Spawn => "spawn",
                BossVoiceCue.Death => "death",
                _ => "spell"
            };
            // Builds the pool key from the slug and the event, such as boss_briar_spell, which
            // matches clips like boss_briar_spell_1 once their suffix was stripped at load.
            string categoryKey = $"boss_{bossSlug}_{eventLabel}";
            if (!_bossVoicePools.TryGetValue(categoryKey, out List<AudioClip> clips) || clips.Count == 0)
            {
                return false;
            }

            int picked = PickVariantIndex(categoryKey, clips.Count);
            AudioClip clip = clips[picked];
            if (clip == null)
            {
                return false;
            }

            if (isCritical && _bossVoiceSource.isPlaying)
            {
                _bossVoiceSource.Stop();
            }

            _bossVoiceSource.clip = clip;
            _bossVoiceSource.pitch = 1f;
            UpdateMusicAndVoiceVolumes();
            _bossVoiceSource.Play();
            // Only spell callouts restart the cooldown, so spawn and death never delay the next
            // spell line.
            if (!isCritical)
            {
                _lastBossSpellVoiceTime = now;
            }
            return true;
        }

        /// <summary>
        /// Returns a random index in 0..count-1 that differs from the last one stored for the key;
        /// a count of 0 or 1 returns 0. A repeat is shifted by 1 plus a random step below count-1,
        /// modulo count, so it never lands back on itself. With count 4 and last 2, a repeat
        /// becomes 3, 0 or 1. A new key reads its last index as 0, so its first pick is never 0.
        /// </summary>
        private int PickVariantIndex(string cueKey, int count)
        {
            if (count <= 1)
            {
                return 0;
            }
            _lastSfxVariant.TryGetValue(cueKey, out int lastIdx);
            int pick = UnityEngine.Random.Range(0, count);
            if (pick == lastIdx)
            {
                pick = (pick + 1 + UnityEngine.Random.Range(0, count - 1)) % count;
            }
            _lastSfxVariant[cueKey] = pick;
            return pick;
        }
    }
}

/*
 * Plays a character's legacy Animation clips and writes per-material-slot shader properties for
 * its gameplay visual states. Play* and Update* calls map canonical clip names to baked raw names
 * through a clip map, crossfade them, and set a shared action-lock time; UpdateLocomotion only
 * swaps idle and run loops once that time has passed. Stealth, doom-ready, ult and recall-prop
 * visuals are written through cached MaterialPropertyBlocks or shared materials to slot indices
 * taken from a submesh binding plan. RebindVisual recaches that plan for a new visual root and
 * then replays the current visual flags. The visual setters also cache bindings on demand when
 * they run before Awake.
 */
using System.Linq;
using UnityEngine;
using MellaLix.Core;
using MellaLix.Core.Skins;

namespace MellaLix.Player
{
    /// <summary>
    /// Shared animation state: _actionLockUntil blocks looping locomotion, _currentLoop records
    /// which loop the driver last claimed, and _isDead stops most Play calls until PlaySpawn or
    /// StartMenuIdle clears it.
    /// </summary>
    public class VexAnimationDriver : MonoBehaviour
    {
        /// <summary>
        /// May be null in the inspector; EnsureAnimationRef then searches the hierarchy for one,
        /// and RebindVisual clears it and looks it up again under the new visual root.
        /// </summary>
        [SerializeField] private Animation _legacyAnimation;
        /// <summary>
        /// Filled through the out parameter of the hierarchy inspection. Several setters treat null
        /// as "bindings not cached yet" and try caching again before they write anything.
        /// </summary>
        private SkinnedMeshRenderer _skinnedRenderer;
        /// <summary>
        /// When the caller passes a precomputed plan, it replaces the plan built by inspecting the
        /// hierarchy, but the skinned renderer still comes from that inspection.
        /// </summary>
        private SkinSubmeshBindingPlan _submeshPlan;

        // Material slot indices per submesh role, captured when the visual is bound
        // so per-frame property changes do not have to search the mesh layout again.
        private int[] _bodyMatIndices = System.Array.Empty<int>();
        private int[] _shadowMatIndices = System.Array.Empty<int>();
        private int[] _eyeMatIndices = System.Array.Empty<int>();
        private int[] _ultMatIndices = System.Array.Empty<int>();
        private int[] _fxOverlayMatIndices = System.Array.Empty<int>();
        private int[] _recallPropMatIndices = System.Array.Empty<int>();
        /// <summary>
        /// The map is built from the Animation recorded here. EnsureAnimationRef compares the two
        /// and rebuilds the map whenever the Animation reference changes.
        /// </summary>
        private SkinAnimationClipMap _clipMap;
        private Animation _clipMapSourceAnimation;
        /// <summary>
        /// Left null by RebindVisual when no profile is passed; CacheSubmeshBindings then takes
        /// both profiles from a bound VexSkinBinding on this object if one exists.
        /// </summary>
        private SkinVisualProfileSO _activeVisualProfile;
        private SkinVisualProfileSO _fallbackVisualProfile;
        /// <summary>
        /// Makes clip validation warnings log once per Animation the map is built from;
        /// RebindVisual resets it so a new visual is checked again.
        /// </summary>
        private bool _loggedClipValidation;
        /// <summary>
        /// Starts as the vanilla theme, so ApplyGroundRingThemeMpb writes only the doom and stealth
        /// factors until ApplySkinVfxTheme supplies a themed palette.
        /// </summary>
        private MellaLix.VFX.SkinVfxThemeSnapshot _vfxTheme = MellaLix.VFX.SkinVfxThemeSnapshot.CreateVanillaDefault();
        /// <summary>
        /// Parallel to _recallPropMatIndices (same length and order): element i is the material
        /// that was in slot _recallPropMatIndices[i] when bindings were cached, or null if that
        /// slot index was out of range.
        /// </summary>
        private Material[] _recallPropDefaultMaterials = System.Array.Empty<Material>();

        // Shared MaterialPropertyBlocks — one instance per driver keeps allocation out of the hot path.
        private MaterialPropertyBlock _bodyMpb;
        private MaterialPropertyBlock _eyeMpb;
        private MaterialPropertyBlock _ultMpb;
        private MaterialPropertyBlock _shadowMpb;
        /// <summary>
        /// One block is shared by the theme, stealth and doom writers. The stealth and doom writers
        /// read the renderer's current block before editing, so each keeps the others' values.
        /// </summary>
        private MaterialPropertyBlock _ringMpb;

        // Ground indicator renderer — located by name under the driver's own transform hierarchy.
        private Renderer _groundRingRenderer;

        // ---- Shader Graph property IDs ----
        private static readonly int PropBaseColor      = Shader.PropertyToID("_BaseColor");
        private static readonly int PropRimColor       = Shader.PropertyToID("_RimColor");
        private static readonly int PropRimStrength    = Shader.PropertyToID("_RimStrength");
        private static readonly int PropEmissionColor  = Shader.PropertyToID("_EmissionColor");
        private static readonly int PropDoomFactor     = Shader.PropertyToID("_DoomFactor");
        private static readonly int PropStealthFactor  = Shader.PropertyToID("_StealthFactor");
        private static readonly int PropAccentColor    = Shader.PropertyToID("_AccentColor");
        private static readonly int PropDoomColor      = Shader.PropertyToID("_DoomColor");
        private static readonly int PropStealthColor   = Shader.PropertyToID("_StealthColor");
        private static readonly int PropInkColor       = Shader.PropertyToID("_InkColor");

        // ---- Per-slot resting material state ----
        // Body: off-white with a faint lavender rim — holds a little more presence
        // in the arena without drifting into pure white.
        private static readonly Color VexBodyRestingBaseColor = new Color(1.05f, 1.05f, 1.06f, 1f);
        /// <summary>
        /// The body colours are fixed here and not read from a visual profile;
        /// SetBrushStealthVisual restores them when leaving brush.
        /// </summary>
        private static readonly Color VexBodyRestingRimColor  = new Color(0.62f, 0.64f, 0.78f, 1f);

        // Shadow: resting purple rim so the cloak is always visible against dark background.
        private static readonly Color VexShadowRestingRimColor = new Color(0.42f, 0.24f, 0.82f, 1f);

        // Eyes: strong default cyan (passes bloom threshold without Doom active).
        private static readonly Color VexEyeRestingColor = new Color(1.38f, 1.68f, 2.4f, 1f);
        /// <summary>
        /// The eye and shadow constants are fallbacks only: a profile colour replaces them whenever
        /// its alpha is above 0.01.
        /// </summary>
        private static readonly Color VexEyeDoomColor    = new Color(0.65f, 2.25f, 2.55f, 1f);

        // Ult: pulsing violet aura.
        private static readonly Color VexUltActiveColor  = new Color(0.68f, 0.34f, 1.0f, 0.85f);

        // Body rim strength at rest.
        private const float VexBodyRestingRimStrength = 0.08f;

        /// <summary>
        /// A Time.time deadline. UpdateLocomotion does nothing before it; one-shots set it to now
        /// plus their lock length, and PlayDeath sets it to float.MaxValue.
        /// </summary>
        private float _actionLockUntil;
        /// <summary>
        /// Set only by PlayDeath and cleared only by PlaySpawn and StartMenuIdle; while true, the
        /// Play methods and UpdateLocomotion return without playing.
        /// </summary>
        private bool  _isDead;
        /// <summary>
        /// Tracks whether the knock-up start has already been played, so repeated
        /// UpdateKnockUp(true) calls move on to the loop instead of restarting the start clip.
        /// </summary>
        private bool _isKnockedUp;
        /// <summary>
        /// Lets EndBlastLeap release the action lock only when a leap is in progress. PlayDash,
        /// UpdateKnockUp and StartMenuIdle also clear it.
        /// </summary>
        private bool _isBlastLeaping;

        // Prevent per-frame MaterialPropertyBlock reapplication — apply once on state change.
        private bool _doomReadyVisual;
        /// <summary>
        /// The Initialized flags let the first doom and brush calls run even when the requested
        /// value equals the bool default, so resting properties are written once at startup and
        /// again after every rebind.
        /// </summary>
        private bool _doomVisualInitialized;
        private bool _inBrushVisual;
        private bool _brushVisualInitialized;
        private bool _ultVisualActive;
        private bool _recallPropActive;
        /// <summary>
        /// Holds the canonical name of the loop last started. An empty string means no loop is
        /// claimed, so the next UpdateLocomotion call crossfades even if the requested loop was
        /// playing before.
        /// </summary>
        private string _currentLoop = "";
        /// <summary>
        /// ConfigureClipWrapModes sets each of these that resolves to WrapMode.Loop. Names that do
        /// not resolve on the current visual are skipped.
        /// </summary>
        private static readonly string[] LoopClips = { "Idle_Loop", "Idle_Hold", "Run_Base", "Run_Haste", "Run_Slow", "Homeguard", "Spell4_Dash", "Stunned", "KnockUp_Loop", "Dance_Base" };

        // ---- Presence rig ----
        private VexShadowPresenceRig _presenceRig;
        /// <summary>
        /// Looked up on first access when the cached value is null; CacheSubmeshBindings fills the
        /// same field.
        /// </summary>
        public VexShadowPresenceRig PresenceRig
        {
            get
            {
                if (_presenceRig == null) _presenceRig = GetComponent<VexShadowPresenceRig>();
                return _presenceRig;
            }
        }

        /// <summary>Vex animation clip map (rebuilt when the animation source changes).</summary>
        public SkinAnimationClipMap ClipMap
        {
            // Reading the map can rebuild it if the Animation reference changed since the last
            // build.
            get
            {
                EnsureAnimationRef();
                return _clipMap;
            }
        }

        /// <summary>
        /// Caches the default bindings lazily, so the plan can be read before Awake has run.
        /// </summary>
        public SkinSubmeshBindingPlan SubmeshPlan
        {
            get
            {
                if (_submeshPlan == null)
                {
                    CacheDefaultSubmeshBindings();
                }
                return _submeshPlan;
            }
        }

        /// <summary>
        /// These return the cached arrays themselves; a caller that writes into one changes the
        /// slots this driver writes to.
        /// </summary>
        public int[] BodySlotIndices => _bodyMatIndices;
        public int[] ShadowSlotIndices => _shadowMatIndices;
        public int[] EyeSlotIndices => _eyeMatIndices;
        public int[] UltSlotIndices => _ultMatIndices;
        public int[] FxOverlaySlotIndices => _fxOverlayMatIndices;
        public int[] RecallPropSlotIndices => _recallPropMatIndices;
        public bool IsRecallPropActive => _recallPropActive;
        public SkinnedMeshRenderer PrimarySkinnedRenderer => _skinnedRenderer;

        /// <summary>
        /// The order matters: the Animation and clip map must exist before wrap modes are set, and
        /// slot bindings must be cached before the three visual setters write their resting values.
        /// PlaySpawn runs last so the spawn clip is not replaced.
        /// </summary>
        private void Awake()
        {
            EnsureAnimationRef();
            ConfigureClipWrapModes();
            CacheDefaultSubmeshBindings();
            MellaLix.VFX.RiftToonInking.ApplyToCharacterHierarchy(gameObject);
            SetUltVisualActive(false);
            SetDoomReadyVisual(false);
            SetBrushStealthVisual(false);
            PlaySpawn();
        }

        /// <summary>
        /// Point animation playback and material lookup at a newly assembled visual root.
        /// </summary>
        public void RebindVisual(
            GameObject visualRoot = null,
            SkinVisualProfileSO activeProfile = null,
            SkinVisualProfileSO fallbackProfile = null,
            SkinSubmeshBindingPlan precomputedPlan = null)
        {
            // The profiles are set before bindings are cached so the hierarchy inspection and the
            // recolouring fallbacks use them.
            _activeVisualProfile = activeProfile;
            _fallbackVisualProfile = fallbackProfile;
            // Everything tied to the old visual is dropped first, so no clip state, loop claim or
            // recall-prop material from the previous hierarchy is reused.
            _skinnedRenderer = null;
            _legacyAnimation = null;
            _clipMap = null;
            _clipMapSourceAnimation = null;
            _loggedClipValidation = false;
            _currentLoop = "";
            _recallPropActive = false;
            _recallPropDefaultMaterials = System.Array.Empty<Material>();

            // With no visual root given, the search covers this whole object, including inactive
            // children.
            var searchRoot = visualRoot != null ? visualRoot : gameObject;
            _legacyAnimation = searchRoot.GetComponentInChildren<Animation>(true);
            // The map is rebuilt directly, even when no Animation was found. With
            // _loggedClipValidation reset above, the new clips are validated once.
            RebuildClipMap();
            ConfigureClipWrapModes();
            CacheSubmeshBindings(searchRoot, precomputedPlan);

            // The current flags are saved and the Initialized flags cleared, so each setter runs
            // past its no-change early-out and writes the same state onto the newly bound slots.
            bool ultWasActive = _ultVisualActive;
            bool doomWasActive = _doomReadyVisual;
            bool brushWasActive = _inBrushVisual;
            _doomVisualInitialized = false;
            _brushVisualInitialized = false;
            SetUltVisualActive(ultWasActive);
            SetDoomReadyVisual(doomWasActive);
            SetBrushStealthVisual(brushWasActive);
        }

        /// <summary>
        /// Populates cached submesh indices. Must be idempotent — called from both
        /// Awake and lazily from any setter that runs before Awake.
        /// </summary>
        private void CacheDefaultSubmeshBindings()
        {
            // Prefers a child named VexVisual and otherwise searches from this object. This is the
            // same choice EnsureAnimationRef makes for the Animation.
            GameObject searchRoot = null;
            var visualRoot = transform.Find("VexVisual");
            if (visualRoot != null)
            {
                searchRoot = visualRoot.gameObject;
            }
            CacheSubmeshBindings(searchRoot != null ? searchRoot : gameObject, null);
        }

        /// <summary>
        /// Rebuilds every per-role slot array from the plan, creates the property blocks on first
        /// use, finds the ground ring and presence rig if they are not cached yet, snapshots the
        /// recall-prop materials, and reapplies the ring theme.
        /// </summary>
        private void CacheSubmeshBindings(GameObject searchRoot, SkinSubmeshBindingPlan precomputedPlan)
        {
            // Only fills profiles when none were given; a passed-in active profile is never
            // replaced by the binding's.
            if (_activeVisualProfile == null && TryGetComponent<VexSkinBinding>(out var binding) && binding.IsBound)
            {
                _activeVisualProfile = binding.ActiveVisualProfile;
                _fallbackVisualProfile = binding.ResolvedSkin.VanillaVisual;
            }

            // This also replaces _skinnedRenderer, which can become null when the hierarchy has no
            // skinned renderer the inspection accepts.
            var plan = SkinSubmeshSemanticBinder.InspectHierarchy(
                searchRoot != null ? searchRoot : gameObject,
                out _skinnedRenderer,
                _activeVisualProfile,
                _fallbackVisualProfile);
            _submeshPlan = precomputedPlan ?? plan;
            if (_submeshPlan != null)
            {
                // A merged plan numbers each renderer's slots from 0, so only the slots named for
                // the skinned renderer are used on it.
                string skinnedName = _skinnedRenderer != null ? _skinnedRenderer.gameObject.name : null;
                // Example: slots {Body, renderer "Torso", 0}, {Body, renderer "Cape", 0} and
                // {Body, no renderer name, 2} with skinnedName "Torso" give body indices [0, 2].
                // The Cape slot is dropped, and unknown slots are never included.
                int[] OwnSlots(SkinSubmeshRole role) => _submeshPlan.Slots
                    .Where(s => s.IsKnown && s.Role == role && (string.IsNullOrEmpty(s.RendererName) || s.RendererName == skinnedName))
                    .Select(s => s.SlotIndex).ToArray();
                _bodyMatIndices = OwnSlots(SkinSubmeshRole.Body);
                _shadowMatIndices = OwnSlots(SkinSubmeshRole.Shadow);
                _eyeMatIndices = OwnSlots(SkinSubmeshRole.EyeActive);
                _ultMatIndices = OwnSlots(SkinSubmeshRole.UltForm);
                _fxOverlayMatIndices = OwnSlots(SkinSubmeshRole.SkinFxOverlay);
                _recallPropMatIndices = OwnSlots(SkinSubmeshRole.RecallProp);
                // Unknown slots are excluded from all role arrays above, so the warning is the
                // only sign that part of the mesh will not be recoloured.
                if (_submeshPlan.HasUnknowns)
                {
                    Debug.LogWarning(_submeshPlan.FormatDiagnosticSummary("VexAnimationDriver:" + name));
                }
            }
            else
            {
                _bodyMatIndices = System.Array.Empty<int>();
                _shadowMatIndices = System.Array.Empty<int>();
                _eyeMatIndices = System.Array.Empty<int>();
                _ultMatIndices = System.Array.Empty<int>();
                _fxOverlayMatIndices = System.Array.Empty<int>();
                _recallPropMatIndices = System.Array.Empty<int>();
            }

            // ??= creates each block once for the driver's lifetime, so rebinds reuse the same
            // instances.
            _bodyMpb ??= new MaterialPropertyBlock();
            _eyeMpb ??= new MaterialPropertyBlock();
            _ultMpb ??= new MaterialPropertyBlock();
            _shadowMpb ??= new MaterialPropertyBlock();
            _ringMpb ??= new MaterialPropertyBlock();

            // Cache Ground Indicator and Presence Rig
            if (_groundRingRenderer == null)
            {
                // Transform.Find with a plain name only checks direct children of this transform.
                var ring = transform.Find("GroundIndicator");
                if (ring != null)
                {
                    _groundRingRenderer = ring.GetComponent<Renderer>();
                }
            }
            if (_presenceRig == null)
            {
                _presenceRig = GetComponent<VexShadowPresenceRig>();
            }

            // The snapshot must come after the recall-prop indices are rebuilt, because it is
            // indexed in parallel with them.
            CacheDefaultRecallPropMaterials();
            ApplyGroundRingThemeMpb();
        }

        /// <summary>
        /// Snapshots the materials currently in the recall-prop slots so SetRecallPropActive(false)
        /// can put them back. With no renderer or no recall slots, the snapshot becomes empty.
        /// </summary>
        private void CacheDefaultRecallPropMaterials()
        {
            if (_skinnedRenderer == null || _recallPropMatIndices == null || _recallPropMatIndices.Length == 0)
            {
                _recallPropDefaultMaterials = System.Array.Empty<Material>();
                return;
            }

            // The array is edited locally and assigned back in SetRecallPropActive; here it is
            // only read.
            var materials = _skinnedRenderer.sharedMaterials;
            _recallPropDefaultMaterials = new Material[_recallPropMatIndices.Length];
            for (int i = 0; i < _recallPropMatIndices.Length; i++)
            {
                var slotIndex = _recallPropMatIndices[i];
                _recallPropDefaultMaterials[i] = slotIndex >= 0 && slotIndex < materials.Length
                    ? materials[slotIndex]
                    : null;
            }
        }

        /// <summary>
        /// Stores the theme for later ring updates, repaints the ring at once, and forwards the
        /// theme to the presence rig when one was found.
        /// </summary>
        public void ApplySkinVfxTheme(MellaLix.VFX.SkinVfxThemeSnapshot theme)
        {
            _vfxTheme = theme;
            ApplyGroundRingThemeMpb();
            _presenceRig?.ApplySkinVfxTheme(theme);
        }

        private void ApplyGroundRingThemeMpb()
        {
            if (_groundRingRenderer == null || _ringMpb == null) return;

            // Clear wipes every property, so the doom and stealth factors are rewritten from the
            // current flags below. For the vanilla theme only those two factors remain, and the
            // ring material's own colours show.
            _ringMpb.Clear();
            if (!_vfxTheme.IsVanilla)
            {
                var palette = _vfxTheme.Palette;
                _ringMpb.SetColor(PropBaseColor, palette.GroundRingBase);
                _ringMpb.SetColor(PropAccentColor, palette.GroundRingDoom);
                _ringMpb.SetColor(PropDoomColor, palette.GroundRingDoom);
                _ringMpb.SetColor(PropStealthColor, palette.GroundRingStealth);
                var ink = palette.InkDark;
                // Only the ink colour's RGB comes from the palette; its alpha is always 0.44.
                _ringMpb.SetColor(PropInkColor, new Color(ink.r, ink.g, ink.b, 0.44f));
            }
            _ringMpb.SetFloat(PropDoomFactor, _doomReadyVisual ? 1f : 0f);
            _ringMpb.SetFloat(PropStealthFactor, _inBrushVisual ? 1f : 0f);
            _groundRingRenderer.SetPropertyBlock(_ringMpb);
        }

        /// <summary>
        /// Swaps the recall-prop slots between a given material and the snapshotted defaults. It
        /// returns true only when the prop is now showing a supplied material, and false when the
        /// renderer or recall slots are missing.
        /// </summary>
        public bool SetRecallPropActive(bool active, Material activeMaterial = null)
        {
            if (_skinnedRenderer == null)
            {
                CacheDefaultSubmeshBindings();
            }

            if (_skinnedRenderer == null || _recallPropMatIndices == null || _recallPropMatIndices.Length == 0)
            {
                _recallPropActive = false;
                return false;
            }

            // Retakes the snapshot if it no longer matches the slot list in length. Lookups by i
            // below rely on the two arrays having the same length.
            if (_recallPropDefaultMaterials == null || _recallPropDefaultMaterials.Length != _recallPropMatIndices.Length)
            {
                CacheDefaultRecallPropMaterials();
            }

            var materials = _skinnedRenderer.sharedMaterials;
            bool changed = false;
            for (int i = 0; i < _recallPropMatIndices.Length; i++)
            {
                int slotIndex = _recallPropMatIndices[i];
                if (slotIndex < 0 || slotIndex >= materials.Length)
                {
                    continue;
                }

                // Example: active=true with activeMaterial null selects the defaults, so the prop
                // is restored and the method returns false.
                Material desired = active && activeMaterial != null
                    ? activeMaterial
                    : _recallPropDefaultMaterials[i];
                // A null default, taken from an out-of-range slot, and a slot that already holds
                // the desired material are both skipped, so repeated calls do not reassign.
                if (desired == null || materials[slotIndex] == desired)
                {
                    continue;
                }

                materials[slotIndex] = desired;
                changed = true;
            }

            // Writing sharedMaterials changes the shared material set on the renderer, so it is
            // done only when at least one slot actually changed.
            if (changed)
            {
                _skinnedRenderer.sharedMaterials = materials;
            }

            _recallPropActive = active && activeMaterial != null;
            return _recallPropActive;
        }

        /// <summary>
        /// Plays the recall clip. If targetChannelDuration is provided, playback speed is
        /// derived from the clip length so the clip ends together with the gameplay channel
        /// (clamped to 0.5x–3x). Returns the clip length, or 0 when nothing was played.
        /// </summary>
        public float PlayRecall(string clipName = "Recall", float normalizedStartTime = 0f, bool holdForever = false, float targetChannelDuration = -1f)
        {
            // Example of the speed rule below: a 4 s clip with an 8 s channel plays at 0.5x and a
            // 1 s channel gives 4x, clamped to 3x. A target of 0.1 s or less is ignored and the
            // clip plays at 1x.
            if (_isDead)
            {
                return 0f;
            }

            EnsureAnimationRef();
            if (_legacyAnimation == null)
            {
                return 0f;
            }

            // A blank name becomes "Recall". A custom name that does not resolve falls back to
            // "Recall" before the method gives up and returns 0.
            var requestedClip = string.IsNullOrWhiteSpace(clipName) ? "Recall" : clipName;
            var state = ResolveClipState(requestedClip, out var actualRawClip);
            if (state == null && !string.Equals(requestedClip, "Recall", System.StringComparison.OrdinalIgnoreCase))
            {
                state = ResolveClipState("Recall", out actualRawClip);
            }
            if (state == null)
            {
                return 0f;
            }

            // The 0.01 floor keeps the speed division and the start-time product finite for
            // zero-length clips.
            float clipLength = Mathf.Max(0.01f, state.length);
            float speedScale = targetChannelDuration > 0.1f
                ? Mathf.Clamp(clipLength / targetChannelDuration, 0.5f, 3.0f)
                : 1f;
            // The action lock follows the channel duration when one is given, but the return value
            // is still the clip's own length.
            float effectiveDuration = targetChannelDuration > 0.1f ? targetChannelDuration : clipLength;

            _currentLoop = "";
            // ClampForever holds the last frame after the clip ends; Once lets the clip finish and
            // stop.
            state.wrapMode = holdForever ? WrapMode.ClampForever : WrapMode.Once;
            state.speed = speedScale;
            // AnimationState.time is in seconds, so the normalized start is clamped to 0..1 and
            // scaled; for a 3 s clip, 0.5 starts at 1.5 s.
            state.time = Mathf.Clamp01(normalizedStartTime) * clipLength;
            // When resuming partway through, the fade is 0 and Sample applies the pose in the same
            // frame, so there is no blend from the previous pose.
            _legacyAnimation.CrossFade(actualRawClip, normalizedStartTime > 0.001f ? 0f : 0.08f, PlayMode.StopAll);
            if (normalizedStartTime > 0.001f)
            {
                _legacyAnimation.Sample();
            }
            // Locks for at least 0.2 s, even for very short clips.
            _actionLockUntil = Time.time + Mathf.Max(0.2f, effectiveDuration);
            return clipLength;
        }

        /// <summary>
        /// Plays the wind-down once at 1.15x and locks for the real-time length of the clip, capped
        /// at 0.65 s; a 1.0 s clip gives 1.0 / 1.15 = 0.87, capped to 0.65. It returns that lock
        /// duration, or 0 when nothing plays.
        /// </summary>
        public float PlayRecallWinddown(string clipName = "Recall_Winddown")
        {
            if (_isDead)
            {
                return 0f;
            }

            EnsureAnimationRef();
            if (_legacyAnimation == null)
            {
                return 0f;
            }

            var requestedClip = string.IsNullOrWhiteSpace(clipName) ? "Recall_Winddown" : clipName;
            var state = ResolveClipState(requestedClip, out var actualRawClip);
            if (state == null && !string.Equals(requestedClip, "Recall_Winddown", System.StringComparison.OrdinalIgnoreCase))
            {
                state = ResolveClipState("Recall_Winddown", out actualRawClip);
            }
            if (state == null)
            {
                return 0f;
            }

            _currentLoop = "";
            state.wrapMode = WrapMode.Once;
            state.speed = 1.15f;
            state.time = 0f;
            _legacyAnimation.CrossFade(actualRawClip, 0.06f, PlayMode.StopAll);
            float duration = Mathf.Min(0.65f, state.length / 1.15f);
            _actionLockUntil = Time.time + duration;
            return duration;
        }

        /// <summary>
        /// Only releases the lock and the loop claim; the clip keeps running until the next
        /// UpdateLocomotion call crossfades away from it.
        /// </summary>
        public void StopRecallAnimation()
        {
            _actionLockUntil = 0f;
            _currentLoop = "";
        }

        /// <summary>
        /// Stealth visual cue — desaturate the body and boost the shadow veil rim
        /// while Vex is inside a brush. No-op if the flag hasn't changed.
        /// </summary>
        public void SetBrushStealthVisual(bool inBrush)
        {
            // Unlike SetUltVisualActive, repeated calls with the same flag write nothing once the
            // first call has run.
            if (_brushVisualInitialized && _inBrushVisual == inBrush) return;
            _brushVisualInitialized = true;
            _inBrushVisual = inBrush;

            if (_skinnedRenderer == null) CacheDefaultSubmeshBindings();
            float stealthTarget = inBrush ? 1f : 0f;

            // Body slots get fixed stealth or resting colours and rim strength. No profile value
            // is consulted here.
            if (_skinnedRenderer != null && _bodyMpb != null && _bodyMatIndices.Length > 0)
            {
                for (int i = 0; i < _bodyMatIndices.Length; i++)
                {
                    var slotIdx = _bodyMatIndices[i];
                    // Reads the slot's current block into the shared instance before editing, so
                    // values other setters wrote to this slot are written back with the change.
                    _skinnedRenderer.GetPropertyBlock(_bodyMpb, slotIdx);
                    if (inBrush)
                    {
                        _bodyMpb.SetColor(PropBaseColor, new Color(0.62f, 0.72f, 0.88f, 1f));
                        _bodyMpb.SetColor(PropRimColor,  new Color(0.28f, 0.86f, 0.72f, 1f));
                        _bodyMpb.SetFloat(PropRimStrength, 0.42f);
                    }
                    else
                    {
                        _bodyMpb.SetColor(PropBaseColor,   VexBodyRestingBaseColor);
                        _bodyMpb.SetColor(PropRimColor,    VexBodyRestingRimColor);
                        _bodyMpb.SetFloat(PropRimStrength, VexBodyRestingRimStrength);
                    }
                    _skinnedRenderer.SetPropertyBlock(_bodyMpb, slotIdx);
                }
            }

            if (_skinnedRenderer != null && _shadowMpb != null && _shadowMatIndices.Length > 0)
            {
                for (int i = 0; i < _shadowMatIndices.Length; i++)
                {
                    var shadowSlot = _shadowMatIndices[i];
                    _skinnedRenderer.GetPropertyBlock(_shadowMpb, shadowSlot);
                    // Shadow and eye slots only receive the stealth factor; their colours are left
                    // to SetDoomReadyVisual.
                    _shadowMpb.SetFloat(PropStealthFactor, stealthTarget);
                    _skinnedRenderer.SetPropertyBlock(_shadowMpb, shadowSlot);
                }
            }

            if (_skinnedRenderer != null && _eyeMpb != null && _eyeMatIndices.Length > 0)
            {
                for (int i = 0; i < _eyeMatIndices.Length; i++)
                {
                    _skinnedRenderer.GetPropertyBlock(_eyeMpb, _eyeMatIndices[i]);
                    _eyeMpb.SetFloat(PropStealthFactor, stealthTarget);
                    _skinnedRenderer.SetPropertyBlock(_eyeMpb, _eyeMatIndices[i]);
                }
            }

            // The ring block is read first, so the theme colours and the doom factor already on it
            // are kept.
            if (_groundRingRenderer != null && _ringMpb != null)
            {
                _groundRingRenderer.GetPropertyBlock(_ringMpb);
                _ringMpb.SetFloat(PropStealthFactor, stealthTarget);
                _groundRingRenderer.SetPropertyBlock(_ringMpb);
            }

            _presenceRig?.SetBrushStealthVisual(inBrush);
        }

        /// <summary>
        /// Doom Ready visual cue — boost shadow rim, brighten eyes, shift ground ring.
        /// No-op if the flag hasn't changed.
        /// </summary>
        public void SetDoomReadyVisual(bool doomReady)
        {
            // The same no-change early-out as the brush setter; RebindVisual clears
            // _doomVisualInitialized to force a rewrite.
            if (_doomVisualInitialized && _doomReadyVisual == doomReady) return;
            _doomVisualInitialized = true;
            _doomReadyVisual = doomReady;

            if (_skinnedRenderer == null) CacheDefaultSubmeshBindings();
            float targetDoomFactor = doomReady ? 1f : 0f;

            // Shadow veil rim boost
            if (_skinnedRenderer != null && _shadowMpb != null && _shadowMatIndices.Length > 0)
            {
                // A profile colour counts as set only when its alpha is above 0.01; otherwise the
                // local constant or the shared art colour is used.
                bool asset = _activeVisualProfile != null;
                var restRim = asset && _activeVisualProfile.RenderingConfig.ShadowRestingRimColor.a > 0.01f
                    ? _activeVisualProfile.RenderingConfig.ShadowRestingRimColor
                    : VexShadowRestingRimColor;
                var doomRim = asset && _activeVisualProfile.RenderingConfig.ShadowDoomRimColor.a > 0.01f
                    ? _activeVisualProfile.RenderingConfig.ShadowDoomRimColor
                    : ArtBible.DoomCyan;
                for (int i = 0; i < _shadowMatIndices.Length; i++)
                {
                    var shadowSlot = _shadowMatIndices[i];
                    _skinnedRenderer.GetPropertyBlock(_shadowMpb, shadowSlot);
                    if (doomReady)
                    {
                        _shadowMpb.SetColor(PropRimColor, doomRim);
                        _shadowMpb.SetFloat(PropRimStrength, 0.42f);
                        // Emission is written black in both branches, overriding any emission set
                        // earlier on these slots.
                        _shadowMpb.SetColor(PropEmissionColor, Color.black);
                    }
                    else
                    {
                        _shadowMpb.SetColor(PropRimColor, restRim);
                        _shadowMpb.SetFloat(PropRimStrength, 0.32f);
                        _shadowMpb.SetColor(PropEmissionColor, Color.black);
                    }
                    // The doom factor is written on every shadow slot in both states, so the
                    // shader sees exactly 0 or 1.
                    _shadowMpb.SetFloat(PropDoomFactor, targetDoomFactor);
                    _skinnedRenderer.SetPropertyBlock(_shadowMpb, shadowSlot);
                }
            }

            // Eye pulse (brighter during Doom Ready)
            if (_skinnedRenderer != null && _eyeMpb != null && _eyeMatIndices.Length > 0)
            {
                bool asset = _activeVisualProfile != null;
                var eyeRest = asset && _activeVisualProfile.RenderingConfig.EyeRestingColor.a > 0.01f
                    ? _activeVisualProfile.RenderingConfig.EyeRestingColor
                    : VexEyeRestingColor;
                var eyeDoom = asset && _activeVisualProfile.RenderingConfig.EyeDoomColor.a > 0.01f
                    ? _activeVisualProfile.RenderingConfig.EyeDoomColor
                    : VexEyeDoomColor;
                for (int i = 0; i < _eyeMatIndices.Length; i++)
                {
                    var eyeSlot = _eyeMatIndices[i];
                    _skinnedRenderer.GetPropertyBlock(_eyeMpb, eyeSlot);
                    // Eyes swap base colour between the resting and doom colours; the defaults
                    // have components above 1, so they are HDR values.
                    _eyeMpb.SetColor(PropBaseColor, doomReady ? eyeDoom : eyeRest);
                    _eyeMpb.SetFloat(PropDoomFactor, targetDoomFactor);
                    _skinnedRenderer.SetPropertyBlock(_eyeMpb, eyeSlot);
                }
            }

            // Ground indicator Doom accent
            if (_groundRingRenderer != null && _ringMpb != null)
            {
                _groundRingRenderer.GetPropertyBlock(_ringMpb);
                _ringMpb.SetFloat(PropDoomFactor, targetDoomFactor);
                _groundRingRenderer.SetPropertyBlock(_ringMpb);
            }

            _presenceRig?.SetDoomReadyVisual(doomReady);
        }

        /// <summary>
        /// Ult aura — shown while the ultimate visual is active, hidden otherwise.
        /// </summary>
        public void SetUltVisualActive(bool active)
        {
            // There is no early-out here, so every call rewrites the ult slots, and the flag is
            // stored even when there are no slots to write.
            _ultVisualActive = active;
            if (_skinnedRenderer == null) CacheDefaultSubmeshBindings();
            if (_skinnedRenderer == null || _ultMpb == null || _ultMatIndices.Length == 0) return;

            // Pull Ult tint from profile when one is active; otherwise local default.
            Color baseColor = _activeVisualProfile != null && _activeVisualProfile.RenderingConfig.UltActiveTintColor.a > 0.01f
                ? _activeVisualProfile.RenderingConfig.UltActiveTintColor
                : VexUltActiveColor;
            // Example: a profile tint with alpha 0.5 shows at alpha 0.85 while active; when
            // inactive the alpha is always 0 and the RGB is unchanged.
            baseColor.a = active ? Mathf.Max(0.85f, baseColor.a) : 0f;

            for (int i = 0; i < _ultMatIndices.Length; i++)
            {
                var ultSlot = _ultMatIndices[i];
                _skinnedRenderer.GetPropertyBlock(_ultMpb, ultSlot);
                _ultMpb.SetColor(PropBaseColor, baseColor);
                _skinnedRenderer.SetPropertyBlock(_ultMpb, ultSlot);
            }
        }

        /// <summary>
        /// Home/menu presentation should idle naturally instead of holding the spawn
        /// pose. Gameplay deaths still use their dedicated death hold logic.
        /// </summary>
        public void StartMenuIdle()
        {
            // Clears every lock and state flag before asking for idle, so a previous death hold or
            // leap cannot block the idle loop.
            _isDead = false;
            _isKnockedUp = false;
            _isBlastLeaping = false;
            _actionLockUntil = 0f;
            _currentLoop = "";
            SetUltVisualActive(false);
            UpdateLocomotion(0f, false);
        }

        /// <summary>
        /// Finds the Animation if none is cached, preferring the VexVisual child, and rebuilds the
        /// clip map whenever the Animation differs from the one the map was built from or the map
        /// is null.
        /// </summary>
        public void EnsureAnimationRef()
        {
            if (_legacyAnimation == null)
            {
                // Prefer the dedicated visual child so other Animation components are not picked up.
                var visual = transform.Find("VexVisual");
                if (visual != null)
                {
                    _legacyAnimation = visual.GetComponentInChildren<Animation>(true);
                }
                else
                {
                    _legacyAnimation = GetComponentInChildren<Animation>(true);
                }
            }

            if (_legacyAnimation != _clipMapSourceAnimation || _clipMap == null)
            {
                RebuildClipMap();
            }
        }

        /// <summary>
        /// Records the source before building, so the EnsureAnimationRef comparison matches. The
        /// map is built even when no Animation was found.
        /// </summary>
        private void RebuildClipMap()
        {
            _clipMapSourceAnimation = _legacyAnimation;
            _clipMap = SkinAnimationClipMap.FromAnimation(_legacyAnimation, _activeVisualProfile);
            if (_legacyAnimation != null && !_loggedClipValidation)
            {
                _loggedClipValidation = true;
                // The flag is set before validating, because ValidateGameplayClips calls
                // EnsureAnimationRef, which can call this method again if the map came back null.
                // The nested call then skips validation.
                ValidateGameplayClips(logWarnings: true);
            }
        }

        /// <summary>
        /// Checks that Vex exposes the gameplay clips listed by
        /// <see cref="SkinAnimationClipResolver"/>.
        /// </summary>
        public SkinAnimationValidationReport ValidateGameplayClips(bool logWarnings = true)
        {
            // The report from a missing map is a default-constructed report; whether that counts
            // as valid depends on that type.
            EnsureAnimationRef();
            var report = _clipMap != null
                ? _clipMap.ValidateRequiredClips(SkinAnimationClipResolver.VexGameplayRequiredClips)
                : new SkinAnimationValidationReport();

            if (logWarnings && !report.IsValid)
            {
                Debug.LogWarning(report.FormatDiagnosticSummary("VexAnimationDriver:" + name));
            }

            return report;
        }

        /// <summary>
        /// Canonical clip name → baked raw clip name (null if unresolved).
        /// </summary>
        public string ResolveClipName(string canonicalClipName)
        {
            // Resolution order: the clip map first, then the canonical name as a raw clip on the
            // Animation, otherwise null.
            EnsureAnimationRef();
            if (_legacyAnimation == null || string.IsNullOrEmpty(canonicalClipName))
            {
                return null;
            }

            if (_clipMap != null && _clipMap.TryResolve(canonicalClipName, out var resolved))
            {
                return resolved;
            }

            // Direct fallback if map is missing the role for any reason
            if (_legacyAnimation[canonicalClipName] != null)
            {
                return canonicalClipName;
            }

            return null;
        }

        /// <summary>
        /// Returns null if the name does not resolve. When it resolves, the raw name comes back
        /// through the out parameter for CrossFade, which takes raw clip names.
        /// </summary>
        private AnimationState ResolveClipState(string canonicalClipName, out string actualRawName)
        {
            actualRawName = ResolveClipName(canonicalClipName);
            if (_legacyAnimation == null || string.IsNullOrEmpty(actualRawName))
            {
                return null;
            }
            return _legacyAnimation[actualRawName];
        }

        /// <summary>
        /// Awake and RebindVisual call this, so loop clips on a new visual become looping before
        /// they are played.
        /// </summary>
        public void ConfigureClipWrapModes()
        {
            EnsureAnimationRef();
            if (_legacyAnimation == null)
            {
                return;
            }

            foreach (var clip in LoopClips)
            {
                var state = ResolveClipState(clip, out _);
                if (state != null)
                {
                    state.wrapMode = WrapMode.Loop;
                }
            }
        }

        /// <summary>
        /// True only when the canonical name resolves to a state on the current Animation.
        /// </summary>
        public bool HasClip(string clipName)
        {
            return ResolveClipState(clipName, out _) != null;
        }

        /// <summary>
        /// Spawn is a one-shot at 1.25x with a 0.55 s lock. After it the next UpdateLocomotion call
        /// brings in idle.
        /// </summary>
        public void PlaySpawn()
        {
            _isDead = false;
            // Play the spawn one-shot if present; otherwise fall back to the idle loop.
            if (TryPlayOneShot("Spawn", 0.05f, 1.25f, 0.55f))
            {
                return;
            }
            // With no Spawn clip the driver goes straight to idle. The lock and loop claim are
            // cleared first so a death hold does not keep locomotion off.
            _actionLockUntil = 0f;
            _currentLoop = "";
            UpdateLocomotion(0f, false);
        }

        /// <summary>
        /// A speed at or below 0.12 picks idle at 1x; above it, the run loop speed is 0.85 + 0.45 ×
        /// speed, kept between 0.85 and 1.55. Speed 0.5 gives 1.075, 1.0 gives 1.3 and 2.0 clamps
        /// to 1.55.
        /// </summary>
        public void UpdateLocomotion(float normalizedSpeed, bool hasted)
        {
            EnsureAnimationRef();
            if (_isDead || _legacyAnimation == null)
            {
                return;
            }
            if (Time.time < _actionLockUntil)
            {
                return;
            }

            string nextLoop;
            if (normalizedSpeed <= 0.12f)
            {
                nextLoop = "Idle_Loop";
            }
            else
            {
                nextLoop = hasted && HasClip("Run_Haste") ? "Run_Haste" : "Run_Base";
            }

            // Crossfades again when the wanted loop changed, or when nothing is playing, for
            // example after a one-shot ended, so idle and run resume on their own.
            if (_currentLoop != nextLoop || !_legacyAnimation.isPlaying)
            {
                // Only reassign loop if clip exists
                var state = ResolveClipState(nextLoop, out var actualRawName);
                if (state != null)
                {
                    _currentLoop = nextLoop;
                    state.wrapMode = WrapMode.Loop;
                    state.speed = normalizedSpeed > 0.12f ? Mathf.Clamp(0.85f + (normalizedSpeed * 0.45f), 0.85f, 1.55f) : 1f;
                    // Without PlayMode.StopAll, CrossFade uses its default mode and fades out
                    // clips on the same layer.
                    _legacyAnimation.CrossFade(actualRawName, 0.1f);
                }
            }
        }

        /// <summary>
        /// Combo index 0 and 1 map to the first two attacks; any other value, negative ones
        /// included, plays the crit.
        /// </summary>
        public void PlayBasicCombo(int comboIndex, bool empoweredPassive)
        {
            if (_isDead)
            {
                return;
            }

            // The passive attack falls back to the normal combo clip when the empowered clip is
            // missing.
            if (empoweredPassive && TryPlayOneShot("Attack_Passive", 0.04f, 1.35f, 0.24f))
            {
                return;
            }

            var clip = comboIndex switch
            {
                0 => "Attack1_Start",
                1 => "Attack2_Start",
                _ => "Crit_Start"
            };
            TryPlayOneShot(clip, 0.04f, 1.45f, 0.2f);
        }

        /// <summary>
        /// Clears the leap and knock-up flags and the lock first; if neither dash clip exists,
        /// locomotion can resume at once.
        /// </summary>
        public void PlayDash()
        {
            if (_isDead)
            {
                return;
            }

            _isBlastLeaping = false;
            _isKnockedUp = false;
            _actionLockUntil = 0f;

            if (TryPlayOneShot("Run_Haste_Start", 0.02f, 1.6f, 0.18f))
            {
                return;
            }

            TryPlayOneShot("Run_Haste", 0.02f, 1.6f, 0.18f);
        }

        /// <summary>
        /// Plays the first of Homeguard, Spell4_Dash or Run_Haste that exists, looping at 1.35x
        /// with the lock held for the leap duration (at least 0.2 s). EndBlastLeap or the lock
        /// running out hands control back to locomotion.
        /// </summary>
        public void PlayBlastLeap(float leapDuration)
        {
            if (_isDead)
            {
                return;
            }

            EnsureAnimationRef();
            if (_legacyAnimation == null)
            {
                return;
            }

            _isBlastLeaping = true;
            _isKnockedUp = false;
            // If none of the three resolves, the state lookup below fails and the method returns
            // with _isBlastLeaping already set.
            var clip = HasClip("Homeguard")
                ? "Homeguard"
                : HasClip("Spell4_Dash")
                    ? "Spell4_Dash"
                    : "Run_Haste";
            var state = ResolveClipState(clip, out var actualRawName);
            if (state == null)
            {
                return;
            }

            _currentLoop = clip;
            state.wrapMode = WrapMode.Loop;
            state.speed = 1.35f;
            state.time = 0f;
            _legacyAnimation.CrossFade(actualRawName, 0.04f, PlayMode.StopAll);
            _actionLockUntil = Time.time + Mathf.Max(0.2f, leapDuration);
        }

        /// <summary>
        /// Does nothing unless a leap is in progress, so it cannot clear a lock set by another
        /// action.
        /// </summary>
        public void EndBlastLeap()
        {
            if (!_isBlastLeaping)
            {
                return;
            }

            _isBlastLeaping = false;
            _actionLockUntil = 0f;
            _currentLoop = "";
        }

        /// <summary>
        /// The first call with true plays the start clip, if there is one, under a 0.36 s lock.
        /// Later calls with true start the loop once the lock has passed. A call with false ends
        /// the state and releases the lock.
        /// </summary>
        public void UpdateKnockUp(bool knockedUp)
        {
            if (_isDead)
            {
                return;
            }

            EnsureAnimationRef();
            if (_legacyAnimation == null)
            {
                return;
            }

            if (!knockedUp)
            {
                if (_isKnockedUp)
                {
                    _isKnockedUp = false;
                    _actionLockUntil = 0f;
                    _currentLoop = "";
                }
                return;
            }

            // Without a KnockUp_Start clip the call falls through and can start the loop
            // immediately.
            if (!_isKnockedUp)
            {
                _isKnockedUp = true;
                _isBlastLeaping = false;
                if (HasClip("KnockUp_Start"))
                {
                    TryPlayOneShot("KnockUp_Start", 0.04f, 1.15f, 0.36f);
                    return;
                }
            }

            // The loop is only started after the lock has passed, so the start clip is not cut
            // short.
            if (Time.time >= _actionLockUntil && HasClip("KnockUp_Loop"))
            {
                if (_currentLoop != "KnockUp_Loop" || !_legacyAnimation.isPlaying)
                {
                    var state = ResolveClipState("KnockUp_Loop", out var actualRawName);
                    if (state != null)
                    {
                        _currentLoop = "KnockUp_Loop";
                        state.wrapMode = WrapMode.Loop;
                        state.speed = 1.05f;
                        _legacyAnimation.CrossFade(actualRawName, 0.08f);
                    }
                }
            }
        }

        /// <summary>
        /// The moving variant is used only when the character is moving and that clip exists;
        /// otherwise the base cast plays.
        /// </summary>
        public void PlaySpellQ(bool moving)
        {
            if (_isDead)
            {
                return;
            }

            var clip = moving && HasClip("Spell1_Run") ? "Spell1_Run" : "Spell1_Base";
            TryPlayOneShot(clip, 0.04f, 1.35f, 0.26f);
        }

        public void PlaySpellW(bool moving)
        {
            if (_isDead)
            {
                return;
            }

            var clip = moving && HasClip("Spell2_Moving") ? "Spell2_Moving" : "Spell2_BASE";
            TryPlayOneShot(clip, 0.04f, 1.25f, 0.26f);
        }

        public void PlaySpellE()
        {
            if (_isDead)
            {
                return;
            }

            TryPlayOneShot("Spell3_0", 0.04f, 1.35f, 0.26f);
        }

        public void PlaySpellRCast()
        {
            if (_isDead)
            {
                return;
            }

            TryPlayOneShot("Spell4_Cast", 0.04f, 1.35f, 0.28f);
        }

        /// <summary>
        /// Each call restarts the 0.15 s lock; if calls stop, the lock runs out and locomotion
        /// takes over on the next UpdateLocomotion call.
        /// </summary>
        public void PlaySpellRDashLoop()
        {
            // Keep the dash loop playing and extend the action lock by a short buffer
            // each call so locomotion does not take over while the dash is sustained.
            EnsureAnimationRef();
            if (_isDead || _legacyAnimation == null)
            {
                return;
            }

            var state = ResolveClipState("Spell4_Dash", out var actualRawName);
            if (state != null)
            {
                _currentLoop = "Spell4_Dash";
                _actionLockUntil = Time.time + 0.15f; // Apply a small continuous buffer
                state.wrapMode = WrapMode.Loop;
                state.speed = 1.4f;
                _legacyAnimation.CrossFade(actualRawName, 0.04f);
            }
        }

        public void PlaySpellRImpact()
        {
            if (_isDead)
            {
                return;
            }

            TryPlayOneShot("Spell4_Attack", 0.03f, 1.35f, 0.3f);
        }

        /// <summary>
        /// The dead flag and the endless lock are set even when there is no Death clip, so movement
        /// stays frozen either way.
        /// </summary>
        public void PlayDeath()
        {
            _isDead = true;
            // A lock of float.MaxValue means UpdateLocomotion never replaces the death pose.
            // StartMenuIdle clears it, and so does PlaySpawn.
            _actionLockUntil = float.MaxValue;
            EnsureAnimationRef();
            if (_legacyAnimation != null)
            {
                var state = ResolveClipState("Death", out var actualRawName);
                if (state != null)
                {
                    // ClampForever keeps the final frame of the death clip on screen after it
                    // ends.
                    state.wrapMode = WrapMode.ClampForever;
                    state.speed = 1f;
                    _legacyAnimation.CrossFade(actualRawName, 0.06f);
                }
            }
        }

        /// <summary>
        /// Plays a clip once from the start and claims no loop. It returns false and leaves the
        /// lock and loop untouched when the Animation or clip is missing, which lets callers try
        /// fallback clips.
        /// </summary>
        private bool TryPlayOneShot(string clipName, float fade, float speed, float lockDuration)
        {
            EnsureAnimationRef();
            if (_legacyAnimation == null)
            {
                return false;
            }

            var state = ResolveClipState(clipName, out var actualRawName);
            if (state == null)
            {
                return false;
            }

            // Clearing the loop claim means that when the lock expires, UpdateLocomotion
            // crossfades back into a loop even if it is the same one as before.
            _currentLoop = "";
            state.wrapMode = WrapMode.Once;
            state.speed = speed;
            state.time = 0f;
            _legacyAnimation.CrossFade(actualRawName, fade, PlayMode.StopAll);
            _actionLockUntil = Time.time + lockDuration;
            return true;
        }
    }
}

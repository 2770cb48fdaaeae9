/*
 * Drives one player character each frame. It reads input, asks VexCombatLogic to start attacks,
 * dashes and spells, moves the transform over ArenaMapData terrain, and turns impacts into
 * projectiles, area hits and visual events. Initialize must run first: it creates Stats and Logic,
 * wires input and logic events to the handlers, and builds a projectile pool and dive trail that
 * share materials owned by this component. Update ticks time and logic, then moves the character
 * in one of three exclusive modes: blast leap, R dive, or ground movement chosen by crowd control,
 * dash, windup or walking. Hits are not resolved here; they are raised through the public Action
 * fields for other systems to apply.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using MellaLix.Core;
using MellaLix.VFX;

namespace MellaLix.Player
{
    /// <summary>
    /// Runtime adapter driving Vex movement, combat animations, projectiles and spell visuals.
    /// </summary>
    public class VexCombatController : MonoBehaviour
    {
        /// <summary>
        /// Map used for height sampling, wall raycasts and position clamping. When it is null, most
        /// movement paths fall back to flat ground at Y 0 or to unclamped positions.
        /// </summary>
        [SerializeField] private ArenaMapData _mapData;
        [SerializeField] private VexAnimationDriver _anim;
        [SerializeField] private PlayerInputRouter _input;
        [SerializeField] private CameraRigController _cameraRig;

        /// <summary>
        /// Radius passed to the map's clamp, landing and walkable queries made for this character.
        /// </summary>
        public const float AgentRadius = 0.65f;

        /// <summary>
        /// R dive state, filled by HandleSpellImpact on a slot 3 recast and read each frame by
        /// Update while _isRDiving is true.
        /// </summary>
        private Vector3 _rDiveStart;
        private Vector3 _rDiveTarget;
        /// <summary>
        /// Horizontal length of the current dive, kept at least 1 so the progress ratio in Update
        /// never divides by zero or a tiny number.
        /// </summary>
        private float _rDiveTotalDist = 1f;
        private float _rDivePeakHeight = 2.5f;

        /// <summary>
        /// True from the R recast impact until the dive lands, or until a dash, buffered dash,
        /// blast leap, death, run reset or teleport clears it.
        /// </summary>
        private bool _isRDiving;
        /// <summary>
        /// Copy of the request that started the dive; its radius, damage and fear flag are used for
        /// the landing hit in Update.
        /// </summary>
        private SpellCastRequest _pendingRImpact;

        /// <summary>
        /// Blast leap state, set by TriggerBlastLeap and advanced by Update until elapsed time
        /// reaches the duration.
        /// </summary>
        private bool _isBlastLeaping;
        private Vector3 _leapStart;
        private Vector3 _leapEnd;
        private float _leapElapsed;
        /// <summary>
        /// Reset to 0.36 s on every leap; the same value is passed to Logic.BeginBlastLeap and to
        /// the animator.
        /// </summary>
        private float _leapDuration = 0.36f;
        /// <summary>
        /// Overwritten by the map's landing computation on each leap, or set to 4.2 when there is
        /// no map.
        /// </summary>
        private float _leapPeakHeight = 4.5f;

        /// <summary>
        /// Forward push applied during attack windup; set per attack type when a basic starts and
        /// decayed toward zero at 36 units per second.
        /// </summary>
        private float _lungeSpeed;
        private Vector3 _lungeDir;
        /// <summary>
        /// World velocity from the actual position change of the last frame, passed to the shadow
        /// presence rig.
        /// </summary>
        private Vector3 _velocity3D;
        private Transform _contactShadowTransform;
        private Renderer _contactShadowRenderer;
        private MaterialPropertyBlock _contactShadowMpb;
        private bool _contactShadowHasMpb;
        /// <summary>
        /// Disc diameter used for shadow evaluation; replaced by the disc's local X scale when that
        /// scale exceeds 0.1.
        /// </summary>
        private float _contactShadowBaseDiameter = 1.8f;
        private Transform _groundIndicatorTransform;
        private VexShadowPresenceRig _shadowPresenceRig;

        /// <summary>
        /// Idle projectiles. RentProjectile takes from here and ReturnProjectile puts them back.
        /// </summary>
        private readonly Queue<PlayerProjectile> _projPool = new Queue<PlayerProjectile>();
        /// <summary>
        /// Projectiles currently in flight; ResetForNewRun despawns the active ones and empties
        /// this list.
        /// </summary>
        private readonly List<PlayerProjectile> _activeProjs = new List<PlayerProjectile>(32);

        // Cached VFX assets (shared across pool; destroyed on teardown)
        private Transform _projPoolRoot;
        private Material _projMat;
        private Material _trailMat;
        private Material _wispInkMat;
        private Material _wispSparkMat;
        private Texture2D _glowTex;
        /// <summary>
        /// Filled by LoadTextureOrFallback; OnDestroy destroys the glow texture only when this is
        /// true and leaves it alone otherwise. _ownsInkTex does the same for the ink texture.
        /// </summary>
        private bool _ownsGlowTex;
        private Texture2D _inkTex;
        private bool _ownsInkTex;
        private TrailRenderer _diveTrail;
        private ParticleSystem _diveInk;
        private ParticleSystem _diveSparks;
        private MaterialPropertyBlock _diveMpb;
        /// <summary>
        /// Whether the dive trail and emitters are currently on, so SetDiveTrail acts only on a
        /// change even though Update calls it every frame.
        /// </summary>
        private bool _diveTrailOn;
        /// <summary>
        /// Countdown to the next manual burst of afterimage particles.
        /// </summary>
        private float _diveGhostTimer;
        /// <summary>
        /// Active skin theme; starts as the vanilla default so colour lookups work before
        /// Initialize or ApplySkinVfxTheme runs.
        /// </summary>
        private SkinVfxThemeSnapshot _vfxTheme = SkinVfxThemeSnapshot.CreateVanillaDefault(0);

        public ChampionStats Stats { get; private set; }
        public VexCombatLogic Logic { get; private set; }
        public RunTimeController TimeController { get; private set; }
        public PlayerInputRouter InputRouter => _input;
        public VexAnimationDriver AnimDriver => _anim;
        public VexSkinBinding SkinBinding { get; private set; }
        public VexRecallController RecallController { get; private set; }
        /// <summary>
        /// XZ velocity measured from actual movement; zeroed on death, run reset and teleport.
        /// </summary>
        public Vector2 Velocity2D { get; private set; }

        /// <summary>
        /// Outgoing hooks for area damage, projectile hit queries, pulls and visuals. Every call
        /// site checks for null, so any of them may be left unassigned.
        /// </summary>
        public Action<PlayerSpellHitArgs> OnAreaHit;
        /// <summary>
        /// Arguments mirror HandleProjectileQuery: projectile, position, radius, damage, gloom,
        /// fear, knockback, knockback force and the set of ids already hit.
        /// </summary>
        public Action<PlayerProjectile, Vector3, float, float, bool, bool, bool, float, HashSet<int>> OnProjectileQuery;
        public Action<Vector3, float, float> OnPullEnemies;
        public Action<int, Vector3, bool> OnSpellVisual;
        public Action<int, Vector3, bool, bool> OnSpellCastStart;
        public Action<Vector3> OnDashVisual;
        public Action<Vector3, Vector3> OnShadowStepDash;
        public Action<Vector3> OnBlastLeapVisual;
        public Action OnPerfectDashVisual;
        public Action<int, bool, Vector3> OnBasicCastStart;
        public Action<int, Vector3> OnBasicVisual;
        public Action<Vector3, Vector3, float, int> OnSlashArcVisual;
        public Action<Vector3, float> OnDelayedEZone;
        public Action<Vector3, float> OnBlastConeHitQuery;
        public Action<Vector3> OnProjectileWallHit;

        public Action<ProjectileFxEvent, PlayerProjectileKind, Vector3, Vector3, Color> OnProjectileFx;
        public Action<PlayerProjectileKind, bool, Vector3> OnProjectileIgniteAudio;

        /// <summary>
        /// Stores the theme and recolours the dive ink and spark emitters if they exist. Before
        /// BuildDiveTrail has run, only the stored theme changes; it is read again by SetDiveTrail
        /// and by the colour choices at each launch. Vanilla themes use the fixed art colours,
        /// others use the palette, and the ink end colour is DeepShadow scaled to 80% and clamped
        /// to 0..1.
        /// </summary>
        public void ApplySkinVfxTheme(SkinVfxThemeSnapshot theme)
        {
            _vfxTheme = theme;
            if (_diveInk != null)
            {
                Color inkStart = _vfxTheme.IsVanilla ? new Color(VexInk.InkBlack.r, VexInk.InkBlack.g, VexInk.InkBlack.b, 0.95f) : new Color(_vfxTheme.Palette.InkDark.r, _vfxTheme.Palette.InkDark.g, _vfxTheme.Palette.InkDark.b, 0.95f);
                Color inkEnd = _vfxTheme.IsVanilla ? new Color(0.1f, 0.03f, 0.16f, 0.8f) : new Color(Mathf.Clamp01(_vfxTheme.Palette.DeepShadow.r * 0.8f), Mathf.Clamp01(_vfxTheme.Palette.DeepShadow.g * 0.8f), Mathf.Clamp01(_vfxTheme.Palette.DeepShadow.b * 0.8f), 0.8f);
                ParticleSystem.MainModule m = _diveInk.main;
                m.startColor = new ParticleSystem.MinMaxGradient(inkStart, inkEnd);
            }
            if (_diveSparks != null)
            {
                Color sparkStart = _vfxTheme.IsVanilla ? ArtBible.GloomMagenta : _vfxTheme.Palette.SpellRImpactColor;
                Color sparkEnd = _vfxTheme.IsVanilla ? ArtBible.DoomCyan : _vfxTheme.Palette.DoomHighlight;
                ParticleSystem.MainModule m = _diveSparks.main;
                m.startColor = new ParticleSystem.MinMaxGradient(sparkStart, sparkEnd);
            }
        }

        /// <summary>
        /// Must run before Update does anything, since Update returns while Logic is null. Missing
        /// components are found on this object or added, and the skin is bound if it is not
        /// already. Stats and Logic are then created and the handlers subscribed. The shadow is
        /// placed once and the pool and dive trail are built. The theme is applied last so it
        /// recolours the emitters just created. A null time controller is replaced by a new one.
        /// </summary>
        public void Initialize(ArenaMapData mapData, RunTimeController timeController, CameraRigController camRig)
        {
            _mapData = mapData;
            TimeController = timeController ?? new RunTimeController(true);
            _cameraRig = camRig;

            // TryGetComponent fills _anim when it succeeds, so AddComponent runs only when there
            // is neither a serialized reference nor an existing component.
            if (_anim == null && !TryGetComponent(out _anim))
            {
                _anim = gameObject.AddComponent<VexAnimationDriver>();
            }

            if (_input == null && !TryGetComponent(out _input))
            {
                _input = gameObject.AddComponent<PlayerInputRouter>();
            }

            if (SkinBinding == null)
            {
                if (!TryGetComponent(out VexSkinBinding sb))
                {
                    sb = gameObject.AddComponent<VexSkinBinding>();
                }
                SkinBinding = sb;
            }

            if (!SkinBinding.IsBound)
            {
                SkinBinding.BindDefaultOrActive();
            }

            RiftToonInking.ApplyToCharacterHierarchy(gameObject);
            GlbGeometricNormalBuilder.ApplyToHierarchyIfEnabled(gameObject);

            // MoveSpeed and AbilityPower from these stats are read every frame and in the damage
            // formulas below.
            Stats = new ChampionStats(540f, 25f, 8f, 0.0f, 0f, 14f, 1f);
            Logic = new VexCombatLogic(Stats);

            // OnDestroy removes only the two input subscriptions made here.
            _input.OnDashPressed += HandleDashPressed;
            _input.OnSpellPressed += HandleSpellPressed;
            Logic.OnAttackImpactReady += HandleBasicImpact;
            Logic.OnSpellImpactReady += HandleSpellImpact;
            Logic.OnDashStarted += HandleDashStarted;
            Logic.OnBufferedDashStarted += HandleBufferedDashStarted;
            Logic.OnBufferedSpellStarted += HandleBufferedSpellStarted;
            Logic.OnPerfectDashTriggered += HandlePerfectDash;
            Logic.OnPlayerDied += HandlePlayerDied;

            if (_cameraRig != null)
            {
                _cameraRig.SetTarget(transform, _input);
            }

            // Places the shadow disc and ground indicator immediately, so they are correct before
            // the first LateUpdate.
            CacheContactShadowRef();
            UpdateContactShadowGrounding();
            BuildProjectilePool();

            if (RecallController == null)
            {
                if (!TryGetComponent(out VexRecallController rc))
                {
                    rc = gameObject.AddComponent<VexRecallController>();
                }
                RecallController = rc;
            }
            RecallController.Initialize(this, _anim, SkinBinding, null);

            ApplySkinVfxTheme(SkinBinding != null ? SkinBinding.ActiveVfxTheme : SkinVfxThemeRuntime.ActiveVexTheme);
        }

        /// <summary>
        /// Looks up children by name only while the cached reference is null, so it is cheap to
        /// call every frame. A missing child stays null and is looked up again on the next call.
        /// The presence rig comes from the animation driver when there is one, else from this
        /// object.
        /// </summary>
        private void CacheContactShadowRef()
        {
            if (_contactShadowTransform == null)
            {
                _contactShadowTransform = transform.Find("ContactShadowDisc");
                if (_contactShadowTransform != null)
                {
                    _contactShadowRenderer = _contactShadowTransform.GetComponent<Renderer>();
                    float scale = _contactShadowTransform.localScale.x;
                    if (scale > 0.1f) _contactShadowBaseDiameter = scale;
                }
            }

            if (_groundIndicatorTransform == null)
            {
                _groundIndicatorTransform = transform.Find("GroundIndicator");
            }

            if (_shadowPresenceRig == null)
            {
                _shadowPresenceRig = _anim != null ? _anim.PresenceRig : GetComponent<VexShadowPresenceRig>();
            }
        }

        /// <summary>
        /// Runs after Update has moved the character, so the shadow and indicator follow the
        /// frame's final position.
        /// </summary>
        private void LateUpdate()
        {
            UpdateContactShadowGrounding();
        }

        /// <summary>
        /// Evaluates the contact shadow for the current position once, then places the disc, the
        /// ground indicator and the presence rig from that single placement result. Also called
        /// directly by Initialize.
        /// </summary>
        public void UpdateContactShadowGrounding()
        {
            CacheContactShadowRef();
            ContactShadowPlacement placement = UnitContactShadowUtility.Evaluate(
                _mapData,
                transform.position,
                _contactShadowBaseDiameter,
                forceHidden: false,
                isBurrowed: false,
                0.014f);

            if (_contactShadowTransform != null)
            {
                UnitContactShadowUtility.ApplyToDisc(
                    _contactShadowTransform,
                    _contactShadowRenderer,
                    placement,
                    ref _contactShadowMpb,
                    ref _contactShadowHasMpb);
            }

            if (_groundIndicatorTransform != null)
            {
                // Flat and grounded means altitude at most 0.04 and slope under 1 degree. In that
                // case the indicator keeps a local pose 0.018 above the pivot, rotated 90 degrees
                // about X, and is re-enabled if it was hidden.
                if (placement.AltitudeAboveGround <= 0.04f && placement.SlopeDegrees < 1f)
                {
                    if (!_groundIndicatorTransform.gameObject.activeSelf)
                    {
                        _groundIndicatorTransform.gameObject.SetActive(true);
                    }
                    _groundIndicatorTransform.localPosition = new Vector3(0f, 0.018f, 0f);
                    _groundIndicatorTransform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                }
                else
                {
                    // Defaults for when there is no map: terrain height is inferred from the
                    // placement altitude, the normal points up, and the point counts as off
                    // ground, which keeps the indicator visible below.
                    Vector2 probeXZ = new Vector2(transform.position.x, transform.position.z);
                    float terrainHeight = transform.position.y - placement.AltitudeAboveGround;
                    Vector3 surfaceNormal = Vector3.up;
                    float wallDist = 0f;
                    bool isOffGround = true;

                    if (_mapData != null)
                    {
                        _mapData.SampleGroundGeometry(probeXZ, 0.72f, out terrainHeight, out surfaceNormal, out wallDist, out isOffGround);
                    }

                    // Hidden only when the sample finds ground under the point but the character
                    // is more than 0.35 above it. SetActive is called only when the current state
                    // disagrees with this.
                    bool isReadingHidden = !isOffGround && placement.AltitudeAboveGround > 0.35f;
                    if (_groundIndicatorTransform.gameObject.activeSelf == isReadingHidden)
                    {
                        _groundIndicatorTransform.gameObject.SetActive(!isReadingHidden);
                    }

                    if (!isReadingHidden)
                    {
                        // Lifts the indicator a little more near walls, capped at 0.045. For
                        // example, wallDist 0.1 gives 0.035, and wallDist 0.5 hits the 0.045 cap.
                        float wallSurfacePushOffset = Mathf.Min(0.045f, wallDist * 0.35f);
                        Vector3 groundIndicatorPos = new Vector3(probeXZ.x, terrainHeight + 0.018f + wallSurfacePushOffset, probeXZ.y);
                        // On the quad, the 90 degree X tilt acts first, then the character's yaw,
                        // then the rotation from up to the surface normal that lays it on the
                        // slope.
                        Quaternion slope = Quaternion.FromToRotation(Vector3.up, surfaceNormal);
                        Quaternion flat = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                        _groundIndicatorTransform.SetPositionAndRotation(groundIndicatorPos, slope * flat * Quaternion.Euler(90f, 0f, 0f));
                    }
                }
            }

            if (_shadowPresenceRig != null)
            {
                // The rig is told the character is airborne during a leap, dive or knock-up, or
                // whenever it is more than 0.14 above ground.
                bool isKnockUp = Logic != null && Logic.KnockUpRemaining > 0f;
                bool altered = (_isBlastLeaping || _isRDiving || isKnockUp) || (placement.AltitudeAboveGround > 0.14f);
                _shadowPresenceRig.SetRigContext(
                    _mapData, 
                    placement.AltitudeAboveGround, 
                    _velocity3D, 
                    isAirborne: altered, 
                    isRDiving: _isRDiving, 
                    isKnockUp: isKnockUp);
            }
        }

        /// <summary>
        /// Tears down what this component created: the pool root with every pooled projectile under
        /// it, the dive trail object with its emitters, the four materials, and each texture only
        /// when owned. Shared projectile meshes are released last.
        /// </summary>
        private void OnDestroy()
        {
            if (_input != null)
            {
                _input.OnDashPressed -= HandleDashPressed;
                _input.OnSpellPressed -= HandleSpellPressed;
            }

            if (_projPoolRoot != null)
            {
                Destroy(_projPoolRoot.gameObject);
            }

            if (_diveTrail != null)
            {
                Destroy(_diveTrail.gameObject);
            }

            VexVfxFactory.SafeDestroy(_projMat);
            VexVfxFactory.SafeDestroy(_trailMat);
            VexVfxFactory.SafeDestroy(_wispInkMat);
            VexVfxFactory.SafeDestroy(_wispSparkMat);
            if (_ownsGlowTex) VexVfxFactory.SafeDestroy(_glowTex);
            if (_ownsInkTex) VexVfxFactory.SafeDestroy(_inkTex);
            PlayerProjectile.ReleaseSharedMeshes();
        }

        /// <summary>
        /// Creates the shared materials and textures first, because CreatePooledProjectile and
        /// BuildDiveTrail assign them. 48 projectiles are then pre-made under a new root object,
        /// and RentProjectile adds more when the queue runs dry.
        /// </summary>
        private void BuildProjectilePool()
        {
            // Colours are written directly onto this material, and every pooled projectile uses it
            // as its sharedMaterial, so all of them share these values.
            _projMat = VexVfxFactory.CreateMaterial("VFX/Mat_VexShadowProj", "MellaLix/VexShadowProjectile", "MellaLix/StylizedLit");
            _projMat.SetColor(VexShaderProps.CoreColor, VexInk.InkCore);
            _projMat.SetColor(VexShaderProps.RimColor, ArtBible.ShadowPurple);
            _projMat.SetColor(VexShaderProps.BaseColor, Color.Lerp(VexInk.InkDeep, ArtBible.ShadowPurple, 0.35f));
            _projMat.SetColor(VexShaderProps.EmissionColor, ArtBible.ShadowPurple * 1.9f);

            // The ink trail material is built only when its asset or shader can be found.
            // Otherwise a copy of the generic trail material is used, or a new material on a URP
            // particle or unlit shader, with a white base colour.
            if (Resources.Load<Material>("VFX/Mat_VexInkTrail") != null || Shader.Find("MellaLix/VexInkTrail") != null)
            {
                _trailMat = VexVfxFactory.CreateMaterial("VFX/Mat_VexInkTrail", "MellaLix/VexInkTrail", "Universal Render Pipeline/Unlit");
            }
            else
            {
                Material fallbackTrail = Resources.Load<Material>("VFX/Mat_VfxTrail");
                Shader fallbackParticleShader = Shader.Find("Universal Render Pipeline/Particles/Unlit") ?? Shader.Find("Universal Render Pipeline/Unlit");
                _trailMat = fallbackTrail != null ? new Material(fallbackTrail) : new Material(fallbackParticleShader);
                _trailMat.SetColor("_BaseColor", Color.white);
            }

            // Each texture is loaded by path, or built at 64 pixels by the given fallback, and the
            // out flag decides whether OnDestroy destroys it.
            _glowTex = VexVfxFactory.LoadTextureOrFallback(
                "VFX/Textures/Tex_VfxCombatSparkNeedle",
                () => VexVfxFactory.BuildGlowTexture(64),
                out _ownsGlowTex);
            _inkTex = VexVfxFactory.LoadTextureOrFallback(
                "VFX/Textures/Tex_VfxCombatInkSplash",
                () => VexVfxFactory.BuildInkBlotTexture(64),
                out _ownsInkTex);
            // Ink wisps use normal blending at render queue 3004, and sparks are additive at 3012
            // with a 2.15 HDR tint, so sparks draw after the ink.
            _wispInkMat = VexVfxFactory.CreateParticleMaterial(_inkTex, additive: false, Color.white, renderQueue: 3004);
            _wispSparkMat = VexVfxFactory.CreateParticleMaterial(_glowTex, additive: true, new Color(2.15f, 2.15f, 2.15f, 1f), renderQueue: 3012);

            _projPoolRoot = new GameObject("VexProjectilePool").transform;
            for (int i = 0; i < 48; i++)
            {
                _projPool.Enqueue(CreatePooledProjectile(i));
            }

            BuildDiveTrail();
        }

        /// <summary>
        /// Builds one trail and two particle emitters on a child 0.95 above the pivot, so they
        /// follow the character; the trail starts with emission off. SetDiveTrail switches them on
        /// for R dives and blast leaps, and TickDiveAfterimages adds manual bursts on top of the
        /// distance-based emission.
        /// </summary>
        private void BuildDiveTrail()
        {
            GameObject trailGo = new GameObject("Vfx_RDiveInkTrail");
            trailGo.transform.SetParent(transform, false);
            trailGo.transform.localPosition = new Vector3(0f, 0.95f, 0f);
            _diveTrail = trailGo.AddComponent<TrailRenderer>();
            _diveTrail.sharedMaterial = _trailMat;
            _diveTrail.time = 0.38f;
            _diveTrail.minVertexDistance = 0.08f;
            _diveTrail.widthMultiplier = 1.12f;
            // Width starts at 86%, swells to full at 14% along the trail, drops to 62% at 55%, and
            // reaches zero at the tail.
            _diveTrail.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.86f),
                new Keyframe(0.14f, 1f),
                new Keyframe(0.55f, 0.62f),
                new Keyframe(1f, 0f));
            _diveTrail.numCornerVertices = 6;
            _diveTrail.numCapVertices = 5;
            _diveTrail.textureMode = LineTextureMode.Stretch;
            _diveTrail.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _diveTrail.receiveShadows = false;
            _diveTrail.emitting = false;

            // Colour runs from white to white when the ink trail shader is in use, else to
            // GloomMagenta. Alpha goes 1, then 0.8 at 40%, then 0 at the end.
            Gradient tg = new Gradient();
            tg.SetKeys(
                new[]
                {
                    new GradientColorKey(Color.white, 0f),
                    new GradientColorKey(VexVfxFactory.IsVexShader(_trailMat, "MellaLix/VexInkTrail") ? Color.white : ArtBible.GloomMagenta, 1f)
                },
                new[]
                {
                    new GradientAlphaKey(1f, 0f),
                    new GradientAlphaKey(0.8f, 0.4f),
                    new GradientAlphaKey(0f, 1f)
                });
            _diveTrail.colorGradient = tg;

            _diveMpb = new MaterialPropertyBlock();

            // The factory values are overridden by the ranges set below; the ink colours here
            // match the vanilla colours in ApplySkinVfxTheme.
            _diveInk = VexVfxFactory.CreateEmitter(
                trailGo.transform,
                "DiveInkAfterimage",
                _wispInkMat,
                stretched: false,
                maxParticles: 96,
                startSize: 0.8f,
                startLifetime: 1.8f,
                gravity: -0.05f,
                speed: 3f);
            
            ParticleSystem.MainModule inkMain = _diveInk.main;
            inkMain.startLifetime = new ParticleSystem.MinMaxCurve(0.3f, 0.55f);
            inkMain.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.3f);
            inkMain.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 1.2f);
            inkMain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            inkMain.startColor = new ParticleSystem.MinMaxGradient(
                new Color(VexInk.InkBlack.r, VexInk.InkBlack.g, VexInk.InkBlack.b, 0.95f),
                new Color(0.1f, 0.03f, 0.16f, 0.8f));

            ParticleSystem.ShapeModule inkShape = _diveInk.shape;
            inkShape.radius = 0.45f;

            ParticleSystem.EmissionModule inkEmission = _diveInk.emission;
            inkEmission.enabled = true;
            // Emission by distance produces particles only while the trail moves, here 4.5 per
            // world unit.
            inkEmission.rateOverDistance = 4.5f;

            _diveSparks = VexVfxFactory.CreateEmitter(
                trailGo.transform,
                "DiveSparks",
                _wispSparkMat,
                stretched: true,
                maxParticles: 96,
                startSize: 1f,
                startLifetime: 0f,
                gravity: 0.2f,
                speed: 1.2f);

            // Stretched sparks lengthen with speed, using a length scale of 1.22 plus 0.018 per
            // unit of velocity.
            ParticleSystemRenderer sparkRend = _diveSparks.GetComponent<ParticleSystemRenderer>();
            if (sparkRend != null)
            {
                sparkRend.lengthScale = 1.22f;
                sparkRend.velocityScale = 0.018f;
            }

            ParticleSystem.MainModule m1 = _diveSparks.main;
            m1.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.42f);
            m1.startSize = new ParticleSystem.MinMaxCurve(0.06f, 0.14f);
            m1.startSpeed = new ParticleSystem.MinMaxCurve(1.5f, 5.0f);
            m1.startColor = new ParticleSystem.MinMaxGradient(ArtBible.GloomMagenta, ArtBible.DoomCyan);

            ParticleSystem.ShapeModule sh1 = _diveSparks.shape;
            sh1.radius = 0.55f;

            ParticleSystem.EmissionModule e1 = _diveSparks.emission;
            e1.enabled = true;
            e1.rateOverDistance = 5f;
        }

        /// <summary>
        /// Acts only on a change of state, so Update can call it every frame. Turning on clears old
        /// trail points and particles, widens the trail and raises the edge intensity more for R
        /// dives than for leaps, and pushes the colours through a property block so the shared
        /// trail material is not changed. Turning off stops emission and lets existing particles
        /// finish.
        /// </summary>
        private void SetDiveTrail(bool on, Color edge)
        {
            if (_diveTrail == null || on == _diveTrailOn)
            {
                return;
            }

            _diveTrailOn = on;
            if (on)
            {
                _diveTrail.Clear();
                // 1.28 for an R dive and 1.08 for a blast leap; _isRDiving is already set by the
                // time Update calls this.
                _diveTrail.widthMultiplier = _isRDiving ? 1.28f : 1.08f;
                _diveMpb.Clear();
                _diveMpb.SetColor(VexShaderProps.CoreColor, _vfxTheme.IsVanilla ? VexInk.InkCore : _vfxTheme.Palette.InkCore);
                _diveMpb.SetColor(VexShaderProps.EdgeColor, edge);
                _diveMpb.SetFloat(VexShaderProps.EdgeIntensity, _isRDiving ? 3.15f : 2.65f);
                _diveMpb.SetFloat(VexShaderProps.Breakup, 0.44f);
                _diveMpb.SetColor(VexShaderProps.BaseColor, Color.white);
                _diveTrail.SetPropertyBlock(_diveMpb);
                _diveTrail.emitting = true;
                _diveInk.Clear(true);
                _diveSparks.Clear(true);
                _diveInk.Play(true);
                _diveSparks.Play(true);
                // Zero makes the first afterimage burst fire on the next tick.
                _diveGhostTimer = 0f;
            }
            else
            {
                _diveTrail.emitting = false;
                _diveInk.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _diveSparks.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            }
        }

        /// <summary>
        /// While the trail is on, emits 2 ink and 3 spark particles whenever the timer runs out,
        /// then resets it to 0.035. At 60 fps (dt about 0.0167) a burst fires on every third frame,
        /// which is 20 bursts a second, because the timer is reset rather than carried over.
        /// </summary>
        private void TickDiveAfterimages(float dt)
        {
            if (!_diveTrailOn || _diveInk == null)
            {
                return;
            }

            _diveGhostTimer -= dt;
            if (_diveGhostTimer > 0f)
            {
                return;
            }

            _diveGhostTimer = 0.035f;
            _diveInk.Emit(2);
            _diveSparks.Emit(3);
        }

        /// <summary>
        /// Callback given to every pooled projectile. It forwards the event with the projectile's
        /// kind, position, direction and rim colour, and also raises the ignite audio hook for
        /// Ignite events.
        /// </summary>
        private void HandleProjectileFx(PlayerProjectile p, ProjectileFxEvent evt)
        {
            if (p == null) return;
            OnProjectileFx?.Invoke(evt, p.Kind, p.transform.position, p.Direction, p.RimColor);
            if (evt == ProjectileFxEvent.Ignite)
            {
                OnProjectileIgniteAudio?.Invoke(p.Kind, p.TriggersFear, p.transform.position);
            }
        }

        /// <summary>
        /// Raises a Muzzle event right after a launch, using the position and direction that Launch
        /// just set.
        /// </summary>
        private void FireMuzzle(PlayerProjectile p)
        {
            if (p == null || OnProjectileFx == null)
            {
                return;
            }

            OnProjectileFx(ProjectileFxEvent.Muzzle, p.Kind, p.transform.position, p.Direction, p.RimColor);
        }

        /// <summary>
        /// Builds an inactive projectile under the pool root, with a mesh renderer on the shared
        /// projectile material and a view-aligned trail on the shared trail material. The index is
        /// used only in the object's name.
        /// </summary>
        private PlayerProjectile CreatePooledProjectile(int idx)
        {
            GameObject go = new GameObject($"VexProj_{idx}");
            go.AddComponent<MeshFilter>();
            MeshRenderer core = go.AddComponent<MeshRenderer>();
            core.sharedMaterial = _projMat;
            core.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            core.receiveShadows = false;

            TrailRenderer tr = go.AddComponent<TrailRenderer>();
            tr.sharedMaterial = _trailMat;
            tr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            tr.receiveShadows = false;
            tr.numCapVertices = 3;
            tr.textureMode = LineTextureMode.Stretch;
            tr.alignment = LineAlignment.View;

            go.transform.SetParent(_projPoolRoot, false);
            go.SetActive(false);
            PlayerProjectile proj = go.AddComponent<PlayerProjectile>();
            proj.ConfigureVisuals(_wispInkMat, _wispSparkMat);
            proj.SetFxCallback(HandleProjectileFx);
            return proj;
        }

        /// <summary>
        /// Takes an idle projectile, or builds a new one named after the active count when the
        /// queue is empty, and records it as active. Every launch here passes ReturnProjectile as
        /// the despawn callback, which moves it back to the queue.
        /// </summary>
        private PlayerProjectile RentProjectile()
        {
            PlayerProjectile p = _projPool.Count > 0 ? _projPool.Dequeue() : CreatePooledProjectile(_activeProjs.Count);
            _activeProjs.Add(p);
            return p;
        }

        /// <summary>
        /// Returns false before Initialize. Otherwise Logic decides whether the hit applies, given
        /// the character's XZ position.
        /// </summary>
        public bool ApplyEnemyHit(PlayerHitEffect hit)
        {
            if (Logic == null) return false;
            return Logic.TryApplyEnemyHit(hit, new Vector2(transform.position.x, transform.position.z));
        }

        /// <summary>
        /// Clears movement state, pending zones and decoys, despawns active projectiles, and turns
        /// off the dive trail and the leap, knock-up and ult visuals. It then cancels any recall
        /// and plays the spawn animation.
        /// </summary>
        public void ResetForNewRun()
        {
            _isRDiving = false;
            _isBlastLeaping = false;
            _lungeSpeed = 0f;
            Velocity2D = Vector2.zero;
            _velocity3D = Vector3.zero;

            _activeEZones.Clear();
            _phantomDecoys.Clear();

            // Only projectiles still active are despawned; the list is cleared afterwards in every
            // case.
            for (int i = _activeProjs.Count - 1; i >= 0; i--)
            {
                if (_activeProjs[i] != null && _activeProjs[i].IsActive)
                {
                    _activeProjs[i].Despawn();
                }
            }
            _activeProjs.Clear();

            SetDiveTrail(false, ArtBible.GloomMagenta);
            _diveTrail?.Clear();

            _anim?.EndBlastLeap();
            _anim?.UpdateKnockUp(false);
            _anim?.SetUltVisualActive(false);
            RecallController?.CancelRecall("run_reset");
            _anim?.PlaySpawn();
        }

        /// <summary>
        /// Cancels leap and dive the same way ResetForNewRun does, but leaves projectiles, zones
        /// and recall untouched, then snaps to the map-resolved position. Facing changes only when
        /// a direction is given; the default zero vector keeps the current rotation.
        /// </summary>
        public void TeleportToWorldPosition(Vector3 worldPos, Vector2 facingXZ = default)
        {
            _isRDiving = false;
            _isBlastLeaping = false;
            _lungeSpeed = 0f;
            Velocity2D = Vector2.zero;
            _velocity3D = Vector3.zero;

            SetDiveTrail(false, ArtBible.GloomMagenta);
            _diveTrail?.Clear();

            _anim?.EndBlastLeap();
            _anim?.UpdateKnockUp(false);
            _anim?.SetUltVisualActive(false);

            SetClampedPosition(worldPos);
            if (facingXZ.sqrMagnitude > 0.0001f)
            {
                FaceDirectionInstant(facingXZ);
            }
        }

        /// <summary>
        /// Throws the character away from coneCenter on a fixed 0.36 s arc and cancels any R dive.
        /// With a map, ComputeBlastLeapLanding supplies the landing point and peak height for a 14
        /// unit leap. Without one, the leap goes 14 units straight, peaks at 4.2 and lands at
        /// height 0.
        /// </summary>
        public void TriggerBlastLeap(Vector3 coneCenter)
        {
            if (Logic == null || Logic.IsDead) return;

            Vector3 blastDir = (transform.position - coneCenter);
            blastDir.y = 0f;
            // A squared length under 0.01 means closer than 0.1 units, too short to give a usable
            // direction, so the character's forward or world forward is used instead.
            if (blastDir.sqrMagnitude < 0.01f)
            {
                blastDir = transform.forward.sqrMagnitude > 0.01f ? transform.forward : Vector3.forward;
            }
            blastDir.Normalize();

            _isRDiving = false;
            _anim?.SetUltVisualActive(false);

            Vector2 startXZ = new Vector2(transform.position.x, transform.position.z);
            float startY = _mapData != null ? _mapData.SampleHeight(startXZ) : transform.position.y;
            _leapStart = new Vector3(startXZ.x, startY, startXZ.y);

            Vector2 landingXZ;
            if (_mapData != null)
            {
                landingXZ = _mapData.ComputeBlastLeapLanding(
                    start: startXZ,
                    awayDir: new Vector2(blastDir.x, blastDir.z),
                    distance: 14f,
                    agentRadius: AgentRadius,
                    out _leapPeakHeight);
            }
            else
            {
                landingXZ = startXZ + new Vector2(blastDir.x, blastDir.z) * 14f;
                _leapPeakHeight = 4.2f;
            }

            // With no map, landing height is 0, the same flat fallback SetClampedPosition uses.
            float landingY = _mapData != null ? _mapData.SampleHeight(landingXZ) : 0f;
            _leapEnd = new Vector3(landingXZ.x, landingY, landingXZ.y);
            _leapElapsed = 0f;
            _leapDuration = 0.36f;
            _isBlastLeaping = true;
            Logic.BeginBlastLeap(new Vector2(blastDir.x, blastDir.z), _leapDuration);
            FaceDirectionInstant(new Vector2(blastDir.x, blastDir.z));
            _anim?.PlayBlastLeap(_leapDuration);
            OnBlastLeapVisual?.Invoke(transform.position);
            OnDashVisual?.Invoke(transform.position);
        }

        /// <summary>
        /// Hits around the character at once as a slot 1 spell. For example, AbilityPower 100 gives
        /// 36 + 32 = 68 damage before the augment damage multiplier, and an area multiplier of 1
        /// gives radius 6.5.
        /// </summary>
        public void FireOverdriveShockwave()
        {
            if (Logic == null || Logic.IsDead) return;
            _cameraRig?.AddTrauma(0.45f);
            _cameraRig?.AddFovPunch(-4.2f);
            OnAreaHit?.Invoke(new PlayerSpellHitArgs
            {
                Position = transform.position,
                Direction = transform.forward,
                Radius = 6.5f * Logic.EffectiveAreaMult,
                Damage = (36f + Stats.AbilityPower * 0.32f) * Logic.Augments.BonusDamageMult,
                AppliesGloom = true,
                TriggersFear = false,
                IsSpell = true,
                Knockback = true,
                HeavyKnockback = false,
                KnockbackForce = 12f,
                SpellSlot = 1
            });
            OnSpellVisual?.Invoke(1, transform.position, true);
        }

        /// <summary>
        /// Launches a fast, non-piercing echo projectile from origin toward targetPos. It starts
        /// 0.9 above the terrain at origin, or at origin's own Y without a map. The direction is
        /// flattened to XZ and otherwise passed on as computed.
        /// </summary>
        public void FireLudenEcho(Vector3 origin, Vector3 targetPos, float damage)
        {
            PlayerProjectile p = RentProjectile();
            Vector3 dir = targetPos - origin;
            dir.y = 0f;

            float startY = _mapData != null ? _mapData.SampleHeight(new Vector2(origin.x, origin.z)) : origin.y;
            Color c = _vfxTheme.IsVanilla ? ArtBible.DoomCyan : _vfxTheme.Palette.SpellQIgnite;
            p.Launch(
                PlayerProjectileKind.LudenEcho,
                new Vector3(origin.x, startY + 0.9f, origin.z),
                dir,
                speed: 28f,
                maxSpeed: 28f,
                radius: 1.1f,
                damage: damage,
                lifetime: 0.85f,
                piercing: false,
                appliesGloom: false,
                triggersFear: false,
                knockback: false,
                knockbackForce: 0f,
                color: c,
                hitQuery: HandleProjectileQuery,
                onDespawn: ReturnProjectile,
                mapData: _mapData,
                onWallHit: HandleProjectileWallHit);
            FireMuzzle(p);
        }

        private void HandleProjectileWallHit(Vector3 pos)
        {
            OnProjectileWallHit?.Invoke(pos);
        }

        /// <summary>
        /// Despawn callback for every launched projectile: moves it from the active list back into
        /// the idle queue.
        /// </summary>
        private void ReturnProjectile(PlayerProjectile p)
        {
            _activeProjs.Remove(p);
            _projPool.Enqueue(p);
        }

        /// <summary>
        /// Per-frame driver. The time controller is ticked with unscaled time before the pause
        /// check, so it keeps counting while paused. Logic then ticks, and if it reports death,
        /// velocity is zeroed and nothing moves. A blast leap or R dive takes over the frame and
        /// returns early. Otherwise movement is built from knockback plus one of knock-up, fear,
        /// dash, windup or walking, applied through the map, and the character is kept on the
        /// terrain.
        /// </summary>
        private void Update()
        {
            if (Logic == null) return;

            TimeController?.TickUnscaled(Time.unscaledDeltaTime);
            if (TimeController != null && TimeController.IsPaused)
            {
                return;
            }

            float dt = Time.deltaTime;
            Vector3 prevPos = transform.position;
            Logic.Tick(dt);

            if (Logic.IsDead)
            {
                Velocity2D = Vector2.zero;
                return;
            }

            // Trail edge colour is the R impact colour during a dive and the primary magic colour
            // during a leap. The trail runs whenever either is active.
            Color edge = _isRDiving ? (_vfxTheme.IsVanilla ? ArtBible.GloomMagenta : _vfxTheme.Palette.SpellRImpactColor) : (_vfxTheme.IsVanilla ? ArtBible.ShadowPurple : _vfxTheme.Palette.PrimaryMagic);
            SetDiveTrail(_isRDiving || _isBlastLeaping, edge);
            TickDiveAfterimages(dt);

            // XZ progress uses the eased value, while height uses linear t. For example, at 0.18 s
            // of a 0.36 s leap, t is 0.5 for the height arc and the XZ lerp uses
            // Ease.OutQuad(0.5).
            if (_isBlastLeaping)
            {
                _leapElapsed += dt;
                float t = Mathf.Clamp01(_leapElapsed / _leapDuration);
                float eased = Ease.OutQuad(t);
                Vector3 currentXZ = Vector3.Lerp(_leapStart, _leapEnd, eased);
                float arcY = ArenaMapData.EvaluateCliffClearingArcY(_leapStart.y, _leapEnd.y, t, _leapPeakHeight);

                // In flight, only ClampToBoundsOnly is applied to XZ. On the final frame the leap
                // end goes through SetClampedPosition instead, which also snaps it to terrain
                // height.
                if (t >= 1f)
                {
                    _isBlastLeaping = false;
                    _anim?.EndBlastLeap();
                    SetDiveTrail(false, ArtBible.ShadowPurple);
                    SetClampedPosition(_leapEnd);
                    OnDashVisual?.Invoke(transform.position);
                }
                else
                {
                    if (_mapData != null)
                    {
                        Vector2 clampedXZ = _mapData.ClampToBoundsOnly(new Vector2(currentXZ.x, currentXZ.z), AgentRadius);
                        transform.position = new Vector3(clampedXZ.x, arcY, clampedXZ.y);
                    }
                    else
                    {
                        transform.position = new Vector3(currentXZ.x, arcY, currentXZ.z);
                    }
                }

                // Leap frames still measure velocity and advance zones and decoys before
                // returning, but skip input, attacks and ground snapping.
                UpdateVelocity(prevPos, dt);
                TickZonesAndDecoys(dt);
                return;
            }

            if (_isRDiving)
            {
                // The dive moves in XZ toward the stored target at a fixed 42 units per second.
                Vector3 toTarget = _rDiveTarget - transform.position;
                toTarget.y = 0f;
                float remainingDist = toTarget.magnitude;
                float diveSpeed = 42f;
                float step = diveSpeed * dt;

                // Lands once within one step plus 0.5; at 60 fps a step is 0.7, so landing happens
                // when 1.2 or less remains. Landing snaps to the target, ends the dive both here
                // and in Logic, and delivers the area hit stored in _pendingRImpact.
                if (remainingDist <= step + 0.5f)
                {
                    SetClampedPosition(_rDiveTarget);
                    _isRDiving = false;
                    Logic.IsRDiving = false;
                    SetDiveTrail(false, ArtBible.GloomMagenta);
                    _anim?.SetUltVisualActive(false);
                    _anim?.PlaySpellRImpact();

                    _cameraRig?.AddTrauma(0.58f);
                    _cameraRig?.AddFovPunch(-4.5f);
                    _cameraRig?.AddDirectionalKick(transform.forward, 0.75f);
                    TimeController?.TriggerHitstop(0.06f, 0.05f);

                    OnBlastConeHitQuery?.Invoke(transform.position, _pendingRImpact.Radius);
                    OnAreaHit?.Invoke(new PlayerSpellHitArgs
                    {
                        Position = transform.position,
                        Direction = transform.forward,
                        Radius = _pendingRImpact.Radius,
                        Damage = _pendingRImpact.Damage,
                        AppliesGloom = true,
                        TriggersFear = _pendingRImpact.TriggersFear,
                        IsSpell = true,
                        Knockback = true,
                        HeavyKnockback = true,
                        KnockbackForce = 16f,
                        SpellSlot = 3
                    });
                    OnSpellVisual?.Invoke(3, transform.position, _pendingRImpact.TriggersFear);
                }
                else
                {
                    Vector3 diveDir = toTarget / remainingDist;
                    transform.rotation = Quaternion.LookRotation(diveDir, Vector3.up);

                    Vector2 nextXZ = new Vector2(transform.position.x + diveDir.x * step, transform.position.z + diveDir.z * step);
                    if (_mapData != null)
                    {
                        nextXZ = _mapData.ClampToBoundsOnly(nextXZ, AgentRadius);
                    }

                    // Arc progress is measured from the distance still to go after this step. For
                    // example, total 21, remaining 10.5 and step 0.7 give 1 - 9.8/21, about 0.53;
                    // the result is clamped to 0..1.
                    float distanceTravelledRatio = Mathf.Clamp01(1f - ((remainingDist - step) / _rDiveTotalDist));
                    float sampledArcY = ArenaMapData.EvaluateCliffClearingArcY(
                        _rDiveStart.y, 
                        _rDiveTarget.y, 
                        distanceTravelledRatio, 
                        _rDivePeakHeight);

                    transform.position = new Vector3(nextXZ.x, sampledArcY, nextXZ.y);
                }

                UpdateVelocity(prevPos, dt);
                TickZonesAndDecoys(dt);
                return;
            }

            // Attacks can start only when not hard crowd controlled. Holding or pressing basic
            // both try, and the pressed flag is passed on to Logic.
            if (!Logic.IsHardCrowdControlled && _input != null)
            {
                if (_input.BasicHeld || _input.BasicPressedThisFrame)
                {
                    if (Logic.TryStartBasicAttack(_input.AimDirection2D, out BasicAttackRequest request, _input.BasicPressedThisFrame))
                    {
                        FaceDirectionInstant(request.Direction);
                        bool burstOrDash = request.IsEmpoweredPassiveCleave || request.IsDashStrike || request.IsOverdriveCrescent;
                        _anim?.PlayBasicCombo(request.ComboIndex, request.IsEmpoweredPassiveCleave || request.IsDashStrike);
                        OnBasicCastStart?.Invoke(request.ComboIndex, burstOrDash, transform.position);

                        _lungeDir = new Vector3(request.Direction.x, 0f, request.Direction.y);
                        // Lunge speeds are 9.5 for the empowered cleave, 11.5 for a dash strike,
                        // 4.8 for combo index 2 and 1.8 otherwise. Decaying at 36 per second, 9.5
                        // reaches zero after about 0.26 s.
                        _lungeSpeed = request.IsEmpoweredPassiveCleave ? 9.5f : (request.IsDashStrike ? 11.5f : (request.ComboIndex == 2 ? 4.8f : 1.8f));
                    }
                }
            }

            // currentMoveSpeed is base move speed times Logic's slow multiplier; the branches
            // below use fractions of it.
            Vector3 displacement = Vector3.zero;
            float movementSpeedForAnim = 0f;
            float currentMoveSpeed = Stats.MoveSpeed * Logic.SlowMultiplier;

            // Knockback is added first when its squared speed exceeds 0.05. The dash branch
            // assigns displacement instead of adding to it, so a dash replaces knockback for that
            // frame.
            if (Logic.KnockbackVelocity2D.sqrMagnitude > 0.05f)
            {
                displacement += new Vector3(Logic.KnockbackVelocity2D.x, 0f, Logic.KnockbackVelocity2D.y) * dt;
            }

            // The branches are exclusive, in this priority: knock-up (no voluntary motion), fear,
            // dash, windup, then free walking.
            if (Logic.KnockUpRemaining > 0f)
            {
                movementSpeedForAnim = 0f;
            }
            else if (Logic.FearRemaining > 0f)
            {
                Vector3 fearDir = new Vector3(Logic.FearDirection.x, 0f, Logic.FearDirection.y);
                // Fear moves at 62% speed along Logic's fear direction and turns smoothly to face
                // it.
                displacement += fearDir * (currentMoveSpeed * 0.62f * dt);
                FaceDirectionSmooth(Logic.FearDirection, dt);
                movementSpeedForAnim = 1.0f * 0.62f;
            }
            else if (Logic.IsDashing)
            {
                displacement = new Vector3(Logic.DashDirection.x, 0f, Logic.DashDirection.y) * (Logic.DashSpeed * dt);
                FaceDirectionInstant(Logic.DashDirection);
                movementSpeedForAnim = 1.4f;
            }
            else if (Logic.IsInWindup)
            {
                // During a basic windup the player may walk at 55% speed without turning. Every
                // windup, basic or not, also adds the decaying lunge.
                if (Logic.IsInBasicWindup && _input != null)
                {
                    if (_input.MoveInput.sqrMagnitude > 0.01f)
                    {
                        Vector3 walkDir = new Vector3(_input.MoveInput.x, 0f, _input.MoveInput.y);
                        displacement += walkDir * (currentMoveSpeed * 0.55f * dt);
                        movementSpeedForAnim = _input.MoveInput.magnitude * 0.55f;
                    }
                }

                displacement += _lungeDir * (_lungeSpeed * dt);
                _lungeSpeed = Mathf.MoveTowards(_lungeSpeed, 0f, dt * 36f);
            }
            else
            {
                if (_input != null)
                {
                    if (_input.MoveInput.sqrMagnitude > 0.01f)
                    {
                        // Free walking moves at full speed with smooth turning; the animation
                        // speed is stick magnitude times the slow multiplier.
                        Vector3 walkDir = new Vector3(_input.MoveInput.x, 0f, _input.MoveInput.y);
                        displacement += walkDir * (currentMoveSpeed * dt);
                        FaceDirectionSmooth(_input.MoveInput, dt);
                        movementSpeedForAnim = _input.MoveInput.magnitude * Logic.SlowMultiplier;
                    }
                }
            }

            if (displacement.sqrMagnitude > 0.00001f)
            {
                // Walls are raycast only for fast moves: a dash, or knockback faster than 4 units
                // per second (squared 16). On a hit, the character is placed 0.75 along the wall
                // normal from the hit point. Slower moves rely on SetClampedPosition alone.
                if (Logic.IsDashing || Logic.KnockbackVelocity2D.sqrMagnitude > 16f)
                {
                    if (_mapData != null)
                    {
                        Vector2 currentXZ = new Vector2(transform.position.x, transform.position.z);
                        Vector2 nextXZ = currentXZ + new Vector2(displacement.x, displacement.z);
                        if (_mapData.RaycastWall(currentXZ, nextXZ, out Vector2 hit, out Vector2 normal))
                        {
                            Vector2 safePos = hit + normal * 0.75f;
                            SetClampedPosition(new Vector3(safePos.x, transform.position.y, safePos.y));
                        }
                        else
                        {
                            SetClampedPosition(transform.position + displacement);
                        }
                    }
                    else
                    {
                        SetClampedPosition(transform.position + displacement);
                    }
                }
                else
                {
                    SetClampedPosition(transform.position + displacement);
                }
            }

            // Knock-up height follows a sine over the duration. At progress 0.5 the lift is the
            // full 1.65 above terrain, and it returns to zero at the end. The duration used in the
            // division is floored at 0.1.
            if (Logic.KnockUpRemaining > 0f)
            {
                float progress = 1f - Mathf.Clamp01(Logic.KnockUpRemaining / Mathf.Max(0.1f, Logic.KnockUpDuration));
                float terrain = _mapData != null ? _mapData.SampleHeight(new Vector2(transform.position.x, transform.position.z)) : 0f;
                float lift = Mathf.Sin(progress * Mathf.PI) * 1.65f;
                transform.position = new Vector3(transform.position.x, terrain + lift, transform.position.z);
            }
            else
            {
                // Outside knock-up, the character is passed through SetClampedPosition again only
                // when its height differs from the sampled terrain by more than 0.04.
                float terr = _mapData != null ? _mapData.SampleHeight(new Vector2(transform.position.x, transform.position.z)) : 0f;
                if (Mathf.Abs(transform.position.y - terr) > 0.04f)
                {
                    SetClampedPosition(transform.position);
                }
            }

            UpdateVelocity(prevPos, dt);

            if (Logic.KnockUpRemaining > 0f)
            {
                _anim?.UpdateKnockUp(true);
            }
            else
            {
                _anim?.UpdateKnockUp(false);
                // Locomotion is not driven while a recall is active; hasted is true when base move
                // speed is 10 or more.
                if (RecallController == null || !RecallController.IsActive)
                {
                    _anim?.UpdateLocomotion(movementSpeedForAnim, hasted: Stats.MoveSpeed >= 10f);
                }
            }

            TickZonesAndDecoys(dt);
        }

        /// <summary>
        /// Velocity is the position change over dt, so it includes snaps and clamps made this
        /// frame. When dt is near zero, the 3D velocity is zeroed and Velocity2D keeps its previous
        /// value.
        /// </summary>
        private void UpdateVelocity(Vector3 posBefore, float dt)
        {
            if (dt > 0.0001f)
            {
                Vector3 diff = transform.position - posBefore;
                _velocity3D = diff / dt;
                Velocity2D = new Vector2(_velocity3D.x, _velocity3D.z);
            }
            else
            {
                _velocity3D = Vector3.zero;
            }
        }

        /// <summary>
        /// Delayed E zones waiting to detonate. Entries are structs, so each edit must be written
        /// back into the list.
        /// </summary>
        private readonly List<DelayedZone> _activeEZones = new List<DelayedZone>();
        /// <summary>
        /// Phantom decoys, each stored as position, remaining life and damage.
        /// </summary>
        private readonly List<(Vector3 pos, float life, float dmg)> _phantomDecoys = new List<(Vector3, float, float)>();

        /// <summary>
        /// One E zone. Remaining counts down to the next pulse, and PulsesLeft counts the pulses
        /// still to fire.
        /// </summary>
        private struct DelayedZone
        {
            public Vector3 Center;
            public float Radius;
            public float Remaining;
            public float Damage;
            public bool TriggersFear;
            public int PulsesLeft;
        }

        /// <summary>
        /// Advances every zone and decoy by dt. Both loops run backwards so RemoveAt never skips an
        /// entry. Zones pull enemies every frame and explode when their timer runs out; decoys
        /// explode once when their life ends.
        /// </summary>
        private void TickZonesAndDecoys(float dt)
        {
            for (int i = _activeEZones.Count - 1; i >= 0; i--)
            {
                var z = _activeEZones[i];
                // The pull radius is 15% larger than the blast radius. The pull is 7.2 per second
                // with GravityWell and 4.8 without, scaled by dt for this frame.
                float pullForce = Logic.Augments.GravityWell ? 7.2f : 4.8f;
                OnPullEnemies?.Invoke(z.Center, z.Radius * 1.15f, pullForce * dt);

                z.Remaining -= dt;
                if (z.Remaining <= 0f)
                {
                    _cameraRig?.AddTrauma(0.32f);
                    _cameraRig?.AddFovPunch(-2.2f);

                    OnBlastConeHitQuery?.Invoke(z.Center, z.Radius);
                    OnAreaHit?.Invoke(new PlayerSpellHitArgs
                    {
                        Position = z.Center,
                        Direction = Vector3.forward,
                        Radius = z.Radius,
                        Damage = z.Damage,
                        AppliesGloom = true,
                        TriggersFear = z.TriggersFear,
                        IsSpell = true,
                        Knockback = false,
                        SpellSlot = 2
                    });
                    OnSpellVisual?.Invoke(2, z.Center, z.TriggersFear);

                    // With GravityWell a zone pulses twice. Damage 100 fires at 0.48 s, then 55
                    // fires 0.48 s later, and only the first pulse can fear.
                    z.PulsesLeft--;
                    if (z.PulsesLeft > 0)
                    {
                        z.Remaining = 0.48f;
                        z.Damage *= 0.55f;
                        z.TriggersFear = false;
                        _activeEZones[i] = z;
                    }
                    else
                    {
                        _activeEZones.RemoveAt(i);
                    }
                }
                else
                {
                    _activeEZones[i] = z;
                }
            }

            // Each decoy detonates once as a slot 1 hit, with a fixed 3.8 radius and knockback
            // force 6.5.
            for (int i = _phantomDecoys.Count - 1; i >= 0; i--)
            {
                var d = _phantomDecoys[i];
                d.life -= dt;
                if (d.life <= 0f)
                {
                    OnBlastConeHitQuery?.Invoke(d.pos, 3.8f);
                    OnAreaHit?.Invoke(new PlayerSpellHitArgs
                    {
                        Position = d.pos,
                        Direction = Vector3.forward,
                        Radius = 3.8f,
                        Damage = d.dmg,
                        AppliesGloom = true,
                        TriggersFear = false,
                        IsSpell = true,
                        Knockback = true,
                        KnockbackForce = 6.5f,
                        SpellSlot = 1
                    });
                    OnSpellVisual?.Invoke(1, d.pos, false);
                    _phantomDecoys.RemoveAt(i);
                }
                else
                {
                    _phantomDecoys[i] = d;
                }
            }
        }

        /// <summary>
        /// Ignored while paused. Dashes along movement input when its squared length exceeds 0.05,
        /// otherwise along the aim direction. When Logic returns true, any R dive is cancelled and
        /// the dash animation plays.
        /// </summary>
        private void HandleDashPressed()
        {
            if (TimeController != null && TimeController.IsPaused) return;
            Vector2 desiredDash = _input.MoveInput.sqrMagnitude > 0.05f ? _input.MoveInput : _input.AimDirection2D;
            if (Logic.BufferOrTryDash(desiredDash))
            {
                _isRDiving = false;
                _anim?.SetUltVisualActive(false);
                _anim?.PlayDash();
            }
        }

        /// <summary>
        /// Called by Logic when a buffered dash starts. Unlike an immediate press, it turns the
        /// character to the dash direction before playing the animation.
        /// </summary>
        private void HandleBufferedDashStarted(Vector2 dir)
        {
            _isRDiving = false;
            _anim?.SetUltVisualActive(false);
            FaceDirectionInstant(dir);
            _anim?.PlayDash();
        }

        /// <summary>
        /// Raises the dash visual, and spawns a Phantom Wake decoy when there are stacks. For
        /// example, 2 stacks and AbilityPower 100 give 34 + 18 + 100 × 0.40 = 92, times the global
        /// damage multiplier. The decoy explodes 0.45 s later at the dash start.
        /// </summary>
        private void HandleDashStarted(Vector2 dir)
        {
            OnDashVisual?.Invoke(transform.position);

            if (Logic.Augments.PhantomWakeStacks > 0)
            {
                int pwStacks = Logic.Augments.PhantomWakeStacks;
                float pwDmg = (34f + (pwStacks - 1) * 18f + Stats.AbilityPower * (0.28f + (pwStacks - 1) * 0.12f)) * Logic.EffectiveGlobalDamageMult;
                _phantomDecoys.Add((transform.position, 0.45f, pwDmg));
            }

            // Shadow Step gets the dash start and the flattened dash direction.
            if (Logic.Augments.ShadowStepStacks > 0)
            {
                OnShadowStepDash?.Invoke(transform.position, new Vector3(dir.x, 0f, dir.y));
            }
        }

        /// <summary>
        /// A perfect dash adds a short hitstop, shake and fov punch, then raises its own visual.
        /// </summary>
        private void HandlePerfectDash()
        {
            TimeController?.TriggerHitstop(0.055f, 0.05f);
            _cameraRig?.AddTrauma(0.36f);
            _cameraRig?.AddFovPunch(-3f);
            OnPerfectDashVisual?.Invoke();
        }

        /// <summary>
        /// Ignored while paused. The start presentation plays here only when the cast begins now;
        /// buffered casts arrive later through HandleBufferedSpellStarted.
        /// </summary>
        private void HandleSpellPressed(int slot, Vector2 aimOffset)
        {
            if (TimeController != null && TimeController.IsPaused) return;
            if (Logic.BufferOrTryCastSpell(slot, aimOffset, out SpellCastRequest immediateReq))
            {
                PlaySpellStartPresentation(immediateReq);
            }
        }

        private void HandleBufferedSpellStarted(SpellCastRequest req)
        {
            PlaySpellStartPresentation(req);
        }

        /// <summary>
        /// Shared by immediate and buffered casts. It faces the cast direction for every slot
        /// except 1. Slot 3 tells the recast dive, which starts the ult loop visuals and raises
        /// visual id 5, apart from the first cast.
        /// </summary>
        private void PlaySpellStartPresentation(SpellCastRequest req)
        {
            if (req.SpellSlot != 1) FaceDirectionInstant(req.Direction);

            // Q and W choose a moving variant when squared move input exceeds 0.1.
            bool moving = _input != null && _input.MoveInput.sqrMagnitude > 0.1f;
            switch (req.SpellSlot)
            {
                case 0:
                    _anim?.PlaySpellQ(moving);
                    break;
                case 1:
                    _anim?.PlaySpellW(moving);
                    break;
                case 2:
                    _anim?.PlaySpellE();
                    break;
                case 3:
                    if (req.IsRecastDive)
                    {
                        _anim?.SetUltVisualActive(true);
                        _anim?.PlaySpellRDashLoop();
                        OnSpellVisual?.Invoke(5, transform.position, req.TriggersFear);
                    }
                    else
                    {
                        _anim?.PlaySpellRCast();
                    }
                    break;
            }

            OnSpellCastStart?.Invoke(req.SpellSlot, transform.position, req.TriggersFear, req.IsRecastDive);
        }

        /// <summary>
        /// Called by Logic on a basic attack's impact frame. One branch runs, checked in order:
        /// empowered cleave, dash strike, overdrive crescent, normal bolt, so a request flagged as
        /// both cleave and dash strike is handled as a cleave. Cleave and dash strike hit an area
        /// ahead; the others fire projectiles. vScale scales only the slash arc visuals.
        /// </summary>
        private void HandleBasicImpact(BasicAttackRequest req)
        {
            Vector3 dir3 = new Vector3(req.Direction.x, 0f, req.Direction.y);
            float vScale = Logic.Massacre.VfxScaleMultiplier;

            if (req.IsEmpoweredPassiveCleave)
            {
                // The cleave centre is 2.4 ahead, pulled back before walls by ClampCleaveCenter.
                // Shake, kick and a short hitstop are applied before the hit query.
                Vector3 cleaveCenter = ClampCleaveCenter(transform.position + dir3 * 2.4f);
                _cameraRig?.AddTrauma(0.34f);
                _cameraRig?.AddFovPunch(-2.6f);
                _cameraRig?.AddDirectionalKick(dir3, 0.42f);
                TimeController?.TriggerHitstop(0.045f, 0.05f);
                OnBlastConeHitQuery?.Invoke(cleaveCenter, req.Radius);
                OnAreaHit?.Invoke(new PlayerSpellHitArgs
                {
                    Position = cleaveCenter,
                    Direction = dir3,
                    Radius = req.Radius,
                    Damage = req.Damage,
                    AppliesGloom = true,
                    TriggersFear = false,
                    IsSpell = false,
                    IsEmpoweredBasic = true,
                    IsDashStrike = req.IsDashStrike,
                    Knockback = true,
                    KnockbackForce = 12.5f,
                    SpellSlot = -1
                });

                OnSlashArcVisual?.Invoke(transform.position + dir3 * 0.9f, dir3, 2.0f * vScale, 4);
                OnBasicVisual?.Invoke(3, cleaveCenter);
                TryFireShadowVolley(req, dir3);
            }
            else if (req.IsDashStrike)
            {
                // The dash strike centre is 1.6 ahead, and a brief pull toward it comes before the
                // damage.
                Vector3 cleaveCenter = ClampCleaveCenter(transform.position + dir3 * 1.6f);
                _cameraRig?.AddTrauma(0.24f);
                _cameraRig?.AddDirectionalKick(dir3, 0.3f);
                OnPullEnemies?.Invoke(cleaveCenter, req.Radius * 1.1f, 0.85f);
                OnBlastConeHitQuery?.Invoke(cleaveCenter, req.Radius);
                OnAreaHit?.Invoke(new PlayerSpellHitArgs
                {
                    Position = cleaveCenter,
                    Direction = dir3,
                    Radius = req.Radius,
                    Damage = req.Damage,
                    AppliesGloom = true,
                    TriggersFear = false,
                    IsSpell = false,
                    IsDashStrike = true,
                    Knockback = true,
                    KnockbackForce = 8.5f,
                    SpellSlot = -1
                });

                OnSlashArcVisual?.Invoke(transform.position + dir3 * 0.8f, dir3, 1.75f * vScale, 3);
                OnBasicVisual?.Invoke(3, cleaveCenter);
            }
            else if (req.IsOverdriveCrescent)
            {
                Color c = _vfxTheme.IsVanilla ? ArtBible.DoomCyan : _vfxTheme.Palette.EmpoweredColor;
                TryLaunchProjectile(
                    PlayerProjectileKind.OverdriveCrescent,
                    transform.position + Vector3.up * 0.9f + dir3 * 0.9f,
                    dir3,
                    speed: 32f,
                    maxSpeed: 34f,
                    radius: req.Radius,
                    damage: req.Damage,
                    lifetime: 0.62f,
                    piercing: true,
                    appliesGloom: true,
                    triggersFear: false,
                    knockback: true,
                    kbForce: 7.5f,
                    col: c);

                TryFireShadowVolley(req, dir3);

                OnSlashArcVisual?.Invoke(transform.position + dir3 * 0.7f, dir3, 1.65f * vScale, 2);
                OnBasicVisual?.Invoke(4, transform.position + dir3 * 1.2f);
            }
            else
            {
                // Combo index 2 is the empowered bolt: radius 1.45 instead of 1.0, piercing, and
                // knockback 5.5.
                bool empowered = req.ComboIndex == 2;
                Color c = empowered
                    ? (_vfxTheme.IsVanilla ? ArtBible.DoomCyan : _vfxTheme.Palette.EmpoweredColor)
                    : (_vfxTheme.IsVanilla ? ArtBible.ShadowPurple : _vfxTheme.Palette.BasicBoltColor);
                TryLaunchProjectile(
                    PlayerProjectileKind.BasicBolt,
                    transform.position + Vector3.up * 0.9f + dir3 * 0.7f,
                    dir3,
                    speed: 28f,
                    maxSpeed: 28f,
                    radius: empowered ? 1.45f : 1.0f,
                    damage: req.Damage,
                    lifetime: 0.54f,
                    piercing: empowered,
                    appliesGloom: req.AppliesGloom,
                    triggersFear: false,
                    knockback: empowered,
                    kbForce: empowered ? 5.5f : 0f,
                    col: c);

                TryFireShadowVolley(req, dir3);

                OnSlashArcVisual?.Invoke(transform.position + dir3 * 0.6f, dir3, (empowered ? 1.35f : 1.0f) * vScale, req.ComboIndex);
                OnBasicVisual?.Invoke(req.ComboIndex, transform.position + dir3 * 1.1f);
            }
        }

        /// <summary>
        /// Needs both the request's volley flag and the ShadowVolley augment. Fires two piercing
        /// bolts at -16 and +16 degrees. Damage is the request's volley bolt damage when positive,
        /// else 62% of the attack damage, so 50 gives 31.
        /// </summary>
        private void TryFireShadowVolley(BasicAttackRequest req, Vector3 dir3)
        {
            if (!req.TriggersShadowVolley || Logic == null || !Logic.Augments.ShadowVolley) return;
            float volleyDmg = req.ShadowVolleyBoltDamage > 0f ? req.ShadowVolleyBoltDamage : req.Damage * 0.62f;
            Color c = _vfxTheme.IsVanilla ? ArtBible.DoomCyan : _vfxTheme.Palette.EmpoweredColor;
            for (int side = -1; side <= 1; side += 2)
            {
                Vector3 bDir = Quaternion.Euler(0f, side * 16f, 0f) * dir3;
                TryLaunchProjectile(
                    PlayerProjectileKind.BasicBolt,
                    transform.position + Vector3.up * 0.9f + bDir * 0.7f,
                    bDir,
                    speed: 28f,
                    maxSpeed: 28f,
                    radius: 1.15f,
                    damage: volleyDmg,
                    lifetime: 0.52f,
                    piercing: true,
                    appliesGloom: false,
                    triggersFear: false,
                    knockback: false,
                    kbForce: 0f,
                    col: c);
            }
        }

        /// <summary>
        /// Without a map, the centre is unchanged. With one, the line from the character to the raw
        /// centre is clamped with 0.45 wall clearance, and the result is placed at terrain height.
        /// </summary>
        private Vector3 ClampCleaveCenter(Vector3 rawCenter)
        {
            if (_mapData == null)
            {
                return rawCenter;
            }

            Vector2 from = new Vector2(transform.position.x, transform.position.z);
            Vector2 clamped = _mapData.ClampSpellTargetBeforeWall(
                from,
                new Vector2(rawCenter.x, rawCenter.z),
                wallClearance: 0.45f);
            return new Vector3(clamped.x, _mapData.SampleHeight(clamped), clamped.y);
        }

        /// <summary>
        /// First checks the segment from the character to the muzzle for a wall. If one is hit,
        /// only wall-hit and Impact effects are raised, at the hit point 0.9 above the character's
        /// ground height, and no projectile is rented. Otherwise it rents and launches with the
        /// shared hit, despawn and wall callbacks, then fires the muzzle effect.
        /// </summary>
        private void TryLaunchProjectile(
            PlayerProjectileKind kind,
            Vector3 muzzlePos,
            Vector3 dir,
            float speed,
            float maxSpeed,
            float radius,
            float damage,
            float lifetime,
            bool piercing,
            bool appliesGloom,
            bool triggersFear,
            bool knockback,
            float kbForce,
            Color col)
        {
            if (_mapData != null)
            {
                Vector2 from = new Vector2(transform.position.x, transform.position.z);
                Vector2 to = new Vector2(muzzlePos.x, muzzlePos.z);
                if (_mapData.RaycastWall(from, to, out Vector2 hit, out Vector2 normal))
                {
                    Vector3 at = new Vector3(hit.x, _mapData.SampleHeight(from) + 0.9f, hit.y);
                    OnProjectileWallHit?.Invoke(at);
                    OnProjectileFx?.Invoke(ProjectileFxEvent.Impact, kind, at, dir, col);
                    return;
                }
            }

            PlayerProjectile p = RentProjectile();
            p.Launch(
                kind,
                muzzlePos,
                dir,
                speed,
                maxSpeed,
                radius,
                damage,
                lifetime,
                piercing,
                appliesGloom,
                triggersFear,
                knockback,
                kbForce,
                col,
                HandleProjectileQuery,
                ReturnProjectile,
                _mapData,
                HandleProjectileWallHit);
            FireMuzzle(p);
        }

        /// <summary>
        /// Called by Logic on each spell's impact frame. The projectile colour is picked from the
        /// fear flag and the theme.
        /// </summary>
        private void HandleSpellImpact(SpellCastRequest req)
        {
            Vector3 dir3 = new Vector3(req.Direction.x, 0f, req.Direction.y);
            Color c = req.TriggersFear
                ? (_vfxTheme.IsVanilla ? ArtBible.DoomCyan : _vfxTheme.Palette.FearColor)
                : (_vfxTheme.IsVanilla ? ArtBible.ShadowPurple : _vfxTheme.Palette.SpellQPrimary);
            int slot = req.SpellSlot;

            switch (slot)
            {
                case 0:
                    // TripleMistral fires three bolts at -24, 0 and +24 degrees; the middle one
                    // keeps full damage and radius, and the sides get 58% damage and 88% radius.
                    // Without it, a single bolt flies at angle 0 with full values.
                    int boltCount = Logic.Augments.TripleMistral ? 3 : 1;
                    float splitAngle = 24f;
                    for (int i = 0; i < boltCount; i++)
                    {
                        bool isAugSplit = boltCount > 1 && i != 1;
                        float a = boltCount == 1 ? 0f : (i - 1) * splitAngle;
                        float dmg = isAugSplit ? req.Damage * 0.58f : req.Damage;
                        Vector3 bDir = Quaternion.Euler(0f, a, 0f) * dir3;
                        TryLaunchProjectile(
                            PlayerProjectileKind.MistralWaveQ,
                            transform.position + Vector3.up * 0.9f + bDir * 0.8f,
                            bDir,
                            speed: 15f,
                            maxSpeed: 40f,
                            radius: isAugSplit ? req.Radius * 0.88f : req.Radius,
                            damage: dmg,
                            lifetime: 0.85f,
                            piercing: true,
                            appliesGloom: false,
                            triggersFear: req.TriggersFear,
                            knockback: false,
                            kbForce: 0f,
                            col: c);
                    }
                    _cameraRig?.AddTrauma(req.TriggersFear ? 0.36f : 0.18f);
                    _cameraRig?.AddDirectionalKick(dir3, 0.25f);

                    OnSlashArcVisual?.Invoke(transform.position + dir3 * 0.8f, dir3, 1.45f * Logic.Massacre.VfxScaleMultiplier, 2);
                    OnSpellVisual?.Invoke(0, transform.position + dir3 * 1.5f, req.TriggersFear);
                    break;

                // W hits around the character at once. Shake and fov punch are stronger, and a
                // hitstop is added, only when it fears.
                case 1:
                    _cameraRig?.AddTrauma(req.TriggersFear ? 0.45f : 0.3f);
                    _cameraRig?.AddFovPunch(req.TriggersFear ? -3.2f : -2.2f);
                    if (req.TriggersFear)
                    {
                        TimeController?.TriggerHitstop(0.05f, 0.05f);
                    }

                    OnBlastConeHitQuery?.Invoke(transform.position, req.Radius);
                    OnAreaHit?.Invoke(new PlayerSpellHitArgs
                    {
                        Position = transform.position,
                        Direction = transform.forward,
                        Radius = req.Radius,
                        Damage = req.Damage,
                        AppliesGloom = false,
                        TriggersFear = req.TriggersFear,
                        IsSpell = true,
                        Knockback = true,
                        KnockbackForce = 14.5f,
                        SpellSlot = 1
                    });
                    OnSpellVisual?.Invoke(1, transform.position, req.TriggersFear);
                    break;

                case 2:
                    // TargetPoint is an offset from the character, capped at 15 units, so (20, 0)
                    // becomes (15, 0). The centre is then clamped before walls with AgentRadius.
                    Vector2 targetXZ = Vector2.ClampMagnitude(req.TargetPoint, 15f);
                    Vector2 fromXZ = new Vector2(transform.position.x, transform.position.z);
                    Vector2 intendedXZ = fromXZ + targetXZ;
                    Vector3 finalCenter;
                    if (_mapData != null)
                    {
                        Vector2 resolved = _mapData.ClampSpellTargetBeforeWall(fromXZ, intendedXZ, AgentRadius);
                        finalCenter = new Vector3(resolved.x, _mapData.SampleHeight(resolved), resolved.y);
                    }
                    else
                    {
                        finalCenter = new Vector3(intendedXZ.x, transform.position.y, intendedXZ.y);
                    }

                    // The zone first detonates after 0.48 s; GravityWell gives it a second pulse.
                    _activeEZones.Add(new DelayedZone
                    {
                        Center = finalCenter,
                        Radius = req.Radius,
                        Remaining = 0.48f,
                        Damage = req.Damage,
                        TriggersFear = req.TriggersFear,
                        PulsesLeft = Logic.Augments.GravityWell ? 2 : 1
                    });

                    OnDelayedEZone?.Invoke(finalCenter, req.Radius);
                    break;

                case 3:
                    if (req.IsRecastDive)
                    {
                        // The dive offset is capped at 22 units. The landing point is clamped to
                        // bounds and then moved to the nearest walkable spot.
                        Vector2 clampedTarget = Vector2.ClampMagnitude(req.TargetPoint, 22f);
                        Vector2 fromDiveXZ = new Vector2(transform.position.x, transform.position.z);
                        Vector2 intendedDiveXZ = fromDiveXZ + clampedTarget;
                        Vector2 finalDiveXZ = intendedDiveXZ;
                        float startH = transform.position.y;
                        float peakH = 2.4f;

                        if (_mapData != null)
                        {
                            finalDiveXZ = _mapData.ResolveNearestWalkable(_mapData.ClampToBoundsOnly(intendedDiveXZ, AgentRadius), AgentRadius);
                            float landH = _mapData.SampleHeight(finalDiveXZ);
                            float segmentMaxWallTop = _mapData.SampleMaxWallTopAlongSegment(fromDiveXZ, finalDiveXZ);
                            float midBaseline = (transform.position.y + landH) * 0.5f;
                            // The peak clears the highest wall on the path. Start Y 0, landing Y 2
                            // and wall top 5 give a midline of 1 and a peak of max(2.2, 5 - 1 +
                            // 1.6) = 5.6. Without a map it stays 2.4.
                            peakH = Mathf.Max(2.2f, segmentMaxWallTop - midBaseline + 1.6f);
                        }

                        _rDiveStart = transform.position;
                        _rDiveTarget = new Vector3(finalDiveXZ.x, _mapData != null ? _mapData.SampleHeight(finalDiveXZ) : transform.position.y, finalDiveXZ.y);
                        _rDiveTotalDist = Mathf.Max(1f, Vector2.Distance(fromDiveXZ, finalDiveXZ));
                        _rDivePeakHeight = peakH;
                        // Expected duration at 42 units per second plus 0.14. A 21 unit dive gives
                        // 0.64 s, which is passed to Logic for the dive's invulnerability.
                        float expectedDiveDur = (_rDiveTotalDist / 42f) + 0.14f;
                        Logic.SyncRDiveInvulnDuration(expectedDiveDur);

                        // Movement and the landing hit happen later in Update, so the request is
                        // kept for its damage, radius and fear flag. Visual id 6 marks the dive
                        // launch.
                        _pendingRImpact = req;
                        _isRDiving = true;
                        _anim?.SetUltVisualActive(true);
                        OnSpellVisual?.Invoke(6, transform.position, req.TriggersFear);
                    }
                    else
                    {
                        Color rc = _vfxTheme.IsVanilla ? ArtBible.GloomMagenta : _vfxTheme.Palette.SpellRCometColor;
                        TryLaunchProjectile(
                            PlayerProjectileKind.ShadowSurgeR,
                            transform.position + Vector3.up * 0.9f + dir3,
                            dir3,
                            speed: 35f,
                            maxSpeed: 35f,
                            radius: req.Radius,
                            damage: req.Damage,
                            lifetime: 0.72f,
                            piercing: true,
                            appliesGloom: true,
                            triggersFear: req.TriggersFear,
                            knockback: false,
                            kbForce: 0f,
                            col: rc);
                        _cameraRig?.AddTrauma(0.24f);
                        _cameraRig?.AddDirectionalKick(dir3, 0.32f);
                        OnSpellVisual?.Invoke(4, transform.position + dir3 * 1.4f, req.TriggersFear);
                    }
                    break;
            }
        }

        /// <summary>
        /// Passed to every launched projectile. It raises the cone query first, then the projectile
        /// query with that projectile's set of ids already hit.
        /// </summary>
        private void HandleProjectileQuery(PlayerProjectile proj, Vector3 pos, float radius, float dmg, bool gloom, bool fear, bool knockback, float kbForce, HashSet<int> hitIds)
        {
            OnBlastConeHitQuery?.Invoke(pos, radius);
            OnProjectileQuery?.Invoke(proj, pos, radius, dmg, gloom, fear, knockback, kbForce, hitIds);
        }

        /// <summary>
        /// Cancels leap and dive, snaps the character to valid ground, and switches off the trail
        /// and ult visuals before the death animation.
        /// </summary>
        private void HandlePlayerDied()
        {
            _isRDiving = false;
            _isBlastLeaping = false;
            _anim?.EndBlastLeap();
            _anim?.UpdateKnockUp(false);
            SetClampedPosition(transform.position);
            SetDiveTrail(false, ArtBible.GloomMagenta);
            _anim?.SetUltVisualActive(false);
            _anim?.PlayDeath();
            _cameraRig?.AddTrauma(AgentRadius);
        }

        /// <summary>
        /// Near-zero directions are ignored, so a zero aim leaves the rotation unchanged.
        /// </summary>
        private void FaceDirectionInstant(Vector2 dir2)
        {
            if (dir2.sqrMagnitude < 0.0001f) return;
            Vector3 ray = new Vector3(dir2.x, 0f, dir2.y).normalized;
            transform.rotation = Quaternion.LookRotation(ray, Vector3.up);
        }

        /// <summary>
        /// Turns at most 1080 degrees per second, which is 18 degrees per frame at 60 fps, so a
        /// half turn takes 10 frames.
        /// </summary>
        private void FaceDirectionSmooth(Vector2 dir2, float dt)
        {
            if (dir2.sqrMagnitude < 0.0001f) return;
            Quaternion target = Quaternion.LookRotation(new Vector3(dir2.x, 0f, dir2.y).normalized, Vector3.up);
            transform.rotation = Quaternion.RotateTowards(transform.rotation, target, 1080f * dt);
        }

        /// <summary>
        /// All grounded placement goes through here. XZ is resolved by the map for AgentRadius and
        /// Y comes from terrain height, so the Y passed in is ignored. Without a map, Y is set to
        /// 0.
        /// </summary>
        private void SetClampedPosition(Vector3 worldPos)
        {
            if (_mapData != null)
            {
                Vector2 clampedXZ = _mapData.ClampAndResolveObstacles(new Vector2(worldPos.x, worldPos.z), AgentRadius);
                float height = _mapData.SampleHeight(clampedXZ);
                transform.position = new Vector3(clampedXZ.x, height, clampedXZ.y);
            }
            else
            {
                transform.position = new Vector3(worldPos.x, 0f, worldPos.z);
            }
        }
    }
}

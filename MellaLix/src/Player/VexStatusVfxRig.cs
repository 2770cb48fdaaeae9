/*
 * Drives the Vex's status-effect visuals: a shield dome with a particle loop and a shatter-out, a
 * doom-ready aura with rising wisps, an overdrive aura with sparks and jittered lightning ribbons,
 * and a halo volume shared by doom and overdrive. Initialize builds every effect once, loading
 * resources and falling back to procedural textures, meshes or materials when they are missing.
 * Sync is then called each frame with the combat logic; it initializes lazily if needed, chooses
 * which effects are wanted from shield HP, doom readiness and massacre tier, and advances their
 * timers from Time.deltaTime. Per-frame colours come from the stored theme snapshot, which
 * ApplySkinVfxTheme swaps. ResetVisuals hides everything at once, and OnDestroy releases the
 * materials, meshes and owned textures.
 */
using System;
using UnityEngine;
using MellaLix.Core;
using MellaLix.VFX;

namespace MellaLix.Player
{
    public class VexStatusVfxRig : MonoBehaviour
    {
        /// <summary>
        /// Size of the shield shell relative to this object. The fallback dome divides it by the
        /// shield child's scale so the product comes back to 2.35, and the shatter burst uses half
        /// of it as the shell radius.
        /// </summary>
        private const float ShieldWorldDiameter = 2.35f;
        /// <summary>
        /// Height of the shield centre above this object's origin. It is also used for the
        /// overdrive spark emitter and the shatter burst centre.
        /// </summary>
        private const float ShieldCenterY = 0.95f;

        private GameObject _shieldGo;
        private ParticleSystem[] _shieldSystems;
        /// <summary>
        /// Replaced in Initialize by the shield child's real scale. Every grow, breathe and bloom
        /// factor in Sync multiplies this value, so it must stay the unanimated scale.
        /// </summary>
        private Vector3 _shieldBaseScale = Vector3.one * 0.72f;
        /// <summary>
        /// True while the shield loop is running. It is false during the shatter so that
        /// SetLoopState and the shatter branch never both drive the shield object.
        /// </summary>
        private bool _shieldActive;
        /// <summary>
        /// True only between the shield dropping while alive and the dissolve reaching 0.99.
        /// </summary>
        private bool _shieldShattering;
        /// <summary>
        /// Advances once per recorded hit, so successive hits land at different angles around the
        /// dome.
        /// </summary>
        private int _shieldHitCounter;
        /// <summary>
        /// Sent to the dome as HitDir. A w of 1 marks a recorded hit; the zero vector means no hit
        /// since the shield came up or the last reset.
        /// </summary>
        private Vector4 _shieldHitDir;
        /// <summary>
        /// 0 is a solid dome and 1 is fully dissolved. It starts at 1 so an unused dome reads as
        /// gone.
        /// </summary>
        private float _shieldDissolve = 1f;
        private Renderer[] _shieldDomes;
        private float _shieldAge;
        private float _shieldPulse;
        private float _lastShield;

        private GameObject _doomGo;
        private ParticleSystem[] _doomSystems;
        private bool _doomActive;
        private ParticleSystem _doomWisps;

        private GameObject _overdriveGo;
        private ParticleSystem[] _overdriveSystems;
        private bool _overdriveActive;
        /// <summary>
        /// The three arc arrays are parallel and indexed the same way: the renderer, its age, and
        /// its lifetime in seconds.
        /// </summary>
        private readonly LineRenderer[] _arcs = new LineRenderer[3];
        private readonly float[] _arcAges = new float[3];
        private readonly float[] _arcDurations = new float[3];
        private ParticleSystem _odSparks;
        /// <summary>
        /// Counts down between re-ignition passes in TickOverdriveArcs.
        /// </summary>
        private float _arcTimer;

        private GameObject _vexAuraVolume;
        private Renderer _vexAuraVolRenderer;
        /// <summary>
        /// Runs from 0 to 1 and eases toward its target in UpdateVexAuraVolume. It also decides
        /// whether the halo object is active.
        /// </summary>
        private float _vexAuraFade;
        /// <summary>
        /// Set only when the material or mesh is built at runtime. OnDestroy destroys these two,
        /// while resource-loaded assets are left alone.
        /// </summary>
        private Material _ownedAuraVolMat;
        private Mesh _ownedAuraVolMesh;

        /// <summary>
        /// Starts vanilla, so effects built before any theme is applied still have valid colours.
        /// </summary>
        private SkinVfxThemeSnapshot _theme = SkinVfxThemeSnapshot.CreateVanillaDefault();

        public SkinVfxThemeSnapshot ActiveTheme => _theme;

        /// <summary>
        /// Always stores the theme. Before Initialize there is nothing to recolour, and Initialize
        /// applies the current runtime theme itself later.
        /// </summary>
        public void ApplySkinVfxTheme(SkinVfxThemeSnapshot theme)
        {
            _theme = theme;
            if (!_initialized)
                return;
            // Recolours each curated prefab's particle systems through its own cache.
            _shieldColorCache?.ApplyTheme(CuratedVfxId.SpellW_ShieldLoop, in _theme);
            _doomColorCache?.ApplyTheme(CuratedVfxId.Aura_DoomReady, in _theme);
            _overdriveColorCache?.ApplyTheme(CuratedVfxId.Aura_Overdrive, in _theme);
            if (_doomWisps != null)
            {
                // The wisp gradient runs from the doom colour to that colour lerped 45% toward
                // white, so each particle gets a random tint between the two.
                Color doomLift = _theme.IsVanilla
                    ? ArtBible.DoomCyan
                    : _theme.Palette.DoomHighlight;
                var main = _doomWisps.main;
                main.startColor = new ParticleSystem.MinMaxGradient(doomLift,
                    Color.Lerp(doomLift, Color.white, 0.45f));
            }

            if (_odSparks != null)
            {
                Color odA = _theme.IsVanilla
                    ? ArtBible.GloomMagenta
                    : _theme.Palette.OverdrivePrimary;
                Color odB = _theme.IsVanilla
                    ? ArtBible.DoomCyan
                    : _theme.Palette.OverdriveSecondary;
                var main = _odSparks.main;
                main.startColor = new ParticleSystem.MinMaxGradient(odA, odB);
            }

            // Pushes the new colours to a visible or shattering dome at once. The alpha is the
            // shield age over 0.1 s, clamped to 1, which matches the ramp Sync uses.
            if (_shieldActive || _shieldShattering)
                ApplyDomeBlock(Mathf.Clamp01(_shieldAge / 0.1f), _shieldPulse, _shieldDissolve);
        }
        private VexAnimationDriver _anim;
        private bool _initialized;

        /// <summary>
        /// Three separate blocks for the dome, the arcs and the halo. Each is cleared before it is
        /// filled, so a property set for one renderer never leaks into the next.
        /// </summary>
        private MaterialPropertyBlock _mpb;
        private MaterialPropertyBlock _arcMpb;
        private MaterialPropertyBlock _auraVolMpb;
        /// <summary>
        /// The dome reads this object's world height every time its block is pushed.
        /// </summary>
        private static readonly int PropGroundHeight = Shader.PropertyToID("_GroundHeight");
        // Themed skins feed the shield interior with the palette's ink core;
        // vanilla leaves the material's own interior colour.
        private static readonly int PropInteriorColor = Shader.PropertyToID("_InteriorColor");

        private ParticleSystem _burstSparks;
        private Texture2D _glowTex;
        /// <summary>
        /// True when the texture was generated instead of loaded. OnDestroy only destroys the
        /// texture in that case.
        /// </summary>
        private bool _ownsGlowTex;
        private Texture2D _beamTex;
        private bool _ownsBeamTex;
        private Material _sparkMat;
        private Material _beamMat;
        /// <summary>
        /// True when the arcs use the CombatArcRibbon shader. It picks the wider width range and
        /// enables the per-arc Progress, Alpha and colour blocks.
        /// </summary>
        private bool _beamIsCombatArcShader;
        private Material _fallbackDomeMat;
        private Mesh _fallbackDomeMesh;

        private CuratedParticleColorCache _shieldColorCache;
        private CuratedParticleColorCache _doomColorCache;
        private CuratedParticleColorCache _overdriveColorCache;

        /// <summary>
        /// The animation driver is stored on every call, but everything else is built only on the
        /// first call. A second call just swaps the driver.
        /// </summary>
        public void Initialize(VexAnimationDriver anim)
        {
            _anim = anim;
            if (_initialized) return;
            _initialized = true;

            _mpb = new MaterialPropertyBlock();
            _auraVolMpb = new MaterialPropertyBlock();
            _arcMpb = new MaterialPropertyBlock();

            _glowTex = VexVfxFactory.LoadTextureOrFallback("VFX/Textures/Tex_VfxCombatSparkNeedle", () => VexVfxFactory.BuildGlowTexture(64), out _ownsGlowTex);
            _beamTex = VexVfxFactory.LoadTextureOrFallback("VFX/Textures/Tex_VfxChainArcRibbon", VexVfxFactory.BuildBeamTexture, out _ownsBeamTex);
            // Shared by the doom wisps, the overdrive sparks and the burst emitter.
            _sparkMat = VexVfxFactory.CreateParticleMaterial(_glowTex, true, new Color(2.2f, 2.2f, 2.2f, 1f), 3012);

            // Three-step fallback for the arc material. First, a runtime copy of the loaded asset
            // if it uses the expected shader. Second, a new material from that shader with the
            // ribbon texture. Third, a plain particle material.
            Material productionArc = Resources.Load<Material>("VFX/Mat_CombatArcRibbon");
            if (productionArc != null && VexVfxFactory.IsVexShader(productionArc, "MellaLix/CombatArcRibbon"))
            {
                _beamMat = new Material(productionArc) { name = "Mat_VexOverdriveArc_Runtime" };
                _beamIsCombatArcShader = true;
            }
            else
            {
                Shader combatArc = Shader.Find("MellaLix/CombatArcRibbon");
                if (combatArc != null)
                {
                    _beamMat = new Material(combatArc) { name = "Mat_VexOverdriveArc_Runtime" };
                    if (_beamTex != null && _beamMat.HasProperty("_ArcTex"))
                        _beamMat.SetTexture("_ArcTex", _beamTex);
                    _beamIsCombatArcShader = true;
                }
                else
                {
                    _beamMat = VexVfxFactory.CreateParticleMaterial(_beamTex, true, new Color(2.6f, 2.6f, 2.6f, 1f), 3013);
                    _beamIsCombatArcShader = false;
                }
            }

            SpawnAuraChild("VFX/Curated/SpellW_ShieldLoop", "Vfx_WShieldSphere", new Vector3(0f, 0.72f, 0f), 1f, out _shieldGo, out _shieldSystems, false);
            if (_shieldGo == null)
            {
                _shieldGo = new GameObject("Vfx_WShieldSphere");
                _shieldGo.transform.SetParent(transform, false);
                _shieldGo.transform.localPosition = new Vector3(0f, 0.72f, 0f);
                _shieldGo.transform.localScale = Vector3.one * 0.72f;
                _shieldSystems = Array.Empty<ParticleSystem>();
                _shieldGo.SetActive(false);
            }

            // Read after spawning, so it reflects the prefab's own scale rather than the default.
            _shieldBaseScale = _shieldGo.transform.localScale;
            CollectOrBuildShieldDome();
            // The doom aura turns off arrow systems. The overdrive aura uses the default and keeps
            // them.
            SpawnAuraChild("VFX/Curated/Aura_DoomReady", "Vfx_DoomReadyAura", new Vector3(0f, 0.14f, 0f), 1f, out _doomGo, out _doomSystems, true);
            SpawnAuraChild("VFX/Curated/Aura_Overdrive", "Vfx_OverdriveAura", new Vector3(0f, 0.35f, 0f), 1f, out _overdriveGo, out _overdriveSystems);

            // Built after all three spawns so each cache sees the final system arrays.
            _shieldColorCache = new CuratedParticleColorCache(_shieldSystems);
            _doomColorCache = new CuratedParticleColorCache(_doomSystems);
            _overdriveColorCache = new CuratedParticleColorCache(_overdriveSystems);

            BuildVexAuraVolume();
            BuildDoomWisps();
            BuildOverdriveStorm();
            _burstSparks = VexVfxFactory.CreateEmitter(transform, "Vfx_StatusBurstSparks", _sparkMat, true, 96, 1f, 0f, 0.30f, 2f);
            var burstRenderer = _burstSparks.GetComponent<ParticleSystemRenderer>();
            if (burstRenderer != null) { burstRenderer.lengthScale = 1.2f; burstRenderer.velocityScale = 0.018f; }
            _burstSparks.Play(true);

            // Runs after _initialized is set and the caches exist, so the full recolour path
            // executes. ResetVisuals then leaves every effect hidden.
            ApplySkinVfxTheme(SkinVfxThemeRuntime.ActiveVexTheme);
            ResetVisuals();
        }

        /// <summary>
        /// The burst, wisp and spark materials are the shared _sparkMat, so destroying it once
        /// covers them all.
        /// </summary>
        void OnDestroy()
        {
            VexVfxFactory.SafeDestroy(_sparkMat);
            VexVfxFactory.SafeDestroy(_beamMat);
            VexVfxFactory.SafeDestroy(_fallbackDomeMat);
            VexVfxFactory.SafeDestroy(_fallbackDomeMesh);
            VexVfxFactory.SafeDestroy(_ownedAuraVolMat);
            VexVfxFactory.SafeDestroy(_ownedAuraVolMesh);
            if (_ownsGlowTex) VexVfxFactory.SafeDestroy(_glowTex);
            if (_ownsBeamTex) VexVfxFactory.SafeDestroy(_beamTex);
        }

        /// <summary>Builds the halo mesh with the volumetric aura ribbon material.</summary>
        private void BuildVexAuraVolume()
        {
            // If neither the material asset nor the shader is found, it returns before creating
            // the object. UpdateVexAuraVolume then does nothing every frame.
            var volMat = Resources.Load<Material>("VFX/Mat_AuraVolumetricRibbon");
            if (volMat == null)
            {
                var shader = Shader.Find("MellaLix/AuraVolumetricRibbon");
                if (shader == null) return;
                _ownedAuraVolMat = new Material(shader) { name = "Mat_VexAuraVol_Fallback" };
                volMat = _ownedAuraVolMat;
            }

            var volMesh = Resources.Load<Mesh>("VFX/Mesh_AuraVolumetricRibbon");
            if (volMesh == null)
            {
                _ownedAuraVolMesh = VexVfxFactory.BuildAuraRibbonMesh(0.88f, 1.06f, 1.35f, 16, 2, "ProcVexAuraVolRibbon");
                volMesh = _ownedAuraVolMesh;
            }

            _vexAuraVolume = new GameObject("Vfx_VexAuraVolume");
            _vexAuraVolume.transform.SetParent(transform, false);
            _vexAuraVolume.transform.localPosition = new Vector3(0f, 0.04f, 0f);
            _vexAuraVolume.transform.localRotation = Quaternion.identity;
            // Only the starting scale. UpdateVexAuraVolume overwrites it each frame the halo is
            // visible.
            _vexAuraVolume.transform.localScale = new Vector3(0.86f, 1.12f, 0.86f);
            _vexAuraVolume.AddComponent<MeshFilter>().sharedMesh = volMesh;
            var mr = _vexAuraVolume.AddComponent<MeshRenderer>();
            mr.sharedMaterial = volMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = UnityEngine.Rendering.LightProbeUsage.Off;
            mr.reflectionProbeUsage = UnityEngine.Rendering.ReflectionProbeUsage.Off;
            _vexAuraVolRenderer = mr;
            _vexAuraVolume.SetActive(false);
        }

        /// <summary>
        /// Expects to be called once per frame. Shield state changes are detected by comparing the
        /// wanted state with _shieldActive and _lastShield from the previous call.
        /// </summary>
        public void Sync(VexCombatLogic logic)
        {
            if (logic == null) return;
            // Lazy set-up uses the driver on the same GameObject. It may be absent, and every
            // later use of _anim goes through ?.
            if (!_initialized) Initialize(GetComponent<VexAnimationDriver>());

            float dt = Time.deltaTime;
            // The shield counts as up only above 1 HP, so a value of exactly 1 reads as broken.
            bool wantShield = !logic.IsDead && logic.CurrentShield > 1f;
            bool wantDoom = !logic.IsDead && logic.Doom.IsDoomReady;
            // Overdrive overlay shows from massacre tier 3 up.
            bool wantOverdrive = !logic.IsDead && logic.Massacre.CurrentTier >= 3;

            // Rising edge. Starting pulse at 0.65 and dissolve at 0.78 makes the dome build in.
            // Setting _lastShield here keeps the fresh shield value from reading as damage this
            // frame.
            if (wantShield && !_shieldActive)
            {
                // Shield just came up — restart the build + surface-light pulse.
                _shieldAge = 0f;
                _shieldPulse = 0.65f;
                _shieldDissolve = 0.78f;
                _shieldShattering = false;
                _shieldHitDir = Vector4.zero;
                _lastShield = logic.CurrentShield;
            }
            else if (!wantShield && _shieldActive && !logic.IsDead)
            {
                EmitShieldShards();
                _shieldShattering = true;
                _shieldDissolve = Mathf.Max(_shieldDissolve, 0.08f);
                _shieldPulse = 1f;
            }
            else if (logic.IsDead)
            {
                _shieldShattering = false;
            }

            // Record a hit direction when the shield loses HP.
            if (wantShield && logic.CurrentShield < _lastShield - 0.5f)
            {
                _shieldPulse = 1f;
                float ang = ++_shieldHitCounter * 2.15f + Time.time * 1.7f;
                var d = new Vector3(Mathf.Cos(ang), 0.35f, Mathf.Sin(ang)).normalized;
                _shieldHitDir = new Vector4(d.x, d.y, d.z, 1f);
            }
            // Updated every frame, even with no shield, so the next comparison always uses last
            // frame's value.
            _lastShield = logic.CurrentShield;

            if (wantShield)
            {
                SetLoopState(_shieldGo, _shieldSystems, ref _shieldActive, true);
                _shieldAge += dt;
                _shieldPulse = Mathf.MoveTowards(_shieldPulse, 0f, dt * 3.5f);
                // Pulse decays at 3.5 per second, so 1 reaches 0 in about 0.29 s. Dissolve falls
                // at 5.6 per second, so 0.78 clears in about 0.14 s. When dt is 0 the dissolve
                // snaps straight to solid.
                _shieldDissolve = dt > 0f ? Mathf.MoveTowards(_shieldDissolve, 0f, dt * 5.6f) : 0f;
                if (_shieldGo != null)
                {
                    // Grows over 0.16 s with an overshoot ease, floored at 0.05 so the scale is
                    // never zero. Breathing adds a 2.2% sine plus up to 6.5% from pulse; at pulse
                    // 1 and the sine peak the factor is 1.087.
                    float grow = Ease.OutBack(Mathf.Clamp01(_shieldAge / 0.16f));
                    float breathe = 1f + 0.022f * Mathf.Sin(Time.time * 7.5f) + 0.065f * _shieldPulse;
                    _shieldGo.transform.localScale = _shieldBaseScale * (Mathf.Max(0.05f, grow) * breathe);
                }

                // Alpha ramps over the first 0.1 s. For example, an age of 0.05 s gives 0.5.
                ApplyDomeBlock(Mathf.Clamp01(_shieldAge / 0.1f), _shieldPulse, _shieldDissolve);
            }
            else if (_shieldShattering && _shieldGo != null)
            {
                _shieldActive = false;
                if (_shieldSystems != null)
                {
                    for (int i = 0; i < _shieldSystems.Length; i++)
                    {
                        var ps = _shieldSystems[i];
                        if (ps != null && ps.isEmitting)
                            ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                    }
                }
                // Dissolve climbs at 3.6 per second, so 0.08 reaches the 0.99 cut-off in about
                // 0.25 s. Pulse fades at 3 per second alongside it.
                _shieldDissolve = dt > 0f ? Mathf.MoveTowards(_shieldDissolve, 1f, dt * 3.6f) : 1f;
                _shieldPulse = dt > 0f ? Mathf.MoveTowards(_shieldPulse, 0f, dt * 3f) : 0f;
                if (_shieldDissolve >= 0.99f)
                {
                    _shieldShattering = false;
                    _shieldGo.SetActive(false);
                }
                else
                {
                    if (!_shieldGo.activeSelf)
                        _shieldGo.SetActive(true);
                    // The dome blooms up to 14% larger as it dissolves.
                    float bloom = 1f + _shieldDissolve * 0.14f;
                    _shieldGo.transform.localScale = _shieldBaseScale * bloom;
                    ApplyDomeBlock(1f, _shieldPulse, _shieldDissolve);
                }
            }
            else
            {
                SetLoopState(_shieldGo, _shieldSystems, ref _shieldActive, false);
            }
            // Doom and overdrive simply follow the wanted flags, with no exit animation.
            SetLoopState(_doomGo, _doomSystems, ref _doomActive, wantDoom);
            SetLoopState(_overdriveGo, _overdriveSystems, ref _overdriveActive, wantOverdrive);

            SetEmitter(_doomWisps, wantDoom);
            SetEmitter(_odSparks, wantOverdrive);
            // The shield flag here only dims the halo; it never shows or hides it.
            UpdateVexAuraVolume(dt, wantDoom, wantOverdrive, wantShield);

            // Arcs tick only during overdrive, so their ages and the re-ignition timer freeze
            // while it is off.
            if (wantOverdrive) TickOverdriveArcs(dt);
            else HideArcs();

            _anim?.SetDoomReadyVisual(wantDoom);
        }

        /// <summary>
        /// Any MeshRenderer under the shield object, inactive ones included, counts as a dome. A
        /// procedural one is built only when none exist and the created material really uses the
        /// shield shader. Otherwise the array is left empty, so ApplyDomeBlock loops over nothing.
        /// </summary>
        private void CollectOrBuildShieldDome()
        {
            _shieldDomes = _shieldGo.GetComponentsInChildren<MeshRenderer>(true);
            if (_shieldDomes != null && _shieldDomes.Length > 0)
                return;

            _fallbackDomeMat = VexVfxFactory.CreateMaterial("VFX/Mat_VexShieldDome", "MellaLix/VexShieldSphere", "Universal Render Pipeline/Unlit");
            if (!VexVfxFactory.IsVexShader(_fallbackDomeMat, "MellaLix/VexShieldSphere"))
            {
                VexVfxFactory.SafeDestroy(_fallbackDomeMat);
                _fallbackDomeMat = null;
                _shieldDomes = Array.Empty<Renderer>();
                return;
            }

            _fallbackDomeMesh = VexVfxFactory.BuildIcosphere(4, 0.5f, "ProcVexShieldDome");
            var dome = new GameObject("VexShieldDome");
            dome.transform.SetParent(_shieldGo.transform, false);
            // Offset and scale are divided by the parent scale so they come out right in this
            // object's space. At a base scale of 0.72, y is (0.95 − 0.72) / 0.72 ≈ 0.319 and the
            // scale is 2.35 / 0.72 ≈ 3.264. These map back to 0.23 and 2.35 at the base scale.
            float parentScale = Mathf.Max(0.01f, _shieldBaseScale.x);
            dome.transform.localPosition = new Vector3(0f, (ShieldCenterY - 0.72f) / parentScale, 0f);
            dome.transform.localScale = Vector3.one * (ShieldWorldDiameter / parentScale);
            dome.AddComponent<MeshFilter>().sharedMesh = _fallbackDomeMesh;
            var mr = dome.AddComponent<MeshRenderer>();
            mr.sharedMaterial = _fallbackDomeMat;
            mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            mr.receiveShadows = false;
            _shieldDomes = new Renderer[] { mr };
        }
        /// <summary>
        /// Pushes the shield block properties to the dome renderers via MPB: alpha,
        /// pulse, dissolve, theme colours, hit direction and ground height.
        /// </summary>
        private void ApplyDomeBlock(float alpha, float pulse, float dissolve)
        {
            if (_shieldDomes == null) return;
            Color dissolveEdge = _theme.IsVanilla
                ? ArtBible.DoomCyan
                : _theme.Palette.SpellWShieldSecondary;
            for (int i = 0; i < _shieldDomes.Length; i++)
            {
                var r = _shieldDomes[i];
                if (r == null) continue;
                _mpb.Clear();
                _mpb.SetFloat(VexShaderProps.ShieldStyle, 0f);
                _mpb.SetFloat(VexShaderProps.Alpha, alpha);
                _mpb.SetFloat(VexShaderProps.Pulse, pulse);
                _mpb.SetFloat(VexShaderProps.Dissolve, Mathf.Clamp01(dissolve));
                _mpb.SetColor(VexShaderProps.DissolveEdgeColor, dissolveEdge);
                if (!_theme.IsVanilla)
                {
                    _mpb.SetColor(VexShaderProps.RimColor, _theme.Palette.SpellWShieldRim);
                    _mpb.SetColor(VexShaderProps.SecondaryColor, _theme.Palette.SpellWShieldSecondary);
                    Color ink = _theme.Palette.InkCore;
                    _mpb.SetColor(PropInteriorColor, new Color(ink.r, ink.g, ink.b, 0.04f));
                }

                _mpb.SetVector(VexShaderProps.HitDir, _shieldHitDir);
                _mpb.SetFloat(PropGroundHeight, transform.position.y);
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Emits 26 sparks from the shell surface, each moving outward along its direction.
        /// Directions pointing below −0.2 in y are mirrored upward; for example −0.6 becomes 0.6,
        /// while −0.1 is kept.
        /// </summary>
        private void EmitShieldShards()
        {
            if (_burstSparks == null) return;
            Vector3 center = transform.position + Vector3.up * ShieldCenterY;
            float shellRadius = ShieldWorldDiameter * 0.5f;
            Color shard = _theme.IsVanilla
                ? ArtBible.DoomCyan
                : _theme.Palette.SpellWShieldSecondary;
            for (int i = 0; i < 26; i++)
            {
                Vector3 dir = UnityEngine.Random.onUnitSphere;
                if (dir.y < -0.2f)
                    dir.y = -dir.y;

                // Per-shard confetti colours are used only for themed skins that enable accents.
                // Each spark is then lerped up to 45% toward white.
                Color burst = !_theme.IsVanilla && _theme.EnableConfettiAccents
                    ? _theme.PickConfettiOrBase(i, shard)
                    : shard;
                var emit = new ParticleSystem.EmitParams
                {
                    position = center + dir * shellRadius,
                    velocity = dir * UnityEngine.Random.Range(4f, 9f),
                    startSize = UnityEngine.Random.Range(0.08f, 0.16f),
                    startLifetime = UnityEngine.Random.Range(0.18f, 0.34f),
                    startColor = Color.Lerp(burst, Color.white, UnityEngine.Random.Range(0f, 0.45f)),
                    applyShapeToPosition = false
                };
                _burstSparks.Emit(emit, 1);
            }
        }

        private void BuildDoomWisps()
        {
            // Slow cyan wisps that rise off the target — the "doom is loaded" tell.
            _doomWisps = VexVfxFactory.CreateEmitter(transform, "Vfx_DoomWisps", _sparkMat, false, 48, 0.55f, 0.85f, 0f, 0f);
            // Same height offset as the doom aura prefab, so the wisps rise from its base.
            _doomWisps.transform.localPosition = new Vector3(0f, 0.14f, 0f);
            var main = _doomWisps.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.45f, 0.72f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.09f, 0.16f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(0f, 0.05f);
            main.startColor = new ParticleSystem.MinMaxGradient(ArtBible.DoomCyan, Color.Lerp(ArtBible.DoomCyan, Color.white, 0.45f));
            var shape = _doomWisps.shape;
            shape.shapeType = ParticleSystemShapeType.Circle;
            shape.radius = 0.52f;
            shape.radiusThickness = 0.25f;
            // The circle shape is rotated 90 degrees about X to lie flat around the body. Combined
            // with the upward velocity and the orbital speed about Y, the wisps spiral upward.
            shape.rotation = new Vector3(90f, 0f, 0f);
            var vel = _doomWisps.velocityOverLifetime;
            vel.enabled = true;
            vel.space = ParticleSystemSimulationSpace.Local;
            vel.x = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.y = new ParticleSystem.MinMaxCurve(1.1f, 2.0f);
            vel.z = new ParticleSystem.MinMaxCurve(0f, 0f);
            vel.orbitalX = new ParticleSystem.MinMaxCurve(0f);
            vel.orbitalY = new ParticleSystem.MinMaxCurve(1.8f);
            vel.orbitalZ = new ParticleSystem.MinMaxCurve(0f);
            vel.radial = new ParticleSystem.MinMaxCurve(-0.18f); // drift inward as they rise
            var rnd = _doomWisps.GetComponent<ParticleSystemRenderer>();
            rnd.renderMode = ParticleSystemRenderMode.Billboard; rnd.velocityScale = 0f; rnd.lengthScale = 1f;
            // A steady 16 particles per second while playing. SetEmitter starts and stops it from
            // Sync.
            var em = _doomWisps.emission; em.enabled = true; em.rateOverTime = 16f;
        }

        private void BuildOverdriveStorm()
        {
            // Magenta/cyan spark shell + three lightning arc ribbons.
            _odSparks = VexVfxFactory.CreateEmitter(transform, "Vfx_OverdriveSparks", _sparkMat, false, 64, 0.75f, 0f, 0.25f, 1f);
            // Centred at shield height so the spark sphere surrounds the torso.
            _odSparks.transform.localPosition = new Vector3(0f, ShieldCenterY, 0f);
            var main = _odSparks.main;
            main.simulationSpace = ParticleSystemSimulationSpace.Local;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.16f, 0.32f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.08f, 0.15f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(1.4f, 3.2f);
            main.startColor = new ParticleSystem.MinMaxGradient(ArtBible.GloomMagenta, ArtBible.DoomCyan);
            var shape = _odSparks.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.65f;
            var rnd = _odSparks.GetComponent<ParticleSystemRenderer>();
            rnd.renderMode = ParticleSystemRenderMode.Billboard; rnd.velocityScale = 0f; rnd.lengthScale = 1f;
            var em = _odSparks.emission; em.enabled = true; em.rateOverTime = 22f;

            // Lightning arcs: short, jittered, built from LineRenderer.
            for (int i = 0; i < _arcs.Length; i++)
            {
                var go = new GameObject($"Vfx_OverdriveArc_{i}");
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = _beamMat;
                lr.useWorldSpace = false;
                lr.positionCount = 11;
                lr.widthMultiplier = _beamIsCombatArcShader ? 0.28f : 0.09f;
                lr.numCapVertices = 3;
                lr.numCornerVertices = 4;
                lr.textureMode = LineTextureMode.Stretch;
                // The width tapers to 0.25 and 0.2 at the ends, with full width between roughly
                // 22% and 78% of the length.
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0.25f), new Keyframe(0.22f, 1f), new Keyframe(0.78f, 0.92f), new Keyframe(1f, 0.2f));
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                lr.enabled = false;
                _arcs[i] = lr;
                _arcAges[i] = 0f;
                _arcDurations[i] = 0.24f;
            }
        }

        /// <summary>
        /// Runs in two phases. First it ages live arcs and retires finished ones. Then, every 0.095
        /// s, it may relight each dead arc with a new random path.
        /// </summary>
        private void TickOverdriveArcs(float dt)
        {
            for (int i = 0; i < _arcs.Length; i++)
            {
                var lr = _arcs[i];
                if (lr == null || !lr.enabled) continue;
                _arcAges[i] += dt;
                // Duration is floored at 0.05 s. Example: an age of 0.12 s over 0.24 s gives a
                // life of 0.5, so Progress is 0.25 and Alpha is 0.775.
                float life = Mathf.Clamp01(_arcAges[i] / Mathf.Max(0.05f, _arcDurations[i]));
                if (_beamIsCombatArcShader)
                {
                    _arcMpb.Clear();
                    _arcMpb.SetFloat(VexShaderProps.Progress, life * life);
                    _arcMpb.SetFloat(VexShaderProps.Alpha, 1f - life * 0.45f);
                    lr.SetPropertyBlock(_arcMpb);
                }
                if (life >= 1f) lr.enabled = false;
            }

            _arcTimer -= dt;
            if (_arcTimer > 0f) return;
            _arcTimer = 0.095f; // re-ignition cadence — makes it feel like a storm
            for (int i = 0; i < _arcs.Length; i++)
            {
                var lr = _arcs[i];
                if (lr == null || lr.enabled) continue;
                // A dead arc is skipped on about 18% of passes, so relights are staggered across
                // the three arcs.
                if (UnityEngine.Random.value > 0.82f) continue; // keep most beams present
                lr.enabled = true;
                _arcAges[i] = 0f;
                _arcDurations[i] = UnityEngine.Random.Range(0.2f, 0.34f);

                // Endpoints a little apart along a ring around the body; the middle
                // control points are jagged (perpendicular-ish offsets).
                float baseA = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                // The angular span is 1.5 to 2.7 rad, and its sign alternates by index so
                // neighbouring arcs sweep in opposite directions.
                float spanA = UnityEngine.Random.Range(1.5f, 2.7f) * (i % 2 == 0 ? 1f : -1f);
                float yStart = UnityEngine.Random.Range(0.22f, 0.85f);
                float yEnd = UnityEngine.Random.Range(1.05f, 1.88f);
                float radius = UnityEngine.Random.Range(0.68f, 0.92f);
                float jitter = UnityEngine.Random.Range(0f, Mathf.PI * 2f);
                int n = lr.positionCount;
                for (int p = 0; p < n; p++)
                {
                    // t steps 0, 0.1 … 1 over the 11 points. Hump peaks at t = 0.5, pushing the
                    // midpoint 0.24 further out. The radial and height ripples are scaled by hump,
                    // so both endpoints stay exactly on the base ring and the straight height
                    // ramp.
                    float t = p / (float)(n - 1);
                    float hump = Mathf.Sin(t * Mathf.PI); // bow outward mid-path
                    float ang = baseA + spanA * t;
                    float rr = radius + hump * 0.24f + Mathf.Sin(t * Mathf.PI * 3f + jitter) * 0.065f * hump;
                    float y = Mathf.Lerp(yStart, yEnd, t) + Mathf.Cos(t * Mathf.PI * 2f + jitter) * 0.11f * hump;
                    lr.SetPosition(p, new Vector3(Mathf.Cos(ang) * rr, y, Mathf.Sin(ang) * rr));
                }

                Color hotA = _theme.IsVanilla
                    ? ArtBible.GloomMagenta
                    : _theme.Palette.OverdrivePrimary;
                Color hotB = _theme.IsVanilla
                    ? ArtBible.DoomCyan
                    : _theme.Palette.OverdriveSecondary;
                Color coldMid = _theme.IsVanilla
                    ? ArtBible.ShadowPurple
                    : _theme.Palette.PrimaryMagic;
                // Even arcs go from the first hot colour to the second. Odd arcs go from the
                // second hot colour to the cooler colour.
                Color start = (i % 2 == 0) ? hotA : hotB;
                Color mid = (i % 2 == 0) ? hotB : coldMid;
                lr.startColor = start; lr.endColor = mid;
                lr.widthMultiplier = _beamIsCombatArcShader ? UnityEngine.Random.Range(0.24f, 0.34f) : UnityEngine.Random.Range(0.06f, 0.10f);
                // Only the ribbon shader gets a block. Vanilla leaves its colours to the material,
                // and Progress and Alpha restart for the new life.
                if (_beamIsCombatArcShader)
                {
                    _arcMpb.Clear();
                    if (!_theme.IsVanilla)
                    {
                        _arcMpb.SetColor(VexShaderProps.BaseColor, start);
                        _arcMpb.SetColor(VexShaderProps.SecondaryColor, lr.endColor);
                        _arcMpb.SetColor(VexShaderProps.InkColor, new Color(
                            _theme.Palette.InkDark.r,
                            _theme.Palette.InkDark.g,
                            _theme.Palette.InkDark.b,
                            0.86f));
                    }
                    _arcMpb.SetFloat(VexShaderProps.Progress, 0f);
                    _arcMpb.SetFloat(VexShaderProps.Alpha, 1f);
                    lr.SetPropertyBlock(_arcMpb);
                }
            }
        }

        /// <summary>
        /// Only disables the renderers. Ages are reset when an arc is next relit.
        /// </summary>
        private void HideArcs()
        {
            for (int i = 0; i < _arcs.Length; i++)
                if (_arcs[i] != null && _arcs[i].enabled) _arcs[i].enabled = false;
        }

        /// <summary>Soft emissive halo shell behind the Vex in the status colours.</summary>
        private void UpdateVexAuraVolume(float dt, bool wantDoom, bool wantOverdrive, bool shieldActive)
        {
            if (_vexAuraVolume == null) return;
            float wantFade = (wantDoom || wantOverdrive) ? 1f : 0f;
            _vexAuraFade = dt > 0f ? Mathf.MoveTowards(_vexAuraFade, wantFade, dt * 5.2f) : wantFade;
            bool vis = _vexAuraFade > 0.015f;
            if (_vexAuraVolume.activeSelf != vis) _vexAuraVolume.SetActive(vis);
            if (!vis || _vexAuraVolRenderer == null) return;

            // Overdrive uses a wider, taller shell than doom: 0.86 by 1.12 against 0.76 by 0.92.
            float auraWidth = wantOverdrive ? 0.86f : 0.76f;
            float auraScale = wantOverdrive ? 1.12f : 0.92f;
            _vexAuraVolume.transform.localScale = new Vector3(auraWidth, auraScale, auraWidth);

            // Dim the halo while the shield is up.
            float shieldMul = shieldActive ? 0.30f : 1f;
            _auraVolMpb.Clear();
            _auraVolMpb.SetFloat(VexShaderProps.AuraStyle, 3f);
            Color auraHot = _theme.IsVanilla
                ? (wantOverdrive ? ArtBible.GloomMagenta : ArtBible.ShadowPurple)
                : (wantOverdrive ? _theme.Palette.OverdrivePrimary : _theme.Palette.PrimaryMagic);
            Color auraCold = _theme.IsVanilla
                ? ArtBible.DoomCyan
                : (wantOverdrive ? _theme.Palette.OverdriveSecondary : _theme.Palette.DoomHighlight);
            if (!_theme.IsVanilla)
                _auraVolMpb.SetColor(VexShaderProps.CoreColor,
                    new Color(_theme.Palette.InkCore.r, _theme.Palette.InkCore.g, _theme.Palette.InkCore.b, 0.78f));
            _auraVolMpb.SetColor(VexShaderProps.RimColor, auraHot);
            _auraVolMpb.SetColor(VexShaderProps.SecondaryColor, auraCold);
            _auraVolMpb.SetFloat(VexShaderProps.Fade, _vexAuraFade);
            _auraVolMpb.SetFloat(VexShaderProps.Alpha, (wantOverdrive ? 0.78f : 0.62f) * shieldMul);
            _auraVolMpb.SetFloat(VexShaderProps.Intensity, (wantOverdrive ? 1.48f : 1.14f) * (shieldActive ? 0.75f : 1f));
            _auraVolMpb.SetFloat(VexShaderProps.ScrollSpeed, wantOverdrive ? 1.08f : 0.70f);
            _vexAuraVolRenderer.SetPropertyBlock(_auraVolMpb);
        }

        /// <summary>
        /// Hides every effect at once with no shatter or fade. Every reference it touches is
        /// null-checked, so it also works before Initialize. The shield age is not reset here; the
        /// next shield rising edge resets it.
        /// </summary>
        public void ResetVisuals()
        {
            ForceStop(_shieldGo, _shieldSystems, ref _shieldActive);
            ForceStop(_doomGo, _doomSystems, ref _doomActive);
            ForceStop(_overdriveGo, _overdriveSystems, ref _overdriveActive);
            if (_doomWisps != null) _doomWisps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_odSparks != null) _odSparks.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            if (_burstSparks != null)
                _burstSparks.Clear(true);
            if (_vexAuraVolume != null)
                _vexAuraVolume.SetActive(false);
            HideArcs();
            _vexAuraFade = 0f;
            _shieldShattering = false;
            _shieldDissolve = 1f;
            _shieldHitDir = Vector4.zero;
            _shieldPulse = 0f;
            _lastShield = 0f;
            _anim?.SetDoomReadyVisual(false);
        }

        /// <summary>
        /// Acts only when the wanted state differs from the emitter's. Stopping lets live particles
        /// finish instead of clearing them.
        /// </summary>
        private static void SetEmitter(ParticleSystem ps, bool on)
        {
            if (ps == null) return;
            if (on && !ps.isEmitting)
            {
                ps.Play(true);
                return;
            }
            if (!on && ps.isEmitting)
                ps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }

        /// <summary>
        /// Both outputs stay null when the prefab is missing. Every system is forced to local
        /// simulation and has stretched rendering turned into billboards. When asked, any system
        /// whose name or material name contains "Arrow" has its emission disabled. All systems are
        /// stopped and cleared, and the object is left inactive until SetLoopState enables it.
        /// </summary>
        private void SpawnAuraChild(string resourcePath, string childName, Vector3 localPos, float scaleMult, out GameObject go, out ParticleSystem[] systems, bool suppressArrows = false)
        {
            go = null;
            systems = null;
            GameObject prefab = Resources.Load<GameObject>(resourcePath);
            if (prefab == null)
                return;

            go = UnityEngine.Object.Instantiate(prefab, transform, false);
            go.name = childName;
            go.transform.localPosition = localPos;
            go.transform.localRotation = Quaternion.identity;
            go.transform.localScale = prefab.transform.localScale * scaleMult;
            systems = go.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                var main = systems[i].main;
                main.simulationSpace = ParticleSystemSimulationSpace.Local;

                ParticleSystemRenderer renderer = systems[i].GetComponent<ParticleSystemRenderer>();
                string materialName = renderer != null && renderer.sharedMaterial != null ? renderer.sharedMaterial.name : "";
                if (suppressArrows)
                {
                    bool isArrow = systems[i].name.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0
                        || materialName.IndexOf("Arrow", StringComparison.OrdinalIgnoreCase) >= 0;
                    if (isArrow)
                    {
                        var emission = systems[i].emission;
                        emission.enabled = false;
                    }
                }

                if (renderer != null && renderer.renderMode == ParticleSystemRenderMode.Stretch)
                {
                    renderer.renderMode = ParticleSystemRenderMode.Billboard;
                    renderer.velocityScale = 0f;
                    renderer.lengthScale = 1f;
                }

                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            go.SetActive(false);
        }

        /// <summary>
        /// Does nothing when the state already matches or the object is missing; in the latter case
        /// the flag is not updated either. Turning on clears each system before playing it, so no
        /// leftover particles reappear.
        /// </summary>
        private static void SetLoopState(GameObject go, ParticleSystem[] systems, ref bool current, bool desired)
        {
            if (current == desired || go == null) return;
            current = desired;
            if (desired)
            {
                go.SetActive(true);
                if (systems != null)
                {
                    for (int i = 0; i < systems.Length; i++)
                    {
                        systems[i].Clear(true);
                        systems[i].Play(true);
                    }
                }
            }
            else
            {
                if (systems != null)
                {
                    for (int i = 0; i < systems.Length; i++)
                        systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
                go.SetActive(false);
            }
        }

        /// <summary>
        /// Unlike SetLoopState, it always clears the flag, even when the object is missing.
        /// </summary>
        private static void ForceStop(GameObject go, ParticleSystem[] systems, ref bool current)
        {
            current = false;
            if (go == null) return;
            if (systems != null)
            {
                for (int i = 0; i < systems.Length; i++)
                    systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
            go.SetActive(false);
        }
    }
}

/*
 * Flies a player-fired projectile across the arena's ground plane and draws it with shared
 * procedural meshes, a material property block, a trail, particle emitters and an optional
 * attached aura. Hits and despawning are reported through callbacks the caller supplies. Launch
 * must run first: it caches components, builds the shared meshes and emitters, resets per-shot
 * state, and shapes mesh, scale, colours, trail and wisps by kind before activating the object.
 * Each Update then animates kind-specific visuals, steps along the flattened direction, stops at
 * walls from the map data, and asks the hit query to add ids to a per-shot set. A non-piercing
 * hit, a wall or reaching the lifetime starts a short dissolve; when it ends, Despawn hides the
 * object and calls the despawn callback.
 */
using System;
using System.Collections.Generic;
using MellaLix.Core;
using MellaLix.VFX;
using UnityEngine;

namespace MellaLix.Player
{
    public class PlayerProjectile : MonoBehaviour
    {
        /// <summary>
        /// Shared by every instance, built lazily by EnsureSharedMeshes, and destroyed only through
        /// ReleaseSharedMeshes.
        /// </summary>
        private static Mesh _meshOrb;
        private static Mesh _meshBlade;
        private static Mesh _meshComet;
        private static Mesh _meshCrescent;

        /// <summary>
        /// _projTrailPrefabChecked records that the resource load was attempted, so a missing
        /// prefab is not searched for again on every launch.
        /// </summary>
        private static GameObject _projTrailPrefab;
        private static bool _projTrailPrefabChecked;

        private PlayerProjectileKind _kind;
        private Vector3 _dir;
        private float _speed;
        private float _maxSpeed;
        private float _radius;
        private float _damage;
        private float _lifetime;
        /// <summary>
        /// Seconds since Launch; it drives Mistral ignition timing, the Shadow Surge rim pulse and
        /// lifetime expiry.
        /// </summary>
        private float _age;
        private bool _piercing;
        private bool _appliesGloom;
        private bool _triggersFear;
        private bool _knockback;
        private float _knockbackForce;
        private bool _ignited;
        private Color _tint;
        private Color _rimHue;
        private Color _veinHue;
        private float _rimIntensityNow;
        /// <summary>
        /// Body flash level, fed to the shader Flash value and to the emission multiplier in
        /// ApplyBodyColors; each branch of Update decays it toward 0.
        /// </summary>
        private float _flash;
        private float _sharpness;
        private bool _trailIsVex;
        /// <summary>
        /// Once set by BeginDissolve, Update runs only the dissolve branch until Despawn.
        /// </summary>
        private bool _dying;
        private float _dieTimer;
        private float _dissolve;
        /// <summary>
        /// Seconds for the dissolve to reach 1; at 60 fps that is 8.4 frames, so Despawn fires on
        /// the ninth.
        /// </summary>
        private const float DissolveTime = 0.14f;
        /// <summary>
        /// Called each moving frame with this shot, its position, radius, damage, the three effect
        /// flags, knockback force and _hitIds; Update infers a hit only from growth of that set.
        /// </summary>
        private Action<PlayerProjectile, Vector3, float, float, bool, bool, bool, float, HashSet<int>> _hitQuery;
        private Action<PlayerProjectile> _onDespawn;
        private Action<PlayerProjectile, ProjectileFxEvent> _fxCallback;
        private ArenaMapData _mapData;
        private Action<Vector3> _onWallHit;
        /// <summary>
        /// Per-kind scale chosen in Launch, which the Mistral animation lerps away from and pulses
        /// around.
        /// </summary>
        private Vector3 _baseScale;
        private MeshFilter _mf;
        private Renderer _rend;
        private TrailRenderer _trail;
        private MaterialPropertyBlock _mpb;
        private MaterialPropertyBlock _trailMpb;
        private GameObject _attachedVfxGo;
        private ParticleSystem[] _attachedVfxSystems;
        private CuratedParticleColorCache _attachedVfxColorCache;
        private Material _wispInkMat;
        private Material _wispSparkMat;
        private ParticleSystem _inkWisps;
        private ParticleSystem _sparkMotes;
        private Gradient _trailGradient;

        /// <summary>
        /// Clears static references when the runtime subsystems register, so a new play session
        /// rebuilds the meshes and re-checks the aura prefab. It only nulls the fields and does not
        /// destroy the meshes.
        /// </summary>
        [UnityEngine.RuntimeInitializeOnLoadMethod(UnityEngine.RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticCaches()
        {
            _projTrailPrefab = null;
            _projTrailPrefabChecked = false;
            _meshOrb = null;
            _meshBlade = null;
            _meshComet = null;
            _meshCrescent = null;
        }

        public bool IsActive { get; private set; }
        public PlayerProjectileKind Kind => _kind;
        public Vector3 Direction => _dir;
        public Color TintColor => _tint;
        public bool TriggersFear => _triggersFear;
        /// <summary>
        /// Passes half the current rim intensity, floored at 1, to VexInk.Hdr. The default 4.6
        /// gives 2.3, and a fully ignited Mistral at 8.5 gives 4.25.
        /// </summary>
        public Color RimColor => VexInk.Hdr(_rimHue, Mathf.Max(1f, _rimIntensityNow * 0.5f));

        /// <summary>
        /// Call before the first Launch if wisps are wanted. EnsureWispEmitters returns early while
        /// either material is null and creates the emitters only once.
        /// </summary>
        public void ConfigureVisuals(Material wispInkMat, Material wispSparkMat)
        {
            _wispInkMat = wispInkMat;
            _wispSparkMat = wispSparkMat;
        }
        public void SetFxCallback(Action<PlayerProjectile, ProjectileFxEvent> fxCallback)
        {
            _fxCallback = fxCallback;
        }

        /// <summary>
        /// Destroys the four shared meshes and nulls the fields, so the next EnsureRefs call from
        /// any instance rebuilds them.
        /// </summary>
        public static void ReleaseSharedMeshes()
        {
            VexVfxFactory.SafeDestroy(_meshOrb);
            VexVfxFactory.SafeDestroy(_meshBlade);
            VexVfxFactory.SafeDestroy(_meshComet);
            VexVfxFactory.SafeDestroy(_meshCrescent);
            _meshCrescent = null;
            _meshComet    = null;
            _meshBlade    = null;
            _meshOrb      = null;
        }

        /// <summary>
        /// Runs on every Launch. Each step is a null check after the first call, except the
        /// shared-mesh and wisp checks, which can still create objects.
        /// </summary>
        private void EnsureRefs()
        {
            if (_mf == null) { _mf = GetComponent<MeshFilter>(); }
            if (_rend == null) { _rend = GetComponent<MeshRenderer>(); }
            if (_trail == null) { _trail = GetComponent<TrailRenderer>(); }
            if (_mpb == null) { _mpb = new MaterialPropertyBlock(); }
            if (_trailMpb == null) { _trailMpb = new MaterialPropertyBlock(); }
            if (_trailGradient == null)
            {
                _trailGradient = new Gradient();
                // The Vex-shader test is tied to gradient creation, so it runs once per instance;
                // a trail material swapped later is not re-detected.
                _trailIsVex = _trail != null && VexVfxFactory.IsVexShader(_trail.sharedMaterial, "MellaLix/VexInkTrail");
            }
            EnsureSharedMeshes();
            EnsureWispEmitters();
        }

        public void Launch(PlayerProjectileKind kind, Vector3 origin, Vector3 direction, float speed, float maxSpeed,
                           float radius, float damage, float lifetime, bool piercing,
                           bool appliesGloom, bool triggersFear, bool knockback, float knockbackForce,
                           Color color,
                           Action<PlayerProjectile, Vector3, float, float, bool, bool, bool, float, HashSet<int>> hitQuery,
                           Action<PlayerProjectile> onDespawn,
                           ArenaMapData mapData = null,
                           Action<Vector3> onWallHit = null)
        {
            EnsureRefs();

            _kind = kind;
            // A near-zero direction falls back to world forward. Y is then dropped and the rest
            // renormalised, so (0, 0.707, 0.707) becomes (0, 0, 1) and the shot always travels
            // level.
            _dir = direction.sqrMagnitude > 0.001f ? direction.normalized : Vector3.forward;
            _dir.y = 0f;
            if (_dir.sqrMagnitude > 0.0001f) { _dir.Normalize(); }
            _speed = speed;
            _maxSpeed = maxSpeed;
            _radius = radius;
            _damage = damage;
            _lifetime = lifetime;
            _age = 0f;
            _piercing = piercing;
            _appliesGloom = appliesGloom;
            _triggersFear = triggersFear;
            _knockback = knockback;
            _knockbackForce = knockbackForce;
            _hitQuery = hitQuery;
            _onDespawn = onDespawn;
            _mapData = mapData;
            _onWallHit = onWallHit;
            _ignited = false;
            _dying = false;
            _dieTimer = 0f;
            _dissolve = 0f;
            _tint = color;
            // The theme is snapshotted per launch, so colours stay consistent for the whole flight
            // even if the active theme changes.
            _theme = SkinVfxThemeRuntime.ActiveVexTheme;
            // Emptying the set lets a reused instance strike targets that an earlier flight
            // already hit.
            _hitIds.Clear();

            transform.position = origin;
            transform.rotation = Quaternion.LookRotation(_dir, Vector3.up);

            // Larger, per-kind silhouette mesh.
            if (_mf != null)
            {
                // Mistral uses the blade, Shadow Surge the comet, Overdrive the crescent, and
                // every other kind the orb.
                _mf.sharedMesh = kind switch
                {
                    PlayerProjectileKind.MistralWaveQ => _meshBlade,
                    PlayerProjectileKind.ShadowSurgeR => _meshComet,
                    PlayerProjectileKind.OverdriveCrescent => _meshCrescent,
                    _ => _meshOrb,
                };
            }

            // Per-kind local scale shaping.
            Vector3 scale = kind switch
            {
                PlayerProjectileKind.MistralWaveQ     => new Vector3(radius * 1.25f, 1.15f, 1.25f),
                PlayerProjectileKind.ShadowSurgeR     => new Vector3(1.25f, 1.25f, 1.35f),
                PlayerProjectileKind.OverdriveCrescent => new Vector3(radius * 1.15f, 1f, 1.1f),
                PlayerProjectileKind.LudenEcho        => new Vector3(0.46f, 0.46f, 0.62f),
                _ => radius > 1.2f ? new Vector3(0.6f, 0.6f, 0.9f) : new Vector3(0.48f, 0.48f, 0.74f),
            };
            // Width scales with radius only for blade-shaped kinds. A Mistral shot of radius 2
            // becomes (2.5, 1.15, 1.25); other kinds use (0.6, 0.6, 0.9) when radius exceeds 1.2
            // and (0.48, 0.48, 0.74) otherwise.
            _baseScale = scale;
            transform.localScale = _baseScale;

            // Rim in the shot's color over an ink body.
            _rimIntensityNow = kind switch
            {
                PlayerProjectileKind.ShadowSurgeR      => 5.6f,
                PlayerProjectileKind.MistralWaveQ      => 4.6f,
                PlayerProjectileKind.OverdriveCrescent => 5.2f,
                _                                      => 4.6f,
            };
            // Rim intensity is 5.6 for Shadow Surge, 5.2 for Overdrive and 4.6 for all other
            // kinds. The rim takes the launch colour directly.
            _rimHue = color;
            // In vanilla, a colour with green above 0.6, such as (0.2, 0.8, 0.3), gets
            // GloomMagenta veins, and others get DoomCyan. Shadow Surge is always DoomCyan.
            if (_theme.IsVanilla)
            {
                _veinHue = kind switch
                {
                    PlayerProjectileKind.ShadowSurgeR      => ArtBible.DoomCyan,
                    _                                      => color.g > 0.6f ? ArtBible.GloomMagenta : ArtBible.DoomCyan,
                };
            }
            else
            {
                _veinHue = kind switch
                {
                    PlayerProjectileKind.ShadowSurgeR => _theme.Palette.DoomHighlight,
                    PlayerProjectileKind.MistralWaveQ => _theme.Palette.SpellQIgnite,
                    PlayerProjectileKind.OverdriveCrescent => _theme.Palette.OverdriveSecondary,
                    _ => _theme.Palette.GloomAccent,
                };
            }
            // Mistral starts softer, at 2.2, because its ignition ramps sharpness to 4.5. The 0.65
            // flash gives a brief bright launch that decays in Update.
            _sharpness = kind == PlayerProjectileKind.MistralWaveQ ? 2.2f : 3.2f;
            _flash = 0.65f;
            ApplyBodyColors();

            // This must come after the localScale assignment, because the aura counter-scales
            // against the current scale. Kinds other than Mistral and Shadow Surge pass false,
            // which stops and hides any aura left from an earlier flight of this instance.
            bool useAttachedAura = kind == PlayerProjectileKind.MistralWaveQ || kind == PlayerProjectileKind.ShadowSurgeR;
            SyncAttachedParticleAura(useAttachedAura, kind == PlayerProjectileKind.ShadowSurgeR ? 1.15f : 0.8f);

            // Ribbon wake: gradient white→color lets vertex stream tint drive hue while hot core reads white.
            ConfigureTrail(kind, color, radius);

            // Does nothing when the wisp emitters were never created.
            ConfigureWisps(kind, color);

            IsActive = true;
            // The trail is cleared after the object is placed and activated, so its ribbon starts
            // at the origin and not at the previous flight's end point.
            gameObject.SetActive(true);
            if (_trail != null)
            {
                _trail.emitting = true;
                _trail.Clear();
            }
            PlayWisps();
        }

        /// <summary>
        /// Rebuilds the whole body property block from the current fields. It is called at launch
        /// and on every frame in which a visual value changes.
        /// </summary>
        private void ApplyBodyColors()
        {
            if (_rend == null) { return; }
            Color core     = _theme.IsVanilla ? VexInk.InkCore : _theme.Palette.InkCore;
            Color deep     = _theme.IsVanilla ? VexInk.InkDeep : _theme.Palette.DeepShadow;
            Color edgeGlow = _theme.IsVanilla ? ArtBible.DoomCyan : _theme.Palette.SpellQIgnite;
            _mpb.Clear();
            _mpb.SetColor(VexShaderProps.CoreColor,     core);
            _mpb.SetColor(VexShaderProps.RimColor,      _rimHue);
            _mpb.SetFloat(VexShaderProps.RimIntensity,  _rimIntensityNow);
            _mpb.SetColor(VexShaderProps.SecondaryColor,_veinHue);
            _mpb.SetColor(VexShaderProps.DissolveEdgeColor, edgeGlow);
            _mpb.SetFloat(VexShaderProps.EdgeSharpness, _sharpness);
            _mpb.SetFloat(VexShaderProps.Flash,         _flash);
            _mpb.SetFloat(VexShaderProps.TailFade,      _kind == PlayerProjectileKind.ShadowSurgeR ? 0.55f : 0.3f);
            _mpb.SetFloat(VexShaderProps.Dissolve,      _dissolve);
            _mpb.SetFloat(VexShaderProps.Alpha,         1f);
            // Blade/orb reads as a hot rim wrapped around a deep ink slab.
            _mpb.SetColor(VexShaderProps.BaseColor,     Color.Lerp(deep, _rimHue, 0.35f));
            // The emission multiplier is 1.5 + 2 × flash: 2.8 at launch (flash 0.65), 3.5 at
            // ignition or impact (flash 1), and 1.5 once the flash has decayed.
            _mpb.SetColor(VexShaderProps.EmissionColor, _rimHue * (1.5f + _flash * 2f));
            _rend.SetPropertyBlock(_mpb);
        }

        private void ConfigureTrail(PlayerProjectileKind kind, Color color, float radius)
        {
            if (_trail == null) { return; }
            _trail.Clear();
            // Trail length in seconds: 0.34 for Shadow Surge, 0.24 for Mistral, 0.20 for Overdrive
            // and 0.16 otherwise.
            _trail.time = kind switch
            {
                PlayerProjectileKind.ShadowSurgeR      => 0.34f,
                PlayerProjectileKind.MistralWaveQ      => 0.24f,
                PlayerProjectileKind.OverdriveCrescent => 0.20f,
                _                                      => 0.16f,
            };
            float width = kind switch
            {
                PlayerProjectileKind.ShadowSurgeR      => 1.55f,
                PlayerProjectileKind.MistralWaveQ      => radius * 0.8f,
                PlayerProjectileKind.OverdriveCrescent => radius * 0.9f,
                PlayerProjectileKind.LudenEcho         => 0.34f,
                _                                      => 0.42f,
            };
            _trail.startWidth = width;
            _trail.endWidth = 0f;
            // The ribbon tapers to zero width at its tail. A new vertex is added after each 0.08
            // units of travel.
            _trail.minVertexDistance = 0.08f;
            // Leading edge fading to the kind color; Vex trail shaders get plain white keys.
            Color a = _trailIsVex ? Color.white : Color.Lerp(color, Color.white, 0.25f);
            Color b = _trailIsVex ? Color.white : color;
            _trailColorKeys[0] = new GradientColorKey(a, 0f);
            _trailColorKeys[1] = new GradientColorKey(b, 1f);
            _trailAlphaKeys[0] = new GradientAlphaKey(1f, 0f);
            // Opacity is 1 at the head, 0.75 at 45% of the length, and 0 at the tail.
            _trailAlphaKeys[1] = new GradientAlphaKey(0.75f, 0.45f);
            _trailAlphaKeys[2] = new GradientAlphaKey(0f, 1f);
            // The key arrays are reused on every launch rather than allocated; their sizes of 2
            // and 3 match the writes above.
            _trailGradient.SetKeys(_trailColorKeys, _trailAlphaKeys);
            _trail.colorGradient = _trailGradient;

            // The trail's own block carries the ink core, an edge in the shot colour with
            // intensity 4.5 for Shadow Surge or 3.4 otherwise, and a white base.
            _trailMpb.Clear();
            _trailMpb.SetColor(VexShaderProps.CoreColor, _theme.IsVanilla ? VexInk.InkCore : _theme.Palette.InkCore);
            _trailMpb.SetColor(VexShaderProps.EdgeColor, color);
            _trailMpb.SetFloat(VexShaderProps.EdgeIntensity, kind == PlayerProjectileKind.ShadowSurgeR ? 4.5f : 3.4f);
            _trailMpb.SetColor(VexShaderProps.BaseColor,     Color.white);
            _trail.SetPropertyBlock(_trailMpb);
        }

        private void Update()
        {
            // Does nothing while inactive or when deltaTime is zero, for example while time is
            // paused, so age and movement freeze.
            if (!IsActive || Time.deltaTime <= 0f) { return; }
            float dt = Time.deltaTime;
            _age += dt;

            if (_dying)
            {
                _dieTimer += dt;
                _dissolve = Mathf.Clamp01(_dieTimer / DissolveTime);
                _flash = Mathf.MoveTowards(_flash, 0f, dt * 8f);
                // During the dissolve the shot keeps drifting at 8% of its speed; a speed of 20
                // moves it 1.6 units per second.
                transform.position += _dir * (_speed * 0.08f * dt);
                ApplyBodyColors();
                // Despawn is reached only from here or by an external call.
                if (_dieTimer >= DissolveTime) { Despawn(); }
                return;
            }

            // Mistral ignites after a short delay, then accelerates while the shape tightens.
            if (_kind == PlayerProjectileKind.MistralWaveQ && _age > 0.15f)
            {
                // The ignition event, 16 sparks and the full flash fire only once, on the first
                // frame with age past 0.15 s.
                if (!_ignited)
                {
                    _ignited = true;
                    _flash = 1f;
                    if (_sparkMotes != null) { _sparkMotes.Emit(16); }
                    _fxCallback?.Invoke(this, ProjectileFxEvent.Ignite);
                }
                // Speed climbs by 95 units per second toward _maxSpeed, so going from 10 to 40
                // takes about 0.32 s. Other kinds keep their launch speed.
                _speed = Mathf.MoveTowards(_speed, _maxSpeed, dt * 95f);
                // Warm goes from 0 at 0.15 s to 1 at 0.26 s; at an age of 0.205 s it is 0.5.
                float warm = Mathf.Clamp01((_age - 0.15f) / 0.11f);
                // A brief pulse in size as the wave rolls out.
                float punch = 1f + 0.30f * Mathf.Sin(Mathf.Clamp01((_age - 0.15f) / 0.08f) * Mathf.PI);
                // The size pulse follows a half sine over 0.08 s, peaking at 1.3 at age 0.19 and
                // returning to 1. Underneath it, the scale narrows to 42% in x and stretches to
                // 230% in z.
                transform.localScale = Vector3.Lerp(_baseScale, new Vector3(_baseScale.x * 0.42f, _baseScale.y * 1.10f, _baseScale.z * 2.3f), warm) * punch;
                if (_trail != null)
                {
                    // Trail width shrinks from 0.8 to 0.42 times the radius as warm rises.
                    _trail.startWidth = Mathf.Lerp(_radius * 0.8f, _radius * 0.42f, warm);
                }
                // Blend the rim from the shot's tint towards a hotter ignite hue.
                if (_rimIntensityNow < 8.45f || _flash > 0f)
                {
                    // This branch keeps rebuilding until warm has pinned the intensity at 8.5 and
                    // the flash has decayed to 0, at about 0.29 s. After that, Mistral frames skip
                    // the property-block work.
                    var warmHueCool = _theme.IsVanilla ? ArtBible.DoomCyan : _theme.Palette.SpellQIgnite;
                    _rimIntensityNow = Mathf.Lerp(4.6f, 8.5f, warm);
                    _rimHue = Color.Lerp(_tint, Color.Lerp(warmHueCool, Color.white, 0.4f), warm);
                    _veinHue = Color.Lerp(warmHueCool, Color.white, warm * 0.5f);
                    _sharpness = Mathf.Lerp(2.2f, 4.5f, warm);
                    _flash = Mathf.MoveTowards(_flash, 0f, dt * 7f);
                    ApplyBodyColors();
                    if (_trail != null)
                    {
                        _trailMpb.SetColor(VexShaderProps.EdgeColor, _rimHue);
                        _trailMpb.SetFloat(VexShaderProps.EdgeIntensity, Mathf.Lerp(3.4f, 5.5f, warm));
                        _trail.SetPropertyBlock(_trailMpb);
                    }
                }
            }
            else if (_kind == PlayerProjectileKind.ShadowSurgeR)
            {
                // The Shadow Surge rim swings between 4.5 and 6.7 at 38 radians per second, about
                // 6 pulses per second, so its block is rebuilt every frame.
                _rimIntensityNow = 5.6f + 1.1f * Mathf.Sin(_age * 38f);
                _flash = Mathf.MoveTowards(_flash, 0f, dt * 6f);
                ApplyBodyColors();
            }
            else if (_flash > 0f)
            {
                // For other kinds, the block is rebuilt only until the launch flash has decayed to
                // zero.
                _flash = Mathf.MoveTowards(_flash, 0f, dt * 6f);
                ApplyBodyColors();
            }

            Vector2 curXZ = new Vector2(transform.position.x, transform.position.z);
            // Movement is planar. The step is direction times speed times dt, so 30 units per
            // second at 60 fps covers 0.5 units per frame.
            Vector2 nextXZ = curXZ + new Vector2(_dir.x, _dir.z) * (_speed * dt);

            // Wall collision before the hit sweep, so a shot that would cross geometry this
            // frame never damages anything behind the wall.
            Vector2 wallNormal = default;
            if (_mapData != null && _mapData.RaycastWall(curXZ, nextXZ, out Vector2 wallHit, out wallNormal))
            {
                // Place the shot on the wall face at floor height plus the flight offset.
                float wallFloor = _mapData.SampleHeight(curXZ) + 0.9f;
                // Height comes from the ground at the pre-step position plus the same 0.9 flight
                // offset used for normal movement.
                transform.position = new Vector3(wallHit.x, wallFloor, wallHit.y);
                _onWallHit?.Invoke(transform.position);
                _fxCallback?.Invoke(this, ProjectileFxEvent.Impact);
                // A wall always ends the shot as an impact, even for piercing shots, and skips the
                // hit query for this frame.
                BeginDissolve(impact: true);
                return;
            }

            // With map data the shot hugs the terrain 0.9 above it. Without map data it keeps its
            // current height.
            float floorTarget = _mapData != null ? _mapData.SampleHeight(nextXZ) + 0.9f : transform.position.y;
            transform.position = new Vector3(nextXZ.x, floorTarget, nextXZ.y);

            // The set survives the whole flight and never grows on a duplicate id, so only newly
            // hit ids raise the count.
            int before = _hitIds.Count;
            _hitQuery?.Invoke(this, transform.position, _radius, _damage,
                              _appliesGloom, _triggersFear, _knockback, _knockbackForce, _hitIds);
            // A piercing shot never ends on a hit; it flies on until a wall or its lifetime stops
            // it.
            bool hitSomething = !_piercing && _hitIds.Count > before;
            // The lifetime check comes after the move and hit query, so the final frame can still
            // deal damage.
            if (hitSomething || _age >= _lifetime)
            {
                _fxCallback?.Invoke(this, hitSomething ? ProjectileFxEvent.Impact : ProjectileFxEvent.Expire);
                BeginDissolve(impact: hitSomething);
            }
        }

        /// <summary>
        /// Starts the dissolve that Update finishes. An impact flashes at 1, while expiry flashes
        /// at a dimmer 0.4.
        /// </summary>
        private void BeginDissolve(bool impact)
        {
            _dying = true;
            _dieTimer = 0f;
            _flash = impact ? 1f : 0.4f;
            // Dissolve fades the core pip before the trail finishes its tail, so a
            // still-emitting trail would linger as a stamp left behind on the arena — stop
            // feeding it the moment the shot starts to die and let it fade out naturally.
            if (_trail != null) { _trail.emitting = false; }
            // Emission stops but live particles finish their lives; an impact also throws 10 extra
            // sparks.
            if (_inkWisps != null)
            {
                _inkWisps.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                _sparkMotes.Stop(true, ParticleSystemStopBehavior.StopEmitting);
                if (impact) { _sparkMotes.Emit(10); }
            }
        }

        /// <summary>
        /// The IsActive guard makes repeated calls harmless. The despawn callback runs last, after
        /// the object is already inactive, so the receiver sees it hidden with its trail and
        /// particles cleared.
        /// </summary>
        public void Despawn()
        {
            if (!IsActive) { return; }
            IsActive = false;
            _trail?.Clear();
            StopWisps();
            SyncAttachedParticleAura(false, 1f);
            gameObject.SetActive(false);
            _onDespawn?.Invoke(this);
        }

        /// <summary>
        /// Runs until both materials are present, then creates the two emitters once per instance
        /// as children of the projectile.
        /// </summary>
        private void EnsureWispEmitters()
        {
            if (_inkWisps != null || _wispInkMat == null || _wispSparkMat == null) { return; }

            // Ink wisps: dark, step along the body's own ribbon stream, swirl outward with drag,
            // shrink like vapour fading.
            _inkWisps = VexVfxFactory.CreateEmitter(transform, "InkWisps", _wispInkMat, false, 64, 0.7f, 1.6f, -0.05f, 2.5f);

            // Spark motes: hot sparks that race away with turbulent noise, then burn out.
            _sparkMotes = VexVfxFactory.CreateEmitter(transform, "SparkMotes", _wispSparkMat, true, 64, 1f, 0f, 0.15f, 1.5f);
            var wmain = _inkWisps.main;
            // Local scaling makes the particles follow the projectile's animated scale; each wisp
            // also starts at a random angle and spins.
            wmain.scalingMode = ParticleSystemScalingMode.Local;
            wmain.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
            var wrot = _inkWisps.rotationOverLifetime;
            wrot.enabled = true;
            wrot.z = new ParticleSystem.MinMaxCurve(-2.5f, 2.5f);
            var wshape = _inkWisps.shape;
            wshape.radius = 0.18f; // spawn a touch wider than the point ribbon so wisps skirt it
            var smain = _sparkMotes.main;
            smain.scalingMode = ParticleSystemScalingMode.Local;
            // Sparks leave at random speeds between 0.6 and 3.2, then turbulent noise bends their
            // paths.
            smain.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 3.2f);
            var sshape = _sparkMotes.shape;
            sshape.radius = 0.15f;
            var snoise = _sparkMotes.noise;
            snoise.enabled = true;
            snoise.strength = 1.4f;
            snoise.frequency = 1.8f;
            snoise.quality = ParticleSystemNoiseQuality.Low;
        }

        /// <summary>
        /// Reapplied on every launch, because lifetime, size, colour and rates depend on the kind
        /// and the theme.
        /// </summary>
        private void ConfigureWisps(PlayerProjectileKind kind, Color color)
        {
            if (_inkWisps == null) { return; }
            bool burstOnMove = kind == PlayerProjectileKind.MistralWaveQ || kind == PlayerProjectileKind.ShadowSurgeR;
            // The multiplier is 1.8 for Shadow Surge, 1.3 for Mistral and 1 otherwise. For
            // example, Shadow Surge wisps live 0.324 to 0.612 s.
            float scaleMult = kind == PlayerProjectileKind.ShadowSurgeR ? 1.8f : burstOnMove ? 1.3f : 1f;

            var wmain = _inkWisps.main;
            wmain.startLifetime = new ParticleSystem.MinMaxCurve(0.18f * scaleMult, 0.34f * scaleMult);
            wmain.startSize = new ParticleSystem.MinMaxCurve(0.22f * scaleMult, 0.42f * scaleMult);
            wmain.startSpeed = new ParticleSystem.MinMaxCurve(0.2f, 0.9f * scaleMult);
            // Wisp colours are picked between a near-opaque dark ink at alpha 0.92 and a brighter
            // deep tone at 0.72.
            Color inkLow = _theme.IsVanilla
                ? new Color(VexInk.InkBlack.r, VexInk.InkBlack.g, VexInk.InkBlack.b, 0.92f)
                : new Color(_theme.Palette.InkDark.r, _theme.Palette.InkDark.g, _theme.Palette.InkDark.b, 0.92f);
            Color inkHigh = _theme.IsVanilla
                ? new Color(VexInk.InkDeep.r * 1.6f, VexInk.InkDeep.g * 1.4f, VexInk.InkDeep.b * 1.8f, 0.72f)
                : new Color(Mathf.Clamp01(_theme.Palette.DeepShadow.r * 1.15f), Mathf.Clamp01(_theme.Palette.DeepShadow.g * 1.15f), Mathf.Clamp01(_theme.Palette.DeepShadow.b * 1.15f), 0.72f);
            wmain.startColor = new ParticleSystem.MinMaxGradient(inkLow, inkHigh);
            var wem = _inkWisps.emission;
            wem.enabled = true;
            // Emission is driven by distance only, so a stationary shot emits nothing. Mistral and
            // Shadow Surge emit 7 wisps per unit of travel; other kinds emit 3.2.
            wem.rateOverTime = 0f;
            wem.rateOverDistance = burstOnMove ? 7f : 3.2f;

            var smain = _sparkMotes.main;
            smain.startLifetime = new ParticleSystem.MinMaxCurve(0.12f, 0.30f * scaleMult);
            smain.startSize = new ParticleSystem.MinMaxCurve(0.035f * scaleMult, 0.085f * scaleMult);
            // Themes with confetti accents use the palette's confetti colour as the far end of the
            // spark range; otherwise both ends derive from the shot colour.
            Color sparkB = !_theme.IsVanilla && _theme.EnableConfettiAccents
                ? _theme.Palette.ConfettiColorB
                : color;
            smain.startColor = new ParticleSystem.MinMaxGradient(Color.Lerp(color, Color.white, 0.45f), sparkB);
            var sem = _sparkMotes.emission;
            sem.enabled = true;
            sem.rateOverTime = 0f;
            // Sparks are emitted at 6 per unit of travel for Mistral and Shadow Surge, and 2.2 for
            // other kinds.
            sem.rateOverDistance = burstOnMove ? 6f : 2.2f;
        }

        private void PlayWisps()
        {
            if (_inkWisps == null) { return; }
            // Clearing before playing removes particles left from the previous flight of this
            // instance.
            _inkWisps.Clear(true);
            _sparkMotes.Clear(true);
            _inkWisps.Play(true);
            _sparkMotes.Play(true);
        }

        private void StopWisps()
        {
            if (_inkWisps == null) { return; }
            // Unlike BeginDissolve, this also clears live particles, since the object is about to
            // be deactivated.
            _inkWisps.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            _sparkMotes.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
        }

        /// <summary>
        /// Instantiates the curated aura prefab under this projectile the first time it is needed.
        /// After that, each call only shows it and restarts its systems, or stops them and hides
        /// it.
        /// </summary>
        private void SyncAttachedParticleAura(bool active, float scaleMult)
        {
            if (active && _attachedVfxGo == null)
            {
                if (!_projTrailPrefabChecked)
                {
                    _projTrailPrefabChecked = true;
                    // A failed load leaves the prefab null. The checked flag then stops further
                    // loads, and every instance skips the aura.
                    _projTrailPrefab = UnityEngine.Resources.Load<GameObject>("VFX/Curated/SpellQ_ProjTrail");
                }

                if (_projTrailPrefab != null)
                {
                    _attachedVfxGo = Instantiate(_projTrailPrefab, transform, false);
                    _attachedVfxGo.name = "SpellProjAura";
                    _attachedVfxGo.transform.localPosition = Vector3.zero;
                    _attachedVfxGo.transform.localRotation = Quaternion.identity;
                    // The prefab's own scale is the base that the kind multiplier and the inverse
                    // parent scale are applied to.
                    _attachedVfxBaseScale = _projTrailPrefab.transform.localScale;
                    _attachedVfxSystems = _attachedVfxGo.GetComponentsInChildren<ParticleSystem>(true);
                    _attachedVfxColorCache = new CuratedParticleColorCache(_attachedVfxSystems);
                }
            }

            if (_attachedVfxGo == null) { return; }

            if (active)
            {
                _attachedVfxColorCache?.ApplyTheme(CuratedVfxId.SpellQ_ProjTrail, in _theme);
                Vector3 parentScale = transform.localScale;
                // This cancels the projectile's scale so the aura keeps its authored size, with
                // the 0.05 floor avoiding huge factors. For Shadow Surge at 1.25 in x with
                // multiplier 1.15, x becomes the base times 0.92. The factor is computed once per
                // launch, so scale changes during flight do affect the aura.
                Vector3 invScale = new Vector3(
                    1f / Mathf.Max(0.05f, parentScale.x),
                    1f / Mathf.Max(0.05f, parentScale.y),
                    1f / Mathf.Max(0.05f, parentScale.z));
                _attachedVfxGo.transform.localScale = Vector3.Scale(_attachedVfxBaseScale * scaleMult, invScale);
                _attachedVfxGo.SetActive(true);
                if (_attachedVfxSystems != null)
                {
                    for (int i = 0; i < _attachedVfxSystems.Length; i++)
                    {
                        // Clearing, then playing, restarts the aura cleanly for each flight.
                        _attachedVfxSystems[i].Clear(true);
                        _attachedVfxSystems[i].Play(true);
                    }
                }
            }
            else
            {
                if (_attachedVfxSystems != null)
                {
                    for (int i = 0; i < _attachedVfxSystems.Length; i++)
                    {
                        // Particles are stopped and cleared before the aura object is hidden.
                        _attachedVfxSystems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                    }
                }
                _attachedVfxGo.SetActive(false);
            }
        }

        /// <summary>
        /// Rebuilds any shared mesh that is missing, so a call after ReleaseSharedMeshes or the
        /// static reset restores all four.
        /// </summary>
        private static void EnsureSharedMeshes()
        {
            if (_meshOrb == null) { _meshOrb = BuildOrbMesh(); }
            if (_meshBlade == null) { _meshBlade = BuildBladeMesh(); }
            if (_meshComet == null) { _meshComet = BuildCometMesh(); }
            if (_meshCrescent == null) { _meshCrescent = BuildCrescentMesh(); }
        }

        private static Mesh BuildOrbMesh()
        {
            return VexVfxFactory.BuildIcosphere(3, 0.5f, "ProcShadowOrb");
        }

        // Thin crescent blade with a 140-degree sweep.
        private static Mesh BuildBladeMesh()
        {
            return VexVfxFactory.BuildCrescentBlade(140f, 0.85f, 0.2f, 0.07f, "ProcShadowBladeQ");
        }

        // Comet slug: a teardrop body, long along Z so its head leads.
        private static Mesh BuildCometMesh()
        {
            return VexVfxFactory.BuildTeardrop(0.55f, 1.25f, 0.62f, 0.07f, "ProcShadowCometR");
        }

        // Overdrive crescent: a wider, heavier blade.
        private static Mesh BuildCrescentMesh()
        {
            return VexVfxFactory.BuildCrescentBlade(155f, 1.1f, 0.26f, 0.08f, "ProcShadowCrescentOD");
        }
        /// <summary>
        /// Stays at one until the aura prefab is instantiated.
        /// </summary>
        private Vector3 _attachedVfxBaseScale = Vector3.one;
        /// <summary>
        /// Ids already struck in the current flight; cleared by Launch and filled only through the
        /// hit query.
        /// </summary>
        private readonly HashSet<int> _hitIds = new HashSet<int>();
        /// <summary>
        /// The vanilla default covers any use before the first Launch; Launch replaces it with the
        /// active theme.
        /// </summary>
        private SkinVfxThemeSnapshot _theme = SkinVfxThemeSnapshot.CreateVanillaDefault(0);
        private readonly GradientColorKey[] _trailColorKeys = new GradientColorKey[2];
        private readonly GradientAlphaKey[] _trailAlphaKeys = new GradientAlphaKey[3];
    }
}

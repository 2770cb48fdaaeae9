/*
 * Pools and animates short-lived combat visuals: flat ring quads, crescent slash meshes,
 * line-renderer chain arcs, ground decals and void-ground quads. It also feeds three shared world
 * particle emitters and a round-robin set of burst systems, and rents authored prefabs from
 * Resources. Awake builds every texture, material and emitter up front. Spawn methods either emit
 * particles at once or take a view from a stack, colour it through one shared
 * MaterialPropertyBlock and append a timing record. Update ages each record, drives scale,
 * rotation and alpha, and returns finished views to their stack.
 */
using System.Collections.Generic;
using UnityEngine;
using MellaLix.Core;

namespace MellaLix.VFX
{
    /// <summary>
    /// Every view it creates is parented to this transform, so destroying the manager also destroys
    /// its quads, lines, emitters and curated instances. Each effect family keeps an active list of
    /// timing records and a stack of hidden views. Views move from list to stack on expiry,
    /// eviction or ClearAll, and from stack to list on spawn.
    /// </summary>
    public class VfxPoolManager : MonoBehaviour
    {
        // ===== Pooled shockwave rings =====
        private readonly List<RingFx> _rings = new List<RingFx>(48);
        /// <summary>
        /// Active shockwave records and their hidden quads. SpawnShockwaveRing drops a request once
        /// 48 rings are active instead of evicting one, so the stack never holds more quads than
        /// were ever created.
        /// </summary>
        private readonly Stack<Transform> _ringPool = new Stack<Transform>(48);
        /// <summary>
        /// Shared by every ring quad. Per-ring colour and progress go through _mpb, so this one
        /// material is not modified after Awake.
        /// </summary>
        private Material _ringMat;
        /// <summary>
        /// True when _ringMat uses the MellaLix/VexShockwaveRing shader. Only then is _Progress
        /// written, at spawn and on every frame in Update.
        /// </summary>
        private bool _ringIsVexShader;
        /// <summary>
        /// Used by the 24 burst systems from CreateBurstSystem. It must exist before they are
        /// built, so Awake creates it before the burst loop.
        /// </summary>
        private Material _particleMat;

        // ===== Pooled slash arcs =====
        private readonly List<SlashFx> _slashes = new List<SlashFx>(24);
        /// <summary>
        /// Procedural crescent views, capped at 24 active. They are used only when PlaySlashArc
        /// cannot play the curated slash.
        /// </summary>
        private readonly Stack<Transform> _slashPool = new Stack<Transform>(24);
        /// <summary>
        /// The parity of this counter alternates style 2 between Slash_HeavyAlt (even) and
        /// Slash_Basic3 (odd). It grows by one for each style-2 slash.
        /// </summary>
        private int _slashAltCounter;
        private Material _slashMat;
        /// <summary>
        /// Point counts of the main and fork LineRenderers. ConfigureChainLine sets positionCount
        /// from these once, at creation. PopulateChainArcGeometry writes exactly this many points
        /// into reused pooled lines, so the two must stay equal.
        /// </summary>
        private const int ChainMainPoints = 15;
        private const int ChainForkPoints = 7;
        /// <summary>
        /// Shader name checked against both the authored ring material and Shader.Find in Awake.
        /// </summary>
        private const string ShaderShockwaveRing = "MellaLix/VexShockwaveRing";
        /// <summary>
        /// Incremented for every chain arc and mixed into its seed, so two arcs between the same
        /// points still differ. ClearAll resets it to zero.
        /// </summary>
        private int _chainSeedCounter;

        // ===== Pooled chain lightning =====
        private readonly List<ChainArcFx> _chains = new List<ChainArcFx>(16);
        /// <summary>
        /// Pooled chain arcs are keyed by their core LineRenderer. When a core is reused, its halo
        /// and fork lines are found as children by name.
        /// </summary>
        private readonly Stack<LineRenderer> _chainPool = new Stack<LineRenderer>(16);
        private Material _chainMat;
        /// <summary>
        /// True when _chainMat uses MellaLix/CombatArcRibbon. That path drives colour and progress
        /// through property blocks and never creates a halo line.
        /// </summary>
        private bool _chainIsCombatArcShader;
        /// <summary>
        /// Created only in the last fallback branch of Awake. PlayChainArc builds an InkHalo child
        /// line only when this is non-null and the ribbon shader is absent.
        /// </summary>
        private Material _chainHaloMat;

        // ===== Pooled ground decals (one-shot chaos marks) =====
        private readonly List<DecalFx> _decals = new List<DecalFx>(24);
        /// <summary>
        /// When full, decals evict their oldest entry instead of refusing a new one.
        /// ApplyVfxQuality(0) also hides all of them at once.
        /// </summary>
        private readonly Stack<Transform> _decalPool = new Stack<Transform>(24);
        private Material _decalMat;
        /// <summary>
        /// _glowTex, _ringTex and _scorchTex are always built here and always destroyed in
        /// OnDestroy. _sparkTex, _chainBeamTex and _inkTex may instead come from Resources.
        /// </summary>
        private Texture2D _glowTex, _sparkTex, _ringTex, _scorchTex, _chainBeamTex;
        /// <summary>
        /// Set through LoadTextureOrFallback's out parameter. OnDestroy destroys the spark and
        /// chain-beam textures only when their flag is set.
        /// </summary>
        private bool _ownsSparkTex;
        private bool _ownsChainBeamTex;
        /// <summary>
        /// Built once and shared by every procedural slash view through MeshFilter.sharedMesh.
        /// </summary>
        private Mesh _crescentMesh;
        /// <summary>
        /// Scratch property block for all per-instance writes. Every writer clears it first, sets
        /// only what it needs and applies it, so values from another effect do not carry over.
        /// Chain forks reuse it on purpose, right after the core line's values were set.
        /// </summary>
        private MaterialPropertyBlock _mpb;

        // ===== Pooled void ground FX (Spell E zone / Boss 8 Gravity Eruption crater) =====
        private readonly List<VoidFx> _voids = new List<VoidFx>(16);
        /// <summary>
        /// Void ground quads for zones and craters. At most 6 are active when the budget multiplier
        /// is below 0.6 and 14 otherwise; the oldest is evicted to make room.
        /// </summary>
        private readonly Stack<Transform> _voidPool = new Stack<Transform>(16);
        /// <summary>
        /// Increasing index passed to PickConfettiOrBase from EmitSparks, so successive confetti
        /// sparks step through the theme's accent colours.
        /// </summary>
        private int _confettiCounter;

        // ===== Shadow-Magic bursts =====
        private readonly Queue<ParticleSystem> _burstPool = new Queue<ParticleSystem>(32);
        /// <summary>
        /// Scales particle counts in Budget and PlayVfx and sets the curated-instance cap.
        /// SetParticleBudgetMultiplier keeps it within 0.25..1.5, and ApplyVfxQuality sets it to
        /// fixed steps.
        /// </summary>
        private float _budgetMultiplier = 1f;
        /// <summary>
        /// At 0, EmitSparks, ground decals and void craters are disabled; levels 1 to 3 only change
        /// the multiplier. It starts at 3 with multiplier 1, so effects run at full density before
        /// any quality call.
        /// </summary>
        private int _vfxQuality = 3;

        // ===== Procedural shadow-ink + spell-impact layers =====
        // Begotten-grade ATMOSPHERE: a dark ink-splash smoke layer + a vivid additive
        // spark/flash layer behind every magical impact, so combat reads weighty and
        // substantial instead of anaemic (the #1 "generic arcade, not Begotten" fix).
        private Material _fxFlashMat, _fxSparkMat, _fxInkMat, _voidMat;
        /// <summary>
        /// True only when _voidMat really uses the MellaLix/VexVoidGround shader. ApplyVoidBlock
        /// chooses which properties to write from this flag.
        /// </summary>
        private bool _voidIsVexShader;
        private Texture2D _inkTex;
        /// <summary>
        /// Follows the same ownership rule as the spark and chain-beam flags: OnDestroy frees the
        /// ink texture only when this is set.
        /// </summary>
        private bool _ownsInkTex;
        /// <summary>
        /// Three world emitters, fed only through EmitOne. They stay null until
        /// BuildShadowMagicLayers runs, which is why each emit helper checks for null.
        /// </summary>
        private ParticleSystem _flashPs, _sparkPs, _inkPs;

        /// <summary>
        /// Caches the Resources lookup per id, null results included, so a missing prefab is looked
        /// up only once per manager.
        /// </summary>
        private readonly Dictionary<CuratedVfxId, GameObject> _curatedPrefabs = new Dictionary<CuratedVfxId, GameObject>();
        /// <summary>
        /// Hidden instances per id. A pooled instance may have been built from a different prefab
        /// than the current theme resolves to; RentCurated destroys those.
        /// </summary>
        private readonly Dictionary<CuratedVfxId, Stack<CuratedInstance>> _curatedPools = new Dictionary<CuratedVfxId, Stack<CuratedInstance>>();
        /// <summary>
        /// Live curated instances in spawn order. Their count is checked against the budget cap in
        /// PlayCurated and SpawnLoopingZoneVfx.
        /// </summary>
        private readonly List<CuratedInstance> _activeCurated = new List<CuratedInstance>(48);
        /// <summary>
        /// Time.time of the last successful spawn of each id, used only by the minInterval gate in
        /// PlayCurated.
        /// </summary>
        private readonly Dictionary<CuratedVfxId, float> _lastSpawnTime = new Dictionary<CuratedVfxId, float>();
        /// <summary>
        /// Starts as a vanilla snapshot, so every IsVanilla check takes the built-in ArtBible and
        /// VexInk colours until a theme is applied.
        /// </summary>
        private SkinVfxThemeSnapshot _activeTheme = SkinVfxThemeSnapshot.CreateVanillaDefault(0);

        public SkinVfxThemeSnapshot ActiveTheme => _activeTheme;

        /// <summary>
        /// Recolors pooled VFX instances owned by a skin hot-swap without touching prefabs or combat.
        /// Rings, slashes, chains and ground decals pick up theme colors on their next spawn;
        /// the live curated instances below are recolored in place.
        /// </summary>
        public void ApplySkinVfxTheme(SkinVfxThemeSnapshot theme)
        {
            // Stored first so that SetCuratedMeshAlpha below reads the new palette.
            _activeTheme = theme;
            for (int i = 0; i < _activeCurated.Count; i++)
            {
                CuratedInstance inst = _activeCurated[i];
                // Entries whose Root has been destroyed are skipped here.
                if (inst == null || inst.Root == null)
                {
                    continue;
                }

                // Recolours the particle start colours of the live instance through its cache;
                // meshes are handled separately below. A null cache is skipped.
                inst.ColorCache?.ApplyTheme(inst.Id, in _activeTheme);

                // Zone curated effects (Spell E) own a shader-driven mesh — re-drive its alpha
                // from the same fade envelope SetCuratedMeshAlpha already uses, so a mid-life
                // theme swap doesn't snap that mesh back to full opacity for one frame.
                if (inst.IsZone && inst.MeshRends != null)
                {
                    // This is the same envelope as the zone branch in Update: a 0.12 s fade-in,
                    // then a linear fade from StopEmitAt to RecycleAt. For a 3 s zone, StopEmitAt
                    // is 2.92 and RecycleAt 3.45, so at Age 3.185 the fade-out factor is 0.5. The
                    // Max(0.05, …) keeps the divisor positive.
                    float fadeIn = Mathf.Clamp01(inst.Age / 0.12f);
                    float fadeOut = inst.StopEmitAt > 0f && inst.Age > inst.StopEmitAt
                        ? 1f - Mathf.Clamp01((inst.Age - inst.StopEmitAt) / Mathf.Max(0.05f, inst.RecycleAt - inst.StopEmitAt))
                        : 1f;
                    SetCuratedMeshAlpha(inst, fadeIn * fadeOut);
                }
            }
        }

        // Per-frame MaterialPropertyBlock (pool instances share materials).
        private static readonly int PropBaseColor = Shader.PropertyToID("_BaseColor");
        /// <summary>
        /// The property ids are cached so per-frame writes skip string lookups. _Progress is only
        /// written when the Vex ring shader is in use.
        /// </summary>
        private static readonly int PropProgress = Shader.PropertyToID("_Progress");

        /// <summary>
        /// Builds everything in dependency order. _mpb and the textures come first, then the
        /// materials that sample them, then the burst systems that need _particleMat. The shadow
        /// layers come last, because their void fallback copies _decalMat.
        /// </summary>
        private void Awake()
        {
            _mpb = new MaterialPropertyBlock();
            // A 64-pixel soft glow, later used as the flash material's texture.
            _glowTex = BuildRadialTexture(64, false, false);
            // Uses the authored spark needle texture if it exists, otherwise a procedural glow of
            // the same size. The out flag decides whether OnDestroy frees the texture.
            _sparkTex = VexVfxFactory.LoadTextureOrFallback(
                "VFX/Textures/Tex_VfxCombatSparkNeedle",
                () => BuildRadialTexture(64, false, false),
                out _ownsSparkTex);
            // A 128-pixel hollow ring, used only by the fallback ring material.
            _ringTex = BuildRadialTexture(128, true, false);
            // The procedural scorch texture sampled by every ground decal.
            _scorchTex = CreateScorchMarkTexture(128);
            _chainBeamTex = VexVfxFactory.LoadTextureOrFallback(
                "VFX/Textures/Tex_VfxChainArcRibbon",
                VexVfxFactory.BuildBeamTexture,
                out _ownsChainBeamTex);
            _crescentMesh = BuildCrescentSlashMesh();

            // Authored source materials; any of them may be null, and each use below falls back to
            // a URP shader. Copies are made with new Material, so runtime changes never touch the
            // project assets.
            Material particleSrc = Resources.Load<Material>("VFX/Mat_VfxParticle");
            Material ringSrc = Resources.Load<Material>("VFX/Mat_VfxRing");
            Material trailSrc = Resources.Load<Material>("VFX/Mat_VfxTrail");
            Material decalSrc = Resources.Load<Material>("VFX/Mat_VfxDecal");

            // Prefers the URP particle unlit shader, else plain URP Unlit; unlit falls back the
            // other way. Both are therefore non-null whenever either shader exists.
            Shader unlitParticle = Shader.Find("Universal Render Pipeline/Particles/Unlit")
                                   ?? Shader.Find("Universal Render Pipeline/Unlit");
            Shader unlit = Shader.Find("Universal Render Pipeline/Unlit") ?? unlitParticle;

            _particleMat = particleSrc != null ? new Material(particleSrc) : new Material(unlitParticle);
            _particleMat.SetTexture("_BaseMap", _sparkTex);
            _particleMat.SetColor(PropBaseColor, Color.white);
            // Render queues set here and in BuildShadowMagicLayers fix draw order among the
            // effects. Decals are 2950, particles 3000, rings 3002, ink 3004, slashes 3008, chain
            // halo 3009, chain core 3011, sparks 3012 and flash 3014; higher queues draw later, on
            // top.
            ConfigureTransparent(_particleMat, 3000);

            Material vexRingSrc = Resources.Load<Material>("VFX/Mat_VexShockwaveRing");
            Shader vexRingShader = Shader.Find(ShaderShockwaveRing);
            // Three tiers are tried in turn: the authored material if it really uses the Vex ring
            // shader, then a fresh material on that shader found by name, then the generic ring
            // texture with alpha blending. Both Vex tiers set _ringIsVexShader, so Update drives
            // _Progress.
            if (vexRingSrc != null && VexVfxFactory.IsVexShader(vexRingSrc, ShaderShockwaveRing))
            {
                _ringMat = new Material(vexRingSrc) { name = "Mat_VexShockwaveRing_Runtime" };
                _ringIsVexShader = true;
            }
            else if (vexRingShader != null)
            {
                // The queue is set explicitly because a material created from a bare shader takes
                // that shader's default queue.
                _ringMat = new Material(vexRingShader) { name = "Mat_VexShockwaveRing_Runtime", renderQueue = 3002 };
                _ringMat.SetColor(PropBaseColor, ArtBible.ShadowPurple);
                _ringIsVexShader = true;
            }
            else
            {
                _ringMat = ringSrc != null ? new Material(ringSrc) : new Material(unlitParticle);
                _ringMat.SetTexture("_BaseMap", _ringTex);
                _ringMat.SetColor(PropBaseColor, ArtBible.ShadowPurple);
                ConfigureTransparent(_ringMat, 3002);
                _ringIsVexShader = false;
            }

            // Slashes draw at 3008, above rings and ink but below the chain core and the spark and
            // flash layers.
            _slashMat = trailSrc != null ? new Material(trailSrc) : new Material(unlitParticle);
            _slashMat.SetColor(PropBaseColor, ArtBible.ShadowPurple);
            ConfigureTransparent(_slashMat, 3008);

            Material combatArcSrc = Resources.Load<Material>("VFX/Mat_CombatArcRibbon");
            Shader combatArcShader = Shader.Find("MellaLix/CombatArcRibbon");
            // The same three-tier choice is made for chain arcs. Only the last fallback builds a
            // separate dark halo material at queue 3009, beneath a bright core material at 3011.
            if (combatArcSrc != null && VexVfxFactory.IsVexShader(combatArcSrc, "MellaLix/CombatArcRibbon"))
            {
                _chainMat = new Material(combatArcSrc) { name = "Mat_CombatArcRibbon_Runtime" };
                _chainIsCombatArcShader = true;
            }
            else if (combatArcShader != null)
            {
                _chainMat = new Material(combatArcShader) { name = "Mat_CombatArcRibbon_Runtime" };
                // The beam texture is bound only when the shader exposes _ArcTex. The authored
                // tier keeps whatever its asset already holds.
                if (_chainBeamTex != null && _chainMat.HasProperty("_ArcTex"))
                {
                    _chainMat.SetTexture("_ArcTex", _chainBeamTex);
                }
                _chainIsCombatArcShader = true;
            }
            else
            {
                _chainHaloMat = VexVfxFactory.CreateParticleMaterial(
                    _chainBeamTex,
                    false,
                    new Color(0.035f, 0.015f, 0.085f, 0.90f),
                    renderQueue: 3009);

                _chainMat = VexVfxFactory.CreateParticleMaterial(
                    _chainBeamTex,
                    true,
                    new Color(1.65f, 1.65f, 1.65f, 1.0f),
                    renderQueue: 3011);

                _chainIsCombatArcShader = false;
            }

            // The decal falls back to plain URP Unlit rather than the particle shader. Queue 2950
            // draws it before every other effect here.
            _decalMat = decalSrc != null ? new Material(decalSrc) : new Material(unlit);
            _decalMat.SetTexture("_BaseMap", _scorchTex);
            _decalMat.SetColor(PropBaseColor, new Color(0.24f, 0.11f, 0.44f, 0.80f));
            ConfigureTransparent(_decalMat, 2950);

            // A fixed set of 24 burst systems; PlayVfx cycles through them and never grows the
            // queue.
            for (int i = 0; i < 24; i++)
                _burstPool.Enqueue(CreateBurstSystem(i));

            // Needs _decalMat from above for its fallback void material, and _glowTex and
            // _sparkTex for the flash and spark materials.
            BuildShadowMagicLayers();
        }

        /// <summary>
        /// Pre-builds the procedural shadow layers: a dark ink-blot texture, a bright
        /// spark texture and three world-space particle systems (cast/impact flash,
        /// hot sparks, dark ink) plus the Vex void-ground material. All pooled +
        /// pre-warmed here so nothing allocates during gameplay.
        /// </summary>
        private void BuildShadowMagicLayers()
        {
            // The authored ink splash texture if present, otherwise a procedural 64-pixel blot.
            // The ownership flag goes to _ownsInkTex.
            _inkTex = VexVfxFactory.LoadTextureOrFallback(
                "VFX/Textures/Tex_VfxCombatInkSplash",
                () => VexVfxFactory.BuildInkBlotTexture(64),
                out _ownsInkTex);

            // Colours above 1 push the flash and spark layers brighter than their textures. The
            // queues place ink at 3004 under sparks at 3012 under flash at 3014.
            _fxFlashMat = VexVfxFactory.CreateParticleMaterial(_glowTex, true, new Color(1.75f, 1.75f, 1.75f, 1f), 3014);
            _fxSparkMat = VexVfxFactory.CreateParticleMaterial(_sparkTex, true, new Color(2.15f, 2.15f, 2.15f, 1f), 3012);
            _fxInkMat = VexVfxFactory.CreateParticleMaterial(_inkTex, false, Color.white, 3004);

            // EmitOne sets size, lifetime, colour and velocity for every particle. The values here
            // mainly fix the stretch mode and the particle caps of 128, 512 and 384.
            _flashPs = VexVfxFactory.CreateEmitter(transform, "VexFx_Flash", _fxFlashMat,
                stretched: false, maxParticles: 128, startSize: 1f, startLifetime: 0.12f, gravity: 0f, speed: 0f);
            _sparkPs = VexVfxFactory.CreateEmitter(transform, "VexFx_Sparks", _fxSparkMat,
                stretched: true, maxParticles: 512, startSize: 1.0f, startLifetime: 0f,
                gravity: 0.35f, speed: 2.2f);
            // Stretched sparks get longer with speed through velocityScale and with size through
            // lengthScale.
            var sparkRenderer = _sparkPs.GetComponent<ParticleSystemRenderer>();
            if (sparkRenderer != null) { sparkRenderer.lengthScale = 1.25f; sparkRenderer.velocityScale = 0.016f; }
            _inkPs = VexVfxFactory.CreateEmitter(transform, "VexFx_Ink", _fxInkMat,
                stretched: false, maxParticles: 384, startSize: 0.6f, startLifetime: 1.5f,
                gravity: -0.05f, speed: 3.2f);
            // Each ink blot spins at a random rate between -3 and 3 so repeated blots do not look
            // stamped.
            var inkRot = _inkPs.rotationOverLifetime;
            inkRot.enabled = true;
            inkRot.z = new ParticleSystem.MinMaxCurve(-3f, 3f);

            // Pre-warm so the first casts never hitch.
            _flashPs.Play(true);
            _sparkPs.Play(true);
            _inkPs.Play(true);

            // Vex void-ground for the Boss 8 crater / Spell E safe zone.
            _voidMat = VexVfxFactory.CreateMaterial("VFX/Mat_VexVoidGround",
                "MellaLix/VexVoidGround", "Universal Render Pipeline/Unlit");
            // The created material is checked for the real shader. If only the URP Unlit fallback
            // was found, it is destroyed and replaced by a copy of the decal material tinted
            // InkDeep at 0.85 alpha, and ApplyVoidBlock then writes only _BaseColor.
            _voidIsVexShader = VexVfxFactory.IsVexShader(_voidMat, "MellaLix/VexVoidGround");
            if (!_voidIsVexShader)
            {
                Object.Destroy(_voidMat);
                _voidMat = new Material(_decalMat); // Vex theme from the ground material
                _voidMat.SetColor(PropBaseColor, new Color(VexInk.InkDeep.r, VexInk.InkDeep.g, VexInk.InkDeep.b, 0.85f));
            }
        }

        /// <summary>
        /// Scales a particle count by the budget multiplier with a floor of 1, so every call still
        /// emits something. At multiplier 0.55, 8 becomes round(4.4) = 4 and 14 becomes round(7.7)
        /// = 8.
        /// </summary>
        private int Budget(int n) => Mathf.Max(1, Mathf.RoundToInt(n * _budgetMultiplier));

        /// <summary>Emits a single focused particle (pre-designed palette colors, no
        /// gradient) for spell/impact layers where chaos must stay disciplined.</summary>
        private static void EmitOne(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, float life, Color col, float rotDeg = 0f)
        {
            // Every particle field is given explicitly. applyShapeToPosition false places the
            // particle exactly at pos instead of offsetting it by the emitter's shape.
            var ep = new ParticleSystem.EmitParams
            {
                position = pos,
                velocity = vel,
                startSize = size,
                startLifetime = life,
                startColor = col,
                rotation = rotDeg,
                applyShapeToPosition = false
            };
            ps.Emit(ep, 1);
        }

        private void EmitFlash(Vector3 pos, float size, float life, Color col)
        {
            if (_flashPs == null) return;
            // One disciplined flash core + slight size up; color from the design palette.
            EmitOne(_flashPs, pos, Vector3.zero, size * 0.78f, life, col, Random.Range(0f, 360f));
        }

        private void EmitSparks(Vector3 pos, Vector3 dir, float spread, int count, Color col,
            float speedMin, float speedMax, float sizeMul = 1f, bool allowSkinConfetti = false)
        {
            // Sparks are skipped entirely at quality 0. Ink and flash still emit, at the 0.25
            // budget.
            if (_sparkPs == null || _vfxQuality <= 0) return;
            count = Budget(count);
            // A near-zero dir means a radial burst along Random.onUnitSphere. Otherwise dir is
            // jittered by a random vector no longer than spread, so a larger spread relative to
            // dir's length widens the scatter.
            bool directed = dir.sqrMagnitude > 0.0001f;
            // Confetti needs both the caller's opt-in and a non-vanilla theme with confetti
            // accents enabled.
            bool confetti = allowSkinConfetti && !_activeTheme.IsVanilla && _activeTheme.EnableConfettiAccents;
            for (int i = 0; i < count; i++)
            {
                Vector3 d = directed ? (dir + Random.insideUnitSphere * spread) : Random.onUnitSphere;
                // The jitter can cancel dir exactly; falling back to up keeps Normalize from
                // producing a zero vector.
                if (d.sqrMagnitude < 0.0001f) d = Vector3.up;
                d.Normalize();
                // Only odd-indexed sparks take confetti colours, so at least half of each burst
                // keeps the caller's colour. A burst of 8 makes 4 confetti picks.
                Color baseCol = (confetti && (i % 2 == 1))
                    ? _activeTheme.PickConfettiOrBase(++_confettiCounter, col, 0.9f)
                    : col;
                // Each spark is whitened by a random 0 to 34 percent for variation.
                Color c = Color.Lerp(baseCol, Color.white, Random.Range(0f, 0.34f));
                EmitOne(_sparkPs, pos, d * Random.Range(speedMin, speedMax),
                    Random.Range(0.06f, 0.13f) * sizeMul, Random.Range(0.12f, 0.30f), c, 0f);
            }
        }

        private void EmitInk(Vector3 pos, Vector3 dir, float spread, int count,
            float speedMin, float speedMax, float sizeMin, float sizeMax,
            float lifeMin = 0.25f, float lifeMax = 0.45f, bool flat = false, bool useSkinInk = true)
        {
            if (_inkPs == null) return;
            count = Budget(count);
            bool directed = dir.sqrMagnitude > 0.0001f;
            // Skins tint the ink from their palette. Vanilla, or useSkinInk false, uses
            // VexInk.InkBlack. The plum accent is the skin's DeepShadow at 72 percent, clamped, or
            // else a fixed dark violet.
            Color inkDark = useSkinInk && !_activeTheme.IsVanilla
                ? new Color(_activeTheme.Palette.InkDark.r, _activeTheme.Palette.InkDark.g, _activeTheme.Palette.InkDark.b, 0.95f)
                : new Color(VexInk.InkBlack.r, VexInk.InkBlack.g, VexInk.InkBlack.b, 0.95f);
            Color inkPlum = useSkinInk && !_activeTheme.IsVanilla
                ? new Color(Mathf.Clamp01(_activeTheme.Palette.DeepShadow.r * 0.72f),
                    Mathf.Clamp01(_activeTheme.Palette.DeepShadow.g * 0.72f),
                    Mathf.Clamp01(_activeTheme.Palette.DeepShadow.b * 0.72f), 0.86f)
                : new Color(0.11f, 0.035f, 0.22f, 0.86f);
            for (int i = 0; i < count; i++)
            {
                Vector3 d = directed ? (dir + Random.insideUnitSphere * spread) : Random.onUnitSphere;
                // flat keeps the bloom low by shrinking the vertical component to 15 percent
                // before normalising, so most of the speed goes sideways.
                if (flat) d.y *= 0.15f;
                // A cancelled direction falls back to forward before Normalize.
                if (d.sqrMagnitude < 0.0001f) d = Vector3.forward;
                d.Normalize();
                // Mostly pure-dark ink with a sparse dark-plum accent.
                Color c = Random.value < 0.74f ? inkDark : inkPlum;
                // Blots start 0.12 out along their direction, so they form a ring around pos
                // instead of all spawning on it.
                EmitOne(_inkPs, pos + d * 0.12f, d * Random.Range(speedMin, speedMax),
                    Random.Range(sizeMin, sizeMax), Random.Range(lifeMin, lifeMax), c, Random.Range(0f, 360f));
            }
        }

        // ---------- One-call API: build the Begotten atmospheric layer ----------

        /// <summary>Cast muzzle punch — a brief disciplined flash + a small ink bloom
        /// breaking off the hands, so every Q/W/E/R has a weighty visual start.</summary>
        public void PlayCastMuzzle(Vector3 pos, Vector3 dir, Color col, float scale = 1f)
        {
            // The direction is flattened onto the ground plane; a vertical or zero dir falls back
            // to world forward.
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            Color hot = Color.Lerp(col, Color.white, 0.42f);
            // There are two flashes: a short whitened core slightly ahead of the hands, and a
            // larger, longer, translucent halo at pos in the raw colour.
            EmitFlash(pos + dir * 0.12f, 0.95f * scale, 0.075f, hot);
            EmitFlash(pos, 1.65f * scale, 0.12f, new Color(col.r, col.g, col.b, 0.65f));
            // Sparks and ink both follow dir. Ink speeds ignore scale; only its sizes are
            // multiplied.
            EmitSparks(pos, dir, 0.52f, 8, col, 7f * scale, 15f * scale, 1f, allowSkinConfetti: true);
            EmitInk(pos, dir, 0.58f, 5, 1.2f * 1f, 3.2f, 0.34f * scale, 0.62f * scale, 0.18f, 0.32f, useSkinInk: true);
        }

        /// <summary>Q Bolt ignition — a clean, focused cyan flash + outward spark burst
        /// (the signature "this is an ENERGY bolt, launching" read).</summary>
        public void PlayIgnitionFlash(Vector3 pos, Vector3 dir, Color col)
        {
            dir.y = 0f;
            if (dir.sqrMagnitude < 0.0001f) dir = Vector3.forward;
            dir.Normalize();
            // Vanilla uses ArtBible.DoomCyan and skins use their SpellQIgnite colour.
            Color qCol = _activeTheme.IsVanilla ? ArtBible.DoomCyan : _activeTheme.Palette.SpellQIgnite;
            Color hot = Color.Lerp(qCol, Color.white, 0.35f);
            EmitFlash(pos, 2.0f, 0.09f, hot);
            EmitFlash(pos, 2.9f, 0.15f, new Color(qCol.r, qCol.g, qCol.b, 0.68f));
            // Ring of sparks around the ignition point (perpendicular to launch).
            var up = Vector3.up;
            // ring is horizontal and perpendicular to dir, so cos and sin over ring and up sweep a
            // vertical circle facing the launch direction. Subtracting 0.25·dir tips each spark
            // slightly backward. At full budget, 14 sparks sit about 25.7 degrees apart.
            var ring = Vector3.Cross(up, dir);
            int n = Budget(14);
            // This ring passes i straight to PickConfettiOrBase instead of advancing
            // _confettiCounter.
            bool confetti = !_activeTheme.IsVanilla && _activeTheme.EnableConfettiAccents;
            for (int i = 0; i < n; i++)
            {
                float a = (i / (float)n) * Mathf.PI * 2f;
                var d = ring * Mathf.Cos(a) + up * Mathf.Sin(a) - dir * 0.25f;
                Color c = confetti
                    ? Color.Lerp(_activeTheme.PickConfettiOrBase(i, qCol, 1f), Color.white, 0.25f)
                    : hot;
                EmitOne(_sparkPs, pos, d.normalized * Random.Range(9f, 14f),
                    Random.Range(0.07f, 0.12f), Random.Range(0.12f, 0.22f), c, 0f);
            }
            // Fast, narrow sparks go forward while ink is blown backward, behind the bolt.
            EmitSparks(pos, dir, 0.18f, 6, hot, 18f, 26f, 1.2f, allowSkinConfetti: true);
            EmitInk(pos, -dir, 0.7f, 5, 1.5f, 3.5f, 0.42f, 0.78f, 0.2f, 0.34f, useSkinInk: true);
            // The ring is dropped 0.78 below the ignition point.
            SpawnShockwaveRing(new Vector3(pos.x, pos.y - 0.78f, pos.z), 0.30f, 1.7f, 0.18f, qCol);
        }

        /// <summary>Melee ink impact — a directional dark ink BURST + bright contrast
        /// sparks at the strike point the instant a swing connects (replaces the pure
        /// particle + HitStop arcade hit with weighty Vex "slam" feedback).</summary>
        public void PlayInkImpact(Vector3 pos, Vector3 dir, Color col, float scale = 1f)
        {
            dir.y = 0f;
            // Unlike the cast methods, a zero dir stays zero here, which turns the ink and sparks
            // below into radial bursts.
            if (dir.sqrMagnitude > 0.0001f) dir.Normalize();
            EmitFlash(pos, 1.3f * scale, 0.08f, Color.Lerp(col, Color.white, 0.38f));
            EmitFlash(pos, 1.9f * scale, 0.13f, new Color(col.r, col.g, col.b, 0.55f));
            // Ink follows dir at 0.6 and sparks at 0.7 of its length, both with a wide spread, so
            // the splash leans toward the hit direction but stays broad.
            EmitInk(pos, dir * 0.6f, 0.9f, 8, 2.2f * scale, 5.5f * scale,
                0.42f * scale, 0.84f * scale, 0.22f, 0.40f, useSkinInk: true);
            EmitSparks(pos, dir * 0.7f, 0.82f, 12, col, 6f * scale, 13f * scale, 1f, allowSkinConfetti: true);
        }

        /// <summary>W Eclipse Shield anchor on the player: white/gold flare + inner burst.</summary>
        public void PlayVoidFlash(Vector3 pos, float scale = 1f)
        {
            // The flare sits 0.85 above pos, and the flat ink bloom at 0.5.
            Vector3 flare = new Vector3(pos.x, pos.y + 0.85f, pos.z);
            Color shieldRim = _activeTheme.IsVanilla ? ArtBible.ShadowPurple : _activeTheme.Palette.SpellWShieldRim;
            Color blastCol = _activeTheme.IsVanilla ? ArtBible.DoomCyan : _activeTheme.Palette.SpellWBlastColor;
            Color inkDark = _activeTheme.IsVanilla ? VexInk.InkDeep : _activeTheme.Palette.DeepShadow;
            EmitFlash(flare, 2.8f * scale, 0.09f, Color.Lerp(shieldRim, blastCol, 0.35f));
            EmitFlash(flare, 4.1f * scale, 0.16f, new Color(shieldRim.r, shieldRim.g, shieldRim.b, 0.58f));
            EmitInk(new Vector3(pos.x, pos.y + 0.5f, pos.z), Vector3.zero, 1f, 16, 5f * scale, 10f * scale,
                0.88f * scale, 1.65f * scale, 0.32f, 0.50f, flat: true, useSkinInk: true);
            EmitSparks(flare, Vector3.zero, 1f, 22, blastCol, 8f * scale, 16f * scale, 1.15f, allowSkinConfetti: true);
            // The ring uses the dark ink colour, not the shield colour.
            SpawnShockwaveRing(new Vector3(pos.x, pos.y + 0.1f, pos.z), 0.5f, 4.6f * scale, 0.34f, inkDark);
        }

        /// <summary>E Scatter Cloud landing burst — flat dark ink bloom + edge sparks.</summary>
        public void SpawnVoidPool(Vector3 pos, float radius, Color edge, float duration)
        {
            // The zone grows from 55 percent to full diameter, spins at 40 degrees per second and
            // lives 0.18 s past the gameplay duration. For a duration of 2, the fade-in is
            // min(0.16, 0.8) = 0.16 s and the quad lives 2.18 s.
            SpawnVoidQuad(pos, pos.y + 0.03f, radius, edge,
                duration: duration + 0.18f, fadeIn: Mathf.Min(0.16f, duration * 0.4f),
                startMul: 0.55f, endMul: 1.0f, spin: 40f, peakAlpha: 0.95f, crater: false);
        }

        /// <summary>Boss 8 Gravity Eruption crater — a PERSISTENT sunken void ground
        /// mark left on the arena floor. Thematically coherent: the Eruption rips the
        /// void through the summoning circles and it stays.</summary>
        public void SpawnVoidCrater(Vector3 pos, float radius, Color edge, float duration)
        {
            if (_vfxQuality <= 0) return; // No persistent ground marks when VFX quality is off.
            // The crater starts 20 percent oversize and settles to the radius, spins slowly at 6
            // degrees per second, and lives at least 0.4 s.
            SpawnVoidQuad(pos, pos.y + 0.025f, radius, edge,
                duration: Mathf.Max(0.4f, duration), fadeIn: 0.05f,
                startMul: 1.2f, endMul: 1.0f, spin: 6f, peakAlpha: 0.9f, crater: true);
        }

        private void SpawnVoidQuad(Vector3 pos, float y, float radius, Color edge,
            float duration, float fadeIn, float startMul, float endMul, float spin,
            float peakAlpha, bool crater)
        {
            // The cap drops when the budget is low. When the list is full, the oldest entry (index
            // 0, because Add appends) is hidden and pooled, so the new void always spawns.
            int maxVoids = _budgetMultiplier < 0.6f ? 6 : 14;
            if (_voids.Count >= maxVoids)
            {
                var removed = _voids[0];
                removed.View.gameObject.SetActive(false);
                _voidPool.Push(removed.View);
                _voids.RemoveAt(0);
            }

            Transform t;
            if (_voidPool.Count > 0) t = _voidPool.Pop();
            else
            {
                // New quads lose their collider, so the effect never takes part in physics.
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                go.name = "VexVoidGround";
                Destroy(go.GetComponent<Collider>());
                var rend = go.GetComponent<Renderer>();
                // One shared material serves every void; per-quad colour goes through
                // ApplyVoidBlock.
                rend.sharedMaterial = _voidMat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                go.transform.SetParent(transform, false);
                t = go.transform;
            }

            // A random yaw keeps overlapping marks from lining up, and Euler x of 90 lays the quad
            // flat, facing up.
            float yaw = Random.Range(0f, 360f);
            float dia = radius * 2f;
            t.position = new Vector3(pos.x, y, pos.z);
            t.rotation = Quaternion.Euler(90f, yaw, 0f);
            t.localScale = new Vector3(dia * startMul, dia * startMul, 1f);
            t.gameObject.SetActive(true);

            var rend2 = t.GetComponent<Renderer>();
            // Starts at alpha 0 when a fade-in exists, so the first rendered frame is not a
            // full-strength pop before Update takes over.
            ApplyVoidBlock(rend2, edge, fadeIn > 0f ? 0f : peakAlpha, crater);

            _voids.Add(new VoidFx
            {
                View = t,
                Rend = rend2,
                Edge = edge,
                Age = 0f,
                Duration = duration,
                FadeIn = fadeIn,
                StartScale = dia * startMul,
                EndScale = dia * endMul,
                Yaw = yaw,
                Spin = spin,
                PeakAlpha = peakAlpha,
                Y = y,
                Crater = crater
            });
        }

        /// <summary>
        /// Void-ground colors. Vanilla zone/crater use purple-rim/magenta tokens (engine
        /// magic aesthetic). Vex Begotten dark-anatomy skins substitute their great-shadow
        /// ink/plum/blood palette so a custom skin is not painted with vanilla ShadowHorror.
        /// </summary>
        private void ApplyVoidBlock(Renderer rend, Color edge, float alpha, bool crater)
        {
            // Rebuilt from scratch on each call, and Update calls it for every void every frame,
            // so edge, seam and alpha always follow the current theme.
            _mpb.Clear();
            if (_voidIsVexShader)
            {
                Color coreDark = _activeTheme.IsVanilla
                    ? new Color(VexInk.InkCore.r, VexInk.InkCore.g, VexInk.InkCore.b, 0.92f)
                    : new Color(_activeTheme.Palette.InkCore.r, _activeTheme.Palette.InkCore.g,
                        _activeTheme.Palette.InkCore.b, 0.92f);
                _mpb.SetColor(VexShaderProps.CoreColor, coreDark);
                _mpb.SetColor(VexShaderProps.EdgeColor, edge);
                // A crater freezes pull and runes and keeps a slow swirl. Zones leave those
                // properties at the material's own values.
                if (crater)
                {
                    _mpb.SetFloat(VexShaderProps.PullSpeed, 0f);     // resting crater, no chaos
                    _mpb.SetFloat(VexShaderProps.SwirlSpeed, 0.2f);
                    _mpb.SetFloat(VexShaderProps.RuneIntensity, 0f);
                }
                // The vanilla seam is GloomMagenta when the edge is green-heavy (g > 0.6) or
                // bluish (r < 0.9·b), otherwise ShadowPurple. An edge of (0.5, 0.2, 0.8) has 0.5 <
                // 0.72, so it gets GloomMagenta. Skins use SpellEEruptColor for craters and
                // DoomHighlight for zones.
                Color seam = _activeTheme.IsVanilla
                    ? (edge.g > 0.6f || edge.r < edge.b * 0.9f ? ArtBible.GloomMagenta : ArtBible.ShadowPurple)
                    : (crater ? _activeTheme.Palette.SpellEEruptColor : _activeTheme.Palette.DoomHighlight);
                _mpb.SetColor(VexShaderProps.SecondaryColor, seam);
                _mpb.SetFloat(VexShaderProps.EdgeIntensity, 3.15f);
                _mpb.SetFloat(VexShaderProps.Alpha, alpha);
            }
            else
            {
                // The fallback material has only _BaseColor, so the whole fade envelope goes into
                // its alpha, scaled by 0.85.
                Color ground = _activeTheme.IsVanilla
                    ? new Color(VexInk.InkDeep.r, VexInk.InkDeep.g, VexInk.InkDeep.b, alpha * 0.85f)
                    : new Color(_activeTheme.Palette.DeepShadow.r, _activeTheme.Palette.DeepShadow.g,
                        _activeTheme.Palette.DeepShadow.b, alpha * 0.85f);
                _mpb.SetColor(PropBaseColor, ground);
            }
            rend.SetPropertyBlock(_mpb);
        }

        /// <summary>
        /// Frees what Awake created with new Material, new Texture2D and new Mesh. Loaded textures
        /// are freed only when their ownership flag is set. Pooled GameObjects are children and are
        /// destroyed with this object.
        /// </summary>
        private void OnDestroy()
        {
            if (_particleMat != null) Destroy(_particleMat);
            if (_ringMat != null) Destroy(_ringMat);
            if (_slashMat != null) Destroy(_slashMat);
            if (_chainMat != null) Destroy(_chainMat);
            if (_chainHaloMat != null) Destroy(_chainHaloMat);
            if (_decalMat != null) Destroy(_decalMat);
            if (_glowTex != null) Destroy(_glowTex);
            if (_ownsSparkTex && _sparkTex != null) Destroy(_sparkTex);
            if (_ringTex != null) Destroy(_ringTex);
            if (_scorchTex != null) Destroy(_scorchTex);
            if (_ownsChainBeamTex && _chainBeamTex != null) Destroy(_chainBeamTex);
            if (_crescentMesh != null) Destroy(_crescentMesh);
            if (_fxFlashMat != null) Destroy(_fxFlashMat);
            if (_fxSparkMat != null) Destroy(_fxSparkMat);
            if (_fxInkMat != null) Destroy(_fxInkMat);
            if (_voidMat != null) Destroy(_voidMat);
            if (_ownsInkTex && _inkTex != null) Destroy(_inkTex);
        }

        /// <summary>
        /// Hides and returns every active pooled effect, clears the runtime emitters and
        /// recycles all live curated instances.
        /// </summary>
        public void ClearAll()
        {
            // Active rings / slashes / chains / decals / voids → pooled & hidden.
            for (int i = 0; i < _rings.Count; i++) { _rings[i].View.gameObject.SetActive(false); _ringPool.Push(_rings[i].View); }
            _rings.Clear();
            for (int i = 0; i < _slashes.Count; i++) { _slashes[i].View.gameObject.SetActive(false); _slashPool.Push(_slashes[i].View); }
            _slashes.Clear();
            for (int i = 0; i < _chains.Count; i++) { _chains[i].Line.gameObject.SetActive(false); _chainPool.Push(_chains[i].Line); }
            _chains.Clear();
            for (int i = 0; i < _decals.Count; i++) { _decals[i].View.gameObject.SetActive(false); _decalPool.Push(_decals[i].View); }
            _decals.Clear();
            for (int i = 0; i < _voids.Count; i++) { _voids[i].View.gameObject.SetActive(false); _voidPool.Push(_voids[i].View); }
            _voids.Clear();

            // Clear(true) drops live particles on the emitters and their children without stopping
            // them, so later EmitOne calls keep working.
            if (_flashPs != null) _flashPs.Clear(true);
            if (_sparkPs != null) _sparkPs.Clear(true);
            if (_inkPs != null) _inkPs.Clear(true);

            // Each curated instance is stopped, hidden and pushed to its per-id pool before the
            // list is emptied.
            for (int i = 0; i < _activeCurated.Count; i++)
            {
                RecycleCurated(_activeCurated[i]);
            }
            _activeCurated.Clear();
            // Forgetting the spawn times lifts every minInterval gate. Resetting the seed counter
            // makes chain seeds depend only on call order and positions again.
            _lastSpawnTime.Clear();
            _chainSeedCounter = 0;
        }

        // ---------- Begotten curated prefabs (authored hero assets) ----------

        private GameObject LoadCuratedPrefab(CuratedVfxId id)
        {
            if (_curatedPrefabs.TryGetValue(id, out var cached))
            {
                return cached;
            }

            // The path is VFX/Curated/ followed by the enum member's name.
            var prefab = Resources.Load<GameObject>($"VFX/Curated/{id}");
            _curatedPrefabs[id] = prefab;
            return prefab;
        }

        private CuratedInstance RentCurated(CuratedVfxId id)
        {
            // A theme override prefab takes precedence over the default Resources prefab. Either
            // may be null, and with no prefab nothing is rented.
            GameObject themed = _activeTheme.TryResolvePrefabOverride(id);
            GameObject prefab = themed ?? LoadCuratedPrefab(id);
            if (prefab == null)
            {
                return null;
            }

            if (_curatedPools.TryGetValue(id, out Stack<CuratedInstance> pool))
            {
                // Pops until a usable instance turns up. Destroyed entries are dropped, and
                // instances built from another prefab (after a theme change) are destroyed. A
                // matching instance is re-themed and returned. If the stack runs out, a new one is
                // built below.
                while (pool.Count > 0)
                {
                    CuratedInstance inst = pool.Pop();
                    if (inst != null && inst.Root != null)
                    {
                        if (inst.SourcePrefab == prefab)
                        {
                            inst.ColorCache?.ApplyTheme(id, in _activeTheme);
                            return inst;
                        }

                        Destroy(inst.Root);
                        continue;
                    }
                }
            }

            // A new instance starts with every particle system stopped and cleared and its root
            // inactive, the same state as a pooled one; PlayCurated activates and plays it.
            GameObject root = Instantiate(prefab, transform, false);
            root.name = $"Curated_{id}";
            var systems = root.GetComponentsInChildren<ParticleSystem>(true);
            for (int i = 0; i < systems.Length; i++)
            {
                systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            root.SetActive(false);
            var meshRends = root.GetComponentsInChildren<MeshRenderer>(true);
            var colorCache = new CuratedParticleColorCache(systems);
            // A vanilla theme needs no recolour, so only the theme revision is recorded on the
            // cache.
            if (!_activeTheme.IsVanilla)
            {
                colorCache.ApplyTheme(id, in _activeTheme);
            }
            else
            {
                colorCache.AppliedRevision = _activeTheme.Revision;
            }
            // An empty mesh renderer array is stored as null so the zone alpha paths skip it.
            // PrefabBaseScale keeps the authored root scale, so the caller's scale multiplies it
            // instead of replacing it.
            return new CuratedInstance
            {
                Id = id,
                Root = root,
                SourcePrefab = prefab,
                Systems = systems,
                ColorCache = colorCache,
                MeshRends = meshRends.Length > 0 ? meshRends : null,
                PrefabBaseScale = prefab.transform.localScale
            };
        }

        private void RecycleCurated(CuratedInstance inst)
        {
            // Instances with a destroyed root are not pooled.
            if (inst == null || inst.Root == null)
            {
                return;
            }

            if (inst.Systems != null)
            {
                for (int i = 0; i < inst.Systems.Length; i++)
                {
                    // StopEmittingAndClear removes live particles at once, so a re-rented instance
                    // starts empty.
                    inst.Systems[i].Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
                }
            }

            inst.Root.SetActive(false);
            // Per-id stacks are created lazily, on the first recycle of that id.
            if (!_curatedPools.TryGetValue(inst.Id, out Stack<CuratedInstance> pool))
            {
                pool = new Stack<CuratedInstance>(8);
                _curatedPools[inst.Id] = pool;
            }

            pool.Push(inst);
        }

        /// <summary>Plays a one-shot authored VFX. Returns false if over budget or missing Resources data.</summary>
        public bool PlayCurated(CuratedVfxId id, Vector3 pos, Quaternion rot, float scale = 1f, float lifetime = 1.35f, float minInterval = 0f)
        {
            // The cap grows linearly with the budget, 20 + 32·m for m in 0..1. So 0.25 gives 28,
            // 0.55 gives 38, 0.8 gives 46, and 1 or more gives 52 live instances. Over the cap the
            // call fails and no pool state changes.
            int cap = Mathf.RoundToInt(Mathf.Lerp(20f, 52f, Mathf.Clamp01(_budgetMultiplier)));
            if (_activeCurated.Count >= cap)
            {
                return false;
            }

            if (minInterval > 0f)
            {
                // Per-id throttle: a spawn within minInterval seconds of the last successful one
                // of the same id is refused. The time is recorded only after a successful rent.
                if (_lastSpawnTime.TryGetValue(id, out float last) && Time.time - last < minInterval)
                {
                    return false;
                }
            }

            CuratedInstance inst = RentCurated(id);
            if (inst == null)
            {
                return false;
            }

            _lastSpawnTime[id] = Time.time;
            inst.Root.transform.SetPositionAndRotation(pos, rot);
            // The scale is floored at 0.1.
            inst.Root.transform.localScale = inst.PrefabBaseScale * Mathf.Max(0.1f, scale);
            inst.Age = 0f;
            // A StopEmitAt of -1 marks a one-shot. Update never stops its emitters early; it
            // simply recycles the instance at RecycleAt, which is at least 0.25 s.
            inst.StopEmitAt = -1f;
            inst.RecycleAt = Mathf.Max(0.25f, lifetime);
            inst.StoppedEmitting = false;
            inst.IsZone = false;
            inst.Root.SetActive(true);
            if (inst.Systems != null)
            {
                for (int i = 0; i < inst.Systems.Length; i++)
                {
                    // Clearing before Play keeps a reused instance from showing particles from an
                    // earlier spawn.
                    inst.Systems[i].Clear(true);
                    inst.Systems[i].Play(true);
                }
            }

            _activeCurated.Add(inst);
            return true;
        }

        public bool SpawnLoopingZoneVfx(CuratedVfxId id, Vector3 pos, float scale, float duration)
        {
            // Same budget cap as PlayCurated; zones have no minInterval gate.
            int cap = Mathf.RoundToInt(Mathf.Lerp(20f, 52f, Mathf.Clamp01(_budgetMultiplier)));
            if (_activeCurated.Count >= cap)
            {
                return false;
            }

            CuratedInstance inst = RentCurated(id);
            if (inst == null)
            {
                return false;
            }

            // Raised 0.08 above the ground and left unrotated.
            inst.Root.transform.SetPositionAndRotation(new Vector3(pos.x, pos.y + 0.08f, pos.z), Quaternion.identity);
            inst.Root.transform.localScale = inst.PrefabBaseScale * Mathf.Max(0.15f, scale);
            inst.Age = 0f;
            // Emission stops 0.08 s before the duration ends (but no earlier than 0.15 s), and the
            // instance lingers 0.45 s past the duration while its mesh fades. For a duration of 2,
            // those times are 1.92 and 2.45.
            inst.StopEmitAt = Mathf.Max(0.15f, duration - 0.08f);
            inst.RecycleAt = duration + 0.45f;
            inst.StoppedEmitting = false;
            inst.IsZone = true;
            // Mesh alpha is zeroed before activation, so the first visible frame starts the 0.12 s
            // fade-in from nothing.
            SetCuratedMeshAlpha(inst, 0f);
            inst.Root.SetActive(true);
            if (inst.Systems != null)
            {
                for (int i = 0; i < inst.Systems.Length; i++)
                {
                    inst.Systems[i].Clear(true);
                    inst.Systems[i].Play(true);
                }
            }

            _activeCurated.Add(inst);
            return true;
        }

        private void SetCuratedMeshAlpha(CuratedInstance inst, float alpha)
        {
            if (inst.MeshRends == null)
            {
                return;
            }

            for (int i = 0; i < inst.MeshRends.Length; i++)
            {
                Renderer r = inst.MeshRends[i];
                if (r == null)
                {
                    continue;
                }

                // The block is rebuilt for each renderer. Only skinned Vex curated effects whose
                // mesh really uses the VexVoidGround shader get palette colours; every renderer
                // gets the alpha.
                _mpb.Clear();
                if (!_activeTheme.IsVanilla
                    && SkinVfxThemeRuntime.IsVexCuratedEffect(inst.Id)
                    && VexVfxFactory.IsVexShader(r.sharedMaterial, "MellaLix/VexVoidGround"))
                {
                    _mpb.SetColor(VexShaderProps.CoreColor, new Color(
                        _activeTheme.Palette.InkCore.r,
                        _activeTheme.Palette.InkCore.g,
                        _activeTheme.Palette.InkCore.b, 0.92f));
                    _mpb.SetColor(VexShaderProps.EdgeColor, _activeTheme.Palette.SpellEZoneColor);
                    _mpb.SetColor(VexShaderProps.SecondaryColor, _activeTheme.Palette.SpellEEruptColor);
                }

                _mpb.SetFloat(VexShaderProps.Alpha, alpha);
                r.SetPropertyBlock(_mpb);
            }
        }

        /// <summary>
        /// Switches a URP material to transparent alpha blending by hand: transparent surface,
        /// alpha blend mode, SrcAlpha/OneMinusSrcAlpha, no depth writes, a LessEqual depth test,
        /// the transparent surface keyword, and the given queue.
        /// </summary>
        private static void ConfigureTransparent(Material m, int queue)
        {
            m.SetFloat("_Surface", 1f);
            m.SetFloat("_Blend", 0f);
            m.SetInt("_SrcBlend", (int)UnityEngine.Rendering.BlendMode.SrcAlpha);
            m.SetInt("_DstBlend", (int)UnityEngine.Rendering.BlendMode.OneMinusSrcAlpha);
            m.SetInt("_ZWrite", 0);
            m.SetInt("_ZTest", (int)UnityEngine.Rendering.CompareFunction.LessEqual);
            m.EnableKeyword("_SURFACE_TYPE_TRANSPARENT");
            m.renderQueue = queue;
        }

        // ---------- Procedural textures ----------

        private static Texture2D BuildRadialTexture(int size, bool hollowRing, bool scorch)
        {
            if (scorch)
            {
                return CreateScorchMarkTexture(size);
            }
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.wrapMode = TextureWrapMode.Clamp;
            // c is chosen so that edge pixels sit at ±1. Corners reach r of about 1.41, where both
            // profiles are already zero.
            float c = (size - 1) * 0.5f;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    float a;
                    if (hollowRing)
                    {
                        // Thin hard-edged ring with slight feather — reads as a magic shockwave, not a wash.
                        float band = 1f - Mathf.Clamp01(Mathf.Abs(r - 0.84f) / 0.11f);
                        // The band peaks at r = 0.84 and reaches zero 0.11 away on either side;
                        // squaring sharpens it. At r = 0.895 the band is 0.5, so alpha is 0.24.
                        a = Mathf.Clamp01(band * band * 0.96f);
                    }
                    else
                    {
                        // Tight soft-core + faint outer glow (no flat white disc).
                        float core = Mathf.Pow(Mathf.Clamp01(1f - r), 3.4f);
                        // At r = 0 the sum is 1.28 and clamps to 1. At r = 0.5, core is about
                        // 0.095 and halo about 0.10, so alpha is about 0.2.
                        float halo = Mathf.Pow(Mathf.Clamp01(1f - r), 1.45f) * 0.28f;
                        a = Mathf.Clamp01(core + halo);
                    }
                    // Pixels are white, so the final tint comes from material, particle or
                    // property-block colours.
                    px[y * size + x] = new Color(1f, 1f, 1f, a);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        /// <summary>
        /// Ragged charred rune seal for ground decals: hard plum/black core, erratic burnt edge,
        /// inner ash-violet death-mark sigil lattice (procedural, pixel-filtered — no authored PNG).
        /// </summary>
        private static Texture2D CreateScorchMarkTexture(int size)
        {
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false) { wrapMode = TextureWrapMode.Clamp, name = "VexVoidScorchTex" };
            float c = (size - 1) * 0.5f;
            var px = new Color[size * size];
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float r = Mathf.Sqrt(dx * dx + dy * dy);
                    // Every pixel at or beyond r = 0.96 is transparent, so the ragged edge never
                    // reaches the texture border.
                    if (r >= 0.96f)
                    {
                        px[y * size + x] = Color.clear;
                        continue;
                    }

                    // ax and ay sample noise by angle, so the edge wobble is continuous around the
                    // circle. Each noise layer uses its own constant offsets into the Perlin
                    // field.
                    float ang = Mathf.Atan2(dy, dx);
                    float ax = Mathf.Cos(ang);
                    float ay = Mathf.Sin(ang);

                    // Ragged irregular edge (two-band noise), not a smooth ring.
                    float edgeWarp = Mathf.PerlinNoise(dx * 2.4f + 5.1f, dy * 2.4f + 8.3f) - 0.5f;
                    float wiggle = Mathf.PerlinNoise(ax * 1.9f + 3.7f + edgeWarp * 0.8f, ay * 1.9f + 6.2f - edgeWarp * 0.8f);
                    float jag = Mathf.PerlinNoise(dx * 5.6f + 11.4f, dy * 5.6f + 2.9f);
                    float flake = Mathf.PerlinNoise(ax * 3.6f + r * 1.5f + 9.1f, ay * 3.6f - r * 1.5f + 4.5f);

                    // The base radius is 0.47, shifted by up to ±0.12 from wiggle and ±0.055 from
                    // jag. mass reaches full alpha about 0.16 inside that edge, and core covers
                    // the inner 68 percent.
                    float edge = 0.47f + (wiggle - 0.5f) * 0.24f + (jag - 0.5f) * 0.11f;
                    float mass = Mathf.Clamp01((edge - r) * 6.2f);
                    float core = Mathf.Clamp01((edge * 0.68f - r) * 5.5f);

                    // Concentric charred rings + angular blast rays (magic, not soot fluff).
                    float rings = Mathf.Pow(Mathf.Clamp01(1f - Mathf.Abs(flake * 2f - 1f)), 3.1f)
                        * Mathf.Clamp01((0.91f + (wiggle - 0.5f) * 0.18f - r) * 3.6f)
                        * Mathf.SmoothStep(0.08f, 0.28f, r);
                    float ray = Mathf.Clamp01(1f - Mathf.Abs(r - edge * 0.88f) / 0.085f) * (0.45f + 0.55f * jag);
                    float wisp = Mathf.Clamp01(1f - Mathf.Abs(r - (0.6f + (wiggle - 0.5f) * 0.14f)) / 0.075f)
                        * Mathf.SmoothStep(0.42f, 0.76f, jag);

                    // Outer alpha combines mass with the ring, ray and wisp bands and fades out
                    // between r = 0.82 and 0.96. Brightness v comes only from the bands and is
                    // dimmed in the core, so the solid mass stays near black while the bands read
                    // brighter.
                    float fade = 1f - Mathf.SmoothStep(0.82f, 0.96f, r);
                    float outer = Mathf.Clamp01((mass * 0.95f + rings * 0.92f + ray * 0.72f + wisp * 0.62f) * fade);
                    float @char = Mathf.Clamp01((rings * 1.25f + ray * 0.85f + wisp * 0.75f) * (1f - core * 0.72f));
                    float v = Mathf.Lerp(0.025f, 1f, @char);
                    // A slight violet bias: red at 0.95, green at 0.84 and blue at 1.05 of v.
                    px[y * size + x] = new Color(v * 0.95f, v * 0.84f, v * 1.05f, outer);
                }
            }
            tex.SetPixels(px);
            tex.Apply();
            return tex;
        }

        /// <summary>Two-lobed scimitar crescent (concave + convex strips tapering at the tips) for combat slash arcs.</summary>
        private static Mesh BuildCrescentSlashMesh()
        {
            const int segments = 14;
            const float startDeg = -72f;
            const float endDeg = 72f;
            const float outer = 1.65f;

            // 15 columns of one outer and one inner vertex make 30 vertices; 14 segments × 4
            // triangles × 3 gives 168 indices.
            var verts = new Vector3[(segments + 1) * 2];
            var uvs = new Vector2[verts.Length];
            var tris = new int[segments * 12];

            for (int i = 0; i <= segments; i++)
            {
                float t = i / (float)segments;
                float deg = Mathf.Lerp(startDeg, endDeg, t);
                float rad = deg * Mathf.Deg2Rad;
                // Lens envelope: tips taper nearly to a point, crest is thickest.
                float lens = Mathf.Pow(Mathf.Max(0f, Mathf.Sin(t * Mathf.PI)), 0.72f);
                float thickness = Mathf.Lerp(0.05f, 0.72f, lens);
                float o = outer;
                float inn = o - thickness;
                float sin = Mathf.Sin(rad);
                float cos = Mathf.Cos(rad);
                // The arc lies in the XZ plane around +Z (angle 0 is forward), from −72 to +72
                // degrees, with the outer edge slightly above the inner one. UV u runs along the
                // arc; v is 1 on the outer edge and 0 on the inner.
                verts[i * 2] = new Vector3(sin * o, 0.04f, cos * o);
                verts[i * 2 + 1] = new Vector3(sin * inn, -0.02f, cos * inn);
                uvs[i * 2] = new Vector2(t, 1f);
                uvs[i * 2 + 1] = new Vector2(t, 0f);
            }

            int tri = 0;
            for (int i = 0; i < segments; i++)
            {
                int bo = i * 2;
                int bi = bo + 1;
                int no = bo + 2;
                int ni = bo + 3;
                // Each quad is written twice with opposite winding, so the thin strip shows from
                // above and below without a two-sided shader.
                tris[tri++] = bo; tris[tri++] = no; tris[tri++] = bi;
                tris[tri++] = bi; tris[tri++] = no; tris[tri++] = ni;
                tris[tri++] = bo; tris[tri++] = bi; tris[tri++] = no;
                tris[tri++] = bi; tris[tri++] = ni; tris[tri++] = no;
            }

            var mesh = new Mesh { name = "ProcSlashCrescent", vertices = verts, uv = uvs, triangles = tris };
            mesh.RecalculateNormals();
            mesh.RecalculateBounds();
            return mesh;
        }

        // ---------- Budget ----------

        public void SetParticleBudgetMultiplier(float mult) => _budgetMultiplier = Mathf.Clamp(mult, 0.25f, 1.5f);

        /// <summary>Global world-FX density. 0 OFF = no sparks and no ground-decal marks;
        /// 1 MIN/2 MED/3 FULL set the per-effect budget multiplier (floor 0.25 so MIN is
        /// playable, never starved).</summary>
        public void ApplyVfxQuality(int vfxQuality)
        {
            // Quality is clamped to 0..3, and the mapping overwrites any value set earlier by
            // SetParticleBudgetMultiplier.
            _vfxQuality = Mathf.Clamp(vfxQuality, 0, 3);
            _budgetMultiplier = _vfxQuality switch { 0 => 0.25f, 1 => 0.55f, 2 => 0.8f, _ => 1f };
            // Turning quality off hides existing decals at once. Active voids, craters included,
            // keep running until they expire.
            if (_vfxQuality == 0)
            {
                for (int i = 0; i < _decals.Count; i++)
                {
                    _decals[i].View.gameObject.SetActive(false);
                    _decalPool.Push(_decals[i].View);
                }
                _decals.Clear();
            }
        }

        // ---------- Burst particle pool ----------

        private ParticleSystem CreateBurstSystem(int idx)
        {
            // A non-looping system with emission disabled, driven only by Emit calls from PlayVfx.
            // Particles live 0.18 to 0.38 s in world space, so moving the system later does not
            // drag particles already emitted.
            var go = new GameObject($"VfxBurst_{idx}");
            go.transform.SetParent(transform, false);
            var ps = go.AddComponent<ParticleSystem>();
            var main = ps.main;
            main.playOnAwake = false;
            main.loop = false;
            main.startLifetime = new ParticleSystem.MinMaxCurve(0.18f, 0.38f);
            main.startSpeed = new ParticleSystem.MinMaxCurve(5.5f, 15f);
            main.startSize = new ParticleSystem.MinMaxCurve(0.16f, 0.34f);
            main.simulationSpace = ParticleSystemSimulationSpace.World;
            main.gravityModifier = 0.25f;
            var emission = ps.emission;
            emission.enabled = false;
            var shape = ps.shape;
            shape.shapeType = ParticleSystemShapeType.Sphere;
            shape.radius = 0.32f;
            var col = ps.colorOverLifetime;
            col.enabled = true;
            // Colour over lifetime stays white but fades alpha from 1 to 0, so each particle's
            // start colour fades out.
            var grad = new Gradient();
            grad.SetKeys(
                new[] { new GradientColorKey(Color.white, 0f), new GradientColorKey(Color.white, 1f) },
                new[] { new GradientAlphaKey(1f, 0f), new GradientAlphaKey(0f, 1f) }
            );
            col.color = grad;
            // Stretch mode with velocityScale draws fast particles as streaks, sharing
            // _particleMat.
            var r = go.GetComponent<ParticleSystemRenderer>();
            r.sharedMaterial = _particleMat;
            r.renderMode = ParticleSystemRenderMode.Stretch;
            r.velocityScale = 0.022f;
            r.lengthScale = 1.25f;
            return ps;
        }

        /// <summary>
        /// Layers up to four parts for each kind: a recycled burst system, procedural flash, ink
        /// and spark layers, a curated prefab, and shockwave rings. A kind with no case in one of
        /// the switches simply skips that layer.
        /// </summary>
        public void PlayVfx(VfxKind kind, Vector3 pos, float scale = 1f)
        {
            bool skin = !_activeTheme.IsVanilla;
            // Skins replace only the FearNova, GloomPop, DashPuff, HitSpark and default colours;
            // the other kinds keep their ArtBible colour.
            Color color = kind switch
            {
                VfxKind.FearNova => skin ? _activeTheme.Palette.FearColor : ArtBible.DoomCyan,
                VfxKind.GloomPop => skin ? _activeTheme.Palette.GloomSigilColor : ArtBible.GloomMagenta,
                VfxKind.DashPuff => skin ? _activeTheme.Palette.PrimaryMagic : ArtBible.ShadowPurple,
                VfxKind.EnemyDeath => ArtBible.DangerRed,
                VfxKind.LevelUpConfetti => ArtBible.GoldCoin,
                VfxKind.LightningStrike => ArtBible.DoomCyan,
                VfxKind.MortarExplosion => ArtBible.TelegraphOrange,
                VfxKind.WallSlam => ArtBible.UiGoldTrim,
                VfxKind.BlastConeExplosion => ArtBible.TelegraphOrange,
                VfxKind.HitSpark => skin ? Color.Lerp(_activeTheme.Palette.BasicBoltColor, Color.white, 0.45f) : ArtBible.UiTextLight,
                _ => skin ? _activeTheme.Palette.PrimaryMagic : ArtBible.ShadowPurple
            };

            int baseCount = kind switch
            {
                VfxKind.FearNova => 30,
                VfxKind.BlastConeExplosion => 34,
                VfxKind.LevelUpConfetti => 36,
                VfxKind.ShadowBurst => 22,
                VfxKind.WallSlam => 20,
                VfxKind.MortarExplosion => 22,
                VfxKind.EnemyDeath => 12,
                _ => 10
            };
            // Floor of 4: at multiplier 0.25, EnemyDeath's 12 gives 3, which is raised to 4.
            int count = Mathf.Max(4, Mathf.RoundToInt(baseCount * _budgetMultiplier));
            // Round-robin: the front system is moved to the back and reused. Its earlier
            // world-space particles stay where they were, and Emit adds the new ones at the new
            // position.
            var burst = _burstPool.Dequeue();
            _burstPool.Enqueue(burst);
            burst.transform.position = pos + Vector3.up * 0.6f;
            var main = burst.main;
            // startColor and startSpeed are overwritten on every call because the 24 systems are
            // shared by all kinds.
            main.startColor = color;
            main.startSpeed = new ParticleSystem.MinMaxCurve(4.5f * scale, 13.5f * scale);
            burst.Emit(count);

            // VEX ATMOSPHERE: every major kill/impact beat gets a procedural
            // dark-ink smoke bloom + bright contrast spark flash on top of the pooled
            // burst, so combat feels weighty instead of anaemic+arcade.
            Vector3 fx = pos + Vector3.up * 0.6f;
            bool vanillaSkin = _activeTheme.IsVanilla;
            // Palette picks for the layers below. Vanilla maps magenta to ShadowPurple, and both
            // fear and blast to DoomCyan.
            Color magenta = vanillaSkin ? ArtBible.ShadowPurple : _activeTheme.Palette.PrimaryMagic;
            Color gloom = vanillaSkin ? ArtBible.GloomMagenta : _activeTheme.Palette.GloomSigilColor;
            Color fear = vanillaSkin ? ArtBible.DoomCyan : _activeTheme.Palette.FearColor;
            Color blast = vanillaSkin ? ArtBible.DoomCyan : _activeTheme.Palette.SpellWBlastColor;
            switch (kind)
            {
                case VfxKind.HitSpark:
                    // Melee contact: quick ink puff + hot spark. Radial
                    // (no dir) keeps the generic kit call cheap; PlayInkImpact adds
                    // the directional melee/hit-stop version.
                    EmitFlash(fx, 0.85f * scale, 0.07f, Color.Lerp(magenta, Color.white, 0.42f));
                    EmitInk(fx, Vector3.zero, 1f, 3, 1.5f, 3.5f, 0.30f * scale, 0.55f * scale, 0.18f, 0.30f, useSkinInk: true);
                    EmitSparks(fx, Vector3.zero, 1f, 6, magenta, 5f, 10f, 1f, allowSkinConfetti: true);
                    break;
                case VfxKind.GloomPop:
                    // Gloom Orb pop: violet ink bloom + spark flash (the paired set-piece).
                    EmitFlash(fx, 1.5f * scale, 0.095f, Color.Lerp(gloom, Color.white, 0.32f));
                    EmitInk(fx, Vector3.zero, 1f, 6, 2f, 4.5f, 0.42f * scale, 0.78f * scale, 0.20f, 0.36f, useSkinInk: true);
                    EmitSparks(fx, Vector3.zero, 1f, 10, gloom, 6f, 13f, 1f, allowSkinConfetti: true);
                    break;
                case VfxKind.EnemyDeath:
                    // Death ink ignores the skin palette and drifts upward.
                    EmitInk(pos + Vector3.up * 0.45f, Vector3.up * 0.5f, 1f, 6, 1.2f, 3.2f, 0.50f * scale, 0.95f * scale, 0.30f, 0.50f, useSkinInk: false);
                    break;
                case VfxKind.ShadowBurst:
                    // Heavy release: wide dark ink BLOOM + bright magenta/blast spark split.
                    EmitFlash(fx, 2.1f * scale, 0.095f, Color.Lerp(magenta, blast, 0.35f));
                    EmitInk(pos + Vector3.up * 0.4f, Vector3.zero, 1f, 10, 3.5f * scale, 7.5f * scale, 0.6f * scale, 1.1f * scale, 0.28f, 0.45f, flat: true, useSkinInk: true);
                    EmitSparks(fx, Vector3.zero, 1f, 14, blast, 7f * scale, 13f * scale, 1f, allowSkinConfetti: true);
                    break;
                case VfxKind.FearNova:
                    EmitFlash(fx, 2.4f * scale, 0.11f, Color.Lerp(fear, Color.white, 0.35f));
                    EmitSparks(fx, Vector3.zero, 1f, 18, fear, 8f * scale, 15f * scale, 1f, allowSkinConfetti: true);
                    break;
            }

            // One random yaw is shared by the curated spawns that rotate; FearNova and LevelUp
            // stay upright at identity.
            var rot = Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
            switch (kind)
            {
                case VfxKind.GloomPop:
                    // minInterval values of 0.035 to 0.06 s keep rapid repeats of one kind from
                    // stacking prefabs. FearNova, BlastCone and LevelUp have no throttle.
                    PlayCurated(CuratedVfxId.GloomPop, pos + Vector3.up * 0.65f, rot, scale * 0.95f, 1.1f, 0.035f);
                    break;
                case VfxKind.HitSpark:
                    PlayCurated(CuratedVfxId.HitImpact, pos + Vector3.up * 0.6f, rot, scale * 0.9f, 0.7f, 0.045f);
                    break;
                case VfxKind.DashPuff:
                    PlayCurated(CuratedVfxId.DashPuff, pos + Vector3.up * 0.35f, rot, scale * 0.95f, 1.0f, 0.05f);
                    break;
                case VfxKind.EnemyDeath:
                    PlayCurated(CuratedVfxId.EnemyDeath, pos + Vector3.up * 0.5f, rot, scale * 0.95f, 1.0f, 0.035f);
                    break;
                case VfxKind.FearNova:
                    PlayCurated(CuratedVfxId.FearNova, pos + Vector3.up * 0.2f, Quaternion.identity, scale * 0.55f, 1.6f);
                    break;
                case VfxKind.WallSlam:
                    PlayCurated(CuratedVfxId.WallSlam, pos + Vector3.up * 0.45f, rot, scale * 0.85f, 1.3f, 0.06f);
                    break;
                case VfxKind.BlastConeExplosion:
                    PlayCurated(CuratedVfxId.BlastCone_Boom, pos + Vector3.up * 0.25f, rot, scale * 1.15f, 1.4f);
                    break;
                case VfxKind.LevelUpConfetti:
                    PlayCurated(CuratedVfxId.LevelUp, pos + Vector3.up * 0.15f, Quaternion.identity, scale * 0.9f, 1.9f);
                    break;
                case VfxKind.LightningStrike:
                    PlayCurated(CuratedVfxId.LightningStrike, pos + Vector3.up * 0.55f, rot, scale * 0.85f, 1.2f, 0.05f);
                    break;
                case VfxKind.MortarExplosion:
                    PlayCurated(CuratedVfxId.MortarBoom, pos + Vector3.up * 0.25f, rot, scale * 0.9f, 1.4f, 0.05f);
                    break;
                case VfxKind.ShadowBurst:
                    PlayCurated(CuratedVfxId.SpellW_Blast, pos + Vector3.up * 0.25f, rot, scale * 0.62f, 1.25f, 0.05f);
                    break;
            }

            // Final Vex LIVING juice beat: every major burst also throws a layered
            // spreading shockwave ring so the magical arena pulses outward on impact.
            // Pool-enqueued, never allocates (SpawnShockwaveRing reuses _ringPool).
            if (kind == VfxKind.ShadowBurst || kind == VfxKind.FearNova
                || kind == VfxKind.BlastConeExplosion || kind == VfxKind.WallSlam)
            {
                // "Unforgettable" atmosphere: heavy impacts throw layered
                // rings (dark Vex-ink underring + bright magical rim beat behind it) so
                // the arena pulse reads as a weighty shock, not one soft thin circle.
                SpawnDualShockwave(pos + Vector3.up * 0.12f, 2.5f * scale, color);
            }
            else if (kind == VfxKind.GloomPop || kind == VfxKind.MortarExplosion
                || kind == VfxKind.LightningStrike)
            {
                // Lighter kinds get a single ring, growing from radius 0.45 to 2.2×scale over 0.24
                // s.
                SpawnShockwaveRing(pos + Vector3.up * 0.12f, 0.45f, 2.2f * scale, 0.24f, color);
            }
        }

        /// <summary>Layered shockwave (Vex ink underring + bright rim + white-hot core) — the
        /// "unforgettable" cast/impact atmosphere. Pool-enqueued, zero alloc.</summary>
        public void SpawnDualShockwave(Vector3 pos, float endRadius, Color col)
        {
            // Three rings come from one call, and each is subject to the 48-ring cap on its own.
            // Heights differ by 0.015 to 0.03 so the flat quads sit apart. The dark underring
            // spreads widest and longest (1.06× the radius, 0.36 s); the white-hot core is
            // smallest and shortest (0.78×, 0.17 s).
            Color ink = _activeTheme.IsVanilla ? VexInk.InkDeep : _activeTheme.Palette.DeepShadow;
            SpawnShockwaveRing(pos - Vector3.up * 0.015f, 0.50f, endRadius * 1.06f, 0.36f, ink); // dark underring
            SpawnShockwaveRing(pos, 0.40f, endRadius, 0.28f, col);                               // bright rim, trails slightly
            SpawnShockwaveRing(pos + Vector3.up * 0.030f, 0.25f, endRadius * 0.78f, 0.170f,
                Color.Lerp(col, Color.white, 0.35f));                                            // brief white-hot core flash
        }

        public void SpawnShockwaveRing(Vector3 pos, float startRadius, float endRadius, float duration, Color col)
        {
            // Hard cap of 48 live rings; extra requests are dropped rather than evicting older
            // rings.
            if (_rings.Count >= 48) return;
            Transform t;
            if (_ringPool.Count > 0) t = _ringPool.Pop();
            else
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                go.name = "ShockwaveRing";
                Destroy(go.GetComponent<Collider>());
                var rend = go.GetComponent<Renderer>();
                rend.sharedMaterial = _ringMat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                go.transform.SetParent(transform, false);
                // Rotation is set only at creation and never changed afterwards, so pooled quads
                // keep lying flat.
                go.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
                t = go.transform;
            }
            var rend2 = t.GetComponent<Renderer>();
            var c = col;
            // The initial alpha of 0.95 matches the start of the fade in Update, so the first
            // frame does not jump.
            c.a = 0.95f;
            _mpb.Clear();
            _mpb.SetColor(PropBaseColor, c);
            if (_ringIsVexShader)
            {
                _mpb.SetFloat(PropProgress, 0f);
            }
            rend2.SetPropertyBlock(_mpb);
            t.position = pos;
            // The quad primitive is 1 unit wide, so scale is the diameter: radius 0.45 gives scale
            // 0.9.
            t.localScale = new Vector3(startRadius * 2f, startRadius * 2f, 1f);
            t.gameObject.SetActive(true);
            // The 0.08 s duration floor keeps Age / Duration in Update finite.
            _rings.Add(new RingFx
            {
                View = t,
                Rend = rend2,
                BaseColor = col,
                Age = 0f,
                Duration = Mathf.Max(0.08f, duration),
                StartScale = startRadius * 2f,
                EndScale = endRadius * 2f
            });
        }

        public void PlaySlashArc(Vector3 pos, Vector3 dir, float scale, Color col, bool flipSweep, int styleIndex = 0)
        {
            dir.y = 0f;
            // Yaw comes from the flattened direction, and is 0 when dir is near zero. Atan2(x, z)
            // measures from +Z, which matches Euler yaw.
            float baseYaw = dir.sqrMagnitude > 0.001f ? Mathf.Atan2(dir.x, dir.z) * Mathf.Rad2Deg : 0f;
            // Unknown style indices fall back to Slash_Basic1.
            CuratedVfxId curated = styleIndex switch
            {
                0 => CuratedVfxId.Slash_Basic1,
                1 => CuratedVfxId.Slash_Basic2,
                2 => ((_slashAltCounter++ & 1) == 0 ? CuratedVfxId.Slash_HeavyAlt : CuratedVfxId.Slash_Basic3),
                3 => CuratedVfxId.Slash_DashStrike,
                4 => CuratedVfxId.Slash_Empowered,
                _ => CuratedVfxId.Slash_Basic1,
            };
            // flipSweep rolls the prefab 180 degrees about its forward axis to mirror the swing.
            var rot = Quaternion.Euler(0f, baseYaw, flipSweep ? 180f : 0f);
            // The curated slash is raised 0.9, scaled 0.92 and lives 0.95 s. On success, sparks
            // fly 0.9·scale ahead along dir (9 for styles 2 and up, otherwise 5). Style 4 adds a
            // second, mirrored Slash_Basic1, and the procedural crescent is skipped.
            if (PlayCurated(curated, new Vector3(pos.x, pos.y + 0.9f, pos.z), rot, scale * 0.92f, 0.95f))
            {
                var side = dir.sqrMagnitude > 0.001f ? dir.normalized : Vector3.forward;
                var sparkPos = new Vector3(pos.x, pos.y + 0.9f, pos.z) + side * 0.9f * scale;
                EmitSparks(sparkPos, side, 0.75f, styleIndex >= 2 ? 9 : 5, col, 5f, 11f, 1f, allowSkinConfetti: true);
                if (styleIndex == 4)
                {
                    PlayCurated(CuratedVfxId.Slash_Basic1, new Vector3(pos.x, pos.y + 0.95f, pos.z),
                        Quaternion.Euler(0f, baseYaw, flipSweep ? 0f : 180f), scale * 0.85f, 0.95f);
                }
                return;
            }

            // The procedural crescent runs only when the curated play failed, either over budget
            // or with a missing prefab, and is capped at 24.
            if (_slashes.Count >= 24) return;
            Transform t;
            if (_slashPool.Count > 0) t = _slashPool.Pop();
            else
            {
                var go = new GameObject("SlashArcVfx");
                var mf = go.AddComponent<MeshFilter>();
                mf.sharedMesh = _crescentMesh;
                var mr = go.AddComponent<MeshRenderer>();
                mr.sharedMaterial = _slashMat;
                mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                mr.receiveShadows = false;
                go.transform.SetParent(transform, false);
                t = go.transform;
            }
            // Sweep ~230deg of the crescent (barely-there ultra-thin strips at the tips).
            float sweep = flipSweep ? -115f : 115f;
            // The start yaw is pulled back by 45 percent of the sweep, and Update adds the full
            // sweep. A non-flipped arc therefore turns from baseYaw − 51.75 to baseYaw + 63.25
            // degrees.
            float yaw = baseYaw - sweep * 0.45f;
            t.position = new Vector3(pos.x, pos.y + 0.85f, pos.z);
            // The ±12 degree roll tilts the crescent. Update derives it again from the sign of
            // SweepAngle, so the two always agree.
            t.rotation = Quaternion.Euler(0f, yaw, flipSweep ? 12f : -12f);
            t.localScale = Vector3.one * (scale * 0.85f);
            t.gameObject.SetActive(true);
            var rend = t.GetComponent<Renderer>();
            var c = col;
            c.a = 0.92f;
            _mpb.Clear();
            _mpb.SetColor(PropBaseColor, c);
            rend.SetPropertyBlock(_mpb);
            // Larger slashes (scale ≥ 1.6) last 0.20 s and others 0.14 s. Scale grows from 0.85 to
            // 1.25 times the caller's scale.
            _slashes.Add(new SlashFx
            {
                View = t,
                Rend = rend,
                BaseColor = col,
                Age = 0f,
                Duration = scale >= 1.6f ? 0.20f : 0.14f,
                BaseYaw = yaw,
                SweepAngle = sweep,
                StartScale = scale * 0.85f,
                EndScale = scale * 1.25f
            });
        }

        private static LineRenderer ConfigureChainLine(GameObject host, Material mat, int points)
        {
            var lr = host.AddComponent<LineRenderer>();
            lr.sharedMaterial = mat;
            lr.positionCount = points;
            // World-space points let PopulateChainArcGeometry write endpoints directly; the host
            // transform does not affect them.
            lr.useWorldSpace = true;
            lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            lr.receiveShadows = false;
            lr.numCapVertices = 3;
            lr.numCornerVertices = 4;
            lr.textureMode = LineTextureMode.Stretch;
            // Width profile multiplied by widthMultiplier: 0.30 at the start, full width at 16
            // percent, tapering to 0.24 at the end, so the bolt is thickest near its origin.
            lr.widthCurve = new AnimationCurve(
                new Keyframe(0f, 0.30f),
                new Keyframe(0.16f, 1.0f),
                new Keyframe(0.55f, 0.88f),
                new Keyframe(0.86f, 0.64f),
                new Keyframe(1f, 0.24f));
            return lr;
        }

        /// <summary>Deterministic [0,1] hash for procedural arc re-jag (renderer & sim stay in lockstep).</summary>
        private static float DetHash01(int seed, int idx)
        {
            // A pure integer hash: the same seed and idx always give the same value, so both the
            // first geometry and the re-jag can be rebuilt from the stored Seed. Arithmetic wraps
            // inside unchecked, and the low 16 bits divided by 65535 give a value from 0 to 1
            // inclusive.
            unchecked
            {
                uint n = (uint)(seed * 747796405 + idx * 2891336453L + 277803737L);
                n = ((n >> (int)((n >> 28) + 4U)) ^ n) * 277803737U;
                n = (n >> 22) ^ n;

                return (n & 0xFFFFu) / 65535f;
            }
        }

        /// <summary>Biolightning crawl: violet sine envelope on core/halo, branch-fork off the arc.</summary>
        private static void PopulateChainArcGeometry(
            LineRenderer core,
            LineRenderer halo,
            LineRenderer fork,
            Vector3 a,
            Vector3 b,
            int seed)
        {
            Vector3 span = b - a;
            float dist = span.magnitude;
            // Zero-length spans fall back to forward. A vertical span makes the cross product
            // vanish, so lateral falls back to world right.
            Vector3 axis = dist > 0.001f ? span / dist : Vector3.forward;
            Vector3 lateral = Vector3.Cross(axis, Vector3.up);
            if (lateral.sqrMagnitude < 0.001f)
            {
                lateral = Vector3.right;
            }
            lateral.Normalize();

            // The sideways bow grows with length but is clamped: 3 units gives 0.39, anything past
            // about 4.3 units gives 0.56, and short arcs get at least 0.18.
            float crawl = Mathf.Clamp(dist * 0.13f, 0.18f, 0.56f);
            // Three hashes choose the side the arc bows toward and the phases of two sine layers.
            float sign = DetHash01(seed, 0) < 0.5f ? -1f : 1f;
            float ph0 = DetHash01(seed, 1) * Mathf.PI * 2f;
            float ph1 = DetHash01(seed, 2) * Mathf.PI * 2f;

            Vector3 forkAnchor = a;
            Vector3 forkDir = axis;
            for (int i = 0; i < ChainMainPoints; i++)
            {
                float t = i / (float)(ChainMainPoints - 1);
                Vector3 p = Vector3.Lerp(a, b, t);
                // Endpoints stay exact, so the arc meets both targets. Interior points add a
                // one-sided bow (0.72·crawl), a full sine (0.34·crawl) and a faster ripple
                // (0.11·crawl), all weighted by sin(πt), plus a lift of up to about 0.37.
                if (i > 0 && i < ChainMainPoints - 1)
                {
                    float lobe = Mathf.Sin(t * Mathf.PI); // endpoint-locked violet envelope
                    float w0 = sign * lobe * crawl * 0.72f;
                    float w1 = Mathf.Sin(t * Mathf.PI * 2f + ph0) * lobe * crawl * 0.34f;
                    float w2 = Mathf.Sin(t * Mathf.PI * 4f + ph1) * lobe * crawl * 0.11f;
                    float rise = lobe * 0.28f + Mathf.Cos(t * Mathf.PI * 2f + ph0) * 0.09f * lobe;
                    p += lateral * (w0 + w1 + w2) + Vector3.up * rise;
                }

                core.SetPosition(i, p);
                if (halo != null)
                {
                    // The halo follows the core 0.015 below it.
                    halo.SetPosition(i, p - Vector3.up * 0.015f);
                }

                // The fork leaves from point 5 of 15 (t ≈ 0.36). It heads mostly forward but
                // toward the side opposite the main bow, and slightly upward.
                if (i == 5)
                {
                    forkAnchor = p;
                    forkDir = (axis * 0.76f - lateral * sign * 0.64f + Vector3.up * 0.14f).normalized;
                }
            }

            if (fork != null)
            {
                // Fork length is clamped to 0.65..1.7 (a span of 3 gives 1.08). Its first point
                // stays on the anchor so it joins the main arc; later points bow toward the other
                // side.
                float forkLen = Mathf.Clamp(dist * 0.36f, 0.65f, 1.7f);
                for (int i = 0; i < ChainForkPoints; i++)
                {
                    float u = i / (float)(ChainForkPoints - 1);
                    Vector3 p = forkAnchor + forkDir * (forkLen * u);
                    if (i > 0)
                    {
                        float lobe = Mathf.Sin(u * Mathf.PI);
                        float crawl0 = -sign * lobe * 0.22f + Mathf.Sin(u * Mathf.PI * 2.5f + ph1) * 0.08f * (1f - u * 0.3f);
                        p += lateral * crawl0 + Vector3.up * (lobe * 0.12f);
                    }

                    fork.SetPosition(i, p);
                }
            }
        }

        public void PlayChainArc(Vector3 fromPos, Vector3 toPos, Color col)
        {
            // Cap of 16 live arcs; extra calls are dropped.
            if (_chains.Count >= 16) return;
            LineRenderer lr;
            LineRenderer haloLr;
            LineRenderer forkLr;
            // Both ends are raised 0.85 above the given positions.
            Vector3 from = new Vector3(fromPos.x, fromPos.y + 0.85f, fromPos.z);
            Vector3 to = new Vector3(toPos.x, toPos.y + 0.85f, toPos.z);
            if (_chainPool.Count > 0)
            {
                lr = _chainPool.Pop();
                // A pooled core brings its children. An InkHalo child exists only if the line was
                // created while the fallback material was in use, so a missing child is treated as
                // absent.
                var pooledHalo = lr.transform.Find("InkHalo");
                var pooledFork = lr.transform.Find("ArcFork");
                haloLr = pooledHalo != null ? pooledHalo.GetComponent<LineRenderer>() : null;
                forkLr = pooledFork != null ? pooledFork.GetComponent<LineRenderer>() : null;
            }
            else
            {
                var go = new GameObject("GloomChainArc");
                go.transform.SetParent(transform, false);
                lr = ConfigureChainLine(go, _chainMat, ChainMainPoints);
                if (!_chainIsCombatArcShader && _chainHaloMat != null)
                {
                    var haloHost = new GameObject("InkHalo");
                    haloHost.transform.SetParent(go.transform, false);
                    haloLr = ConfigureChainLine(haloHost, _chainHaloMat, ChainMainPoints);
                }
                else
                {
                    haloLr = null;
                }

                var forkHost = new GameObject("ArcFork");
                forkHost.transform.SetParent(go.transform, false);
                forkLr = ConfigureChainLine(forkHost, _chainMat, ChainForkPoints);
            }

            // The seed is the counter × 7919, XOR-ed with rounded hashes of both endpoints' XZ (^
            // binds looser than *). It is stored so the mid-flight re-jag can offset it and still
            // be reproducible.
            int seed = ++_chainSeedCounter * 7919 ^ Mathf.RoundToInt(from.x * 37f + from.z * 73f)
                ^ Mathf.RoundToInt(to.x * 53f + to.z * 97f);
            PopulateChainArcGeometry(lr, haloLr, forkLr, from, to, seed);

            Color brightMagenta = _activeTheme.IsVanilla
                ? ArtBible.DoomCyan
                : _activeTheme.Palette.DoomHighlight;
            // bolt leans 35 percent toward the highlight colour; it colours the arc's start and
            // the fork.
            Color bolt = Color.Lerp(col, brightMagenta, 0.35f);
            float startWidth = _chainIsCombatArcShader ? 0.78f : 0.24f;
            lr.widthMultiplier = startWidth;
            if (_chainIsCombatArcShader)
            {
                lr.startColor = bolt;
                lr.endColor = col;
                // The ribbon path puts colours on the property block. The same block is applied to
                // the fork further down, so these writes must come first.
                _mpb.Clear();
                _mpb.SetColor(VexShaderProps.BaseColor, col);
                _mpb.SetColor(VexShaderProps.SecondaryColor, bolt);
                if (!_activeTheme.IsVanilla)
                {
                    _mpb.SetColor(VexShaderProps.InkColor, new Color(
                        _activeTheme.Palette.InkDark.r, _activeTheme.Palette.InkDark.g,
                        _activeTheme.Palette.InkDark.b, 0.86f));
                }
                _mpb.SetFloat(VexShaderProps.Progress, 0f);
                _mpb.SetFloat(VexShaderProps.Alpha, 1f);
                lr.SetPropertyBlock(_mpb);
            }
            else
            {
                // The fallback path whitens the start further, since it has no shader secondary
                // colour.
                Color hotCore = Color.Lerp(bolt, Color.white, 0.42f);
                lr.startColor = hotCore;
                lr.endColor = col;
            }

            if (haloLr != null)
            {
                haloLr.widthMultiplier = startWidth * 2.25f;
                Color ink = _activeTheme.IsVanilla ? VexInk.InkBlack : _activeTheme.Palette.InkDark;
                Color inkHalo = new Color(ink.r, ink.g, ink.b, 0.88f);
                haloLr.startColor = inkHalo;
                // The halo's tail is a fixed dark violet at 0.78 alpha, whatever the theme.
                haloLr.endColor = new Color(0.09f, 0.03f, 0.18f, 0.78f);
            }

            if (forkLr != null)
            {
                forkLr.widthMultiplier = startWidth * 0.54f;
                forkLr.startColor = bolt;
                // The fork fades to fully transparent at its tip.
                forkLr.endColor = new Color(col.r, col.g, col.b, 0f);
                if (_chainIsCombatArcShader)
                {
                    forkLr.SetPropertyBlock(_mpb);
                }
            }

            lr.gameObject.SetActive(true);
            // Impact flash and sparks at the target end, with sparks following the arc's
            // direction.
            EmitFlash(to, 0.72f, 0.075f, Color.Lerp(bolt, Color.white, 0.32f));
            var dir = to - from;
            EmitSparks(to, dir.normalized, 0.85f, 5, col, 4.5f, 9.5f, 0.9f, allowSkinConfetti: true);
            // Each arc lives 0.22 s.
            _chains.Add(new ChainArcFx
            {
                Line = lr, HaloLine = haloLr, ForkLine = forkLr, BaseColor = col, From = from, To = to,
                Seed = seed, Rejagged = false,
                Age = 0f, Duration = 0.22f, StartWidth = startWidth
            });
        }

        public void SpawnGroundDecal(Vector3 pos, float radius, Color col, float duration = 2.2f)
        {
            if (_vfxQuality <= 0) return; // No ground marks when VFX quality is off.
            // Up to 10 decals when the multiplier is below 0.6, otherwise 24.
            int maxDecals = _budgetMultiplier < 0.6f ? 10 : 24;
            if (_decals.Count >= maxDecals)
            {
                // Recycle the oldest decal instead of refusing (prevents budget deadlock).
                var removed = _decals[0];
                removed.View.gameObject.SetActive(false);
                _decalPool.Push(removed.View);
                _decals.RemoveAt(0);
            }
            Transform t;
            if (_decalPool.Count > 0) t = _decalPool.Pop();
            else
            {
                var go = GameObject.CreatePrimitive(PrimitiveType.Quad);
                go.name = "GroundScorchDecal";
                Destroy(go.GetComponent<Collider>());
                var rend = go.GetComponent<Renderer>();
                rend.sharedMaterial = _decalMat;
                rend.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                rend.receiveShadows = false;
                go.transform.SetParent(transform, false);
                t = go.transform;
            }
            // Lifted 0.035 above pos so it sits just above the floor. The random yaw varies
            // repeated marks.
            t.position = new Vector3(pos.x, pos.y + 0.035f, pos.z);
            t.rotation = Quaternion.Euler(90f, Random.Range(0f, 360f), 0f);
            float dia = radius * 2f;
            t.localScale = new Vector3(dia, dia, 1f);
            t.gameObject.SetActive(true);
            var rend2 = t.GetComponent<Renderer>();
            Color c = col;
            c.a = 0.88f;
            _mpb.Clear();
            _mpb.SetColor(PropBaseColor, c);
            rend2.SetPropertyBlock(_mpb);
            // Duration is floored at 0.4 s; the alpha fade in Update starts from the 0.88 set
            // here.
            _decals.Add(new DecalFx
            {
                View = t,
                Rend = rend2,
                BaseColor = col,
                Age = 0f,
                Duration = Mathf.Max(0.4f, duration)
            });
        }

        /// <summary>Theme-typed melee / ranged contact impact (debris + sparks + ripple).</summary>
        public void PlayThemedImpact(Vector3 pos, float scale, EnemyVfxTheme theme)
        {
            // Scale is clamped to 0.5..4, and spark and ink counts grow with it before Budget: at
            // s = 2, that is 28 sparks and 16 ink blots, before the budget multiplier is applied.
            // The decal is skipped at quality 0.
            EnemyThemeColors palette = EnemyVfxThemePalette.Get(theme);
            float s = Mathf.Clamp(scale, 0.5f, 4f);
            Vector3 chest = pos + Vector3.up * 0.45f;
            EmitFlash(chest, 1.35f * s, 0.14f, Color.Lerp(palette.Rim, Color.white, 0.28f));
            EmitSparks(chest, Vector3.zero, 1f, Mathf.RoundToInt(14f * s), palette.Rim,
                4.5f * s, 11f * s, 0.9f + s * 0.25f, allowSkinConfetti: false);
            EmitInk(chest, Vector3.zero, 1f, Mathf.RoundToInt(8f * s), 2.5f * s, 6.5f * s, 0.25f * s, 0.55f * s, 0.22f, 0.42f, flat: true);
            SpawnDualShockwave(pos + Vector3.up * 0.1f, 2.2f * s, palette.Rim);
            SpawnGroundDecal(pos, 1.65f * s, palette.GroundTint, duration: 1.65f);
        }

        /// <summary>Boss shield snap — hex shatter burst + dual-ring arena pulse.</summary>
        public void PlayShieldShatter(Vector3 pos, float radius, EnemyVfxTheme theme)
        {
            EnemyThemeColors palette = EnemyVfxThemePalette.Get(theme);
            // Radius is clamped to 1..4.5 and the rings reach 2·r. Two spark layers use the rim
            // and secondary colours, without confetti.
            float r = Mathf.Clamp(radius, 1f, 4.5f);
            Vector3 burst = pos + Vector3.up * 1.1f;
            EmitFlash(burst, 1.45f * r, 0.14f, Color.Lerp(palette.Rim, Color.white, 0.3f));
            EmitInk(burst, Vector3.zero, 1f, 8, 3.8f, 8.5f, 0.34f * r, 0.62f * r, 0.22f, 0.38f);
            EmitSparks(burst, Vector3.zero, 1f, 20, palette.Rim, 6.5f, 15f, 1.25f, false);
            EmitSparks(burst, Vector3.zero, 1f, 12, palette.Secondary, 4.2f, 10.5f, 1.05f, false);
            SpawnDualShockwave(pos + Vector3.up * 0.14f, r * 2f, palette.Rim);
        }

        /// <summary>Enemy death — ink + sparks + axis flash + theme void crater (bosses).</summary>
        public void PlayThemedEnemyDeath(Vector3 pos, float scale, EnemyVfxTheme theme, bool isBossTier)
        {
            EnemyThemeColors palette = EnemyVfxThemePalette.Get(theme);
            float s = Mathf.Clamp(scale, 0.7f, 3.2f);
            Vector3 chest = pos + Vector3.up * 0.8f;
            // Runs the generic EnemyDeath layers first (burst, ink and curated prefab), then adds
            // theme-coloured flash and sparks. Bosses also get a dual shockwave of radius 4.8 and
            // a 3.8-radius crater lasting 2.4 s, which is skipped at quality 0.
            PlayVfx(VfxKind.EnemyDeath, pos, s);
            EmitFlash(chest, (isBossTier ? 2.2f : 1f) * s, isBossTier ? 0.24f : 0.13f, palette.Rim);
            EmitSparks(chest, Vector3.zero, 1f, isBossTier ? 32 : 10, palette.Rim,
                4f, isBossTier ? 14f : 9f, isBossTier ? 1.3f : 0.9f, false);
            if (isBossTier)
            {
                SpawnDualShockwave(pos + Vector3.up * 0.14f, 4.8f, palette.Rim);
                SpawnVoidCrater(pos, 3.8f, palette.Rim, duration: 2.4f);
            }
        }

        private void Update()
        {
            float dt = Time.deltaTime;
            // A zero delta, such as under a time scale of 0, freezes every effect in place.
            if (dt <= 0f) return;

            // RINGS — slam-then-spread + explosive outer shock + inner pulse (Begotten arena
            // energy waves).
            for (int i = _rings.Count - 1; i >= 0; i--)
            {
                // The loops run backward so RemoveAt can happen mid-iteration. The records are
                // structs, so each modified copy is written back unless it was removed.
                var r = _rings[i];
                r.Age += dt;
                float raw = Mathf.Clamp01(r.Age / r.Duration);
                float expand = Ease.OutCubic(raw);
                float curScale = Mathf.Lerp(r.StartScale, r.EndScale, expand);
                r.View.localScale = new Vector3(curScale, curScale, 1f);
                Color c = r.BaseColor;
                // Alpha falls with raw squared: 0.95 at the start, about 0.71 at half-life and 0
                // at the end, while the scale eases outward.
                c.a = Mathf.Lerp(0.95f, 0f, raw * raw);
                _mpb.Clear();
                _mpb.SetColor(PropBaseColor, c);
                if (_ringIsVexShader)
                {
                    _mpb.SetFloat(PropProgress, expand);
                }
                r.Rend.SetPropertyBlock(_mpb);
                if (r.Age >= r.Duration)
                {
                    r.View.gameObject.SetActive(false); _ringPool.Push(r.View); _rings.RemoveAt(i);
                }
                else _rings[i] = r;
            }

            // SLASH ARCS — sweeping thin crescent strips.
            for (int i = _slashes.Count - 1; i >= 0; i--)
            {
                var f = _slashes[i];
                f.Age += dt;
                float raw = Mathf.Clamp01(f.Age / f.Duration);
                float sweep = Ease.OutCubic(raw);
                float yaw = f.BaseYaw + f.SweepAngle * sweep;
                float scale = Mathf.Lerp(f.StartScale, f.EndScale, sweep);
                f.View.rotation = Quaternion.Euler(0f, yaw, f.SweepAngle < 0f ? 12f : -12f);
                f.View.localScale = Vector3.one * scale;
                Color c = f.BaseColor;
                // Slash alpha falls linearly while yaw and scale ease out.
                c.a = Mathf.Lerp(0.92f, 0f, raw);
                _mpb.Clear();
                _mpb.SetColor(PropBaseColor, c);
                f.Rend.SetPropertyBlock(_mpb);
                if (f.Age >= f.Duration)
                {
                    f.View.gameObject.SetActive(false); _slashPool.Push(f.View); _slashes.RemoveAt(i);
                }
                else _slashes[i] = f;
            }

            // CHAIN ARCS — bolt snaps off, crackles, crawls a procedural sine zigzag,
            // re-jags once mid-flight, and forks a tiny dim branch off the arc.
            for (int i = _chains.Count - 1; i >= 0; i--)
            {
                var c = _chains[i];
                c.Age += dt;
                float raw = Mathf.Clamp01(c.Age / c.Duration);
                // The arc is re-jagged once, on the first frame between 45 and 85 percent of its
                // life (about 0.1 s into a 0.22 s arc). It uses a fixed offset of the stored seed,
                // so the new shape is still reproducible.
                if (!c.Rejagged && raw >= 0.45f && raw < 0.85f)
                {
                    c.Rejagged = true;
                    PopulateChainArcGeometry(c.Line, c.HaloLine, c.ForkLine, c.From, c.To,
                        c.Seed + 104729);
                }

                // Width shrinks with raw squared, down to 48 percent for ribbon arcs or 0.02 for
                // fallback lines. At raw 0.5, a 0.78 ribbon is 0.78 − 0.25·0.41 ≈ 0.68.
                float width = Mathf.Lerp(c.StartWidth, _chainIsCombatArcShader ? c.StartWidth * 0.48f : 0.02f, raw * raw);
                float fade = 1f - raw * raw;
                c.Line.widthMultiplier = width;
                Color brightMagenta = _activeTheme.IsVanilla
                    ? ArtBible.DoomCyan
                    : _activeTheme.Palette.DoomHighlight;
                Color bolt = Color.Lerp(c.BaseColor, brightMagenta, 0.35f);
                // Ribbon arcs keep line alpha at 1 and fade through the shader's Progress, which
                // is raw squared. Fallback lines fade by vertex alpha, 1 − raw².
                if (_chainIsCombatArcShader)
                {
                    Color sa = bolt; sa.a = 1f;
                    Color sb = c.BaseColor; sb.a = 1f;
                    c.Line.startColor = sa;
                    c.Line.endColor = sb;
                    _mpb.Clear();
                    _mpb.SetColor(VexShaderProps.BaseColor, c.BaseColor);
                    _mpb.SetColor(VexShaderProps.SecondaryColor, bolt);
                    if (!_activeTheme.IsVanilla)
                    {
                        _mpb.SetColor(VexShaderProps.InkColor, new Color(
                            _activeTheme.Palette.InkDark.r, _activeTheme.Palette.InkDark.g,
                            _activeTheme.Palette.InkDark.b, 0.86f));
                    }
                    _mpb.SetFloat(VexShaderProps.Progress, raw * raw);
                    _mpb.SetFloat(VexShaderProps.Alpha, 1f);
                    c.Line.SetPropertyBlock(_mpb);
                }
                else
                {
                    Color endCol = c.BaseColor;
                    endCol.a = fade;
                    Color startCol = Color.Lerp(bolt, Color.white, 0.38f);
                    startCol.a = fade;
                    c.Line.startColor = startCol;
                    c.Line.endColor = endCol;
                }

                if (c.HaloLine != null)
                {
                    c.HaloLine.widthMultiplier = width * 2.25f;
                    float hf = fade * 0.88f;
                    // The halo follows the same fade, at 88 percent strength.
                    c.HaloLine.startColor = new Color(VexInk.InkBlack.r, VexInk.InkBlack.g, VexInk.InkBlack.b, hf);
                    c.HaloLine.endColor = new Color(0.09f, 0.03f, 0.18f, hf * 0.88f);
                }

                if (c.ForkLine != null)
                {
                    c.ForkLine.widthMultiplier = width * 0.54f;
                    // The fallback fork fades faster and is gone by about 74 percent of the arc's
                    // life. Ribbon forks instead advance Progress at 1.35× speed, reusing the
                    // block just applied to the core.
                    float forkPulse = Mathf.Clamp01(1f - raw * 1.35f);
                    Color f0 = bolt;
                    f0.a = _chainIsCombatArcShader ? 1f : forkPulse;
                    c.ForkLine.startColor = f0;
                    c.ForkLine.endColor = new Color(c.BaseColor.r, c.BaseColor.g, c.BaseColor.b, 0f);
                    if (_chainIsCombatArcShader)
                    {
                        _mpb.SetFloat(VexShaderProps.Progress, Mathf.Clamp01(raw * 1.35f));
                        c.ForkLine.SetPropertyBlock(_mpb);
                    }
                }

                if (c.Age >= c.Duration)
                {
                    c.Line.gameObject.SetActive(false); _chainPool.Push(c.Line); _chains.RemoveAt(i);
                }
                else _chains[i] = c;
            }

            // DECALS — hold for most of life, then dissolve.
            for (int i = _decals.Count - 1; i >= 0; i--)
            {
                var d = _decals[i];
                d.Age += dt;
                float t = Mathf.Clamp01(d.Age / d.Duration);
                Color c = d.BaseColor;
                // Decal alpha is 0.88·(1 − t²): still 0.66 at half-life, then quickly gone.
                c.a = Mathf.Lerp(0.88f, 0f, t * t);
                _mpb.Clear();
                _mpb.SetColor(PropBaseColor, c);
                d.Rend.SetPropertyBlock(_mpb);
                if (d.Age >= d.Duration)
                {
                    d.View.gameObject.SetActive(false); _decalPool.Push(d.View); _decals.RemoveAt(i);
                }
                else _decals[i] = d;
            }

            // VOID GROUND FX — grow/fade; spinning crater keeps sucking the ground for the
            // whole life until the slow self-collapse.
            for (int i = _voids.Count - 1; i >= 0; i--)
            {
                var v = _voids[i];
                v.Age += dt;
                float t = Mathf.Clamp01(v.Age / v.Duration);
                // Expand into place (OutBack) so the void SNAPS open like a rune furnace,
                // instead of a timid linear grow.
                float grow = Ease.OutBack(Mathf.Clamp01(v.Age / Mathf.Max(0.05f, v.FadeIn + 0.12f)));
                float scale = Mathf.LerpUnclamped(v.StartScale, v.EndScale, grow);
                v.View.localScale = new Vector3(scale, scale, 1f);
                v.Yaw += v.Spin * dt;
                v.View.rotation = Quaternion.Euler(90f, v.Yaw, 0f);
                // Hold for most of life, then self-collapse — zones STAY long enough to
                // genuinely tell the player what area is dangerous (warning first).
                float alpha = v.FadeIn > 0f ? Mathf.Clamp01(v.Age / v.FadeIn) : 1f;
                alpha *= 1f - Mathf.Pow(Mathf.Clamp01((t - 0.55f) / 0.45f), 2f);
                // Colours are rewritten every frame, so theme changes reach live voids.
                ApplyVoidBlock(v.Rend, v.Edge, v.PeakAlpha * alpha, v.Crater);
                if (v.Age >= v.Duration)
                {
                    v.View.gameObject.SetActive(false); _voidPool.Push(v.View); _voids.RemoveAt(i);
                }
                else _voids[i] = v;
            }

            for (int i = _activeCurated.Count - 1; i >= 0; i--)
            {
                CuratedInstance inst = _activeCurated[i];
                inst.Age += dt;

                // Same zone envelope as in ApplySkinVfxTheme; the two must stay identical.
                if (inst.IsZone && inst.MeshRends != null)
                {
                    float fadeIn = Mathf.Clamp01(inst.Age / 0.12f);
                    float fadeOut = inst.StopEmitAt > 0f && inst.Age > inst.StopEmitAt
                        ? 1f - Mathf.Clamp01((inst.Age - inst.StopEmitAt) / Mathf.Max(0.05f, inst.RecycleAt - inst.StopEmitAt))
                        : 1f;
                    SetCuratedMeshAlpha(inst, fadeIn * fadeOut);
                }

                // Zones stop emitting once, at StopEmitAt, using StopEmitting so live particles
                // can finish during the remaining linger. One-shots have a StopEmitAt of -1 and
                // skip this.
                if (inst.StopEmitAt > 0f && !inst.StoppedEmitting && inst.Age >= inst.StopEmitAt)
                {
                    inst.StoppedEmitting = true;
                    if (inst.Systems != null)
                    {
                        for (int s = 0; s < inst.Systems.Length; s++)
                        {
                            inst.Systems[s].Stop(true, ParticleSystemStopBehavior.StopEmitting);
                        }
                    }
                }

                // RecycleCurated stops and clears the instance and pools it. The instance is a
                // class, so no write-back is needed.
                if (inst.Age >= inst.RecycleAt)
                {
                    RecycleCurated(inst);
                    _activeCurated.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Per-ring timing; the scales are quad diameters.
        /// </summary>
        private struct RingFx
        {
            public Transform View;
            public Renderer Rend;
            public Color BaseColor;
            public float Age;
            public float Duration;
            public float StartScale;
            public float EndScale;
        }

        /// <summary>
        /// Per-slash timing. BaseYaw is the pulled-back start yaw and SweepAngle the signed total
        /// turn.
        /// </summary>
        private struct SlashFx
        {
            public Transform View;
            public Renderer Rend;
            public Color BaseColor;
            public float Age;
            public float Duration;
            public float BaseYaw;
            public float SweepAngle;
            public float StartScale;
            public float EndScale;
        }

        /// <summary>
        /// Per-arc state. From, To and Seed let the single re-jag rebuild the geometry, and
        /// Rejagged ensures it runs only once.
        /// </summary>
        private struct ChainArcFx
        {
            public LineRenderer Line;
            public LineRenderer HaloLine;
            public LineRenderer ForkLine;
            public Color BaseColor;
            public Vector3 From;
            public Vector3 To;
            public int Seed;
            public bool Rejagged;
            public float Age;
            public float Duration;
            public float StartWidth;
        }

        /// <summary>
        /// Per-decal timing; alpha is derived from Age each frame.
        /// </summary>
        private struct DecalFx
        {
            public Transform View;
            public Renderer Rend;
            public Color BaseColor;
            public float Age;
            public float Duration;
        }

        /// <summary>
        /// Per-void state. Yaw accumulates Spin every frame, and StartScale and EndScale are
        /// diameters.
        /// </summary>
        private struct VoidFx
        {
            public Transform View;
            public Renderer Rend;
            public Color Edge;
            public float Age;
            public float Duration;
            public float FadeIn;
            public float StartScale;
            public float EndScale;
            public float Yaw;
            public float Spin;      // degrees / second — crater suction spin
            public float PeakAlpha;
            public float Y;         // resting ground height
            public bool Crater;     // persistent resting crater
        }

        /// <summary>
        /// A reference type, so Update and ApplySkinVfxTheme change the live entry directly. The
        /// same object moves between _activeCurated and its per-id pool.
        /// </summary>
        private class CuratedInstance
        {
            public CuratedVfxId Id;
            public GameObject Root;
            public GameObject SourcePrefab;
            public ParticleSystem[] Systems;
            public CuratedParticleColorCache ColorCache;
            public Vector3 PrefabBaseScale;
            public float Age;
            /// <summary>
            /// A StopEmitAt of -1 means one-shot. RecycleAt is the age at which the instance
            /// returns to its pool.
            /// </summary>
            public float StopEmitAt;
            public float RecycleAt;
            public bool StoppedEmitting;
            public Renderer[] MeshRends;
            public bool IsZone;
        }
    }
}

/*
 * Drives the on-screen presentation of one pooled enemy from its simulation agent. Bind prepares
 * the instance for a new agent, and Sync runs each frame to copy position, facing, squash and
 * stretch, status tint, shield, aura, gloom marker, contact shadow, ground fissure and slope lean
 * onto the model. Unbind and BeginBossDeathPlayback tear the overlays down again. CacheReferences
 * runs from Awake and again from every Bind, so its lookups are guarded and only fill references
 * that are still missing. Per-frame looks go through MaterialPropertyBlocks, with flags that
 * record when a block was set so it can be cleared back to null once, and the ribbon and sigil
 * assets are static caches shared by every instance.
 */
using MellaLix.Core;
using MellaLix.VFX;
using UnityEngine;
using UnityEngine.Rendering;

namespace MellaLix.Horde
{
    /// <summary>Visual presenter for an enemy, updated only when visible in FOW (or always for bosses).</summary>
    public class EnemyVisualView : MonoBehaviour
    {
        /// <summary>
        /// Filled in CacheReferences when left empty, preferring the first SkinnedMeshRenderer
        /// among the children and otherwise any child Renderer. It becomes the only body renderer
        /// when _bodyRenderers is empty.
        /// </summary>
        [SerializeField] private Renderer _mainRenderer;
        /// <summary>
        /// These receive the hit flash, the status rim tint and the distance-based shadow toggle.
        /// Their property blocks are cleared on bind, on unbind and when all statuses end.
        /// </summary>
        [SerializeField] private Renderer[] _bodyRenderers;
        [SerializeField] private EnemyAnimationDriver _animDriver;
        /// <summary>
        /// Optional overlay objects: every use checks them for null, and the contact shadow and
        /// fissure can also be found by child name in CacheReferences.
        /// </summary>
        [SerializeField] private GameObject _gloomMarker;
        [SerializeField] private GameObject _eliteAura;
        [SerializeField] private GameObject _shieldDome;
        [SerializeField] private GameObject _contactShadow;
        /// <summary>Ground void seal (ring + fissure) under the unit; fades out while burrowed.</summary>
        [SerializeField] private GameObject _baseFissure;

        /// <summary>
        /// Captured in Bind. UpdateSlopePosture reads it to decide whether this unit leans with the
        /// terrain.
        /// </summary>
        private EnemyArchetypeId _boundArchetype;
        /// <summary>
        /// Child named ModelVisual. Only this child is tilted for slope posture, so the root keeps
        /// the pure facing rotation set in Sync.
        /// </summary>
        private Transform _modelVisual;
        /// <summary>
        /// Rest rotation of ModelVisual, captured once. The slope lean is always composed on top of
        /// it, so repeated frames do not accumulate rotation.
        /// </summary>
        private Quaternion _modelVisualBaseRot = Quaternion.identity;
        private bool _modelVisualRotCached;
        /// <summary>
        /// Smoothed lean that UpdateSlopePosture eases toward its target. Bind and Unbind reset it
        /// to identity.
        /// </summary>
        private Quaternion _currentSlopeRot = Quaternion.identity;
        /// <summary>
        /// VisualScale times 1.22 for elites, set in Bind. Sync rebuilds the transform scale from
        /// it on every visible frame, and the disc overlays multiply their base diameters by it.
        /// </summary>
        private float _baseScale = 1f;
        /// <summary>Cached from the inspector instance — not <see cref="Vector3.one"/>, or shield LocalScaleOverrides break.</summary>
        private Vector3 _shieldBaseLocalScale = Vector3.one;

        /// <summary>
        /// Every renderer under this object, inactive ones included. Sync toggles all of them
        /// together when fog visibility changes, and EnsureAuraVolumeMounted refreshes the array
        /// after adding its ribbon child.
        /// </summary>
        private Renderer[] _allRenderers;
        private Renderer _shieldRenderer;
        private Vector3 _shieldBaseLocalPos;
        private bool _shieldTransformCached;
        private Renderer _eliteAuraRenderer;
        private bool _eliteAuraScaleCached;
        /// <summary>
        /// Fallback diameters for the aura, shadow and fissure discs. Each is replaced by the
        /// inspector x scale of its object when that scale is above 0.1.
        /// </summary>
        private float _eliteAuraBaseDiameter = 2.4f;
        private GameObject _auraVolume;
        private Renderer _auraVolumeRenderer;
        private Renderer _contactShadowRenderer;
        private bool _contactShadowScaleCached;
        private float _contactShadowBaseDiameter = 1.6f;
        private Renderer _baseFissureRenderer;
        private bool _baseFissureScaleCached;
        private float _baseFissureBaseDiameter = 7.4f;
        private Vector3 _gloomBaseLocalPos;
        private bool _gloomPosCached;
        private Renderer _gloomMarkerRenderer;
        private MaterialPropertyBlock _gloomMpb;
        /// <summary>
        /// Starts at -1, so the first visible gloom frame takes the apply path unless the active
        /// theme revision itself equals -1.
        /// </summary>
        private int _gloomAppliedThemeRevision = -1;
        private bool _gloomHasMpbOverride;
        /// <summary>
        /// Ramps between 0 (burrowed) and 1 (above ground). UpdateEnemyContactShadow writes it and
        /// UpdateBaseFissure reads it.
        /// </summary>
        private float _burrowVisibility = 1f;
        private MaterialPropertyBlock _baseFissureMpb;
        private bool _baseFissureHasMpb;
        private bool _hasMpbOverride;
        private bool _contactShadowHasMpb;
        /// <summary>
        /// Last visibility written to the renderers. Bind sets it to the opposite of the expected
        /// value so the first Sync always writes the enabled states.
        /// </summary>
        private bool _fowVisible = true;
        /// <summary>
        /// Shadow mode last applied to the body renderers, so the loop in Sync only runs when the
        /// mode changes.
        /// </summary>
        private bool _castingShadows = true;

        /// <summary>
        /// Shield animation state. The pulse jumps to 1 on a hit and decays. Dissolve runs from 0
        /// (fully formed) to 1 (gone). _lastShieldAmount lets Sync detect drops between frames.
        /// </summary>
        private float _shieldPulse;
        private float _shieldDissolve;
        private float _lastShieldAmount;
        private bool _shieldWasActive;
        private bool _shieldShattering;
        /// <summary>
        /// Direction toward the last attacker in the unit's local space, with w set to 1 once a hit
        /// has been recorded. It stays zero until then and is reset in Bind.
        /// </summary>
        private Vector4 _shieldHitDir;
        private bool _hasUnitAura;
        /// <summary>
        /// Aura style value passed to the aura shaders, chosen by ResolveAuraStyle as 0, 1 or 2.
        /// </summary>
        private float _auraStyle = 2f;
        private float _auraFade;
        private Color _auraPrimaryColor = Color.white;
        private Color _auraSecondaryColor = Color.white;
        /// <summary>
        /// Aura volume size in local units. Bind computes both and scales the ribbon child by them.
        /// </summary>
        private float _auraVolHeight = 1.4f;
        private float _auraVolRadius = 1f;
        private MaterialPropertyBlock _mpb;
        private MaterialPropertyBlock _shieldMpb;
        private MaterialPropertyBlock _auraMpb;
        private MaterialPropertyBlock _auraVolMpb;
        private MaterialPropertyBlock _contactShadowMpb;
        /// <summary>
        /// Shared by all instances and created lazily on first use. ResetStaticVfxCaches nulls
        /// them.
        /// </summary>
        private static Mesh s_sharedAuraRibbonMesh;
        private static Material s_sharedAuraRibbonMat;
        private static Mesh s_sharedGloomSigilMesh;

        /// <summary>
        /// Shader property IDs are resolved once per type instead of on every frame.
        /// </summary>
        private static readonly int PropHitFlash = Shader.PropertyToID("_HitFlash");
        private static readonly int PropRimColor = Shader.PropertyToID("_RimColor");
        private static readonly int PropRimStrength = Shader.PropertyToID("_RimStrength");
        private static readonly int PropEmission = Shader.PropertyToID("_EmissionColor");
        private static readonly int PropInteriorColor = Shader.PropertyToID("_InteriorColor");
        private static readonly int PropGroundHeight = Shader.PropertyToID("_GroundHeight");

        /// <summary>Domain reload / Play Mode exit clears static mesh caches.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void ResetStaticVfxCaches()
        {
            // With these nulled, the next EnsureAuraVolumeMounted or EnsureSculptedGloomSigilMesh
            // call loads or builds the assets again.
            s_sharedAuraRibbonMesh = null;
            s_sharedAuraRibbonMat = null;
            s_sharedGloomSigilMesh = null;
        }

        private void Awake()
        {
            // Caching at spawn means a later Bind only has to fill what Awake could not find.
            CacheReferences();
        }

        private void CacheReferences()
        {
            // Each block is created once and reused. The ??= keeps reruns from Bind from replacing
            // blocks that are already in use.
            _mpb ??= new MaterialPropertyBlock();
            _shieldMpb ??= new MaterialPropertyBlock();
            _auraMpb ??= new MaterialPropertyBlock();
            _auraVolMpb ??= new MaterialPropertyBlock();
            if (_animDriver == null) _animDriver = GetComponent<EnemyAnimationDriver>();

            if (_mainRenderer == null)
            {
                // The search includes inactive children. A skinned mesh is preferred over any
                // other renderer.
                _mainRenderer = GetComponentInChildren<SkinnedMeshRenderer>(true) ?? GetComponentInChildren<Renderer>(true);
            }

            // Collected only when empty, so a later Bind does not rescan. EnsureAuraVolumeMounted
            // is where the array is refreshed after the hierarchy grows.
            if (_allRenderers == null || _allRenderers.Length == 0)
            {
                _allRenderers = GetComponentsInChildren<Renderer>(true);
            }

            if (_bodyRenderers == null || _bodyRenderers.Length == 0)
            {
                // With no main renderer the array is empty rather than null, so later loops over
                // it do nothing.
                _bodyRenderers = _mainRenderer != null ? new[] { _mainRenderer } : System.Array.Empty<Renderer>();
            }

            // Unlike the guarded lookups around them, these two calls run on every CacheReferences
            // call, including each Bind.
            RiftToonInking.ApplyToCharacterHierarchy(gameObject, _bodyRenderers);
            GlbGeometricNormalBuilder.ApplyToHierarchyIfEnabled(gameObject);

            if (_shieldDome != null)
            {
                if (_shieldRenderer == null) _shieldRenderer = _shieldDome.GetComponent<Renderer>();
                // The base transform is read only once, before ApplyAnatomicalShieldProportions
                // can overwrite it, so a later rebind to another archetype can restore it.
                if (!_shieldTransformCached)
                {
                    _shieldBaseLocalPos = _shieldDome.transform.localPosition;
                    _shieldBaseLocalScale = _shieldDome.transform.localScale;
                    _shieldTransformCached = true;
                }
            }

            if (_eliteAura != null)
            {
                if (_eliteAuraRenderer == null) _eliteAuraRenderer = _eliteAura.GetComponent<Renderer>();
                if (!_eliteAuraScaleCached)
                {
                    float lx = _eliteAura.transform.localScale.x;
                    // Scales at or below 0.1 are treated as unusable, and the field default of 2.4
                    // stays.
                    if (lx > 0.1f) _eliteAuraBaseDiameter = lx;
                    _eliteAuraScaleCached = true;
                }
            }

            if (_gloomMarker != null)
            {
                if (_gloomMarkerRenderer == null) _gloomMarkerRenderer = _gloomMarker.GetComponent<Renderer>();
                if (!_gloomPosCached)
                {
                    _gloomBaseLocalPos = _gloomMarker.transform.localPosition;
                    _gloomPosCached = true;
                }

                // Replace any non-sigil seal mesh with the shared gloom sigil mesh.
                EnsureSculptedGloomSigilMesh();
            }

            if (_contactShadow == null)
            {
                // Looked up by child name only when the inspector field is empty. If no such child
                // exists, every later shadow update returns early on the null check.
                Transform found = transform.Find("ContactShadowDisc");
                if (found != null) _contactShadow = found.gameObject;
            }
            if (_contactShadow != null)
            {
                if (_contactShadowRenderer == null) _contactShadowRenderer = _contactShadow.GetComponent<Renderer>();
                if (!_contactShadowScaleCached)
                {
                    float lx = _contactShadow.transform.localScale.x;
                    if (lx > 0.1f) _contactShadowBaseDiameter = lx;
                    _contactShadowScaleCached = true;
                }
            }

            if (_baseFissure == null)
            {
                Transform found = transform.Find("BaronVoidFissure");
                if (found != null) _baseFissure = found.gameObject;
            }
            if (_baseFissure != null)
            {
                if (_baseFissureRenderer == null) _baseFissureRenderer = _baseFissure.GetComponent<Renderer>();
                if (!_baseFissureScaleCached)
                {
                    float lx = _baseFissure.transform.localScale.x;
                    if (lx > 0.1f) _baseFissureBaseDiameter = lx;
                    _baseFissureScaleCached = true;
                }
            }

            if (_modelVisual == null)
            {
                // Found only once, and the rest rotation is cached at the same moment. Later
                // changes to the child's rotation are not picked up.
                _modelVisual = transform.Find("ModelVisual");
                if (_modelVisual != null && !_modelVisualRotCached)
                {
                    _modelVisualBaseRot = _modelVisual.localRotation;
                    _modelVisualRotCached = true;
                }
            }
        }

        /// <summary>
        /// Ensures the gloom marker uses the shared sigil mesh (Resources asset, or a procedural fallback)
        /// unless it already carries a gloom sigil mesh.
        /// </summary>
        private void EnsureSculptedGloomSigilMesh()
        {
            if (_gloomMarker == null) return;
            MeshFilter mf = _gloomMarker.GetComponent<MeshFilter>();
            if (mf == null) return;
            // Case-insensitive name match: a mesh already named like a gloom sigil is left in
            // place, and any other mesh is replaced.
            if (mf.sharedMesh != null
                && mf.sharedMesh.name.IndexOf("GloomSigil", System.StringComparison.OrdinalIgnoreCase) >= 0)
            {
                return;
            }

            if (s_sharedGloomSigilMesh == null)
            {
                // Tries the Resources asset first and otherwise builds a procedural mesh. The
                // result goes into the static field, so all gloom markers share one mesh.
                s_sharedGloomSigilMesh = UnityEngine.Resources.Load<Mesh>("VFX/Mesh_GloomSigil")
                    ?? VexVfxFactory.BuildGloomSigilMesh(0.44f, 1.24f, "ProcGloomSigil");
            }

            if (s_sharedGloomSigilMesh != null)
            {
                mf.sharedMesh = s_sharedGloomSigilMesh;
            }
        }

        private void EnsureAuraVolumeMounted()
        {
            // Mounts at most once per instance. An existing child with this name is reused instead
            // of adding a second one.
            if (_auraVolume != null) return;
            var existing = transform.Find("EnemyAuraVolume");
            if (existing != null) { _auraVolume = existing.gameObject; _auraVolumeRenderer = _auraVolume.GetComponent<Renderer>(); return; }
            if (s_sharedAuraRibbonMat == null)
            {
                // The material comes from Resources, or else a new material on the ribbon shader.
                // If neither exists the method returns and no aura volume is made, so only the
                // decal aura remains.
                s_sharedAuraRibbonMat = UnityEngine.Resources.Load<Material>("VFX/Mat_AuraVolumetricRibbon");
                if (s_sharedAuraRibbonMat == null)
                {
                    var sh = Shader.Find("MellaLix/AuraVolumetricRibbon");
                    if (sh != null) s_sharedAuraRibbonMat = new Material(sh) { name = "Mat_AuraVolumetricRibbon_Fallback" };
                }
            }
            if (s_sharedAuraRibbonMat == null) return;
            // Like the material, the mesh prefers the Resources asset and falls back to a
            // procedural ribbon. It is stored statically and shared by every instance.
            if (s_sharedAuraRibbonMesh == null) s_sharedAuraRibbonMesh = UnityEngine.Resources.Load<Mesh>("VFX/Mesh_AuraVolumetricRibbon") ?? VexVfxFactory.BuildAuraRibbonMesh(0.88f, 1.06f, 1.35f, 16, 2, "ProcAuraVolumetricRibbon");
            _auraVolume = new GameObject("EnemyAuraVolume");
            _auraVolume.transform.SetParent(transform, false);
            // The ribbon sits 0.04 above the root, and Bind reapplies this same pose each time it
            // sizes the volume.
            _auraVolume.transform.localPosition = new Vector3(0f, 0.04f, 0f);
            _auraVolume.transform.localRotation = Quaternion.identity;
            _auraVolume.AddComponent<MeshFilter>().sharedMesh = s_sharedAuraRibbonMesh;
            var mr = _auraVolume.AddComponent<MeshRenderer>();
            mr.sharedMaterial = s_sharedAuraRibbonMat;
            // The ribbon casts no shadows and ignores light and reflection probes.
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false; mr.lightProbeUsage = LightProbeUsage.Off; mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _auraVolumeRenderer = mr;
            // Created inactive. UpdateEnemyUnitAura activates it once the fade rises above its
            // threshold.
            _auraVolume.SetActive(false);
            // Rescanned so that the fog-of-war toggle in Sync also covers the new ribbon renderer.
            _allRenderers = GetComponentsInChildren<Renderer>(true);
        }

        /// <summary>
        /// Gives two shield looks: 2 for the six listed archetypes and 1 for all others.
        /// ApplyShieldMpb compares the value against 1.5 to pick its colour overrides.
        /// </summary>
        private static float ResolveShieldStyle(EnemyArchetypeId arch)
        {
            switch (arch)
            {
                case EnemyArchetypeId.Reliquary: return 2.0f;
                case EnemyArchetypeId.Husk: return 2.0f;
                case EnemyArchetypeId.Salamandra: return 2.0f;
                case EnemyArchetypeId.OrderKnight: return 2.0f;
                case EnemyArchetypeId.CurseAngel: return 2.0f;
                case EnemyArchetypeId.ShadowRunner: return 2.0f;
                default: return 1.0f;
            }
        }

        private static float ResolveAuraStyle(EnemySimAgent agent)
        {
            // Checked in order. Salamandra and ExecutionerPatriarch get style 1 even when boss
            // tier, other bosses plus OrderKnight and CurseAngel get 0, and the rest get 2.
            if (agent.Def.Id == EnemyArchetypeId.Salamandra || agent.Def.Id == EnemyArchetypeId.ExecutionerPatriarch) return 1.0f;
            if (agent.Def.IsBossTier || agent.Def.Id == EnemyArchetypeId.OrderKnight || agent.Def.Id == EnemyArchetypeId.CurseAngel) return 0.0f;
            return 2.0f;
        }

        private void ApplyAnatomicalShieldProportions(EnemySimAgent agent)
        {
            // Needs the cached base transform; without it the dome is left as it is.
            if (_shieldDome == null || !_shieldTransformCached) return;

            if (agent.Def.Id == EnemyArchetypeId.Reliquary)
            {
                // Form-fitting void chassis around shoulders / visible torso — not a skybox canopy.
                _shieldDome.transform.localPosition = new Vector3(0f, 2.68f, 0.12f);
                _shieldDome.transform.localScale = new Vector3(4.55f, 5.70f, 4.55f);
                return;
            }

            // Restoring the cached base keeps a pooled view that last showed a Reliquary from
            // keeping the enlarged dome for its next agent.
            _shieldDome.transform.localPosition = _shieldBaseLocalPos;
            _shieldDome.transform.localScale = _shieldBaseLocalScale;
        }

        public void Bind(EnemySimAgent agent, float groundY = 0f, bool visibleInFow = true, ArenaMapData mapData = null)
        {
            // Guarded lookups only fill references that are still missing, so calling this on
            // every bind leaves cached values alone.
            CacheReferences();
            _boundArchetype = agent.Def.Id;

            // Example: VisualScale 1.5 with any elite modifier gives 1.5 × 1.22 = 1.83, and
            // without an elite modifier it stays 1.5.
            _baseScale = agent.Def.VisualScale * (agent.Elite != EliteModifier.None ? 1.22f : 1f);
            transform.localScale = Vector3.one * _baseScale;
            // Simulation positions are 2D, with their y mapped to world z.
            transform.position = new Vector3(agent.Position.x, groundY, agent.Position.y);

            _shieldPulse = 0f;
            // A shield present at bind starts partly dissolved at 0.65 so Sync can ease it in.
            // Without a shield, dissolve starts at 1 (gone).
            _shieldDissolve = agent.Shield > 1f ? 0.65f : 1f;
            _lastShieldAmount = agent.Shield;
            // Seeding this as active means Sync does not replay its fresh-shield intro for a
            // shield that already exists at bind.
            _shieldWasActive = agent.Shield > 1f && !agent.IsBurrowed;
            _shieldShattering = false;
            _shieldHitDir = Vector4.zero;

            // Burrow visibility starts at its end value, so a unit bound while underground shows
            // no fading contact shadow or fissure.
            _burrowVisibility = agent.IsBurrowed ? 0f : 1f;
            // Clear inherited Humanoid slope from pooled instances.
            _currentSlopeRot = Quaternion.identity;
            if (_modelVisual != null && _modelVisualRotCached) _modelVisual.localRotation = _modelVisualBaseRot;
            // Clears what the previous agent left on this pooled instance: the body tint and the
            // shadow disc and fissure blocks and poses.
            ClearBodyMpb();
            ResetContactShadowPoolState();
            ResetBaseFissurePoolState();

            EnemyThemeColors colors = EnemyVfxThemePalette.Get(agent.Def.Theme);

            // Only elites and boss-tier enemies get an aura. Its starting fade of 0.15 lets
            // UpdateEnemyUnitAura ramp it up instead of popping it in.
            _hasUnitAura = agent.Elite != EliteModifier.None || agent.Def.IsBossTier;
            _auraFade = _hasUnitAura && !agent.IsBurrowed ? 0.15f : 0f;
            _auraStyle = ResolveAuraStyle(agent);
            if (_hasUnitAura)
            {
                // Fire colours for these two archetypes take precedence over both boss theme
                // colours and elite colours.
                if (agent.Def.Id == EnemyArchetypeId.Salamandra || agent.Def.Id == EnemyArchetypeId.ExecutionerPatriarch)
                {
                    _auraPrimaryColor = new Color(0.96f, 0.34f, 0.10f, 1f);
                    _auraSecondaryColor = new Color(1.0f, 0.78f, 0.24f, 1f);
                }
                else if (agent.Def.IsBossTier)
                {
                    _auraPrimaryColor = colors.Rim;
                    _auraSecondaryColor = colors.Secondary;
                }
                else
                {
                    // Colours are set per elite modifier. Any modifier not listed falls through to
                    // the gold default.
                    switch (agent.Elite)
                    {
                        case EliteModifier.Veteran:
                            _auraPrimaryColor = ArtBible.DoomCyan;
                            _auraSecondaryColor = new Color(0.62f, 0.96f, 1f, 1f);
                            break;
                        case EliteModifier.Shielded:
                            _auraPrimaryColor = ArtBible.ShieldCyan;
                            _auraSecondaryColor = new Color(0.96f, 0.76f, 0.28f, 1f);
                            break;
                        case EliteModifier.Vampiric:
                            _auraPrimaryColor = ArtBible.TelegraphOrange;
                            _auraSecondaryColor = new Color(1f, 0.36f, 0.22f, 1f);
                            break;
                        default:
                            _auraPrimaryColor = ArtBible.UiGoldTrim;
                            _auraSecondaryColor = new Color(1f, 0.88f, 0.45f, 1f);
                            break;
                    }
                }

                if (agent.Def.Id == EnemyArchetypeId.Reliquary)
                {
                    _auraVolRadius = 2.05f;
                    _auraVolHeight = 2.35f;
                }
                else if (agent.Def.Id == EnemyArchetypeId.Salamandra)
                {
                    _auraVolRadius = 2.25f;
                    _auraVolHeight = 2.05f;
                }
                else
                {
                    // Example: Radius 1.0 gives 1.08, and TargetVisualHeight 3.0 gives 1.68. Both
                    // results are clamped to at most 2.2, with lower limits of 0.78 and 0.95.
                    _auraVolRadius = Mathf.Clamp(agent.Def.Radius * 1.08f, 0.78f, 2.2f);
                    _auraVolHeight = Mathf.Clamp(agent.Def.TargetVisualHeight * 0.56f, 0.95f, 2.2f);
                }

                EnsureAuraVolumeMounted();
                if (_auraVolume != null)
                {
                    _auraVolume.transform.localPosition = new Vector3(0f, 0.04f, 0f);
                    _auraVolume.transform.localRotation = Quaternion.identity;
                    // Height is divided by 1.35, the same value passed as an argument when the
                    // procedural ribbon mesh is built.
                    _auraVolume.transform.localScale = new Vector3(_auraVolRadius, _auraVolHeight / 1.35f, _auraVolRadius);
                }
            }
            else
            {
                // Without an aura both parts are hidden at once, so a pooled instance does not
                // keep showing the previous agent's aura.
                if (_eliteAura != null) _eliteAura.SetActive(false);
                if (_auraVolume != null) _auraVolume.SetActive(false);
            }

            if (_shieldDome != null)
            {
                ApplyAnatomicalShieldProportions(agent);
                // Shown at once only when the agent has more than 1 shield and is not burrowed. It
                // uses pulse 0 and the dissolve chosen above.
                bool shieldActive = _shieldWasActive;
                _shieldDome.SetActive(shieldActive);
                if (shieldActive && _shieldRenderer != null)
                {
                    ApplyShieldMpb(agent, colors, groundY, 0f, _shieldDissolve);
                }
            }

            if (_gloomMarker != null)
            {
                // Gloom is always hidden on bind. Sync shows it whenever GloomRemaining is
                // positive.
                _gloomMarker.SetActive(false);
            }

            gameObject.SetActive(true);
            _animDriver?.ResetForPool();
            // Bind passes no distance to Sync, so its shouldBeVisible equals visibleInFow. This
            // inverted value therefore forces the renderer loop to run once.
            _fowVisible = !visibleInFow;
            // Ending Bind with a Sync makes the view correct on the frame it appears.
            Sync(agent, groundY, visibleInFow, 0f, mapData);
        }

        public void NotifyActionStarted(EnemyAttackKind kind)
        {
            // Only attack kinds other than melee strikes and boss charges trigger the spell
            // animation, passing 0.45 to the driver.
            if (kind != EnemyAttackKind.MeleeStrike && kind != EnemyAttackKind.BossCharge)
            {
                _animDriver?.PlaySpellTrigger(0.45f);
            }
        }

        public void Sync(EnemySimAgent agent, float groundY = 0f, bool visibleInFow = true, float distToPlayerSqr = 0f, ArenaMapData mapData = null)
        {
            // 2116 is 46 squared, so non-boss enemies farther than 46 units count as hidden even
            // inside fog-of-war view. Bosses ignore distance entirely.
            bool shouldBeVisible = visibleInFow && (distToPlayerSqr <= 2116f || agent.Def.IsBossTier);
            if (_fowVisible != shouldBeVisible)
            {
                _fowVisible = shouldBeVisible;
                // Renderers are only touched when visibility changes, not on every frame.
                if (_allRenderers != null)
                {
                    for (int i = 0; i < _allRenderers.Length; i++)
                    {
                        if (_allRenderers[i] != null)
                        {
                            _allRenderers[i].enabled = shouldBeVisible;
                        }
                    }
                }
            }

            float burrowOffset = 0f;
            if (agent.IsBurrowed)
            {
                // Sinks the model below ground by a share of its visual height. For height 2.0
                // that is -2.2 for subsurface trackers and -1.44 for other burrowers.
                burrowOffset = -agent.Def.TargetVisualHeight * (agent.Def.Steering == EnemySteeringStyle.BurrowTrackSubsurface ? 1.1f : 0.72f);
            }
            else if (agent.ActionState == EnemyActionState.Leaping)
            {
                // An arc that peaks 3.4 units above ground at LeapProgress 0.5 and returns to 0 at
                // both ends.
                burrowOffset = Mathf.Sin(agent.LeapProgress * Mathf.PI) * 3.4f;
            }

            Vector3 targetWorldPos = new Vector3(agent.Position.x, groundY + burrowOffset, agent.Position.y);
            if (shouldBeVisible && agent.StunRemaining > 0f)
            {
                // Stun shake: x jitters by up to 0.14 at 48 radians per second. The agent Id
                // offsets the phase so stunned groups do not move in step.
                targetWorldPos.x += Mathf.Sin(Time.time * 48f + agent.Id) * 0.14f;
            }
            transform.position = targetWorldPos;

            // LOD tiers: 2 when hidden, 0 for bosses or units within 34 units (1156 is 34
            // squared), and 1 otherwise.
            int lodTargetTier = !shouldBeVisible ? 2 : (agent.Def.IsBossTier || distToPlayerSqr <= 1156f ? 0 : 1);
            _animDriver?.SetLodTier(lodTargetTier, agent.Id);

            // Hidden units still move and update their LOD, but they skip animation state,
            // rotation, scale, shield, aura, gloom and tint. Here only the overlays are switched
            // off.
            if (!shouldBeVisible)
            {
                if (_contactShadow != null && _contactShadow.activeSelf) _contactShadow.SetActive(false);
                if (_baseFissure != null && _baseFissure.activeSelf) _baseFissure.SetActive(false);
                if (_eliteAura != null && _eliteAura.activeSelf) _eliteAura.SetActive(false);
                if (_auraVolume != null && _auraVolume.activeSelf) _auraVolume.SetActive(false);
                return;
            }

            _animDriver?.SyncState(agent);

            // Body shadows are cast only by bosses or by units within 24 units (576 is 24
            // squared).
            bool shouldCastBodyShadow = agent.Def.IsBossTier || distToPlayerSqr <= 576f;
            if (shouldCastBodyShadow != _castingShadows && _bodyRenderers != null)
            {
                _castingShadows = shouldCastBodyShadow;
                ShadowCastingMode shadowMode = shouldCastBodyShadow
                    ? ShadowCastingMode.On
                    : ShadowCastingMode.Off;
                for (int i = 0; i < _bodyRenderers.Length; i++)
                {
                    if (_bodyRenderers[i] != null) _bodyRenderers[i].shadowCastingMode = shadowMode;
                }
            }

            // Near-zero facing keeps the previous rotation instead of building a LookRotation from
            // a zero vector.
            if (agent.Facing.sqrMagnitude > 0.001f)
            {
                Quaternion targetRot = Quaternion.LookRotation(new Vector3(agent.Facing.x, 0f, agent.Facing.y), Vector3.up);
                if (agent.WindupRemaining > 0f && !agent.IsBurrowed)
                {
                    // During a windup the body is turned by -10 degrees about its local x axis.
                    targetRot *= Quaternion.Euler(-10f, 0f, 0f);
                }

                transform.rotation = targetRot;
            }

            Vector3 currentScale = Vector3.one * _baseScale;
            if (agent.HitFlashRemaining > 0f)
            {
                // snap is 1 at a fresh 0.11-second flash and falls to 0. For example, 0.055
                // seconds left gives 0.5, so x and z become 1.09 and y 0.9 of base scale.
                float snap = Mathf.Clamp01(agent.HitFlashRemaining / 0.11f);
                currentScale = new Vector3(
                    _baseScale * Mathf.Lerp(1f, 1.18f, snap),
                    _baseScale * Mathf.Lerp(1f, 0.8f, snap),
                    _baseScale * Mathf.Lerp(1f, 1.18f, snap));

                if (agent.Shield > 1f)
                {
                    // Any hit on a unit with more than 1 shield also flashes the shield.
                    _shieldPulse = 1.0f;
                }
            }
            else if (agent.WindupRemaining > 0f && !agent.IsBurrowed)
            {
                // pulse ranges from 1 to 1.09, and y stretches 1.15 times as much, up to about
                // 1.10 at the peak.
                float pulse = 1f + (0.09f * Mathf.Abs(Mathf.Sin(Time.time * 14f)));
                currentScale = new Vector3(
                    _baseScale * pulse,
                    _baseScale * (1f + ((pulse - 1f) * 1.15f)),
                    _baseScale * pulse);
            }

            transform.localScale = currentScale;

            // Order matters here. The contact shadow updates _burrowVisibility, which the fissure
            // reads next, and the slope lean reads the root rotation set above.
            UpdateEnemyContactShadow(targetWorldPos, groundY, agent.IsBurrowed, mapData);
            UpdateBaseFissure(targetWorldPos, groundY, agent.IsBurrowed, mapData);
            UpdateSlopePosture(
                targetWorldPos,
                agent.IsBurrowed || agent.ActionState == EnemyActionState.Leaping,
                mapData);

            if (_gloomMarker != null)
            {
                // The marker shows while gloom time remains, except while the unit is burrowed.
                bool isGloomVisible = agent.GloomRemaining > 0f && !agent.IsBurrowed;
                if (_gloomMarker.activeSelf != isGloomVisible)
                {
                    _gloomMarker.SetActive(isGloomVisible);
                }

                if (isGloomVisible)
                {
                    if (_gloomMarkerRenderer != null)
                    {
                        SkinVfxThemeSnapshot gs = SkinVfxThemeRuntime.ActiveVexTheme;
                        // Theme colours are rebuilt only when the theme revision changes, not on
                        // every frame. A vanilla theme drops any override so the material's own
                        // colours show.
                        if (_gloomAppliedThemeRevision != gs.Revision)
                        {
                            _gloomAppliedThemeRevision = gs.Revision;
                            if (gs.IsVanilla)
                            {
                                if (_gloomHasMpbOverride)
                                {
                                    _gloomMarkerRenderer.SetPropertyBlock(null);
                                    _gloomHasMpbOverride = false;
                                }
                            }
                            else
                            {
                                if (_gloomMpb == null)
                                {
                                    _gloomMpb = new MaterialPropertyBlock();
                                }

                                Color gl = gs.Palette.GloomSigilColor;
                                Color ink = gs.Palette.InkCore;
                                _gloomMpb.Clear();
                                _gloomMpb.SetColor(VexShaderProps.CoreColor, new Color(ink.r, ink.g, ink.b, 0.94f));
                                _gloomMpb.SetColor(VexShaderProps.RimColor, gl);
                                _gloomMpb.SetColor(VexShaderProps.SecondaryColor, gs.Palette.DoomHighlight);
                                _gloomMpb.SetColor(VexShaderProps.BaseColor, gl);
                                _gloomMpb.SetColor(PropEmission, gl * 1.45f);
                                _gloomMarkerRenderer.SetPropertyBlock(_gloomMpb);
                                _gloomHasMpbOverride = true;
                            }
                        }
                    }
                    // The marker scale pulses between 0.44 and 0.56, bobs by 0.08 around the
                    // cached position and spins 135 degrees per second. Each motion is
                    // phase-offset by the agent Id.
                    float scalePulse = 0.5f + (0.06f * Mathf.Sin(Time.time * 7.5f + agent.Id));
                    _gloomMarker.transform.localScale = Vector3.one * scalePulse;
                    if (_gloomPosCached)
                    {
                        float floatOffset = Mathf.Sin(Time.time * 4.2f + (agent.Id * 1.3f)) * 0.08f;
                        _gloomMarker.transform.localPosition = _gloomBaseLocalPos + new Vector3(0f, floatOffset, 0f);
                    }
                    _gloomMarker.transform.localRotation = Quaternion.Euler(0f, (Time.time * 135f) + (agent.Id * 37f), 0f);
                }
            }

            UpdateEnemyUnitAura(targetWorldPos, groundY, agent.IsBurrowed, mapData);

            if (_shieldDome != null)
            {
                float dt = Time.deltaTime;
                // The shield counts as up only above 1 point and while the unit is above ground.
                bool shieldUp = agent.Shield > 1f && !agent.IsBurrowed;

                if (shieldUp)
                {
                    // Fresh shield — projection-born, not popped on instantly.
                    if (!_shieldWasActive)
                    {
                        // A fresh shield starts at dissolve 0.78 and pulse 0.55. At 5.2 per second
                        // the dissolve reaches 0 in about 0.15 seconds.
                        _shieldDissolve = 0.78f;
                        _shieldPulse = 0.55f;
                        _shieldShattering = false;
                    }

                    // A hit means either a drop of more than 0.5 since the last frame or an active
                    // hit flash.
                    if (agent.Shield < _lastShieldAmount - 0.5f || agent.HitFlashRemaining > 0f)
                    {
                        _shieldPulse = 1.0f;
                        // The last hit direction is negated so it points back toward the attacker.
                        // With no recorded direction it falls back to +y in simulation space.
                        Vector2 towardAttacker = agent.LastHitDir.sqrMagnitude > 0.001f
                            ? -agent.LastHitDir.normalized
                            : Vector2.up;
                        Vector3 world = new Vector3(towardAttacker.x, 0.35f, towardAttacker.y).normalized;
                        // Converted into the unit's local space so the impact spot turns with the
                        // body. A w of 1 marks that a hit exists.
                        Vector3 localInc = Quaternion.Inverse(transform.rotation) * world;
                        _shieldHitDir = new Vector4(localInc.x, localInc.y, localInc.z, 1f);
                    }

                    _shieldWasActive = true;
                    // With dt at 0, as when time is paused, the dissolve snaps to fully formed and
                    // the pulse holds its value.
                    _shieldDissolve = dt > 0f ? Mathf.MoveTowards(_shieldDissolve, 0f, dt * 5.2f) : 0f;
                    _shieldPulse = dt > 0f ? Mathf.MoveTowards(_shieldPulse, 0f, dt * 4.5f) : _shieldPulse;

                    if (!_shieldDome.activeSelf) _shieldDome.SetActive(true);
                    if (_shieldRenderer != null)
                    {
                        ApplyShieldMpb(agent, EnemyVfxThemePalette.Get(agent.Def.Theme), groundY, _shieldPulse, _shieldDissolve);
                    }
                }
                else
                {
                    // Enemy shield pool rolled over / burrow — if it was up a moment ago, shatter it visibly.
                    if (_shieldWasActive && !agent.IsBurrowed)
                    {
                        // The shatter starts from a dissolve of at least 0.08 with a full pulse,
                        // so even a fully formed shield visibly breaks.
                        _shieldWasActive = false;
                        _shieldShattering = true;
                        _shieldDissolve = Mathf.Max(_shieldDissolve, 0.08f);
                        _shieldPulse = 1f;
                    }
                    else if (agent.IsBurrowed)
                    {
                        // Burrowed: drop the shell quietly.
                        _shieldWasActive = false;
                        _shieldShattering = false;
                    }

                    if (_shieldShattering)
                    {
                        // Example: from 0.08 at 3.6 per second the dissolve reaches 0.99 in about
                        // 0.25 seconds, and then the dome is hidden.
                        _shieldDissolve = dt > 0f ? Mathf.MoveTowards(_shieldDissolve, 1f, dt * 3.6f) : 1f;
                        _shieldPulse = dt > 0f ? Mathf.MoveTowards(_shieldPulse, 0f, dt * 3.0f) : 0f;

                        if (_shieldDissolve >= 0.99f)
                        {
                            _shieldShattering = false;
                            if (_shieldDome.activeSelf) _shieldDome.SetActive(false);
                        }
                        else
                        {
                            if (!_shieldDome.activeSelf) _shieldDome.SetActive(true);
                            if (_shieldRenderer != null)
                            {
                                ApplyShieldMpb(agent, EnemyVfxThemePalette.Get(agent.Def.Theme), groundY, _shieldPulse, _shieldDissolve);
                            }
                        }
                    }
                    else if (_shieldDome.activeSelf)
                    {
                        _shieldDome.SetActive(false);
                    }
                }

                // Stored after the shield logic so the next frame's drop test compares against
                // this frame's amount.
                _lastShieldAmount = agent.Shield;
            }

            // The tint block is written while any listed status is active or while the unit is
            // elite, so elites keep a faint rim at all times.
            if (((agent.HitFlashRemaining > 0f) || (agent.StunRemaining > 0f) || (agent.FearRemaining > 0f) || agent.WindupRemaining > 0f || agent.Elite != EliteModifier.None)
                && _bodyRenderers != null && _bodyRenderers.Length > 0)
            {
                EnemyThemeColors colors = EnemyVfxThemePalette.Get(agent.Def.Theme);
                // Cleared each time so properties from an earlier status branch do not linger.
                _mpb.Clear();
                _mpb.SetFloat(PropHitFlash, agent.HitFlashRemaining > 0f ? 1f : 0f);

                // Priority when statuses overlap: stun first, then fear, then windup, then the
                // elite-only rim.
                if (agent.StunRemaining > 0f)
                {
                    _mpb.SetColor(PropRimColor, ArtBible.UiGoldTrim);
                    _mpb.SetFloat(PropRimStrength, 1.45f);
                    _mpb.SetColor(PropEmission, ArtBible.UiGoldTrim * 0.35f);
                }
                else if (agent.FearRemaining > 0f)
                {
                    SkinVfxThemeSnapshot fs = SkinVfxThemeRuntime.ActiveVexTheme;
                    // Fear colours follow the active skin theme unless that theme is vanilla.
                    Color fearRim = fs.IsVanilla ? ArtBible.DoomCyan : fs.Palette.FearColor;
                    Color fearEm = fs.IsVanilla ? ArtBible.ShadowPurple * 0.5f : fs.Palette.PrimaryMagic * 0.5f;
                    _mpb.SetColor(PropRimColor, fearRim);
                    _mpb.SetFloat(PropRimStrength, 1.3f);
                    _mpb.SetColor(PropEmission, fearEm);
                }
                else if (agent.WindupRemaining > 0f)
                {
                    _mpb.SetColor(PropRimColor, colors.Rim);
                    _mpb.SetFloat(PropRimStrength, 1.15f);
                    _mpb.SetColor(PropEmission, colors.Rim * 0.36f);
                }
                else
                {
                    _mpb.SetColor(PropRimColor, colors.Rim);
                    _mpb.SetFloat(PropRimStrength, 0.55f);
                    _mpb.SetColor(PropEmission, Color.black);
                }

                for (int i = 0; i < _bodyRenderers.Length; i++)
                {
                    if (_bodyRenderers[i] != null)
                    {
                        _bodyRenderers[i].SetPropertyBlock(_mpb);
                    }
                }

                // This flag lets the else branch clear the block just once after every status has
                // ended.
                _hasMpbOverride = true;
            }
            else if (_hasMpbOverride)
            {
                ClearBodyMpb();
            }
        }

        private void ApplyShieldMpb(EnemySimAgent agent, EnemyThemeColors palette, float groundY, float pulse, float dissolve)
        {
            float style = ResolveShieldStyle(agent.Def.Id);
            Color rim = palette.Rim;
            Color sec = palette.Secondary;
            // The ground colour is mixed from the palette before any archetype override below, so
            // it always follows the theme.
            Color ground = Color.Lerp(rim, sec, 0.45f);
            Color edge = Color.Lerp(sec, Color.white, 0.25f);

            // Reliquary and Husk (style 2) and Warden and Tormentor (style 1) get fixed colours.
            // Every other archetype keeps the theme palette.
            if (style > 1.5f)
            {
                if (agent.Def.Id == EnemyArchetypeId.Reliquary || agent.Def.Id == EnemyArchetypeId.Husk)
                {
                    rim = new Color(0.66f, 0.2f, 1f, 1f);
                    sec = new Color(0.95f, 0.28f, 0.78f, 1f);
                    edge = new Color(0.98f, 0.46f, 0.92f, 1f);
                }
            }
            else
            {
                if (agent.Def.Id == EnemyArchetypeId.Warden || agent.Def.Id == EnemyArchetypeId.Tormentor)
                {
                    rim = new Color(0.1f, 0.84f, 1f, 1f);
                    sec = new Color(0.98f, 0.76f, 0.24f, 1f);
                    edge = new Color(0.32f, 0.96f, 1f, 1f);
                }
            }

            _shieldMpb.Clear();
            _shieldMpb.SetFloat(VexShaderProps.ShieldStyle, style);
            _shieldMpb.SetColor(VexShaderProps.RimColor, rim);
            _shieldMpb.SetColor(VexShaderProps.SecondaryColor, sec);
            _shieldMpb.SetColor(VexShaderProps.GroundColor, ground);
            // The interior uses the theme core colour at an alpha of 0.04.
            _shieldMpb.SetColor(PropInteriorColor, new Color(palette.Core.r, palette.Core.g, palette.Core.b, 0.04f));
            _shieldMpb.SetFloat(VexShaderProps.Pulse, pulse);
            _shieldMpb.SetFloat(VexShaderProps.Dissolve, Mathf.Clamp01(dissolve));
            _shieldMpb.SetColor(VexShaderProps.DissolveEdgeColor, edge);
            _shieldMpb.SetVector(VexShaderProps.HitDir, _shieldHitDir);
            _shieldMpb.SetFloat(PropGroundHeight, groundY);
            _shieldMpb.SetFloat(VexShaderProps.Alpha, 0.92f);
            _shieldRenderer.SetPropertyBlock(_shieldMpb);
        }

        /// <summary>
        /// Elite/boss aura: ground decal aligned to the terrain under the unit plus the volumetric ribbon.
        /// Fades out with altitude and while burrowed.
        /// </summary>
        private void UpdateEnemyUnitAura(Vector3 unitWorldPos, float groundY, bool isBurrowed, ArenaMapData mapData)
        {
            if (!_hasUnitAura)
            {
                if (_eliteAura != null && _eliteAura.activeSelf) _eliteAura.SetActive(false);
                if (_auraVolume != null && _auraVolume.activeSelf) _auraVolume.SetActive(false);
                return;
            }

            float dt = Time.deltaTime;
            float altitude = Mathf.Max(0f, unitWorldPos.y - groundY);
            // Fade stays full up to 0.25 altitude and then falls linearly to 0 at 2.05. For
            // example, altitude 1.15 gives 0.5.
            float altitudeFade = altitude > 0.25f ? 1f - Mathf.Clamp01((altitude - 0.25f) / 1.8f) : 1f;
            float targetFade = isBurrowed ? 0f : altitudeFade;
            // Moves at 5.8 per second, so a full fade in or out takes about 0.17 seconds. A zero
            // dt snaps straight to the target.
            _auraFade = dt > 0f ? Mathf.MoveTowards(_auraFade, targetFade, dt * 5.8f) : targetFade;
            bool auraVisible = _auraFade > 0.015f;

            if (_eliteAura != null)
            {
                if (_eliteAura.activeSelf != auraVisible) _eliteAura.SetActive(auraVisible);
                if (auraVisible)
                {
                    float disc = _eliteAuraBaseDiameter * _baseScale;
                    Vector2 unitXZ = new Vector2(unitWorldPos.x, unitWorldPos.z);
                    float surfaceY = groundY;
                    Vector3 normal = Vector3.up;
                    float surfaceAltitude = 0f;
                    if (mapData != null)
                    {
                        // The sample radius scales with the disc, clamped to 0.65–1.85. For
                        // example, a 2.4 base diameter at scale 1.22 gives 2.93, and 28% of that
                        // is 0.82.
                        mapData.SampleGroundGeometry(unitXZ, Mathf.Clamp(disc * 0.28f, 0.65f, 1.85f), out surfaceY, out normal, out surfaceAltitude, out _);
                    }
                    // On flat ground with the unit grounded, the decal stays a child-local disc.
                    // Otherwise it is placed in world space on the sampled surface.
                    if (Vector3.Angle(Vector3.up, normal) < 1.2f && altitude < 0.08f)
                    {
                        _eliteAura.transform.localPosition = new Vector3(0f, 0.042f, 0f);
                        _eliteAura.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                        _eliteAura.transform.localScale = new Vector3(_eliteAuraBaseDiameter, _eliteAuraBaseDiameter, 1f);
                    }
                    else
                    {
                        float lift = Mathf.Min(0.05f, surfaceAltitude * 0.35f);
                        Vector3 basePos = new Vector3(unitXZ.x, surfaceY + 0.042f + lift, unitXZ.y);
                        // Aligns the decal to the surface normal, keeps the unit's yaw, and then
                        // lays the quad flat.
                        Quaternion slopeAlign = Quaternion.FromToRotation(Vector3.up, normal);
                        Quaternion yRot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                        _eliteAura.transform.SetPositionAndRotation(basePos, slopeAlign * yRot * Quaternion.Euler(90f, 0f, 0f));
                        Vector3 ls = transform.lossyScale;
                        // Dividing by the parent's lossy scale makes the decal disc units wide in
                        // world space. A near-zero scale falls back to the base diameter.
                        float sx = Mathf.Abs(ls.x) > 0.001f ? disc / ls.x : _eliteAuraBaseDiameter;
                        float sz = Mathf.Abs(ls.z) > 0.001f ? disc / ls.z : _eliteAuraBaseDiameter;
                        _eliteAura.transform.localScale = new Vector3(sx, sz, 1f);
                    }

                    if (_eliteAuraRenderer != null)
                    {
                        _auraMpb.Clear();
                        _auraMpb.SetFloat(VexShaderProps.AuraStyle, _auraStyle);
                        _auraMpb.SetColor(VexShaderProps.BaseColor, _auraPrimaryColor);
                        _auraMpb.SetColor(VexShaderProps.SecondaryColor, _auraSecondaryColor);
                        _auraMpb.SetFloat(VexShaderProps.Fade, _auraFade);
                        _auraMpb.SetFloat(VexShaderProps.Alpha, 0.94f);
                        _eliteAuraRenderer.SetPropertyBlock(_auraMpb);
                    }
                }
            }

            if (_auraVolume != null)
            {
                if (_auraVolume.activeSelf != auraVisible) _auraVolume.SetActive(auraVisible);
                if (auraVisible && _auraVolumeRenderer != null)
                {
                    _auraVolMpb.Clear();
                    _auraVolMpb.SetFloat(VexShaderProps.AuraStyle, _auraStyle);
                    _auraVolMpb.SetColor(VexShaderProps.RimColor, _auraPrimaryColor);
                    _auraVolMpb.SetColor(VexShaderProps.SecondaryColor, _auraSecondaryColor);
                    _auraVolMpb.SetFloat(VexShaderProps.Fade, _auraFade);
                    // Styles 0 and 1 draw the ribbon more opaque and brighter than style 2.
                    _auraVolMpb.SetFloat(VexShaderProps.Alpha, _auraStyle < 1.5f ? 0.8f : 0.68f);
                    _auraVolMpb.SetFloat(VexShaderProps.Intensity, _auraStyle < 1.5f ? 1.38f : 1.18f);
                    _auraVolumeRenderer.SetPropertyBlock(_auraVolMpb);
                }
            }
        }

        private void ClearBodyMpb()
        {
            if (_bodyRenderers != null)
            {
                for (int i = 0; i < _bodyRenderers.Length; i++)
                {
                    if (_bodyRenderers[i] != null)
                    {
                        // A null block removes the per-instance overrides, so the renderers fall
                        // back to their shared material values.
                        _bodyRenderers[i].SetPropertyBlock(null);
                    }
                }
            }

            _hasMpbOverride = false;
        }

        // ------------------------------------------------------------------
        // Enemy-side contact shadow
        // ------------------------------------------------------------------
        // Places a soft disc on the terrain heightfield under the unit. Its
        // size is tied to the body footprint, it fades with altitude, and it
        // fades out while burrowed underground.
        public void UpdateEnemyContactShadow(Vector3 unitWorldPos, float groundY, bool isBurrowed, ArenaMapData mapData)
        {
            if (_contactShadow == null) return;

            // Burrow visibility ramps instead of popping — a giant disc vanishing
            // when the boss dives (and reappearing on emergence) read as a hitch.
            float burrowTarget = isBurrowed ? 0f : 1f;
            float burrowDt = Time.deltaTime;
            // At 7 per second a full ramp takes about 0.14 seconds, and a zero dt snaps to the
            // target.
            _burrowVisibility = burrowDt > 0f
                ? Mathf.MoveTowards(_burrowVisibility, burrowTarget, burrowDt * 7f)
                : burrowTarget;

            float baseDisc = _contactShadowBaseDiameter * _baseScale;
            Vector3 sampleWorld = mapData != null
                ? unitWorldPos
                : new Vector3(unitWorldPos.x, groundY + (unitWorldPos.y - groundY), unitWorldPos.z);
            ContactShadowPlacement placement;
            if (mapData != null)
            {
                // With a map, placement comes from the shared utility. The fourth argument is true
                // once burrow visibility is at or below 0.02.
                placement = UnitContactShadowUtility.Evaluate(mapData, sampleWorld, baseDisc,
                    _burrowVisibility <= 0.02f, false, 0.022f);
            }
            else
            {
                // Used when no arena map is attached.
                float altitude = unitWorldPos.y - groundY;
                // Without a map, alpha stays 1 up to 0.08 altitude and then smooth-steps to 0 at
                // 2.35. For example, altitude 1.16 gives about 0.54.
                float alphaSuppression = altitude <= 0.06f
                    ? 1f
                    : 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((altitude - 0.08f) / 2.27f));
                // The disc shrinks linearly from full size at 0.06 altitude to 0.68 of it at 2.26.
                // Altitude 1.16 gives 0.84.
                float reliefScale = altitude <= 0.06f
                    ? 1f
                    : Mathf.Lerp(1f, 0.68f, Mathf.Clamp01((altitude - 0.06f) / 2.20f));
                placement = new ContactShadowPlacement
                {
                    Visible = alphaSuppression * _burrowVisibility > 0.02f,
                    WorldPosition = new Vector3(unitWorldPos.x, groundY + 0.022f, unitWorldPos.z),
                    WorldRotation = Quaternion.Euler(90f, 0f, 0f),
                    WorldDiameter = baseDisc * reliefScale,
                    Alpha = Mathf.Clamp01(alphaSuppression * _burrowVisibility),
                    AltitudeAboveGround = altitude
                };
            }
            if (mapData != null)
            {
                // The burrow fade is layered on the utility's alpha, and visibility is derived
                // again with the same 0.02 cutoff.
                placement.Alpha *= _burrowVisibility;
                placement.Visible = placement.Alpha > 0.02f;
            }
            // The block and its flag go by reference so ApplyToDisc can create the block and
            // record whether an override is in place.
            UnitContactShadowUtility.ApplyToDisc(_contactShadow.transform, _contactShadowRenderer, in placement,
                ref _contactShadowMpb, ref _contactShadowHasMpb);
        }

        /// <summary>Idle/pool: clear any per-instance shadow MPB from a previous bind.</summary>
        private void ResetContactShadowPoolState()
        {
            if (_contactShadowHasMpb && _contactShadowRenderer != null)
            {
                _contactShadowRenderer.SetPropertyBlock(null);
                _contactShadowHasMpb = false;
            }

            if (_contactShadow != null)
            {
                // Restores the default child-local disc pose so a pooled instance does not keep
                // the previous unit's world placement.
                _contactShadow.transform.localPosition = new Vector3(0f, 0.022f, 0f);
                _contactShadow.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                _contactShadow.transform.localScale = new Vector3(_contactShadowBaseDiameter, _contactShadowBaseDiameter, 1f);
            }
        }

        /// <summary>
        /// Places the base void ring on the ground under the unit. Same lift logic as the contact shadow;
        /// dims with burrow visibility and hides once the unit has burrowed.
        /// </summary>
        private void UpdateBaseFissure(Vector3 unitWorldPos, float groundY, bool isBurrowed, ArenaMapData mapData)
        {
            if (_baseFissure == null) return;

            float baseFissureDisc = _baseFissureBaseDiameter * _baseScale;
            // Uses the contact shadow's burrow ramp with the same 0.02 cutoff. A hidden fissure
            // also drops its property block.
            bool wantVisible = _burrowVisibility > 0.02f;
            if (_baseFissure.activeSelf != wantVisible)
                _baseFissure.SetActive(wantVisible);
            if (!wantVisible)
            {
                if (_baseFissureHasMpb && _baseFissureRenderer != null)
                {
                    _baseFissureRenderer.SetPropertyBlock(null);
                    _baseFissureHasMpb = false;
                }
                return;
            }

            Vector2 unitXZ = new Vector2(unitWorldPos.x, unitWorldPos.z);
            float disc = baseFissureDisc;
            float surfaceY = groundY;
            Vector3 normal = Vector3.up;
            float altitude = 0f;
            bool allGrounded = false;
            if (mapData != null)
            {
                // Always samples a fixed 1.85 radius, whatever the unit's scale.
                mapData.SampleGroundGeometry(unitXZ, 1.85f, out surfaceY, out normal, out altitude, out allGrounded);
            }
            // Flat and near ground uses the child-local pose. The tilt threshold is 1 degree here,
            // against 1.2 for the aura decal.
            if (Vector3.Angle(Vector3.up, normal) < 1f && unitWorldPos.y - groundY < 0.08f)
            {
                _baseFissure.transform.localPosition = new Vector3(0f, 0.028f, 0f);
                _baseFissure.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                _baseFissure.transform.localScale = new Vector3(_baseFissureBaseDiameter, _baseFissureBaseDiameter, 1f);
            }
            else
            {
                float lift = Mathf.Min(0.05f, altitude * 0.35f);
                Vector3 basePos = new Vector3(unitXZ.x, surfaceY + 0.028f + lift, unitXZ.y);
                Quaternion slopeAlign = Quaternion.FromToRotation(Vector3.up, normal);
                Quaternion yRot = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
                _baseFissure.transform.SetPositionAndRotation(basePos, slopeAlign * yRot * Quaternion.Euler(90f, 0f, 0f));
                Vector3 ls = transform.lossyScale;
                float sx = Mathf.Abs(ls.x) > 0.001f ? disc / ls.x : _baseFissureBaseDiameter;
                float sz = Mathf.Abs(ls.z) > 0.001f ? disc / ls.z : _baseFissureBaseDiameter;
                _baseFissure.transform.localScale = new Vector3(sx, sz, 1f);
            }

            if (_baseFissureRenderer != null)
            {
                // While partly visible the ramp value is written as the instance alpha. Once it is
                // nearly full, the block is dropped.
                if (_burrowVisibility < 0.995f)
                {
                    _baseFissureMpb ??= new MaterialPropertyBlock();
                    _baseFissureMpb.Clear();
                    _baseFissureMpb.SetFloat(UnitContactShadowUtility.PropInstanceAlpha, _burrowVisibility);
                    _baseFissureRenderer.SetPropertyBlock(_baseFissureMpb);
                    _baseFissureHasMpb = true;
                }
                else if (_baseFissureHasMpb)
                {
                    _baseFissureRenderer.SetPropertyBlock(null);
                    _baseFissureHasMpb = false;
                }
            }
        }

        private void ResetBaseFissurePoolState()
        {
            if (_baseFissureHasMpb && _baseFissureRenderer != null)
            {
                _baseFissureRenderer.SetPropertyBlock(null);
                _baseFissureHasMpb = false;
            }

            if (_baseFissure != null)
            {
                // Same default pose that UpdateBaseFissure uses on flat ground, so a pooled
                // instance does not carry over a world placement.
                _baseFissure.transform.localPosition = new Vector3(0f, 0.028f, 0f);
                _baseFissure.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
                _baseFissure.transform.localScale = new Vector3(_baseFissureBaseDiameter, _baseFissureBaseDiameter, 1f);
            }
        }

        /// <summary>
        /// Tilts the model visual toward the terrain normal on slopes for selected archetypes, easing back to
        /// upright on flat ground. Suppressed while burrowed or leaping.
        /// </summary>
        private void UpdateSlopePosture(Vector3 unitWorldPos, bool suppressSlope, ArenaMapData mapData)
        {
            if (_modelVisual == null || !_modelVisualRotCached) return;

            // Only humanoid-form archetypes and the platformer body lean with the slope.
            bool humanoidForm = _boundArchetype == EnemyArchetypeId.LostNavvie
                                || _boundArchetype == EnemyArchetypeId.GraveHydra
                                || _boundArchetype == EnemyArchetypeId.OrderKnight
                                || _boundArchetype == EnemyArchetypeId.ShadowRunner
                                || _boundArchetype == EnemyArchetypeId.BoneGolem
                                || _boundArchetype == EnemyArchetypeId.Ghoul;
            bool platformerSlope = _boundArchetype == EnemyArchetypeId.Salamandra;
            if (!humanoidForm && !platformerSlope) return;

            Quaternion targetManualRot = Quaternion.identity;
            if (!suppressSlope && mapData != null)
            {
                Vector2 unitXZ = new Vector2(unitWorldPos.x, unitWorldPos.z);
                // Salamandra samples a wider 1.45 patch, and the humanoid forms sample 0.78.
                float slopeRadius = platformerSlope ? 1.45f : 0.78f;
                float surfaceY = 0f;
                Vector3 normal = Vector3.up;
                float normalAltitude = 0f;
                bool allGrounded = false;
                mapData.SampleGroundGeometry(unitXZ, slopeRadius, out surfaceY, out normal, out normalAltitude, out allGrounded);

                float angle = Vector3.Angle(Vector3.up, normal);
                // The unit leans only when the sample is fully grounded and the slope is at least
                // 2 degrees. Otherwise the target is upright.
                if (allGrounded && angle >= 2f)
                {
                    Vector3 localNormal = Quaternion.Inverse(transform.rotation) * normal;
                    // Pitch and roll come from the normal in local space, with y floored at 0.15
                    // to bound the angles. A normal tilted 10 degrees along local z gives pitch
                    // 10, scaled to 6.5 for humanoids or 4 for Salamandra.
                    float pitch = Mathf.Atan2(localNormal.z, Mathf.Max(0.15f, localNormal.y)) * Mathf.Rad2Deg;
                    float roll = -Mathf.Atan2(localNormal.x, Mathf.Max(0.15f, localNormal.y)) * Mathf.Rad2Deg;
                    if (platformerSlope)
                    {
                        pitch = Mathf.Clamp(pitch * 0.40f, -10f, 10f);
                        roll = 0f;
                    }
                    else
                    {
                        pitch = Mathf.Clamp(pitch * 0.65f, -16f, 16f);
                        roll = Mathf.Clamp(roll * 0.55f, -12f, 12f);
                    }

                    targetManualRot = Quaternion.Euler(pitch, 0f, roll);
                }
            }

            float dt = Time.deltaTime;
            if (dt > 0.0001f && Time.timeScale > 0.0001f)
            {
                // Frame-rate independent easing: at 60 fps each frame closes about 15% of the
                // remaining gap. A paused game snaps straight to the target.
                _currentSlopeRot = Quaternion.Slerp(_currentSlopeRot, targetManualRot, 1f - Mathf.Exp(-10f * dt));
            }
            else
            {
                _currentSlopeRot = targetManualRot;
            }

            // The lean is composed on top of the rest pose, in the root's frame.
            _modelVisual.localRotation = _currentSlopeRot * _modelVisualBaseRot;
        }

        public void BeginBossDeathPlayback()
        {
            // Hides every overlay and clears the tint but leaves the GameObject and body renderers
            // active, so the death animation stays visible.
            if (_gloomMarker != null) _gloomMarker.SetActive(false);
            if (_eliteAura != null) _eliteAura.SetActive(false);
            if (_auraVolume != null) _auraVolume.SetActive(false);
            if (_shieldDome != null) _shieldDome.SetActive(false);
            if (_contactShadow != null) _contactShadow.SetActive(false);
            if (_baseFissure != null) _baseFissure.SetActive(false);
            _shieldShattering = false;
            _shieldWasActive = false;
            _auraFade = 0f;
            ClearBodyMpb();
            _animDriver?.PlayDeath();
        }

        public void Unbind()
        {
            // Resets tint, disc, shield, aura and slope state so the next Bind starts clean, then
            // deactivates the object for the pool.
            ClearBodyMpb();
            ResetContactShadowPoolState();
            ResetBaseFissurePoolState();
            _shieldShattering = false;
            _shieldWasActive = false;
            _shieldDissolve = 1f;
            _auraFade = 0f;
            _hasUnitAura = false;
            if (_auraVolume != null) _auraVolume.SetActive(false);
            if (_eliteAura != null) _eliteAura.SetActive(false);
            if (_shieldDome != null) _shieldDome.SetActive(false);
            _currentSlopeRot = Quaternion.identity;
            if (_modelVisual != null && _modelVisualRotCached) _modelVisual.localRotation = _modelVisualBaseRot;
            gameObject.SetActive(false);
        }
    }
}

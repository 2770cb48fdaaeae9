/*
 * Mounts a cosmetic skin on this character: it resolves which skin definition applies,
 * instantiates that skin's visual model as a child named "VexVisual", and binds the matching VFX
 * and audio profiles. Profiles obtained from SkinAssetLoader may come with lazy leases. The
 * component records the skin id of each lease it holds, releases the previous lease after a swap,
 * and releases the rest in OnDestroy. The synchronous path (ApplySkinVisual) and the async path
 * (ApplySkinByIdAsync) both end in ApplyLoadedVisualInternal, which replaces the hierarchy, calls
 * Bind and rebinds sibling components. A generation counter drops async load results that a newer
 * request or destruction has superseded.
 */
using System;
using MellaLix.Audio;
using MellaLix.Core.Skins;
using MellaLix.VFX;
using UnityEngine;
using UnityEngine.Rendering;

namespace MellaLix.Player
{
    public class VexSkinBinding : MonoBehaviour
    {
        /// <summary>
        /// When assigned, BindDefaultOrActive uses this definition instead of the catalog's active
        /// "vex" skin. Its registry's default skin becomes the vanilla baseline, or the override
        /// itself if there is no registry default.
        /// </summary>
        [SerializeField]
        private CharacterSkinDefinitionSO _overrideDefinition;

        /// <summary>
        /// Skin id of the model currently under "VexVisual". IsAlreadyMounted compares it
        /// case-insensitively so an unchanged model is not instantiated again.
        /// </summary>
        private string _mountedSkinId;
        /// <summary>
        /// Each lease field is non-null only while a lazy lease is held, and it stores the skin id
        /// to pass to the matching Release call.
        /// </summary>
        private string _activeLazyLeaseSkinId;
        private string _activeLazyVfxLeaseSkinId;
        private string _activeLazyAudioLeaseSkinId;
        /// <summary>
        /// Null here makes the matching Active*Profile property fall back to the profile on
        /// ResolvedSkin.
        /// </summary>
        private MellaLix.Core.Skins.SkinVisualProfileSO _activeVisualProfile;
        private MellaLix.Core.Skins.SkinVfxProfileSO _activeVfxProfile;
        private MellaLix.Core.Skins.SkinAudioProfileSO _activeAudioProfile;
        /// <summary>
        /// Starts as the vanilla theme, so components that receive a push before the first Bind
        /// still get a theme.
        /// </summary>
        private MellaLix.VFX.SkinVfxThemeSnapshot _activeVfxTheme = MellaLix.VFX.SkinVfxThemeSnapshot.CreateVanillaDefault(0);
        private SkinSubmeshBindingPlan _lastAppliedSubmeshPlan;
        
        /// <summary>
        /// Raised by each synchronous apply, each valid async request and OnDestroy. An async
        /// callback compares its captured value with this one to detect that it is stale.
        /// </summary>
        private int _asyncRequestGeneration;

        public ResolvedCharacterSkin ResolvedSkin { get; private set; }
        public CharacterSkinDefinitionSO ActiveSkin => ResolvedSkin.Active;
        public CharacterSkinDefinitionSO VanillaBaseline => ResolvedSkin.VanillaBaseline;
        public SkinVisualProfileSO ActiveVisualProfile => _activeVisualProfile ?? ResolvedSkin.Visual;
        public SkinVfxProfileSO ActiveVfxProfile => _activeVfxProfile ?? ResolvedSkin.Vfx;
        public SkinAudioProfileSO ActiveAudioProfile => _activeAudioProfile ?? ResolvedSkin.Audio;
        public SkinVfxThemeSnapshot ActiveVfxTheme => _activeVfxTheme;
        public SkinSubmeshBindingPlan LastAppliedSubmeshPlan => _lastAppliedSubmeshPlan;
        public string MountedSkinId => _mountedSkinId;
        public bool IsBound => ResolvedSkin.IsValid;
        /// <summary>
        /// Also true when nothing has been bound yet.
        /// </summary>
        public bool IsVanillaActive => !ResolvedSkin.IsValid || ResolvedSkin.IsVanilla;

        public event Action<ResolvedCharacterSkin> OnSkinBound;

        /// <summary>
        /// Both this hook and the static constructor subscribe. Removing the handler before adding
        /// it keeps a single subscription when both run.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        private static void RegisterMeshEvictionHook()
        {
            SkinAssetLoader.OnVisualProfileReleasing -= HandleVisualProfileReleasing;
            SkinAssetLoader.OnVisualProfileReleasing += HandleVisualProfileReleasing;
        }

        static VexSkinBinding()
        {
            SkinAssetLoader.OnVisualProfileReleasing -= HandleVisualProfileReleasing;
            SkinAssetLoader.OnVisualProfileReleasing += HandleVisualProfileReleasing;
        }

        /// <summary>
        /// Before the loader releases a profile, evicts the cached source mesh of every
        /// SkinnedMeshRenderer and MeshFilter in its model prefab, inactive children included.
        /// </summary>
        private static void HandleVisualProfileReleasing(SkinVisualProfileSO profile)
        {
            if (profile == null || profile.VisualModelAsset == null)
            {
                return;
            }

            var smrs = profile.VisualModelAsset.GetComponentsInChildren<SkinnedMeshRenderer>(true);
            for (int i = 0; i < smrs.Length; i++)
            {
                if (smrs[i] != null && smrs[i].sharedMesh != null)
                {
                    GlbGeometricNormalBuilder.EvictSourceMesh(smrs[i].sharedMesh);
                }
            }

            var meshFilters = profile.VisualModelAsset.GetComponentsInChildren<MeshFilter>(true);
            for (int i = 0; i < meshFilters.Length; i++)
            {
                if (meshFilters[i] != null && meshFilters[i].sharedMesh != null)
                {
                    GlbGeometricNormalBuilder.EvictSourceMesh(meshFilters[i].sharedMesh);
                }
            }
        }

        public ResolvedCharacterSkin BindDefaultOrActive()
        {
            ResolvedCharacterSkin resolved;
            if (_overrideDefinition != null)
            {
                var registry = CharacterSkinCatalog.GetRegistry(_overrideDefinition.ChampionId);
                var targetDefault = registry != null && registry.DefaultSkin != null 
                    ? registry.DefaultSkin 
                    : _overrideDefinition;
                resolved = new ResolvedCharacterSkin(_overrideDefinition, targetDefault);
            }
            else
            {
                resolved = CharacterSkinCatalog.ResolveActiveSkin("vex");
            }

            // First bind when a vanilla "VexVisual" child already exists on the object: that child
            // is adopted as the mounted model and nothing is instantiated.
            if (string.IsNullOrEmpty(_mountedSkinId) && resolved.IsValid && resolved.IsVanilla && transform.Find("VexVisual") != null)
            {
                _mountedSkinId = resolved.SkinId;
                _activeVisualProfile = resolved.Visual;
                Bind(resolved);
                return resolved;
            }

            // Non-vanilla skins need a model swap. ApplySkinVisual binds internally, possibly to
            // the vanilla fallback if loading fails, so the currently bound skin is returned
            // rather than the requested one.
            if (resolved.IsValid && !resolved.IsVanilla)
            {
                ApplySkinVisual(resolved);
                return ResolvedSkin;
            }

            // Vanilla skins without an existing child, and invalid resolutions, are only bound; no
            // model is instantiated here.
            Bind(resolved);
            return resolved;
        }

        /// <summary>
        /// VFX and audio leases are refreshed first, so the published theme and the audio manager
        /// see the new profiles. Only then is OnSkinBound raised. The visual model is not touched.
        /// </summary>
        public void Bind(ResolvedCharacterSkin resolvedSkin)
        {
            ResolvedSkin = resolvedSkin;
            AcquireAndSyncVfxProfile(resolvedSkin);
            AcquireAndSyncAudioProfile(resolvedSkin);
            _activeVfxTheme = SkinVfxThemeRuntime.PublishActiveVexTheme(resolvedSkin, _activeVfxProfile);
            PushVfxThemeToLocalComponents();
            AudioManager.Instance?.ApplySkinAudioProfile(resolvedSkin, _activeAudioProfile);
            OnSkinBound?.Invoke(resolvedSkin);
        }

        /// <summary>
        /// Outcomes: an acquire that reports a lease stores the skin id; an acquire without a lease
        /// keeps the profile but stores no id; a failed acquire uses the vanilla audio; an invalid
        /// skin leaves null. The new profile is acquired before the old lease is released, so
        /// re-binding the same skin is never without a lease in between.
        /// </summary>
        private void AcquireAndSyncAudioProfile(ResolvedCharacterSkin resolvedSkin, bool unloadUnusedPrevious = false)
        {
            string oldLeaseId = _activeLazyAudioLeaseSkinId;

            SkinAudioProfileSO newProfile = null;
            string newLeaseId = null;

            if (resolvedSkin.IsValid && resolvedSkin.Active != null)
            {
                if (SkinAssetLoader.TryAcquireAudioProfile(resolvedSkin.Active, out var aud, out bool acq))
                {
                    newProfile = aud;
                    if (acq) newLeaseId = resolvedSkin.Active.SkinId;
                }
                else
                {
                    newProfile = resolvedSkin.VanillaAudio;
                }
            }

            _activeAudioProfile = newProfile;
            _activeLazyAudioLeaseSkinId = newLeaseId;

            if (!string.IsNullOrEmpty(oldLeaseId))
            {
                SkinAssetLoader.ReleaseAudioProfile(oldLeaseId, unloadUnusedPrevious);
            }
        }

        /// <summary>
        /// Same acquire-then-release sequence as the audio version, applied to the VFX profile
        /// lease.
        /// </summary>
        private void AcquireAndSyncVfxProfile(ResolvedCharacterSkin resolvedSkin, bool unloadUnusedPrevious = false)
        {
            string oldLeaseId = _activeLazyVfxLeaseSkinId;

            SkinVfxProfileSO newProfile = null;
            string newLeaseId = null;

            if (resolvedSkin.IsValid && resolvedSkin.Active != null)
            {
                if (SkinAssetLoader.TryAcquireVfxProfile(resolvedSkin.Active, out var vfx, out bool acq))
                {
                    newProfile = vfx;
                    if (acq) newLeaseId = resolvedSkin.Active.SkinId;
                }
                else
                {
                    newProfile = resolvedSkin.VanillaVfx;
                }
            }

            _activeVfxProfile = newProfile;
            _activeLazyVfxLeaseSkinId = newLeaseId;

            if (!string.IsNullOrEmpty(oldLeaseId))
            {
                SkinAssetLoader.ReleaseVfxProfile(oldLeaseId, unloadUnusedPrevious);
            }
        }

        private void PushVfxThemeToLocalComponents()
        {
            // The shadow rig receives the theme only when there is no animation driver. The
            // status, combat and recall components are each updated independently.
            if (TryGetComponent<VexAnimationDriver>(out var vexAnimation))
            {
                vexAnimation.ApplySkinVfxTheme(_activeVfxTheme);
            }
            else if (TryGetComponent<VexShadowPresenceRig>(out var shadowRig))
            {
                shadowRig.ApplySkinVfxTheme(_activeVfxTheme);
            }

            if (TryGetComponent<VexStatusVfxRig>(out var statusRig))
                statusRig.ApplySkinVfxTheme(_activeVfxTheme);

            if (TryGetComponent<VexCombatController>(out var combat))
                combat.ApplySkinVfxTheme(_activeVfxTheme);

            if (TryGetComponent<VexRecallController>(out var recall))
                recall.ApplySkinVfxTheme(_activeVfxTheme);
        }

        /// <summary>
        /// Returns false for an unresolvable id, and also when the swap fails even if the vanilla
        /// fallback model was mounted.
        /// </summary>
        public bool ApplySkinById(string skinId, bool bypassUnlockCheckForDebug = false, bool unloadUnusedPrevious = false)
        {
            var resolved = ResolveForSwitch(skinId, bypassUnlockCheckForDebug);
            if (!resolved.IsValid)
            {
                return false;
            }

            return ApplySkinVisual(resolved, unloadUnusedPrevious);
        }

        /// <summary>
        /// Returns ResourceRequest for coroutine-yielding cosmetic variant swap.
        /// If the skin is invalid or already mounted, completes synchronously and returns null.
        /// </summary>
        public ResourceRequest ApplySkinByIdAsync(string skinId, Action<bool> onCompleted = null, bool bypassUnlockCheckForDebug = false, bool unloadUnusedPrevious = false)
        {
            // An invalid resolution reports false without touching the generation, so a pending
            // async load stays live.
            var resolved = ResolveForSwitch(skinId, bypassUnlockCheckForDebug);
            if (!resolved.IsValid)
            {
                onCompleted?.Invoke(false);
                return null;
            }

            // A request for the already mounted skin still raises the generation, which cancels
            // any earlier pending load.
            int gen = ++_asyncRequestGeneration;

            if (IsAlreadyMounted(resolved))
            {
                Bind(resolved);
                onCompleted?.Invoke(true);
                return null;
            }

            return SkinAssetLoader.AcquireVisualProfileAsync(resolved.Active, (loadedProfile, acquiredLazyLease) =>
            {
                // `this == null` uses Unity's destroyed-object equality. A lease taken for a stale
                // result is released here so it does not stay held.
                if (this == null || gen != _asyncRequestGeneration)
                {
                    if (acquiredLazyLease && resolved.Active != null)
                    {
                        SkinAssetLoader.ReleaseVisualProfile(resolved.Active.SkinId, unloadUnusedPrevious);
                    }
                    onCompleted?.Invoke(false);
                    return;
                }

                // Load failure falls back to the baseline skin paired with itself. No lease is
                // passed because none was acquired for it.
                if (loadedProfile == null)
                {
                    var vanillaResolved = new ResolvedCharacterSkin(resolved.VanillaBaseline, resolved.VanillaBaseline);
                    ApplyLoadedVisualInternal(vanillaResolved, vanillaResolved.VanillaVisual, acquiredLazyLease: false, unloadUnusedPrevious);
                    onCompleted?.Invoke(false);
                    return;
                }

                bool ok = ApplyLoadedVisualInternal(resolved, loadedProfile, acquiredLazyLease, unloadUnusedPrevious);
                onCompleted?.Invoke(ok);
            });
        }

        public bool ApplySkinVisual(ResolvedCharacterSkin resolvedSkin, bool unloadUnusedPrevious = false)
        {
            if (!resolvedSkin.IsValid)
            {
                return false;
            }

            // Raising the generation makes any in-flight async completion discard its result.
            _asyncRequestGeneration++;

            if (IsAlreadyMounted(resolvedSkin))
            {
                Bind(resolvedSkin);
                return true;
            }

            // Falls back when the acquire fails, no profile is returned, or the profile resolves
            // no model.
            if (!SkinAssetLoader.TryAcquireVisualProfile(resolvedSkin.Active, out var profileToApply, out var acquiredLazyLease) ||
                profileToApply == null ||
                profileToApply.ResolveVisualModel(resolvedSkin.VanillaVisual) == null)
            {
                var vanillaResolved = new ResolvedCharacterSkin(resolvedSkin.VanillaBaseline, resolvedSkin.VanillaBaseline);
                // Swaps to vanilla only when a vanilla model asset exists; otherwise the current
                // model stays. Either way the call reports false.
                if (vanillaResolved.VanillaVisual != null && vanillaResolved.VanillaVisual.VisualModelAsset != null)
                {
                     ApplyLoadedVisualInternal(vanillaResolved, vanillaResolved.VanillaVisual, acquiredLazyLease: false, unloadUnusedPrevious);
                }
                return false;
            }

            return ApplyLoadedVisualInternal(resolvedSkin, profileToApply, acquiredLazyLease, unloadUnusedPrevious);
        }

        /// <summary>
        /// Returns default (invalid) when there is no registry. The debug bypass skips the unlock
        /// provider only when both the definition and the default skin are found; otherwise normal
        /// resolution runs.
        /// </summary>
        private ResolvedCharacterSkin ResolveForSwitch(string skinId, bool bypassUnlockCheckForDebug)
        {
            var registry = CharacterSkinCatalog.GetRegistry("vex");
            if (registry == null)
            {
                return default;
            }

            if (bypassUnlockCheckForDebug)
            {
                var definition = registry.FindById(skinId);
                var defaultSkin = registry.DefaultSkin;
                if (definition != null && defaultSkin != null)
                {
                    return new ResolvedCharacterSkin(definition, defaultSkin);
                }
            }

            return registry.ResolveSkinOrDefault(skinId, CharacterSkinCatalog.UnlockProvider);
        }

        private bool IsAlreadyMounted(ResolvedCharacterSkin resolvedSkin)
        {
            // Also requires that the "VexVisual" child still exists, so a removed model is mounted
            // again.
            return !string.IsNullOrEmpty(_mountedSkinId) &&
                   string.Equals(_mountedSkinId, resolvedSkin.SkinId, StringComparison.OrdinalIgnoreCase) &&
                   transform.Find("VexVisual") != null;
        }

        /// <summary>
        /// If the profile resolves no model, the lease acquired for it is released and nothing
        /// changes.
        /// </summary>
        private bool ApplyLoadedVisualInternal(ResolvedCharacterSkin resolvedSkin, SkinVisualProfileSO targetVisual, bool acquiredLazyLease, bool unloadUnusedPrevious)
        {
            var baseline = resolvedSkin.VanillaVisual;
            GameObject visualModel = targetVisual != null ? targetVisual.ResolveVisualModel(baseline) : null;
            if (visualModel == null)
            {
                if (acquiredLazyLease && resolvedSkin.Active != null)
                {
                    SkinAssetLoader.ReleaseVisualProfile(resolvedSkin.Active.SkinId, unloadUnusedPrevious);
                }
                return false;
            }

            var existingVisual = transform.Find("VexVisual");
            GameObject outgoingVisual = existingVisual != null ? existingVisual.gameObject : null;
            // Captured before the lease field is overwritten and released only at the end, after
            // the new model is in place.
            string outgoingLazyLeaseSkinId = _activeLazyLeaseSkinId;
            // Non-positive or tiny config values get defaults. For example, VisualScale 0 gives
            // 1.1, and VisualYOffset 0 then gives 0.090 × 1.1 = 0.099.
            float visualScale = targetVisual.RenderingConfig.VisualScale > 0.01f ? targetVisual.RenderingConfig.VisualScale : 1.1f;
            float visualYOffset = targetVisual.RenderingConfig.VisualYOffset > 0.0001f ? targetVisual.RenderingConfig.VisualYOffset : 0.090f * visualScale;

            if (outgoingVisual != null)
            {
                // Renamed so transform.Find("VexVisual") resolves to the new instance while the
                // old one still exists, since Destroy is deferred.
                outgoingVisual.name = "VexVisual_Outgoing";
            }

            var instance = Instantiate(visualModel, transform, false);
            instance.name = "VexVisual";
            instance.transform.localPosition = new Vector3(0f, visualYOffset, 0f);
            instance.transform.localRotation = Quaternion.identity;
            instance.transform.localScale = Vector3.one * visualScale;

            // The plan for the whole hierarchy is kept for the animation driver. The primary
            // renderer also gets per-slot classification and resolved materials.
            _lastAppliedSubmeshPlan = SkinSubmeshSemanticBinder.InspectHierarchy(instance, out var primarySmr, targetVisual, baseline);
            if (primarySmr != null)
            {
                var plan = SkinSubmeshSemanticBinder.ClassifyRenderer(primarySmr, targetVisual, baseline);
                SkinSubmeshSemanticBinder.ApplyResolvedMaterials(primarySmr, plan, true);

                if (targetVisual.RenderingConfig.EnableOccludedSilhouette)
                {
                    BuildSemanticOccludedSilhouette(primarySmr, plan, targetVisual, baseline);
                }
            }

            // Set before NotifyVisualHierarchyReplaced, which reads _activeVisualProfile and
            // _lastAppliedSubmeshPlan when rebinding the components.
            _mountedSkinId = resolvedSkin.SkinId;
            _activeVisualProfile = targetVisual;
            _activeLazyLeaseSkinId = acquiredLazyLease ? resolvedSkin.SkinId : null;

            Bind(resolvedSkin);
            NotifyVisualHierarchyReplaced(outgoingVisual, instance);
            // Pushes the theme again now that the components have been rebound to the new
            // hierarchy.
            PushVfxThemeToLocalComponents();

            if (outgoingVisual != null)
            {
                // Unity does not allow Destroy outside play mode, so the edit-mode path uses
                // DestroyImmediate. Pruning follows so cached entries for the destroyed renderers
                // are dropped.
                if (Application.isPlaying)
                {
                    Destroy(outgoingVisual);
                }
                else
                {
                    DestroyImmediate(outgoingVisual);
                }
                GlbGeometricNormalBuilder.PruneDestroyedRenderersAndMeshes();
            }

            if (!string.IsNullOrEmpty(outgoingLazyLeaseSkinId))
            {
                SkinAssetLoader.ReleaseVisualProfile(outgoingLazyLeaseSkinId, unloadUnusedPrevious);
            }

            return true;
        }

        /// <summary>
        /// Adds a second SkinnedMeshRenderer beside the primary one, sharing its mesh, bones and
        /// local transform, so it deforms identically. Included slots get the silhouette material
        /// and all others the hidden material. For example, with three slots where only slot 0 is
        /// known and included, the result is [silhouette, hidden, hidden]. Slots beyond the plan's
        /// count are hidden, and nothing is built if no slot qualifies.
        /// </summary>
        private static void BuildSemanticOccludedSilhouette(
            SkinnedMeshRenderer primarySmr,
            SkinSubmeshBindingPlan primaryPlan,
            SkinVisualProfileSO targetVisual,
            SkinVisualProfileSO vanillaVisual)
        {
            if (primarySmr == null || primaryPlan == null)
            {
                return;
            }

            var silhouetteMat = targetVisual.ResolveOccludedSilhouetteMaterial(vanillaVisual);
            var hiddenMat = FindHiddenMaterial(targetVisual, vanillaVisual);

            if (silhouetteMat == null || hiddenMat == null)
            {
                return;
            }

            int primaryMatCount = primarySmr.sharedMaterials.Length;
            var silhouettedMats = new Material[primaryMatCount];
            bool anyKnown = false;

            for (int i = 0; i < primaryMatCount; i++)
            {
                bool include = i < primaryPlan.Slots.Count && primaryPlan.Slots[i].IsKnown && primaryPlan.Slots[i].IncludeInOccludedSilhouette;
                silhouettedMats[i] = include ? silhouetteMat : hiddenMat;
                if (include) anyKnown = true;
            }

            if (!anyKnown)
            {
                return;
            }

            var silhouetteGo = new GameObject("VexSilhouetteMesh");
            silhouetteGo.transform.SetParent(primarySmr.transform.parent, false);
            silhouetteGo.transform.localPosition = primarySmr.transform.localPosition;
            silhouetteGo.transform.localRotation = primarySmr.transform.localRotation;
            silhouetteGo.transform.localScale = primarySmr.transform.localScale;

            var silSmr = silhouetteGo.AddComponent<SkinnedMeshRenderer>();
            silSmr.sharedMesh = primarySmr.sharedMesh;
            silSmr.bones = primarySmr.bones;
            silSmr.rootBone = primarySmr.rootBone;
            silSmr.localBounds = primarySmr.localBounds;
            silSmr.updateWhenOffscreen = true;
            // Shadows are disabled so this overlay does not cast or receive shadows a second time.
            silSmr.shadowCastingMode = ShadowCastingMode.Off;
            silSmr.receiveShadows = false;
            silSmr.sharedMaterials = silhouettedMats;
        }

        /// <summary>
        /// Uses the "EyeCross" submesh binding's override material, checking the active profile
        /// first and then the fallback. A null result makes the silhouette build stop early.
        /// </summary>
        private static Material FindHiddenMaterial(SkinVisualProfileSO active, SkinVisualProfileSO fallback)
        {
            if (active != null && active.TryMatchSubmeshBinding("EyeCross", fallback, out var activeBinding) && activeBinding.OverrideMaterial != null)
            {
                return activeBinding.OverrideMaterial;
            }

            if (fallback != null && fallback.TryMatchSubmeshBinding("EyeCross", null, out var fallbackBinding) && fallbackBinding.OverrideMaterial != null)
            {
                return fallbackBinding.OverrideMaterial;
            }

            return null;
        }

        /// <summary>
        /// Unregisters the outgoing hierarchy from inking and the geometric-normal cache,
        /// optionally rebinds the animation driver and shadow rig, then reapplies normals and
        /// refreshes inking. A null newVisual falls back to the existing "VexVisual" child, or to
        /// this object.
        /// </summary>
        public void NotifyVisualHierarchyReplaced(GameObject outgoingVisual, GameObject newVisual, bool rebindComponents = true)
        {
            if (outgoingVisual != null)
            {
                RiftToonInking.UnregisterCharacterHierarchy(outgoingVisual);
                GlbGeometricNormalBuilder.InvalidateHierarchy(outgoingVisual, false);
            }

            var visualTarget = newVisual;
            if (visualTarget == null)
            {
                var existingVisual = transform.Find("VexVisual");
                visualTarget = existingVisual != null ? existingVisual.gameObject : gameObject;
            }

            if (rebindComponents)
            {
                // Same fallback as ActiveVisualProfile.
                var resolvedVisual = _activeVisualProfile ?? ResolvedSkin.Visual;
                if (TryGetComponent<VexAnimationDriver>(out var animationDriver))
                {
                    animationDriver.RebindVisual(visualTarget, resolvedVisual, ResolvedSkin.VanillaVisual, _lastAppliedSubmeshPlan);
                }

                if (TryGetComponent<VexShadowPresenceRig>(out var shadowRig))
                {
                    shadowRig.RebindVisual(visualTarget != null ? visualTarget.transform : null);
                }
            }

            // The target is invalidated before normals are applied, so cached data from an earlier
            // model under the same hierarchy is not reused.
            GlbGeometricNormalBuilder.InvalidateHierarchy(visualTarget, false);
            GlbGeometricNormalBuilder.PruneDestroyedRenderersAndMeshes();
            if (visualTarget != null)
            {
                GlbGeometricNormalBuilder.ApplyToHierarchyIfEnabled(visualTarget);
            }
            RiftToonInking.RefreshCharacterHierarchy(gameObject, outgoingVisual, null);
        }

        private void OnDestroy()
        {
            // Raising the generation makes a pending async callback release its own lease instead
            // of applying its result.
            _asyncRequestGeneration++;

            if (!string.IsNullOrEmpty(_activeLazyLeaseSkinId))
            {
                // Each lease field is cleared before its release call, and assets are not unloaded
                // during teardown.
                string localLease = _activeLazyLeaseSkinId;
                _activeLazyLeaseSkinId = null;
                SkinAssetLoader.ReleaseVisualProfile(localLease, unloadUnusedAssets: false);
            }
            if (!string.IsNullOrEmpty(_activeLazyVfxLeaseSkinId))
            {
                string localLease = _activeLazyVfxLeaseSkinId;
                _activeLazyVfxLeaseSkinId = null;
                SkinAssetLoader.ReleaseVfxProfile(localLease, unloadUnusedAssets: false);
            }
            if (!string.IsNullOrEmpty(_activeLazyAudioLeaseSkinId))
            {
                string localLease = _activeLazyAudioLeaseSkinId;
                _activeLazyAudioLeaseSkinId = null;
                SkinAssetLoader.ReleaseAudioProfile(localLease, unloadUnusedAssets: false);
            }
        }
    }
}

/*
 * Builds and runs an offscreen 3D preview of a Vex skin. A hidden rig under one root holds a
 * camera that renders into a RenderTexture, three point lights, a pedestal of scaled cylinders
 * with a spinning seal quad, and a turntable that carries the preview actor. Initialize builds the
 * rig once and leaves it inactive; Show and PreviewSkin call Initialize themselves, switch the rig
 * on, and PreviewSkin mounts a skin and recolours the lights and seal from its VFX palette. Update
 * eases the turntable toward the target yaw, spins the seal, and ticks either the recall preview
 * or the idle locomotion. HideAndRelease switches back to the classic skin, hides the rig and
 * republishes the active skin's theme and audio.
 */
using System;
using MellaLix.Audio;
using MellaLix.Core;
using MellaLix.Core.Skins;
using MellaLix.Player;
using MellaLix.VFX;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace MellaLix.UI
{
    /// <summary>
    /// Premium 3D Skins Gallery stage — hextech sanctum pedestal, sanctum lighting, RenderTexture camera.
    /// Built on a remote world rig, away from the live scene.
    /// </summary>
    public class SkinsGalleryStage : MonoBehaviour
    {
        /// <summary>
        /// Every stage part is placed in local space under the root, so this one value moves the
        /// whole rig. The camera's 24-unit far plane keeps anything 140 units away out of its view.
        /// </summary>
        private static readonly Vector3 StageWorldOrigin = new Vector3(0f, -140f, 0f);

        /// <summary>
        /// Stays null until Initialize runs. It then serves as the build-once guard, and its
        /// activeSelf gates all per-frame work in Update.
        /// </summary>
        private GameObject _stageRoot;
        private Camera _stageCamera;
        private RenderTexture _renderTexture;
        private Transform _turntableRoot;
        private GameObject _previewVexGo;
        private VexSkinBinding _previewBinding;
        private VexAnimationDriver _previewAnim;
        private VexRecallController _previewRecall;

        private Light _keyLight;
        private Light _rimLight;
        private Light _fillLight;

        private Renderer _pedestalSealRenderer;
        private Material _pedestalBodyMat;
        private Material _pedestalTrimMat;
        private Material _pedestalSealMat;
        private MaterialPropertyBlock _sealMpb;
        /// <summary>
        /// True only when the seal material really resolved to the void-ground shader. It picks
        /// which set of properties UpdatePedestalSealVisuals writes.
        /// </summary>
        private bool _sealIsVoidShader;
        private float _sealSpinAngle;
        /// <summary>
        /// Current turntable yaw, eased each frame toward _targetYawDegrees. 198 is the facing that
        /// Show and ResetCameraYaw restore.
        /// </summary>
        private float _yawDegrees = 198f;
        private float _targetYawDegrees = 198f;
        /// <summary>
        /// Accent colours for the rim light and the seal. PreviewSkin replaces them from the
        /// mounted skin's palette, and vanilla themes fall back to these two ArtBible colours.
        /// </summary>
        private Color _activeAccentPrimary = ArtBible.ShadowPurple;
        private Color _activeAccentSecondary = ArtBible.DoomCyan;
        private bool _isLockedVisual;
        private string _previewedSkinId;

        public RenderTexture PreviewTexture => _renderTexture;
        public string PreviewedSkinId => _previewedSkinId;
        public bool IsLockedVisual => _isLockedVisual;
        /// <summary>
        /// Also false before Initialize, while no recall controller exists.
        /// </summary>
        public bool IsRecallPreviewActive => _previewRecall != null && _previewRecall.IsActive;
        public VexSkinBinding PreviewBinding => _previewBinding;

        /// <summary>
        /// Safe to call repeatedly, because it returns at once after the first build. Order
        /// matters: the texture must exist before the camera targets it, and every builder parents
        /// to _stageRoot. The root ends inactive, so nothing renders or updates until Show or
        /// PreviewSkin.
        /// </summary>
        public void Initialize()
        {
            if (_stageRoot != null)
            {
                return;
            }

            _stageRoot = new GameObject("SkinsGallery3DStageRoot");
            _stageRoot.transform.SetParent(transform, false);
            _stageRoot.transform.position = StageWorldOrigin;

            BuildRenderTexture();
            BuildStageCamera();
            BuildSanctumLighting();
            BuildHextechPedestal();
            BuildPreviewVexHolder();

            _stageRoot.SetActive(false);
        }

        private void BuildRenderTexture()
        {
            const int width = 1440;
            const int height = 1080;

            // 24-bit depth buffer, with 4x MSAA only when the hardware reports multisampled
            // texture support and 1 sample otherwise.
            _renderTexture = new RenderTexture(width, height, 24, RenderTextureFormat.ARGB32)
            {
                name = "RT_SkinsGalleryPreview",
                antiAliasing = SystemInfo.supportsMultisampledTextures > 0 ? 4 : 1,
                filterMode = FilterMode.Bilinear,
                wrapMode = TextureWrapMode.Clamp
            };
            // Create allocates the GPU surface now instead of on first use.
            _renderTexture.Create();
        }

        private void BuildStageCamera()
        {
            GameObject camGo = new GameObject("SkinsGalleryCamera");
            camGo.transform.SetParent(_stageRoot.transform, false);

            // Slightly raised framing, offset to the right of the pedestal.
            camGo.transform.localPosition = new Vector3(0.18f, 1.1f, -5.05f);
            camGo.transform.localRotation = Quaternion.Euler(4.5f, -2f, 0f);

            _stageCamera = camGo.AddComponent<Camera>();
            _stageCamera.clearFlags = CameraClearFlags.SolidColor;
            // Pixels not covered by stage geometry keep zero alpha in the texture.
            _stageCamera.backgroundColor = new Color(0f, 0f, 0f, 0f);
            _stageCamera.fieldOfView = 31f;
            _stageCamera.nearClipPlane = 0.1f;
            _stageCamera.farClipPlane = 24f;
            _stageCamera.targetTexture = _renderTexture;
            _stageCamera.allowHDR = false;
            _stageCamera.allowMSAA = true;
            // This camera draws only into its target texture, and the low depth places it early in
            // camera order.
            _stageCamera.depth = -20f;

            // Fetching before adding avoids a second URP data component when one is already
            // attached. URP antialiasing is off because the texture's own MSAA handles edges, and
            // post-processing and shadows are off as well.
            UniversalAdditionalCameraData urpData = camGo.GetComponent<UniversalAdditionalCameraData>();
            if (urpData == null) urpData = camGo.AddComponent<UniversalAdditionalCameraData>();
            urpData.renderPostProcessing = false;
            urpData.antialiasing = AntialiasingMode.None;
            urpData.renderShadows = false;
        }

        /// <summary>
        /// All three lights are shadowless point lights. These values only cover the first build:
        /// ApplyStageLightingForLockState overwrites intensity and colour on every PreviewSkin, so
        /// the unlocked key light becomes 18.5, not 18.
        /// </summary>
        private void BuildSanctumLighting()
        {
            GameObject keyGo = new GameObject("GalleryKeyLight");
            keyGo.transform.SetParent(_stageRoot.transform, false);
            keyGo.transform.localPosition = new Vector3(-2.6f, 4.2f, -3.2f);
            _keyLight = keyGo.AddComponent<Light>();
            _keyLight.type = LightType.Point;
            _keyLight.range = 14f;
            _keyLight.color = new Color(1f, 0.93f, 0.80f, 1f);
            _keyLight.intensity = 18f;
            _keyLight.shadows = LightShadows.None;

            GameObject rimGo = new GameObject("GalleryRimLight");
            rimGo.transform.SetParent(_stageRoot.transform, false);
            rimGo.transform.localPosition = new Vector3(2.8f, 2.7f, 2.5f);
            _rimLight = rimGo.AddComponent<Light>();
            _rimLight.type = LightType.Point;
            _rimLight.range = 12f;
            _rimLight.color = ArtBible.ShadowPurple;
            _rimLight.intensity = 14f;
            _rimLight.shadows = LightShadows.None;

            GameObject fillGo = new GameObject("GalleryFillLight");
            fillGo.transform.SetParent(_stageRoot.transform, false);
            fillGo.transform.localPosition = new Vector3(2.2f, 0.8f, -2.6f);
            _fillLight = fillGo.AddComponent<Light>();
            _fillLight.type = LightType.Point;
            _fillLight.range = 11f;
            _fillLight.color = new Color(0.72f, 0.66f, 0.90f, 1f);
            _fillLight.intensity = 6.5f;
            _fillLight.shadows = LightShadows.None;
        }

        private void BuildHextechPedestal()
        {
            GameObject pedestalRoot = new GameObject("HextechPedestal");
            pedestalRoot.transform.SetParent(_stageRoot.transform, false);
            pedestalRoot.transform.localPosition = Vector3.zero;

            // Fall back to URP Lit, then URP Unlit, when the stylized shader is missing.
            Shader pedestalShader = Shader.Find("MellaLix/StylizedLit") ??
                              Shader.Find("Universal Render Pipeline/Lit") ??
                              Shader.Find("Universal Render Pipeline/Unlit");
            _pedestalBodyMat = new Material(pedestalShader) { name = "Mat_GalleryPedestalObsidian" };
            _pedestalBodyMat.SetColor("_BaseColor", new Color(0.11f, 0.085f, 0.16f, 1f));
            // _BaseColor is set unconditionally, but the rim properties only when the resolved
            // shader declares them, since the fallback shaders may not.
            if (_pedestalBodyMat.HasProperty("_RimColor"))
            {
                _pedestalBodyMat.SetColor("_RimColor", new Color(0.55f, 0.42f, 0.22f, 1f));
                _pedestalBodyMat.SetFloat("_RimStrength", 0.22f);
            }

            _pedestalTrimMat = new Material(pedestalShader) { name = "Mat_GalleryPedestalBronze" };
            _pedestalTrimMat.SetColor("_BaseColor", new Color(0.76f, 0.59f, 0.27f, 1f));
            if (_pedestalTrimMat.HasProperty("_EmissionColor"))
            {
                _pedestalTrimMat.SetColor("_EmissionColor", new Color(0.24f, 0.17f, 0.06f, 1f));
            }

            // Layered low-cost pedestal (bottom → top), all below Vex feet (Y≈0).
            CreatePedestalCylinder(
                "PedestalLowerTier",
                pedestalRoot.transform,
                new Vector3(0f, -0.14f, 0f),
                new Vector3(2.45f, 0.07f, 2.45f),
                _pedestalBodyMat);

            // Unity's cylinder primitive is 2 units tall, so a Y scale of 0.025 gives a 0.05 ring.
            // Centred at -0.055, it spans -0.08 to -0.03, inside the lower tier's -0.28 to 0 span
            // (height 0.14, centre -0.14).
            CreatePedestalCylinder(
                "PedestalBronzeRing",
                pedestalRoot.transform,
                new Vector3(0f, -0.055f, 0f),
                new Vector3(2.14f, 0.025f, 2.14f),
                _pedestalTrimMat);

            // Height 0.056 centred at -0.025 covers -0.053 to 0.003. The inner collar that follows
            // (0.016 high, centre 0.002) tops out at 0.010, still below the turntable at 0.012.
            CreatePedestalCylinder(
                "PedestalTopDais",
                pedestalRoot.transform,
                new Vector3(0f, -0.025f, 0f),
                new Vector3(1.96f, 0.028f, 1.96f),
                _pedestalBodyMat);

            CreatePedestalCylinder(
                "PedestalInnerCollar",
                pedestalRoot.transform,
                new Vector3(0f, 0.002f, 0f),
                new Vector3(1.66f, 0.008f, 1.66f),
                _pedestalTrimMat);

            // VOID / arcane seal on floor (MPB-driven, slow spin in Update).
            _sealMpb = new MaterialPropertyBlock();
            // The call is given a preferred shader and a URP Unlit fallback. The result is tested
            // against the void shader name rather than assumed.
            _pedestalSealMat = VexVfxFactory.CreateMaterial(
                "VFX/Mat_VexVoidGround",
                "MellaLix/VexVoidGround",
                "Universal Render Pipeline/Unlit");
            _sealIsVoidShader = VexVfxFactory.IsVexShader(_pedestalSealMat, "MellaLix/VexVoidGround");

            // A Unity quad faces -Z; a 90° X rotation turns its face to +Y so it lies flat. Update
            // keeps X at 90 and spins only the Y angle.
            GameObject seal = GameObject.CreatePrimitive(PrimitiveType.Quad);
            seal.name = "PedestalArcaneSeal";
            // Removes the primitive's built-in collider so the stage mesh takes no part in physics
            // or raycasts.
            DestroyCollider(seal);
            seal.transform.SetParent(pedestalRoot.transform, false);
            seal.transform.localPosition = new Vector3(0f, 0.015f, 0f);
            seal.transform.localRotation = Quaternion.Euler(90f, 0f, 0f);
            seal.transform.localScale = new Vector3(1.92f, 1.92f, 1f);
            _pedestalSealRenderer = seal.GetComponent<Renderer>();
            _pedestalSealRenderer.sharedMaterial = _pedestalSealMat;
            _pedestalSealRenderer.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            _pedestalSealRenderer.receiveShadows = false;
        }

        /// <summary>
        /// Returns the created object, though the pedestal builder ignores it.
        /// </summary>
        private static GameObject CreatePedestalCylinder(
            string name,
            Transform parent,
            Vector3 localPos,
            Vector3 localScale,
            Material mat)
        {
            GameObject go = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            go.name = name;
            DestroyCollider(go);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = localScale;

            Renderer r = go.GetComponent<Renderer>();
            r.sharedMaterial = mat;
            r.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
            r.receiveShadows = false;
            return go;
        }

        /// <summary>
        /// In play mode, Destroy defers removal to the end of the frame. Outside play mode Destroy
        /// is not allowed, so DestroyImmediate is used.
        /// </summary>
        private static void DestroyCollider(GameObject go)
        {
            if (go != null && go.TryGetComponent<Collider>(out Collider col))
            {
                if (Application.isPlaying)
                {
                    UnityEngine.Object.Destroy(col);
                }
                else
                {
                    UnityEngine.Object.DestroyImmediate(col);
                }
            }
        }

        /// <summary>
        /// Yaw is applied to the turntable pivot, and the actor sits at its origin, so it spins in
        /// place. The recall controller is wired to the actor's animation driver and skin binding,
        /// and the other two arguments are null.
        /// </summary>
        private void BuildPreviewVexHolder()
        {
            GameObject holder = new GameObject("VexTurntable");
            holder.transform.SetParent(_stageRoot.transform, false);
            holder.transform.localPosition = new Vector3(0f, 0.012f, 0f);
            holder.transform.localRotation = Quaternion.Euler(0f, _yawDegrees, 0f);
            _turntableRoot = holder.transform;

            _previewVexGo = new GameObject("VexGalleryPreviewActor");
            _previewVexGo.transform.SetParent(_turntableRoot, false);
            _previewVexGo.transform.localPosition = Vector3.zero;
            _previewVexGo.transform.localRotation = Quaternion.identity;

            _previewBinding = _previewVexGo.AddComponent<VexSkinBinding>();
            _previewAnim = _previewVexGo.AddComponent<VexAnimationDriver>();
            _previewRecall = _previewVexGo.AddComponent<VexRecallController>();
            _previewRecall.Initialize(null, _previewAnim, _previewBinding, null);
        }

        /// <summary>
        /// Both current and target yaw are reset, so the turntable snaps to 198 instead of easing
        /// back from a previous angle.
        /// </summary>
        public void Show()
        {
            Initialize();
            if (_stageRoot != null && !_stageRoot.activeSelf)
            {
                _stageRoot.SetActive(true);
            }

            _yawDegrees = 198f;
            _targetYawDegrees = 198f;
            if (_turntableRoot != null)
            {
                _turntableRoot.localRotation = Quaternion.Euler(0f, _yawDegrees, 0f);
            }
        }

        public void PreviewSkin(CharacterSkinDefinitionSO skin, bool isLockedDarkened)
        {
            Initialize();
            if (_stageRoot != null && !_stageRoot.activeSelf)
            {
                _stageRoot.SetActive(true);
            }

            _isLockedVisual = isLockedDarkened;
            // A null skin previews "vex_classic".
            string skinId = skin != null ? skin.SkinId : "vex_classic";

            // A running recall is cancelled before the skin underneath it changes.
            if (_previewRecall != null && _previewRecall.IsActive)
            {
                _previewRecall.CancelRecall("preview_switch");
            }

            if (AudioManager.Instance != null)
            {
                AudioManager.Instance.SuppressGameplaySfx = true;
            }

            if (_previewBinding != null)
            {
                // The unlock check is bypassed so locked skins can still be shown, darkened.
                // unloadUnusedPrevious is false, so earlier skins' assets stay loaded until
                // HideAndRelease. If the requested id fails, the classic skin is mounted instead.
                if (!_previewBinding.ApplySkinById(skinId, bypassUnlockCheckForDebug: true, unloadUnusedPrevious: false))
                {
                    _previewBinding.ApplySkinById("vex_classic", bypassUnlockCheckForDebug: true, unloadUnusedPrevious: false);
                }

                // Reads MountedSkinId rather than skinId, so the property reflects the classic
                // fallback when it happened.
                _previewedSkinId = _previewBinding.MountedSkinId;
                SkinVfxThemeSnapshot theme = _previewBinding.ActiveVfxTheme;
                _activeAccentPrimary = theme.IsVanilla ? ArtBible.ShadowPurple : theme.Palette.PrimaryMagic;
                _activeAccentSecondary = theme.IsVanilla ? ArtBible.DoomCyan : theme.Palette.DoomHighlight;

                // StartMenuIdle picks the idle state, and the immediate sample poses the model
                // before the next render, not a frame later.
                _previewAnim?.StartMenuIdle();
                SampleIdleImmediately();
            }

            // Runs after the accents are updated, so the rim light uses the new skin's palette.
            ApplyStageLightingForLockState(isLockedDarkened);
            UpdatePedestalSealVisuals();
        }

        /// <summary>
        /// Tries the resolved "Idle_Loop" clip, then "Idle_Hold". It returns without effect if
        /// there is no legacy Animation component or neither clip exists on it. Sample applies the
        /// first pose at once.
        /// </summary>
        private void SampleIdleImmediately()
        {
            if (_previewVexGo == null || _previewAnim == null)
            {
                return;
            }

            Animation animation = _previewVexGo.GetComponentInChildren<Animation>(includeInactive: true);
            if (animation == null)
            {
                return;
            }

            string idleClip = _previewAnim.ResolveClipName("Idle_Loop");
            if (string.IsNullOrEmpty(idleClip) || animation[idleClip] == null)
            {
                idleClip = _previewAnim.ResolveClipName("Idle_Hold");
            }

            if (string.IsNullOrEmpty(idleClip) || animation[idleClip] == null)
            {
                return;
            }

            animation.Play(idleClip, PlayMode.StopAll);
            AnimationState state = animation[idleClip];
            state.wrapMode = WrapMode.Loop;
            state.enabled = true;
            state.weight = 1f;
            animation.Sample();
        }

        /// <summary>
        /// Works as a toggle. Locked previews refuse. A running recall is cancelled and idle
        /// resumes, returning false. Otherwise the result of starting a recall (argument 4) is
        /// returned.
        /// </summary>
        public bool TryPreviewRecall()
        {
            if (_isLockedVisual)
            {
                return false;
            }

            if (_previewRecall == null)
            {
                return false;
            }

            if (_previewRecall.IsActive)
            {
                _previewRecall.CancelRecall("toggle_off");
                _previewAnim?.StartMenuIdle();
                return false;
            }

            return _previewRecall.TryStartRecall(4f);
        }

        /// <summary>
        /// The target is never wrapped, and Update eases over the raw numeric gap. A delta of 360
        /// therefore produces one full visible turn, not a no-op.
        /// </summary>
        public void AddYawDelta(float deltaDegrees)
        {
            _targetYawDegrees += deltaDegrees;
        }

        public void ResetCameraYaw()
        {
            _targetYawDegrees = 198f;
        }

        /// <summary>
        /// Order: cancel recall, restore classic on the preview actor, hide the rig, then restore
        /// global skin state and unload.
        /// </summary>
        public void HideAndRelease()
        {
            if (_previewRecall != null && _previewRecall.IsActive)
            {
                _previewRecall.CancelRecall("gallery_closed");
            }

            // The case-insensitive compare skips a redundant re-mount when classic is already
            // shown.
            if (_previewBinding != null && !string.Equals(_previewBinding.MountedSkinId, "vex_classic", StringComparison.OrdinalIgnoreCase))
            {
                _previewBinding.ApplySkinById("vex_classic", bypassUnlockCheckForDebug: true, unloadUnusedPrevious: false);
            }

            if (_stageRoot != null)
            {
                _stageRoot.SetActive(false);
            }

            // The globally active skin is resolved from the catalog. Its VFX theme and audio
            // profile are published again, and nothing is published when resolution is invalid.
            ResolvedCharacterSkin active = CharacterSkinCatalog.ResolveActiveSkin("vex");
            if (active.IsValid)
            {
                SkinVfxThemeRuntime.PublishActiveVexTheme(active, active.Vfx);
                AudioManager.Instance?.ApplySkinAudioProfile(active, active.Audio);
            }

            // A non-forced unload pass, since previews were mounted without unloading their
            // predecessors.
            SkinAssetLoader.UnloadUnusedSkinAssetsIfNeeded(force: false);
        }

        /// <summary>
        /// Locked mode dims all three lights: key 18.5 to 7.2, rim 14.5 to 8.5, fill 6.8 to 2.6.
        /// The rim is pulled 55% from the primary accent toward a muted purple. Unlocked, the rim
        /// sits 35% of the way from the primary accent to the secondary.
        /// </summary>
        private void ApplyStageLightingForLockState(bool locked)
        {
            if (_keyLight != null)
            {
                _keyLight.intensity = locked ? 7.2f : 18.5f;
                _keyLight.color = locked
                    ? new Color(0.68f, 0.64f, 0.78f, 1f)
                    : new Color(1f, 0.93f, 0.80f, 1f);
            }

            if (_rimLight != null)
            {
                _rimLight.intensity = locked ? 8.5f : 14.5f;
                _rimLight.color = locked
                    ? Color.Lerp(_activeAccentPrimary, new Color(0.45f, 0.36f, 0.58f, 1f), 0.55f)
                    : Color.Lerp(_activeAccentPrimary, _activeAccentSecondary, 0.35f);
            }

            if (_fillLight != null)
            {
                _fillLight.intensity = locked ? 2.6f : 6.8f;
                _fillLight.color = locked
                    ? new Color(0.40f, 0.36f, 0.55f, 1f)
                    : new Color(0.75f, 0.68f, 0.92f, 1f);
            }
        }

        /// <summary>
        /// Clearing first stops properties from the other branch, or from a previous skin,
        /// lingering on the block. The locked state swaps accents for the bronze theme colours and
        /// lowers alpha from 0.78 to 0.36. Only the void shader receives edge, rune and swirl
        /// values; any other shader gets just a base colour carrying that alpha.
        /// </summary>
        private void UpdatePedestalSealVisuals()
        {
            if (_pedestalSealRenderer == null || _sealMpb == null)
            {
                return;
            }

            _sealMpb.Clear();
            Color primary = _isLockedVisual ? UiTheme.BronzeDark : _activeAccentPrimary;
            Color secondary = _isLockedVisual ? UiTheme.BronzeMid : _activeAccentSecondary;
            float alpha = _isLockedVisual ? 0.36f : 0.78f;

            if (_sealIsVoidShader)
            {
                _sealMpb.SetColor(VexShaderProps.CoreColor, new Color(0.04f, 0.02f, 0.08f, 0.55f));
                _sealMpb.SetColor(VexShaderProps.EdgeColor, primary);
                _sealMpb.SetColor(VexShaderProps.SecondaryColor, secondary);
                _sealMpb.SetFloat(VexShaderProps.EdgeIntensity, _isLockedVisual ? 1.15f : 2.4f);
                _sealMpb.SetFloat(VexShaderProps.RuneIntensity, _isLockedVisual ? 0.65f : 1.35f);
                _sealMpb.SetFloat(VexShaderProps.SwirlSpeed, _isLockedVisual ? 0.22f : 0.6f);
                _sealMpb.SetFloat(VexShaderProps.PullSpeed, 0.14f);
                _sealMpb.SetFloat(VexShaderProps.Alpha, alpha);
            }
            else
            {
                Color baseCol = primary;
                baseCol.a = alpha;
                _sealMpb.SetColor(VexShaderProps.BaseColor, baseCol);
            }

            _pedestalSealRenderer.SetPropertyBlock(_sealMpb);
        }

        private void Update()
        {
            if (_stageRoot == null || !_stageRoot.activeSelf)
            {
                return;
            }

            // Unscaled time keeps the preview moving when timeScale is 0, and the step is capped
            // at 0.05 s. The factor 1-exp(-10·dt) is frame-rate independent: at 60 fps (dt≈0.0167)
            // it closes about 15% of the remaining gap per frame, and at the cap about 39%.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            _yawDegrees = Mathf.Lerp(_yawDegrees, _targetYawDegrees, 1f - Mathf.Exp(-10f * dt));
            if (_turntableRoot != null)
            {
                _turntableRoot.localRotation = Quaternion.Euler(0f, _yawDegrees, 0f);
            }

            if (_pedestalSealRenderer != null)
            {
                // The seal turns at 14°/s unlocked and 6°/s locked, with the angle kept in 0–360
                // by the modulo.
                _sealSpinAngle = (_sealSpinAngle + dt * (_isLockedVisual ? 6f : 14f)) % 360f;
                _pedestalSealRenderer.transform.localRotation = Quaternion.Euler(90f, _sealSpinAngle, 0f);
            }

            // While a recall runs, it alone drives the actor and idle locomotion is skipped.
            // Otherwise zero speed and false keep the idle state updating.
            if (_previewRecall != null && _previewRecall.IsActive)
            {
                _previewRecall.TickRecall(dt);
                return;
            }

            _previewAnim?.UpdateLocomotion(0f, false);
        }

        /// <summary>
        /// The camera's target is cleared before the texture is released, so the camera no longer
        /// points at a destroyed texture.
        /// </summary>
        private void OnDestroy()
        {
            if (_renderTexture != null)
            {
                if (_stageCamera != null)
                {
                    _stageCamera.targetTexture = null;
                }

                _renderTexture.Release();
                Destroy(_renderTexture);
                _renderTexture = null;
            }

            VexVfxFactory.SafeDestroy(_pedestalBodyMat);
            VexVfxFactory.SafeDestroy(_pedestalTrimMat);
            VexVfxFactory.SafeDestroy(_pedestalSealMat);
        }
    }
}

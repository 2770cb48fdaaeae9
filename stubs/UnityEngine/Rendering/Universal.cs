// Stand-in for URP (UnityEngine.Rendering / UnityEngine.Rendering.Universal): pipeline asset, per-camera/light data, volumes and the render-pass types, as plain values; nothing renders, so no pass or camera callback ever runs.
using System;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine.Rendering
{
    /// <summary>Render context handed to camera callbacks (never raised in the stand-in).</summary>
    public struct ScriptableRenderContext
    {
    }

    /// <summary>Pipeline callbacks. Nothing renders, so beginCameraRendering never fires; subscribing is allowed.</summary>
    public static class RenderPipelineManager
    {
#pragma warning disable CS0067 // never raised: no camera ever renders
        public static event Action<ScriptableRenderContext, Camera> beginCameraRendering;
#pragma warning restore CS0067
    }

    /// <summary>A post-processing volume: weight and profiles kept. profile gives this volume's own copy of sharedProfile.</summary>
    public class Volume : MonoBehaviour
    {
        private VolumeProfile _profile;

        public float weight { get; set; } = 1f;
        public VolumeProfile sharedProfile { get; set; }

        public VolumeProfile profile
        {
            get
            {
                if (_profile == null && sharedProfile != null) _profile = sharedProfile.CloneProfile();
                return _profile;
            }
        }
    }

    /// <summary>A list of volume components (overrides).</summary>
    public sealed class VolumeProfile : ScriptableObject
    {
        internal List<VolumeComponent> components = new List<VolumeComponent>();

        public bool TryGet<T>(out T component) where T : VolumeComponent
        {
            foreach (var c in components)
                if (c is T t) { component = t; return true; }
            component = null;
            return false;
        }

        /// <summary>Deep copy: each component and each of its parameters copied.</summary>
        internal VolumeProfile CloneProfile()
        {
            var copy = CreateInstance<VolumeProfile>();
            copy.name = name;
            foreach (var c in components) copy.components.Add(c?.CloneComponent());
            return copy;
        }
    }

    /// <summary>Base of volume overrides (Bloom, Vignette, ...).</summary>
    public class VolumeComponent : ScriptableObject
    {
        internal VolumeComponent CloneComponent()
        {
            var copy = (VolumeComponent)CreateInstance(GetType());
            for (Type t = GetType(); t != null && t != typeof(VolumeComponent); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    object v = f.GetValue(this);
                    f.SetValue(copy, v is VolumeParameter p ? p.CloneParameter() : v);
                }
            }
            return copy;
        }
    }

    /// <summary>Untyped base of volume parameters.</summary>
    public abstract class VolumeParameter
    {
        /// <summary>Only parameters with overrideState set take effect in Unity.</summary>
        public bool overrideState { get; set; }

        internal VolumeParameter CloneParameter() => (VolumeParameter)MemberwiseClone();
    }

    public class VolumeParameter<T> : VolumeParameter
    {
        protected T m_Value;

        public VolumeParameter(T value, bool overrideState = false)
        {
            m_Value = value;
            this.overrideState = overrideState;
        }

        public virtual T value { get => m_Value; set => m_Value = value; }
    }

    public class FloatParameter : VolumeParameter<float>
    {
        public FloatParameter(float value, bool overrideState = false) : base(value, overrideState) { }
    }

    /// <summary>Float kept at or above min.</summary>
    public class MinFloatParameter : VolumeParameter<float>
    {
        private readonly float min;
        public MinFloatParameter(float value, float min, bool overrideState = false) : base(value, overrideState) { this.min = min; }
        public override float value { get => m_Value; set => m_Value = Math.Max(value, min); }
    }

    /// <summary>Float kept within [min, max].</summary>
    public class ClampedFloatParameter : VolumeParameter<float>
    {
        private readonly float min, max;
        public ClampedFloatParameter(float value, float min, float max, bool overrideState = false) : base(value, overrideState) { this.min = min; this.max = max; }
        public override float value { get => m_Value; set => m_Value = Math.Clamp(value, min, max); }
    }

    public class ColorParameter : VolumeParameter<Color>
    {
        public ColorParameter(Color value, bool overrideState = false) : base(value, overrideState) { }
    }
}

namespace UnityEngine.Rendering.Universal
{
    public enum AntialiasingMode { None = 0, FastApproximateAntialiasing = 1, SubpixelMorphologicalAntiAliasing = 2, TemporalAntiAliasing = 3 }

    public enum AntialiasingQuality { High = 2 }

    public enum SoftShadowQuality { UsePipelineSettings = 0, Low = 1, Medium = 2, High = 3 }

    public enum TemporalAAQuality { High = 3 }

    public enum UpscalingFilterSelection { Auto = 0 }

    public enum RenderPassEvent { BeforeRenderingOpaques = 250 }

    /// <summary>URP's pipeline asset: the quality values the game reads and writes, with URP's defaults.</summary>
    public sealed class UniversalRenderPipelineAsset : RenderPipelineAsset
    {
        public UniversalRenderPipelineAsset() { name = "UniversalRenderPipelineAsset"; }

        public float renderScale { get; set; } = 1f;
        public int msaaSampleCount { get; set; } = 1;
        public bool supportsHDR { get; set; } = true;
        public float shadowDistance { get; set; } = 50f;
        public int shadowCascadeCount { get; set; } = 4;
        public int mainLightShadowmapResolution { get; set; } = 2048;
        public float cascade2Split { get; set; } = 0.25f;
        public Vector2 cascade3Split { get; set; } = new Vector2(0.1f, 0.3f);
        public Vector3 cascade4Split { get; set; } = new Vector3(0.067f, 0.2f, 0.467f);
        public float cascadeBorder { get; set; } = 0.2f;
        public float shadowDepthBias { get; set; } = 1f;
        public float shadowNormalBias { get; set; } = 1f;
        public bool supportsCameraOpaqueTexture { get; set; }
        public UpscalingFilterSelection upscalingFilter { get; set; } = UpscalingFilterSelection.Auto;
    }

    /// <summary>Temporal anti-aliasing settings (held by the camera data and edited by ref).</summary>
    public static class TemporalAA
    {
        public struct Settings
        {
            public TemporalAAQuality quality;
            public float baseBlendFactor;
            public float jitterScale;
            public float varianceClampScale;
            public float contrastAdaptiveSharpening;
        }
    }

    /// <summary>URP's per-camera settings, as values.</summary>
    public sealed class UniversalAdditionalCameraData : MonoBehaviour
    {
        private static readonly ScriptableRenderer s_renderer = new ScriptableRenderer();
        private TemporalAA.Settings _taa = new TemporalAA.Settings
        {
            quality = TemporalAAQuality.High, baseBlendFactor = 0.875f, jitterScale = 1f, varianceClampScale = 0.9f,
        };

        public bool renderPostProcessing { get; set; }
        public AntialiasingMode antialiasing { get; set; } = AntialiasingMode.None;
        public AntialiasingQuality antialiasingQuality { get; set; } = AntialiasingQuality.High;
        public bool renderShadows { get; set; } = true;

        /// <summary>Overlay cameras stacked on this (base) camera; empty unless the game adds some.</summary>
        public List<Camera> cameraStack { get; } = new List<Camera>();

        /// <summary>Returned by ref so edits land in this camera's settings.</summary>
        public ref TemporalAA.Settings taaSettings => ref _taa;

        /// <summary>The (one, shared) renderer; it accepts passes and never runs them.</summary>
        public ScriptableRenderer scriptableRenderer => s_renderer;
    }

    /// <summary>URP's per-light settings, as values.</summary>
    public sealed class UniversalAdditionalLightData : MonoBehaviour
    {
        public SoftShadowQuality softShadowQuality { get; set; } = SoftShadowQuality.UsePipelineSettings;
    }

    public static class LightExtensions
    {
        /// <summary>The light's UniversalAdditionalLightData, added if missing (as URP does).</summary>
        public static UniversalAdditionalLightData GetUniversalAdditionalLightData(this Light light)
        {
            if (light.TryGetComponent(out UniversalAdditionalLightData data)) return data;
            return light.gameObject.AddComponent<UniversalAdditionalLightData>();
        }
    }

    /// <summary>Base of custom render passes; the game's subclass only sets renderPassEvent. Never executed.</summary>
    public abstract class ScriptableRenderPass
    {
        public RenderPassEvent renderPassEvent { get; set; }
    }

    /// <summary>A renderer's pass queue: enqueued passes are dropped since no frame is rendered.</summary>
    public class ScriptableRenderer
    {
        public void EnqueuePass(ScriptableRenderPass pass) { }
    }

    public sealed class Bloom : VolumeComponent
    {
        public MinFloatParameter threshold = new MinFloatParameter(0.9f, 0f);
        public MinFloatParameter intensity = new MinFloatParameter(0f, 0f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new FloatParameter(0f);
        public ClampedFloatParameter contrast = new ClampedFloatParameter(0f, -100f, 100f);
        public ClampedFloatParameter saturation = new ClampedFloatParameter(0f, -100f, 100f);
    }

    public sealed class Vignette : VolumeComponent
    {
        public ClampedFloatParameter intensity = new ClampedFloatParameter(0f, 0f, 1f);
    }

    public sealed class SplitToning : VolumeComponent
    {
        public ColorParameter shadows = new ColorParameter(new Color(0.5f, 0.5f, 0.5f, 1f));
        public ColorParameter highlights = new ColorParameter(new Color(0.5f, 0.5f, 0.5f, 1f));
    }
}

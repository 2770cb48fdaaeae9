// Stand-in for Unity's lights, reflection probes, RenderSettings, QualitySettings, GraphicsSettings and ScreenCapture: values kept; a screenshot is the screen size filled with the clear colour.
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    /// <summary>A light's settings (nothing is lit). Defaults as a new Unity light: point, white, intensity 1, range 10, no shadows.</summary>
    public sealed class Light : Behaviour
    {
        public LightType type { get; set; } = LightType.Point;
        public Color color { get; set; } = new Color(1f, 1f, 1f, 1f);
        public float intensity { get; set; } = 1f;
        public float range { get; set; } = 10f;
        public LightShadows shadows { get; set; } = LightShadows.None;
    }

    /// <summary>A reflection probe's settings; RenderProbe does no rendering.</summary>
    public sealed class ReflectionProbe : Behaviour
    {
        private static int s_nextRenderId;

        public ReflectionProbeMode mode { get; set; } = ReflectionProbeMode.Baked;
        public ReflectionProbeRefreshMode refreshMode { get; set; } = ReflectionProbeRefreshMode.OnAwake;
        public ReflectionProbeTimeSlicingMode timeSlicingMode { get; set; } = ReflectionProbeTimeSlicingMode.AllFacesAtOnce;
        public int resolution { get; set; } = 128;
        public bool hdr { get; set; } = true;
        public bool boxProjection { get; set; }
        public Vector3 size { get; set; } = new Vector3(10f, 10f, 10f);
        public float farClipPlane { get; set; } = 1000f;
        public int cullingMask { get; set; } = -1;
        public float intensity { get; set; } = 1f;

        /// <summary>Returns a render id, as Unity does; nothing is rendered.</summary>
        public int RenderProbe() => ++s_nextRenderId;
    }

    /// <summary>Scene lighting and fog settings, as values.</summary>
    public static class RenderSettings
    {
        public static Material skybox { get; set; }
        public static AmbientMode ambientMode { get; set; } = AmbientMode.Skybox;
        public static Color ambientSkyColor { get; set; } = new Color(0.212f, 0.227f, 0.259f, 1f);
        public static Color ambientEquatorColor { get; set; } = new Color(0.114f, 0.125f, 0.133f, 1f);
        public static Color ambientGroundColor { get; set; } = new Color(0.047f, 0.043f, 0.035f, 1f);
        public static bool fog { get; set; }
        public static FogMode fogMode { get; set; } = FogMode.ExponentialSquared;
        public static Color fogColor { get; set; } = new Color(0.5f, 0.5f, 0.5f, 1f);
        public static float fogStartDistance { get; set; }
        public static float fogEndDistance { get; set; } = 300f;
    }

    /// <summary>Quality settings as values, with Unity's six default quality levels (starting at the highest).</summary>
    public static class QualitySettings
    {
        private static readonly string[] s_names = { "Very Low", "Low", "Medium", "High", "Very High", "Ultra" };
        private static int s_level = s_names.Length - 1;

        public static string[] names => (string[])s_names.Clone();

        public static int GetQualityLevel() => s_level;

        public static void SetQualityLevel(int index, bool applyExpensiveChanges = true)
        {
            if (index < 0 || index >= s_names.Length) return;
            s_level = index;
        }

        public static int vSyncCount { get; set; } = 1;
        public static int globalTextureMipmapLimit { get; set; }
        public static AnisotropicFiltering anisotropicFiltering { get; set; } = AnisotropicFiltering.Enable;
        public static ShadowQuality shadows { get; set; } = ShadowQuality.All;
    }

    /// <summary>Screenshots: no picture exists, so a capture is the screen size filled with the main camera's clear colour.</summary>
    public static class ScreenCapture
    {
        public static Texture2D CaptureScreenshotAsTexture()
        {
            var tex = new Texture2D(Screen.width, Screen.height, TextureFormat.RGBA32, false) { name = "Screenshot" };
            Camera cam = Camera.main;
            Color c = cam != null ? cam.backgroundColor : new Color(0f, 0f, 0f, 1f);
            c.a = 1f;
            tex.Fill(c);
            return tex;
        }
    }
}

namespace UnityEngine.Rendering
{
    /// <summary>Base of render pipeline assets.</summary>
    public abstract class RenderPipelineAsset : ScriptableObject
    {
    }

    /// <summary>The project runs URP: the current pipeline is one UniversalRenderPipelineAsset with its settings kept.</summary>
    public static class GraphicsSettings
    {
        private static RenderPipelineAsset s_current;

        public static RenderPipelineAsset currentRenderPipeline =>
            s_current ??= ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();

        public static bool useScriptableRenderPipelineBatching { get; set; } = true;
    }
}

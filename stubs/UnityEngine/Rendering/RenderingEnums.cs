// Stand-in for Unity's rendering enums: the values MellaLix names, numbered as Unity numbers them (the game casts some to int).

namespace UnityEngine
{
    public enum MeshTopology { Triangles = 0 }

    public enum TextureFormat { RGBA32 = 4, R8 = 63 }

    public enum RenderTextureFormat { ARGB32 = 0 }

    public enum FilterMode { Point = 0, Bilinear = 1, Trilinear = 2 }

    public enum TextureWrapMode { Repeat = 0, Clamp = 1 }

    public enum CameraClearFlags { Skybox = 1, SolidColor = 2 }

    /// <summary>
    /// A LightType of 0, the default for an unset field, names no member in this stub, unlike
    /// Unity, where 0 is Spot.
    /// </summary>
    public enum LightType { Directional = 1, Point = 2 }

    public enum LightShadows { None = 0, Hard = 1, Soft = 2 }

    public enum ShadowQuality { Disable = 0, HardOnly = 1, All = 2 }

    public enum AnisotropicFiltering { Disable = 0, Enable = 1 }

    public enum FogMode { Linear = 1, ExponentialSquared = 3 }

    public enum LineTextureMode { Stretch = 0 }

    public enum LineAlignment { View = 0 }
}

namespace UnityEngine.Rendering
{
    public enum ShadowCastingMode { Off = 0, On = 1 }

    public enum CullMode { Off = 0 }

    public enum CompareFunction { LessEqual = 4 }

    public enum BlendMode { One = 1, SrcAlpha = 5, OneMinusSrcAlpha = 10 }

    public enum LightProbeUsage { Off = 0, BlendProbes = 1 }

    public enum ReflectionProbeUsage { Off = 0, BlendProbes = 1 }

    public enum AmbientMode { Skybox = 0, Trilight = 1 }

    public enum VertexAttribute { Position = 0, Normal = 1, Tangent = 2 }

    /// <summary>The stand-in has no GPU: SystemInfo reports Null.</summary>
    public enum GraphicsDeviceType { Null = 4, Vulkan = 21 }

    public enum ReflectionProbeMode { Baked = 0, Realtime = 1 }

    public enum ReflectionProbeRefreshMode { OnAwake = 0, ViaScripting = 2 }

    public enum ReflectionProbeTimeSlicingMode { AllFacesAtOnce = 0, NoTimeSlicing = 2 }
}

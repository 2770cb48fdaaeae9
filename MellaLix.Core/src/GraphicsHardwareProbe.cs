using UnityEngine;
using UnityEngine.Rendering;

namespace MellaLix.Core
{
    /// <summary>Snapshot of graphics hardware capabilities used to choose MSAA settings.</summary>
    public struct GraphicsHardwareProbe
    {
        public bool IsAndroid;
        public bool IsMobile;
        /// <summary>
        /// This holds the highest allowed sample count (1, 2 or 4), not a flag.
        /// </summary>
        public int SupportsMultisampledTextures;
        public int GraphicsMemoryMb;
        public bool RequireOpaqueTexture;
        public bool UseNativeRenderPass;
        public bool IsVulkan;
        public string GpuName;

        /// <summary>Desktop / test default that permits up to 4× MSAA.</summary>
        public static GraphicsHardwareProbe CreateDesktopDefault()
        {
            return new GraphicsHardwareProbe
            {
                IsAndroid = false,
                IsMobile = false,
                SupportsMultisampledTextures = 4,
                GraphicsMemoryMb = 8192,
                RequireOpaqueTexture = false,
                UseNativeRenderPass = true,
                IsVulkan = true,
                GpuName = "Desktop"
            };
        }

        public static GraphicsHardwareProbe CaptureLive(bool requireOpaqueTexture = false, bool useNativeRenderPass = true)
        {
            bool android = Application.platform == RuntimePlatform.Android;
            bool mobile = Application.isMobilePlatform || android;
            // No multisampled texture support gives 1. Mobile with at least 3072 MB of graphics
            // memory gets 4, other mobile gets 2, and desktop always gets 4.
            int msaa = SystemInfo.supportsMultisampledTextures <= 0
                ? 1
                : (mobile ? (SystemInfo.graphicsMemorySize >= 3072 ? 4 : 2) : 4);

            return new GraphicsHardwareProbe
            {
                IsAndroid = android,
                IsMobile = mobile,
                SupportsMultisampledTextures = msaa,
                GraphicsMemoryMb = SystemInfo.graphicsMemorySize,
                RequireOpaqueTexture = requireOpaqueTexture,
                UseNativeRenderPass = useNativeRenderPass,
                IsVulkan = SystemInfo.graphicsDeviceType == GraphicsDeviceType.Vulkan,
                GpuName = SystemInfo.graphicsDeviceName ?? "Unknown"
            };
        }

        /// <summary>
        /// Whether MSAA at the given sample count is allowed: on mobile it needs the native render pass
        /// without an opaque texture, and 4× or more needs at least 3 GB of graphics memory.
        /// </summary>
        public bool SupportsOnChipAndroidMsaa(int sampleCount)
        {
            // For example, a probe that allows 2 rejects a request for 4×.
            if (SupportsMultisampledTextures < sampleCount)
                return false;

            // These render-pass conditions apply only on mobile; desktop skips them.
            if (IsMobile && (RequireOpaqueTexture || !UseNativeRenderPass))
                return false;

            /// Low-memory mobile GPUs stay below 4×.
            if (IsMobile && sampleCount >= 4 && GraphicsMemoryMb > 0 && GraphicsMemoryMb < 3072)
                return false;

            // Memory reported as 0 or less is treated as unknown and does not block 4×.
            return true;
        }
    }
}

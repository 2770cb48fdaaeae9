// Stand-in for Unity's SystemInfo: fixed values of a headless machine with no GPU (device type Null).
using UnityEngine.Rendering;

namespace UnityEngine
{
    public static class SystemInfo
    {
        public static GraphicsDeviceType graphicsDeviceType => GraphicsDeviceType.Null;

        public static string graphicsDeviceName => "Null Device";

        /// <summary>Megabytes.</summary>
        public static int graphicsMemorySize => 4096;

        public static int supportsMultisampledTextures => 1;

        /// <summary>Textures are plain CPU pixel arrays here, so every format the game names is supported.</summary>
        public static bool SupportsTextureFormat(TextureFormat format) => true;
    }
}

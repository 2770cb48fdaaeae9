// Stand-in for Unity's Screen, Display and Resolution: a 1920x1080 screen (or -screen-width/-screen-height); SetResolution applies at the end of the frame.
namespace UnityEngine
{
    public enum FullScreenMode
    {
        ExclusiveFullScreen = 0,
        FullScreenWindow = 1,
        MaximizedWindow = 2,
        Windowed = 3,
    }

    /// <summary>
    /// Unlike Unity's Resolution, this one carries only a width and a height, with no refresh rate.
    /// </summary>
    public struct Resolution
    {
        public int width { get; set; }

        public int height { get; set; }

        public override string ToString() => width + " x " + height;
    }

    public static class Screen
    {
        internal static int s_Width = 1920;
        internal static int s_Height = 1080;
        internal static int s_NativeWidth = 1920;
        internal static int s_NativeHeight = 1080;
        internal static FullScreenMode s_Mode = FullScreenMode.FullScreenWindow;
        private static bool s_HasPending;
        private static int s_PendingWidth;
        private static int s_PendingHeight;
        private static FullScreenMode s_PendingMode;

        public static int width => s_Width;

        public static int height => s_Height;

        /// <summary>The whole screen (no notch or rounded corners here).</summary>
        public static Rect safeArea => new Rect(0f, 0f, s_Width, s_Height);

        public static FullScreenMode fullScreenMode
        {
            get => s_Mode;
            set => s_Mode = value;
        }

        /// <summary>The display's own resolution (the size the player started with).</summary>
        public static Resolution currentResolution => new Resolution { width = s_NativeWidth, height = s_NativeHeight };

        /// <summary>Common 16:9 sizes up to the display's size, then the display's size.</summary>
        public static Resolution[] resolutions
        {
            get
            {
                // Unity lists the modes the monitor reports. This stub instead starts from these
                // five fixed 16:9 sizes and keeps those that fit within the native size, leaving
                // out the native size itself. It then appends the native size, so a native
                // 1920x1080 gives 1280x720, 1600x900 and 1920x1080.
                int[,] common = { { 1280, 720 }, { 1600, 900 }, { 1920, 1080 }, { 2560, 1440 }, { 3840, 2160 } };
                var list = new System.Collections.Generic.List<Resolution>();
                for (int i = 0; i < common.GetLength(0); i++)
                {
                    int w = common[i, 0];
                    int h = common[i, 1];
                    if (w <= s_NativeWidth && h <= s_NativeHeight && !(w == s_NativeWidth && h == s_NativeHeight))
                    {
                        list.Add(new Resolution { width = w, height = h });
                    }
                }

                list.Add(new Resolution { width = s_NativeWidth, height = s_NativeHeight });
                return list.ToArray();
            }
        }

        /// <summary>Takes effect at the end of the current frame, as in Unity.</summary>
        public static void SetResolution(int width, int height, FullScreenMode fullscreenMode)
        {
            s_HasPending = true;
            s_PendingWidth = width;
            s_PendingHeight = height;
            s_PendingMode = fullscreenMode;
        }

        internal static void ApplyPending()
        {
            if (!s_HasPending)
            {
                return;
            }

            s_HasPending = false;
            s_Width = s_PendingWidth > 0 ? s_PendingWidth : s_Width;
            s_Height = s_PendingHeight > 0 ? s_PendingHeight : s_Height;
            s_Mode = s_PendingMode;
        }

        internal static void Reset(int width, int height)
        {
            s_Width = width;
            s_Height = height;
            s_NativeWidth = width;
            s_NativeHeight = height;
            s_Mode = FullScreenMode.FullScreenWindow;
            s_HasPending = false;
        }
    }

    public sealed class Display
    {
        private static readonly Display s_Main = new Display();

        public static Display main => s_Main;

        public int systemWidth => Screen.s_NativeWidth;

        public int systemHeight => Screen.s_NativeHeight;
    }
}

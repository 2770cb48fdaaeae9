// Stand-in for Unity's Application: a Linux player; batch mode from -batchmode, persistentDataPath under the user's config folder, Quit ends the host loop.
using System;
using System.IO;

namespace UnityEngine
{
    public enum RuntimePlatform
    {
        OSXEditor = 0,
        OSXPlayer = 1,
        WindowsPlayer = 2,
        WindowsEditor = 7,
        IPhonePlayer = 8,
        Android = 11,
        LinuxPlayer = 13,
        LinuxEditor = 16,
    }

    public static class Application
    {
        private static string s_PersistentDataPath;

        internal static bool s_BatchMode;

        public static bool isPlaying => true;

        public static bool isEditor => false;

        public static bool isMobilePlatform => false;

        public static bool isBatchMode => s_BatchMode;

        public static RuntimePlatform platform => RuntimePlatform.LinuxPlayer;

        public static string unityVersion => "6000.0.58f2";

        /// <summary>-1 (the platform default) until set; kept as a value (frames are virtual).</summary>
        public static int targetFrameRate { get; set; } = -1;

        /// <summary>$XDG_CONFIG_HOME (or ~/.config) / unity3d-standin / ZalvoFen / MellaLix, as Unity's Linux player places it under unity3d.</summary>
        public static string persistentDataPath
        {
            get
            {
                if (s_PersistentDataPath == null)
                {
                    string config = Environment.GetEnvironmentVariable("XDG_CONFIG_HOME");
                    if (string.IsNullOrWhiteSpace(config))
                    {
                        string home = Environment.GetEnvironmentVariable("HOME");
                        if (string.IsNullOrWhiteSpace(home))
                        {
                            home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
                        }

                        config = Path.Combine(home, ".config");
                    }

                    s_PersistentDataPath = Path.Combine(config, "unity3d-standin", "ZalvoFen", "MellaLix");
                    Directory.CreateDirectory(s_PersistentDataPath);
                }

                return s_PersistentDataPath;
            }
        }

        /// <summary>Asks the host to end its loop after this frame; EngineHost.QuitRequested and ExitCode report it.</summary>
        public static void Quit()
        {
            Quit(0);
        }

        public static void Quit(int exitCode)
        {
            EngineHost.RequestQuit(exitCode);
        }

        internal static void Reset(bool batchMode)
        {
            s_BatchMode = batchMode;
            s_PersistentDataPath = null;
            targetFrameRate = -1;
        }
    }
}

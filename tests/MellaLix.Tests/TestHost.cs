using System;
using System.IO;
using UnityEngine;
using Xunit;

// The engine stand-in is one process-wide world, so the tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MellaLix.Tests
{
    /// <summary>Boots the engine stand-in with save files under a fresh temporary home.</summary>
    public static class TestHost
    {
        public static string Home { get; private set; }

        /// <summary>A fresh, empty home for saves (settings.json, stats.json, skins_progression.json).</summary>
        public static void FreshHome()
        {
            Home = Path.Combine(Path.GetTempPath(), "mellalix-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(Home);
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
            Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Home);
        }

        /// <summary>The engine with one empty scene, so the game's statics and runtimes start clean.</summary>
        public static void BootEmpty(bool freshHome = true)
        {
            if (freshHome) FreshHome();
            EngineHost.Boot(Array.Empty<string>(), new SceneTable { { "Empty", () => { } } },
                typeof(MellaLix.Persistence.SettingsRuntime).Assembly, typeof(MellaLix.Core.SettingsData).Assembly);
        }

        public static string SaveFile(string name) => MellaLix.Core.GameSavePaths.GetSaveFilePath(name);
    }
}

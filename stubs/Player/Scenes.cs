// Stand-in for the Unity player's part: the scene table (scenes aren't written, each builds its root objects) and the boot.
using MellaLix.Game;
using MellaLix.UI;
using UnityEngine;

namespace MellaLix.PlayerHost
{
    public static class GameScenes
    {
        public const string MainMenu = "MainMenu";
        public const string Arena = "Arena_SummonersRift";

        /// <summary>Build order as in the build settings: the first scene loads at start.</summary>
        public static SceneTable Create()
        {
            return new SceneTable
            {
                { MainMenu, () => { MainCamera(); new GameObject("MainMenu").AddComponent<MainMenuController>(); } },
                { Arena, () => { MainCamera(); new GameObject("ArenaGameDirector").AddComponent<ArenaGameDirector>(); } },
            };
        }

        /// <summary>Starts the game as the Unity player does, with its command-line arguments.</summary>
        public static void Boot(params string[] args)
        {
            EngineHost.Boot(args, Create(), typeof(MainMenuController).Assembly, typeof(Core.SettingsData).Assembly);
        }

        private static void MainCamera()
        {
            var go = new GameObject("Main Camera");
            go.tag = "MainCamera";
            go.AddComponent<Camera>();
        }
    }
}

using System.IO;
using MellaLix.PlayerHost;
using UnityEngine;

namespace MellaLix.Tests.Jobs
{
    /// <summary>Drives the game as the player program does: its scene table, its commands, its screen text.</summary>
    public static class GameSession
    {
        /// <summary>Boots the game (first scene MainMenu) under a fresh save home, and runs a few frames.</summary>
        public static void Start(params string[] args)
        {
            TestHost.FreshHome();
            GameScenes.Boot(args);
            EngineHost.RunFrames(3);
        }

        /// <summary>Boots again on the same saves, as a second start of the game.</summary>
        public static void Restart(params string[] args)
        {
            GameScenes.Boot(args);
            EngineHost.RunFrames(3);
        }

        /// <summary>Runs player commands, one a line; returns what they printed.</summary>
        public static string Do(params string[] commands)
        {
            var output = new StringWriter();
            foreach (string c in commands) Program.Execute(c, output);
            return output.ToString();
        }

        public static string Screen() => ScreenText.Render();

        /// <summary>From a batch-mode start (no splash), PLAY and the arena's first frames.</summary>
        public static void StartArena(params string[] args)
        {
            Start(args.Length == 0 ? new[] { "-batchmode" } : args);
            Do("click PLAY", "frames 90");
        }
    }
}

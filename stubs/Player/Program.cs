// Stand-in for the Unity player: the host's part. Boots the game on the engine stand-in, reads commands
// from standard input (one a line), then keeps running frames until Application.Quit or -maxFrames.
using System;
using System.Collections.Generic;
using System.Globalization;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace MellaLix.PlayerHost
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            int maxFrames = -1;
            for (int i = 0; i + 1 < args.Length; i++)
                if (args[i] == "-maxFrames") maxFrames = int.Parse(args[i + 1], CultureInfo.InvariantCulture);

            GameScenes.Boot(args);
            int frames = 0;
            bool Running() => !EngineHost.QuitRequested && (maxFrames < 0 || frames < maxFrames);

            string line;
            while (Running() && (line = Console.In.ReadLine()) != null)
            {
                line = line.Trim();
                if (line.Length == 0 || line.StartsWith("#")) continue;
                frames += Execute(line, Console.Out);
            }
            while (Running())
                frames += EngineHost.RunFrames(1);
            EngineHost.Shutdown();
            return EngineHost.ExitCode;
        }

        /// <summary>Runs one command; returns the frames it ran.</summary>
        public static int Execute(string line, System.IO.TextWriter output)
        {
            string[] w = line.Split(' ', 2, StringSplitOptions.RemoveEmptyEntries);
            string arg = w.Length > 1 ? w[1].Trim() : string.Empty;
            switch (w[0].ToLowerInvariant())
            {
                case "frames":
                    return EngineHost.RunFrames(int.Parse(arg, CultureInfo.InvariantCulture));
                case "press":
                    return Key(arg, 1, output);
                case "hold":
                {
                    string[] p = arg.Split(' ');
                    return Key(p[0], int.Parse(p[1], CultureInfo.InvariantCulture), output);
                }
                case "down":
                case "up":
                    if (!InputHost.SetKey(arg, w[0] == "down")) output.WriteLine("unknown key: " + arg);
                    return 0;
                case "mouse":
                {
                    string[] p = arg.Split(' ');
                    InputHost.SetMousePosition(new Vector2(float.Parse(p[0], CultureInfo.InvariantCulture), float.Parse(p[1], CultureInfo.InvariantCulture)));
                    return 0;
                }
                case "mousedown":
                case "mouseup":
                    if (!InputHost.SetMouseButton(arg, w[0] == "mousedown")) output.WriteLine("unknown mouse button: " + arg);
                    return 0;
                case "scroll":
                    InputHost.AddScroll(float.Parse(arg, CultureInfo.InvariantCulture));
                    return 0;
                case "click":
                {
                    GameObject target = FindClickable(arg);
                    if (target == null) output.WriteLine("nothing to click: " + arg);
                    else PointerSimulator.Click(target);
                    return 0;
                }
                case "type":
                    if (!TMP_InputField.SimulateTyping(arg)) output.WriteLine("no input field has the focus");
                    return 0;
                case "screen":
                    output.Write(ScreenText.Render());
                    return 0;
                case "quit":
                    Application.Quit();
                    return 0;
                default:
                    output.WriteLine("unknown command: " + line);
                    return 0;
            }
        }

        private static int Key(string name, int frames, System.IO.TextWriter output)
        {
            if (!InputHost.SetKey(name, true))
            {
                output.WriteLine("unknown key: " + name);
                return 0;
            }
            // A press or hold keeps the key down for at least one frame, even when zero frames are
            // asked for. Unlike the real player, frames advance only when a command or the final
            // loop runs them, not in real time.
            int ran = EngineHost.RunFrames(Math.Max(1, frames));
            InputHost.SetKey(name, false);
            return ran;
        }

        /// <summary>
        /// The first active, interactable Button or pointer handler whose GameObject name or label
        /// text is TEXT (case-insensitive); failing that, the first whose label contains it.
        /// </summary>
        public static GameObject FindClickable(string text)
        {
            // The click target is picked by GameObject name or label text rather than by a pointer
            // raycast as in Unity, so an element covered by another one can still be clicked.
            var candidates = new List<(GameObject go, string label)>();
            foreach (GameObject root in EngineHost.RootObjects)
            {
                foreach (MonoBehaviour mb in root.GetComponentsInChildren<MonoBehaviour>(false))
                {
                    if (!mb.isActiveAndEnabled) continue;
                    bool clickable = mb is Selectable s ? mb is IPointerClickHandler && ScreenText.Interactable(s)
                        : mb is IPointerClickHandler || mb is IPointerDownHandler;
                    if (clickable) candidates.Add((mb.gameObject, ScreenText.Label(mb.transform)));
                }
            }
            foreach (var c in candidates)
                if (string.Equals(c.go.name, text, StringComparison.OrdinalIgnoreCase) || string.Equals(c.label, text, StringComparison.OrdinalIgnoreCase))
                    return c.go;
            foreach (var c in candidates)
                if (c.label.IndexOf(text, StringComparison.OrdinalIgnoreCase) >= 0)
                    return c.go;
            return null;
        }
    }
}

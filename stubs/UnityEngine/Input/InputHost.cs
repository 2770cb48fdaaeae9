// Stand-in only (no Unity counterpart): the host's side of input. The player program and tests set keyboard and mouse state here.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>
    /// State set here between frames shows up in Keyboard.current / Mouse.current at the start of the
    /// next frame (BeginFrame): isPressed takes the set state; wasPressedThisFrame / wasReleasedThisFrame
    /// are true for that one frame when the button went down / up since the previous frame (a press and
    /// release between two frames gives both). Scroll and delta are per-frame: what was added since the
    /// previous frame is read during the frame, and it is zero again the frame after.
    /// </summary>
    public static class InputHost
    {
        private static Vector2 s_Position;
        private static Vector2 s_PendingDelta;
        private static Vector2 s_PendingScroll;
        private static bool s_Hooked;

        /// <summary>
        /// Subscribes the latch to EngineHost.BeforeUpdate and ResetAll to EngineHost.Resetting (once).
        /// Called whenever the host sets input or the game reaches Keyboard.current / Mouse.current, so
        /// the hook is in place before any input state exists.
        /// </summary>
        internal static void EnsureHooked()
        {
            if (s_Hooked)
            {
                return;
            }

            s_Hooked = true;
            EngineHost.BeforeUpdate += BeginFrame;
            EngineHost.Resetting += ResetAll;
        }

        /// <summary>Holds a key down (true) or lets it go (false). Key.None is ignored.</summary>
        public static void SetKey(Key key, bool down)
        {
            EnsureHooked();
            if (key == Key.None)
            {
                return;
            }

            Keyboard.current[key].SetRaw(down);
        }

        /// <summary>Key by its Input System name ("W", "Space", "Escape", "Digit1"; case-insensitive). False if no such key.</summary>
        public static bool SetKey(string keyName, bool down)
        {
            if (!TryParseKey(keyName, out Key key))
            {
                return false;
            }

            SetKey(key, down);
            return true;
        }

        /// <summary>An Input System key name to a Key; false for unknown names and "None".</summary>
        public static bool TryParseKey(string keyName, out Key key)
        {
            key = Key.None;
            if (string.IsNullOrWhiteSpace(keyName))
            {
                return false;
            }

            string name = keyName.Trim();
            int number;
            // Plain numbers are not key names (Enum.TryParse would take "5" as the value 5).
            if (int.TryParse(name, out number))
            {
                return false;
            }

            return Enum.TryParse(name, true, out key) && key != Key.None && Enum.IsDefined(typeof(Key), key);
        }

        /// <summary>Mouse button 0 left, 1 right, 2 middle, 3 back, 4 forward. Other numbers are ignored.</summary>
        public static void SetMouseButton(int button, bool down)
        {
            EnsureHooked();
            ButtonControl b = ButtonOf(button);
            if (b != null)
            {
                b.SetRaw(down);
            }
        }

        /// <summary>Mouse button by name: left, right, middle, back, forward (case-insensitive). False if unknown.</summary>
        public static bool SetMouseButton(string button, bool down)
        {
            int index = IndexOfButton(button);
            if (index < 0)
            {
                return false;
            }

            SetMouseButton(index, down);
            return true;
        }

        /// <summary>Pointer position in screen pixels (origin bottom-left, as in Unity).</summary>
        public static void SetMousePosition(Vector2 position)
        {
            EnsureHooked();
            s_Position = position;
        }

        /// <summary>Adds a wheel movement (Unity's scroll units, e.g. 120 per notch) to the next frame's scroll.y.</summary>
        public static void AddScroll(float dy)
        {
            EnsureHooked();
            s_PendingScroll.y += dy;
        }

        /// <summary>Adds pointer movement to the next frame's delta.</summary>
        public static void AddMouseDelta(Vector2 delta)
        {
            EnsureHooked();
            s_PendingDelta += delta;
        }

        /// <summary>
        /// Latches the state set since the previous frame. Runs once at the start of each frame
        /// (EngineHost.BeforeUpdate: after time advances, before Start and Update).
        /// </summary>
        internal static void BeginFrame()
        {
            foreach (KeyControl k in Keyboard.current.keysByValue)
            {
                if (k != null)
                {
                    k.Latch();
                }
            }

            Mouse mouse = Mouse.current;
            for (int i = 0; i < 5; i++)
            {
                ButtonOf(i).Latch();
            }

            mouse.position.value = s_Position;
            mouse.delta.value = s_PendingDelta;
            mouse.scroll.value = s_PendingScroll;
            s_PendingDelta = new Vector2(0f, 0f);
            s_PendingScroll = new Vector2(0f, 0f);
        }

        /// <summary>Everything released, pointer at (0,0), no scroll or delta, no pending edges. Also runs on each EngineHost.Boot.</summary>
        public static void ResetAll()
        {
            foreach (KeyControl k in Keyboard.current.keysByValue)
            {
                if (k != null)
                {
                    k.Reset();
                }
            }

            for (int i = 0; i < 5; i++)
            {
                ButtonOf(i).Reset();
            }

            s_Position = new Vector2(0f, 0f);
            s_PendingDelta = new Vector2(0f, 0f);
            s_PendingScroll = new Vector2(0f, 0f);
            Mouse mouse = Mouse.current;
            mouse.position.value = new Vector2(0f, 0f);
            mouse.delta.value = new Vector2(0f, 0f);
            mouse.scroll.value = new Vector2(0f, 0f);
        }

        private static ButtonControl ButtonOf(int button)
        {
            Mouse m = Mouse.current;
            switch (button)
            {
                case 0: return m.leftButton;
                case 1: return m.rightButton;
                case 2: return m.middleButton;
                case 3: return m.backButton;
                case 4: return m.forwardButton;
                default: return null;
            }
        }

        private static int IndexOfButton(string name)
        {
            switch ((name ?? string.Empty).Trim().ToLowerInvariant())
            {
                case "left": return 0;
                case "right": return 1;
                case "middle": return 2;
                case "back": return 3;
                case "forward": return 4;
                default: return -1;
            }
        }
    }
}

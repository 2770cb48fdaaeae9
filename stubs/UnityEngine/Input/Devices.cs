// Stand-in for Unity's Input System devices: the one keyboard and mouse (state set by InputHost); no gamepad or touchscreen.
using System;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    /// <summary>The keyboard. There is always one; its keys follow InputHost.SetKey.</summary>
    public class Keyboard
    {
        private static readonly Keyboard s_Current = new Keyboard();

        private readonly KeyControl[] _keys;

        private Keyboard()
        {
            Array values = Enum.GetValues(typeof(Key));
            int max = 0;
            foreach (Key k in values)
            {
                max = Math.Max(max, (int)k);
            }

            _keys = new KeyControl[max + 1];
            foreach (Key k in values)
            {
                if (k != Key.None)
                {
                    _keys[(int)k] = new KeyControl(k, DisplayNameOf(k));
                }
            }
        }

        public static Keyboard current
        {
            get
            {
                InputHost.EnsureHooked();
                return s_Current;
            }
        }

        /// <summary>A US layout name, so the game's layout detection reads QWERTY on every machine.</summary>
        public string keyboardLayout => "US";

        /// <summary>Key.None (or a value outside the enum) throws, as in Unity.</summary>
        public KeyControl this[Key key]
        {
            get
            {
                int i = (int)key;
                if (i <= 0 || i >= _keys.Length || _keys[i] == null)
                {
                    throw new ArgumentOutOfRangeException(nameof(key));
                }

                return _keys[i];
            }
        }

        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl f3Key => this[Key.F3];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl aKey => this[Key.A];
        public KeyControl dKey => this[Key.D];

        internal KeyControl[] keysByValue => _keys;

        /// <summary>What a US keyboard prints on the key: the letter or digit, else the key's name.</summary>
        private static string DisplayNameOf(Key k)
        {
            if (k >= Key.A && k <= Key.Z)
            {
                return k.ToString();
            }

            if (k >= Key.Digit1 && k <= Key.Digit0)
            {
                return k.ToString().Substring(5);
            }

            return k.ToString();
        }
    }

    /// <summary>The mouse. There is always one; its state follows InputHost.</summary>
    public class Mouse
    {
        private static readonly Mouse s_Current = new Mouse();

        private Mouse()
        {
        }

        public static Mouse current
        {
            get
            {
                InputHost.EnsureHooked();
                return s_Current;
            }
        }

        public Vector2Control position { get; } = new Vector2Control();
        public Vector2Control delta { get; } = new Vector2Control();
        public Vector2Control scroll { get; } = new Vector2Control();
        public ButtonControl leftButton { get; } = new ButtonControl("Left Button");
        public ButtonControl rightButton { get; } = new ButtonControl("Right Button");
        public ButtonControl middleButton { get; } = new ButtonControl("Middle Button");
        public ButtonControl backButton { get; } = new ButtonControl("Back");
        public ButtonControl forwardButton { get; } = new ButtonControl("Forward");
    }

    /// <summary>No gamepad is ever connected here: current is null. The members exist so callers compile.</summary>
    public class Gamepad
    {
        private Gamepad()
        {
        }

        public static Gamepad current => null;

        public StickControl leftStick { get; } = new StickControl();
        public StickControl rightStick { get; } = new StickControl();
        public ButtonControl buttonSouth { get; } = new ButtonControl("A");
        public ButtonControl buttonEast { get; } = new ButtonControl("B");
        public ButtonControl buttonWest { get; } = new ButtonControl("X");
        public ButtonControl buttonNorth { get; } = new ButtonControl("Y");
        public ButtonControl leftShoulder { get; } = new ButtonControl("LB");
        public ButtonControl rightShoulder { get; } = new ButtonControl("RB");
        public ButtonControl leftTrigger { get; } = new ButtonControl("LT");
        public ButtonControl rightTrigger { get; } = new ButtonControl("RT");
        public ButtonControl startButton { get; } = new ButtonControl("Start");
        public DpadControl dpad { get; } = new DpadControl();
    }

    /// <summary>No touchscreen exists here: current is null. The members exist so callers compile.</summary>
    public class Touchscreen
    {
        private Touchscreen()
        {
        }

        public static Touchscreen current => null;

        public TouchControl primaryTouch { get; } = new TouchControl();
    }
}

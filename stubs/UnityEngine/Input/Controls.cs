// Stand-in for Unity's Input System controls: buttons, keys and 2D values whose per-frame state InputHost latches.
using UnityEngine.InputSystem;

namespace UnityEngine.InputSystem.Controls
{
    /// <summary>
    /// A button. The host sets the raw state at any time; at the start of each frame the raw state
    /// becomes isPressed, and a press or release since the previous frame becomes the "this frame" flag.
    /// </summary>
    public class ButtonControl
    {
        private bool _raw;
        private bool _pendingPress;
        private bool _pendingRelease;
        private bool _pressed;
        private bool _pressedThisFrame;
        private bool _releasedThisFrame;

        internal ButtonControl(string displayName)
        {
            this.displayName = displayName;
        }

        public string displayName { get; }

        public bool isPressed => _pressed;
        public bool wasPressedThisFrame => _pressedThisFrame;
        public bool wasReleasedThisFrame => _releasedThisFrame;

        internal void SetRaw(bool down)
        {
            if (down == _raw)
            {
                return;
            }

            _raw = down;
            if (down)
            {
                _pendingPress = true;
            }
            else
            {
                _pendingRelease = true;
            }
        }

        internal void Latch()
        {
            _pressedThisFrame = _pendingPress;
            _releasedThisFrame = _pendingRelease;
            _pressed = _raw;
            _pendingPress = false;
            _pendingRelease = false;
        }

        internal void Reset()
        {
            _raw = _pendingPress = _pendingRelease = _pressed = _pressedThisFrame = _releasedThisFrame = false;
        }
    }

    /// <summary>A keyboard key.</summary>
    public class KeyControl : ButtonControl
    {
        internal KeyControl(Key key, string displayName) : base(displayName)
        {
            keyCode = key;
        }

        public Key keyCode { get; }
    }

    /// <summary>A 2D value (mouse position, scroll, stick).</summary>
    public class Vector2Control
    {
        internal Vector2 value;

        public Vector2 ReadValue() => value;
    }

    /// <summary>A gamepad stick. No gamepad exists here, so it always reads zero.</summary>
    public class StickControl : Vector2Control
    {
    }

    /// <summary>A gamepad d-pad. No gamepad exists here.</summary>
    public class DpadControl
    {
        public ButtonControl left { get; } = new ButtonControl("Left");
        public ButtonControl right { get; } = new ButtonControl("Right");
    }

    /// <summary>The press button of a touch. No touchscreen exists here.</summary>
    public class TouchPressControl : ButtonControl
    {
        internal TouchPressControl() : base("Press")
        {
        }
    }

    /// <summary>One touch of a touchscreen. No touchscreen exists here.</summary>
    public class TouchControl
    {
        public TouchPressControl press { get; } = new TouchPressControl();
    }
}

/*
 * Turns keyboard, mouse, gamepad and HUD touch input into per-frame movement, aim, zoom and attack
 * state, plus action events for the player. ApplySettings compiles each remappable action's
 * primary and secondary tokens into binding pairs held in _bindings. Update polls those pairs
 * every frame together with fixed gamepad buttons; for movement, touch input outranks the gamepad
 * and the gamepad outranks keys. Touch controls push state through the Set and Trigger methods,
 * and Update folds that state in on its next run, while a script override can replace movement.
 * Static helpers capture a new binding token from the next key or mouse press and format tokens
 * for display in the effective keyboard layout.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using MellaLix.Core;

namespace MellaLix.Player
{
    /// <summary>
    /// Properties hold the values computed by the latest Update; events fire either inside Update
    /// or at once when a touch Trigger method is called.
    /// </summary>
    public class PlayerInputRouter : MonoBehaviour
    {
        /// <summary>
        /// Built from the combined move vector, cut to unit length by normalization, then passed
        /// with the camera yaw through CameraRigMath.ScreenToWorldXZ; under the script override it
        /// is the override vector as given.
        /// </summary>
        public Vector2 MoveInput { get; private set; }
        /// <summary>
        /// Unit XZ aim direction; it starts at up so spells have a direction before any aim input,
        /// and it keeps its last value when no aim source gives a usable direction.
        /// </summary>
        public Vector2 AimDirection2D { get; private set; } = Vector2.up;
        /// <summary>
        /// Ground point under the cursor, or a point 9 units (8 when following movement) along
        /// AimDirection2D.
        /// </summary>
        public Vector3 AimWorldPoint { get; private set; }
        /// <summary>
        /// Per-axis -1..1 pointer position relative to the screen centre, or the right stick
        /// clamped to length 1; zero for touch aim, fallback aim and a pointer over UI.
        /// </summary>
        public Vector2 PointerViewportOffset { get; private set; }
        /// <summary>
        /// 0 when there is no wheel input this frame, else a value from ±0.5 to ±3 scaled from the
        /// raw wheel value.
        /// </summary>
        public float ZoomScrollDelta { get; private set; }
        /// <summary>
        /// True while any basic-attack input is held: touch, either remapped binding, or the
        /// gamepad right trigger or south button.
        /// </summary>
        public bool BasicHeld { get; private set; }
        /// <summary>
        /// Rising edge only: true for a single Update after a new press from any of those sources.
        /// </summary>
        public bool BasicPressedThisFrame { get; private set; }
        /// <summary>
        /// Set by any touch call and cleared only when Update sees non-touch movement above the
        /// small threshold.
        /// </summary>
        public bool IsUsingTouch { get; private set; }

        public event Action OnDashPressed;
        /// <summary>
        /// Arguments are the spell slot 0..3 and the XZ aim offset from the player.
        /// </summary>
        public event Action<int, Vector2> OnSpellPressed;
        public event Action OnShopTogglePressed;
        public event Action OnPotionPressed;
        public event Action OnRecallPressed;
        public event Action OnPausePressed;

        /// <summary>
        /// Only KeyPause is read by Update; ApplySettings rewrites the other Key fields from the
        /// compiled bindings, so assigning them does not change what triggers an action.
        /// </summary>
        public Key KeyMoveUp = Key.W;
        public Key KeyMoveDown = Key.S;
        public Key KeyMoveLeft = Key.A;
        public Key KeyMoveRight = Key.D;
        public Key KeyDash = Key.Space;
        public Key KeySpellQ = Key.Q;
        public Key KeySpellW = Key.Digit2;
        public Key KeySpellE = Key.E;
        public Key KeySpellR = Key.R;
        public Key KeyShop = Key.B;
        public Key KeyPotion = Key.F;
        public Key KeyRecall = Key.V;
        /// <summary>
        /// Not remapped by ApplySettings; it is checked straight on the keyboard, independent of
        /// _bindings.
        /// </summary>
        public Key KeyPause = Key.Escape;

        /// <summary>
        /// Settings last passed to ApplySettings, or the defaults if that argument was null;
        /// GetActionDisplayLabel uses it to pick the display layout.
        /// </summary>
        private SettingsData _appliedSettings;
        /// <summary>
        /// The HUD methods write this touch state between frames, and Update reads it.
        /// </summary>
        private Vector2 _touchMove;
        private bool _touchBasicHeld;
        /// <summary>
        /// Set on a touch false-to-true change and cleared by Update after it feeds
        /// BasicPressedThisFrame once.
        /// </summary>
        private bool _touchBasicFreshEdge;
        private Vector2 _touchAimDir;
        /// <summary>
        /// True when the last SetTouchBasicHeld carried a non-trivial aim direction; touch aim then
        /// outranks gamepad and mouse aim.
        /// </summary>
        private bool _hasTouchAim;

        private Vector2 _scriptMoveOverride;
        /// <summary>
        /// When set, Update skips everything after the pause, shop and potion checks.
        /// </summary>
        private bool _useScriptOverride;

        /// <summary>
        /// Filled lazily from Camera.main in Update; a null camera disables mouse aim and passes a
        /// yaw of 0 for movement.
        /// </summary>
        private Camera _cam;

        /// <summary>Remappable bindings compiled from SettingsData.Keybinds (PC authority).</summary>
        private readonly ActionBindingPair[] _bindings = new ActionBindingPair[(int)GameActionId.Count];

        /// <summary>
        /// Names which Mouse ButtonControl a binding reads; None marks a binding with no mouse
        /// part.
        /// </summary>
        private enum MouseBtnKind : byte
        {
            None = 0,
            Left,
            Right,
            Middle,
            Back,
            Forward
        }

        /// <summary>
        /// One parsed token. Compile sets at most one of KeyCode and MouseBtn, and RawToken keeps
        /// the canonical token for display.
        /// </summary>
        private struct CompiledBinding
        {
            public Key KeyCode;
            public MouseBtnKind MouseBtn;
            public string RawToken;

            /// <summary>
            /// default(CompiledBinding) has Key.None and MouseBtnKind.None, so every rejected token
            /// compiles to an unbound binding.
            /// </summary>
            public bool IsBound => KeyCode != Key.None || MouseBtn != MouseBtnKind.None;

            /// <summary>
            /// A None token or an unknown mouse name gives an unbound binding, and the five mouse
            /// names map to fixed buttons. Otherwise the extracted key name is parsed into Key
            /// without regard to case. Escape is rejected, so no binding can claim the default
            /// pause key, which TryCaptureNextBindableToken also uses to cancel.
            /// </summary>
            public static CompiledBinding Compile(string token)
            {
                if (PcKeybindTokens.IsNone(token))
                {
                    return default;
                }

                if (PcKeybindTokens.IsMouse(token))
                {
                    if (PcKeybindTokens.TokensEqual(token, "Mouse:Left"))
                    {
                        return new CompiledBinding { MouseBtn = MouseBtnKind.Left, RawToken = "Mouse:Left" };
                    }

                    if (PcKeybindTokens.TokensEqual(token, "Mouse:Right"))
                    {
                        return new CompiledBinding { MouseBtn = MouseBtnKind.Right, RawToken = "Mouse:Right" };
                    }

                    if (PcKeybindTokens.TokensEqual(token, "Mouse:Middle"))
                    {
                        return new CompiledBinding { MouseBtn = MouseBtnKind.Middle, RawToken = "Mouse:Middle" };
                    }

                    if (PcKeybindTokens.TokensEqual(token, "Mouse:Back"))
                    {
                        return new CompiledBinding { MouseBtn = MouseBtnKind.Back, RawToken = "Mouse:Back" };
                    }

                    if (PcKeybindTokens.TokensEqual(token, "Mouse:Forward"))
                    {
                        return new CompiledBinding { MouseBtn = MouseBtnKind.Forward, RawToken = "Mouse:Forward" };
                    }

                    return default;
                }

                // Reached for any token not recognised as None or mouse; an empty extraction
                // leaves the binding unbound.
                string keyPath = PcKeybindTokens.ExtractKeyName(token);
                if (!string.IsNullOrEmpty(keyPath))
                {
                    if (Enum.TryParse(keyPath, true, out Key k) && k != Key.None && k != Key.Escape)
                    {
                        // RawToken is rebuilt from the parsed enum name, so letter-case
                        // differences in the stored name collapse to one spelling, e.g. a parsed
                        // "space" is stored through FromKeyName("Space").
                        return new CompiledBinding { KeyCode = k, RawToken = PcKeybindTokens.FromKeyName(k.ToString()) };
                    }
                }

                return default;
            }

            /// <summary>
            /// Keys count even over UI, but mouse buttons are ignored while the pointer is over UI,
            /// so clicking a panel does not also fire a mouse-bound action.
            /// </summary>
            public bool IsPressed(Keyboard kb, Mouse mouse, bool overUi)
            {
                if (KeyCode != Key.None && kb != null)
                {
                    KeyControl kc = kb[KeyCode];
                    if (kc != null && kc.isPressed)
                    {
                        return true;
                    }
                }

                if (MouseBtn != MouseBtnKind.None && mouse != null && !overUi)
                {
                    ButtonControl btn = ResolveMouseButton(mouse, MouseBtn);
                    if (btn != null && btn.isPressed)
                    {
                        return true;
                    }
                }

                return false;
            }

            /// <summary>
            /// Same rules as IsPressed, but for a press that began this frame.
            /// </summary>
            public bool WasPressedThisFrame(Keyboard kb, Mouse mouse, bool overUi)
            {
                if (KeyCode != Key.None && kb != null)
                {
                    KeyControl kc = kb[KeyCode];
                    if (kc != null && kc.wasPressedThisFrame)
                    {
                        return true;
                    }
                }

                if (MouseBtn != MouseBtnKind.None && mouse != null && !overUi)
                {
                    ButtonControl btn = ResolveMouseButton(mouse, MouseBtn);
                    if (btn != null && btn.wasPressedThisFrame)
                    {
                        return true;
                    }
                }

                return false;
            }
        }

        /// <summary>
        /// Primary and secondary are ORed, so either one triggers the action and an unbound half
        /// never blocks the other.
        /// </summary>
        private struct ActionBindingPair
        {
            public CompiledBinding Primary;
            public CompiledBinding Secondary;

            public bool IsPressed(Keyboard kb, Mouse mouse, bool overUi) =>
                Primary.IsPressed(kb, mouse, overUi) || Secondary.IsPressed(kb, mouse, overUi);

            public bool WasPressedThisFrame(Keyboard kb, Mouse mouse, bool overUi) =>
                Primary.WasPressedThisFrame(kb, mouse, overUi) ||
                Secondary.WasPressedThisFrame(kb, mouse, overUi);
        }

        /// <summary>
        /// Horizontal plane for cursor ray casts; it is moved to the player's height before each
        /// mouse aim.
        /// </summary>
        private Plane _groundPlane = new Plane(Vector3.up, Vector3.zero);

        /// <summary>
        /// Compiling here gives _bindings real bindings before the first Update reads them.
        /// </summary>
        private void Awake()
        {
            ApplySettings(Persistence.SettingsRuntime.Settings);
        }

        /// <summary>Re-reads remapped binds after <see cref="SettingsData.Keybinds"/> change.</summary>
        public void ApplySettings(SettingsData settings)
        {
            // A null argument falls back to platform defaults, so later lookups never see null
            // settings.
            _appliedSettings = settings ?? SettingsData.CreateDefault(UnityEngine.Application.isMobilePlatform);
            // EnsureComplete supplies the merged list in which every action id below is looked up.
            List<KeybindEntry> merged = KeybindProfile.EnsureComplete(_appliedSettings.Keybinds);
            // Index i is the GameActionId value, matching how Update and the label methods index
            // _bindings.
            for (int i = 0; i < _bindings.Length; i++)
            {
                GameActionId actionId = (GameActionId)i;
                KeybindEntry entry = KeybindProfile.GetEntry(merged, actionId);
                _bindings[i] = new ActionBindingPair
                {
                    Primary = CompiledBinding.Compile(entry.Primary),
                    Secondary = CompiledBinding.Compile(entry.Secondary)
                };
            }

            // Refresh cached key aliases for legacy readers.
            KeyMoveUp = FirstKeyOrFallback(GameActionId.MoveUp, Key.W);
            KeyMoveDown = FirstKeyOrFallback(GameActionId.MoveDown, Key.S);
            KeyMoveLeft = FirstKeyOrFallback(GameActionId.MoveLeft, Key.A);
            KeyMoveRight = FirstKeyOrFallback(GameActionId.MoveRight, Key.D);
            KeyDash = FirstKeyOrFallback(GameActionId.Dash, Key.Space);
            KeySpellQ = FirstKeyOrFallback(GameActionId.SpellQ, Key.Q);
            KeySpellW = FirstKeyOrFallback(GameActionId.SpellW, Key.Digit2);
            KeySpellE = FirstKeyOrFallback(GameActionId.SpellE, Key.E);
            KeySpellR = FirstKeyOrFallback(GameActionId.SpellR, Key.R);
            KeyPotion = FirstKeyOrFallback(GameActionId.Potion, Key.F);
            KeyRecall = FirstKeyOrFallback(GameActionId.Recall, Key.V);
            // KeyPause is not touched here and keeps whatever value it had.
            KeyShop = FirstKeyOrFallback(GameActionId.Shop, Key.B);
        }

        /// <summary>
        /// Returns the first keyboard key of the pair; mouse-only or unbound actions get the
        /// fallback, e.g. Dash bound only to Mouse:Right still reports Key.Space.
        /// </summary>
        private Key FirstKeyOrFallback(GameActionId action, Key fallback)
        {
            ActionBindingPair b = _bindings[(int)action];
            if (b.Primary.KeyCode != Key.None)
            {
                return b.Primary.KeyCode;
            }

            if (b.Secondary.KeyCode != Key.None)
            {
                return b.Secondary.KeyCode;
            }

            return fallback;
        }

        /// <summary>Compact hotbar slot label from the remappable binding.</summary>
        public string GetSlotKeyDisplayLabel(int slot)
        {
            // Slots 0..3 match the OnSpellPressed slots and slot 4 is dash; any other slot gives
            // an empty label.
            return slot switch
            {
                0 => GetActionDisplayLabel(GameActionId.SpellQ, true),
                1 => GetActionDisplayLabel(GameActionId.SpellW, true),
                2 => GetActionDisplayLabel(GameActionId.SpellE, true),
                3 => GetActionDisplayLabel(GameActionId.SpellR, true),
                4 => GetActionDisplayLabel(GameActionId.Dash, true),
                _ => string.Empty
            };
        }

        /// <summary>
        /// Shows the primary token when bound, otherwise the secondary's RawToken, which is null
        /// when that half is unbound too; the runtime settings are used if none were applied.
        /// </summary>
        public string GetActionDisplayLabel(GameActionId action, bool compactHud = false)
        {
            ActionBindingPair pair = _bindings[(int)action];
            string raw = pair.Primary.IsBound ? pair.Primary.RawToken : pair.Secondary.RawToken;
            return FormatBindingToken(raw, _appliedSettings ?? Persistence.SettingsRuntime.Settings, compactHud);
        }

        // ──────────── Keyboard layout (detect + display translation) ────────────

        public static KeyboardLayoutPreset DetectNativeKeyboardLayout()
        {
            // With no keyboard, nativeId is empty and every label below reads as empty.
            Keyboard kb = Keyboard.current;
            string nativeId = kb != null ? kb.keyboardLayout : string.Empty;
            string qLabel = ReadKeyDisplayName(kb, Key.Q);
            string wLabel = ReadKeyDisplayName(kb, Key.W);
            string aLabel = ReadKeyDisplayName(kb, Key.A);
            string yLabel = ReadKeyDisplayName(kb, Key.Y);
            string zLabel = ReadKeyDisplayName(kb, Key.Z);
            string eLabel = ReadKeyDisplayName(kb, Key.E);
            string rLabel = ReadKeyDisplayName(kb, Key.R);
            string sLabel = ReadKeyDisplayName(kb, Key.S);
            string dLabel = ReadKeyDisplayName(kb, Key.D);
            // The Linux OS hint is read only when the input system reports no layout id.
            string linuxHint = string.IsNullOrWhiteSpace(nativeId)
                ? KeyboardLayoutResolver.ReadLinuxOsLayoutHint()
                : null;
            // KeyboardLayoutResolver picks the preset from the layout id, the key display names
            // and the hint.
            return KeyboardLayoutResolver.DetectLayout(
                nativeId,
                qLabel,
                wLabel,
                aLabel,
                yLabel,
                zLabel,
                eLabel,
                rLabel,
                sLabel,
                dLabel,
                linuxHint);
        }

        /// <param name="settings">Layout mode source; null means Auto.</param>
        public static KeyboardLayoutPreset ResolveEffectiveLayout(SettingsData settings)
        {
            // Missing settings give mode 0, and stored values outside 0..5 are clamped before the
            // cast, e.g. 9 becomes 5.
            int mode = Mathf.Clamp(settings?.KeyboardLayoutMode ?? 0, 0, 5);
            KeyboardLayoutPreset preset = (KeyboardLayoutPreset)mode;
            if (preset != KeyboardLayoutPreset.Auto)
            {
                return preset;
            }

            // In Auto mode, detection runs live on every call.
            return DetectNativeKeyboardLayout();
        }

        /// <summary>Display-only translated label for a binding token in the effective keyboard layout.</summary>
        public static string FormatBindingToken(string token, SettingsData settings, bool compactHud = false)
        {
            KeyboardLayoutPreset effective = ResolveEffectiveLayout(settings);
            Keyboard kb = Keyboard.current;
            // The callback turns a key name into the current keyboard's display name, or empty
            // when there is no keyboard or the name is not a Key.
            return KeyboardLayoutResolver.FormatBindingLabel(
                token,
                effective,
                keyName =>
                {
                    if (kb != null && Enum.TryParse<Key>(keyName, true, out Key k) && k != Key.None)
                    {
                        return ReadKeyDisplayName(kb, k);
                    }

                    return string.Empty;
                },
                compactHud);
        }

        /// <summary>Polls keyboard + mouse (edge detect). Returns true when a token was captured; Escape cancels capture.</summary>
        public static bool TryCaptureNextBindableToken(out string capturedToken, out bool cancelledByEscape)
        {
            // "None" is the out value on every false return.
            capturedToken = "None";
            cancelledByEscape = false;

            Keyboard kb = Keyboard.current;
            if (kb != null)
            {
                // Checked before the key scan, so an Escape press cancels even if another key went
                // down in the same frame.
                if (kb.escapeKey.wasPressedThisFrame)
                {
                    cancelledByEscape = true;
                    return false;
                }

                // Keys are tried in BindableCaptureKeys order and the first fresh press wins;
                // mouse buttons count only when no listed key was pressed.
                for (int i = 0; i < BindableCaptureKeys.Length; i++)
                {
                    Key key = BindableCaptureKeys[i];
                    KeyControl btn = kb[key];
                    if (btn != null && btn.wasPressedThisFrame)
                    {
                        capturedToken = PcKeybindTokens.FromKeyName(key.ToString());
                        return true;
                    }
                }
            }

            Mouse mouse = Mouse.current;
            if (mouse != null)
            {
                // The five mouse tokens produced here are the same strings Compile recognises.
                if (mouse.leftButton.wasPressedThisFrame)
                {
                    capturedToken = "Mouse:Left";
                    return true;
                }

                if (mouse.rightButton.wasPressedThisFrame)
                {
                    capturedToken = "Mouse:Right";
                    return true;
                }

                if (mouse.middleButton.wasPressedThisFrame)
                {
                    capturedToken = "Mouse:Middle";
                    return true;
                }

                if (mouse.backButton != null && mouse.backButton.wasPressedThisFrame)
                {
                    capturedToken = "Mouse:Back";
                    return true;
                }

                if (mouse.forwardButton != null && mouse.forwardButton.wasPressedThisFrame)
                {
                    capturedToken = "Mouse:Forward";
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Returns a trimmed display name, or empty for a missing keyboard, Key.None, a missing
        /// control or a blank name.
        /// </summary>
        static string ReadKeyDisplayName(Keyboard kb, Key key)
        {
            if (kb == null || key == Key.None)
            {
                return string.Empty;
            }

            KeyControl kc = kb[key];
            if (kc == null || string.IsNullOrWhiteSpace(kc.displayName))
            {
                return string.Empty;
            }

            return kc.displayName.Trim();
        }

        /// <summary>
        /// Returns null for MouseBtnKind.None; the pressed checks treat null as not pressed.
        /// </summary>
        private static ButtonControl ResolveMouseButton(Mouse mouse, MouseBtnKind kind)
        {
            return kind switch
            {
                MouseBtnKind.Left => mouse.leftButton,
                MouseBtnKind.Right => mouse.rightButton,
                MouseBtnKind.Middle => mouse.middleButton,
                MouseBtnKind.Back => mouse.backButton,
                MouseBtnKind.Forward => mouse.forwardButton,
                _ => null
            };
        }

        /// <summary>Discrete keys offered to <see cref="TryCaptureNextBindableToken"/>.</summary>
        private static Key[] BuildBindableCaptureKeyList()
        {
            // Capacity 96 covers the 90 keys added: 26 letters, 10 digits, 10 numpad digits, 12
            // function keys and 32 others. Escape is left out, so it stays free to cancel capture.
            List<Key> keys = new List<Key>(96);
            for (Key k = Key.A; k <= Key.Z; k++)
            {
                keys.Add(k);
            }

            // This range relies on the Key enum ordering Digit1 through Digit9 before Digit0.
            for (Key k = Key.Digit1; k <= Key.Digit0; k++)
            {
                keys.Add(k);
            }

            for (Key k = Key.Numpad0; k <= Key.Numpad9; k++)
            {
                keys.Add(k);
            }

            for (Key k = Key.F1; k <= Key.F12; k++)
            {
                keys.Add(k);
            }

            keys.AddRange(new[]
            {
                Key.Space,
                Key.Tab,
                Key.Enter,
                Key.Backspace,
                Key.LeftShift,
                Key.RightShift,
                Key.LeftCtrl,
                Key.RightCtrl,
                Key.LeftAlt,
                Key.RightAlt,
                Key.UpArrow,
                Key.DownArrow,
                Key.LeftArrow,
                Key.RightArrow,
                Key.Backquote,
                Key.Minus,
                Key.Equals,
                Key.LeftBracket,
                Key.RightBracket,
                Key.Semicolon,
                Key.Quote,
                Key.Comma,
                Key.Period,
                Key.Slash,
                Key.Backslash,
                Key.Insert,
                Key.Delete,
                Key.Home,
                Key.End,
                Key.PageUp,
                Key.PageDown,
                Key.CapsLock
            });

            return keys.ToArray();
        }

        /// <summary>
        /// Discrete keys for the rebind capture.
        /// </summary>
        private static readonly Key[] BindableCaptureKeys = BuildBindableCaptureKeyList();

        /// <summary>
        /// Each frame handles pause, shop and potion first, then either the script override or
        /// movement, zoom, aim, basic attack, dash, spells and recall. Movement is resolved before
        /// aim so the fallback can follow it, and aim before spells so OnSpellPressed gets this
        /// frame's offset.
        /// </summary>
        private void Update()
        {
            if (_cam == null)
            {
                _cam = Camera.main;
            }

            Keyboard kb = Keyboard.current;
            Mouse mouse = Mouse.current;
            Gamepad gp = Gamepad.current;
            // Computed once per frame and passed to each binding check, so mouse-bound actions are
            // held back over UI.
            bool overUi = IsPointerOverUi();

            // Menu shortcuts must ignore UI so they still work when a panel overlays the screen.
            if (kb != null && kb[KeyPause].wasPressedThisFrame)
            {
                OnPausePressed?.Invoke();
            }

            // Runs before the override return, so shop and potion still work while a script drives
            // movement.
            if (_bindings[(int)GameActionId.Shop].WasPressedThisFrame(kb, mouse, overUi))
            {
                OnShopTogglePressed?.Invoke();
            }

            if (_bindings[(int)GameActionId.Potion].WasPressedThisFrame(kb, mouse, overUi))
            {
                OnPotionPressed?.Invoke();
            }

            // Only movement is replaced, and the vector is used as given with no normalization or
            // camera rotation; aim and BasicHeld keep their previous values.
            if (_useScriptOverride)
            {
                MoveInput = _scriptMoveOverride;
                PointerViewportOffset = Vector2.zero;
                ZoomScrollDelta = 0f;
                BasicPressedThisFrame = false;
                return;
            }

            Vector2 rawMoveInput = Vector2.zero;
            if (kb != null || mouse != null)
            {
                // Opposite directions cancel, e.g. up and down together give y = 0.
                bool up = _bindings[(int)GameActionId.MoveUp].IsPressed(kb, mouse, overUi);
                bool down = _bindings[(int)GameActionId.MoveDown].IsPressed(kb, mouse, overUi);
                bool left = _bindings[(int)GameActionId.MoveLeft].IsPressed(kb, mouse, overUi);
                bool right = _bindings[(int)GameActionId.MoveRight].IsPressed(kb, mouse, overUi);
                if (up)
                {
                    rawMoveInput.y += 1f;
                }

                if (down)
                {
                    rawMoveInput.y -= 1f;
                }

                if (left)
                {
                    rawMoveInput.x -= 1f;
                }

                if (right)
                {
                    rawMoveInput.x += 1f;
                }
            }

            // A stick outside the 0.2-length dead zone (0.04 squared) replaces key movement rather
            // than adding to it.
            if (gp != null)
            {
                Vector2 stick = gp.leftStick.ReadValue();
                if (stick.sqrMagnitude > 0.04f)
                {
                    rawMoveInput = stick;
                }
            }

            // Touch movement longer than 0.1 beats both, and any non-touch movement longer than
            // 0.1 marks the player as off touch.
            if (_touchMove.sqrMagnitude > 0.01f)
            {
                rawMoveInput = _touchMove;
                IsUsingTouch = true;
            }
            else if (rawMoveInput.sqrMagnitude > 0.01f)
            {
                IsUsingTouch = false;
            }

            // Diagonal keys give (1,1) with squared length 2, normalized to about (0.707, 0.707);
            // vectors of length 1 or less pass unchanged.
            Vector2 moveNormalized = rawMoveInput.sqrMagnitude > 1f ? rawMoveInput.normalized : rawMoveInput;
            float camYaw = _cam != null ? _cam.transform.eulerAngles.y : 0f;
            MoveInput = CameraRigMath.ScreenToWorldXZ(moveNormalized, camYaw);

            // Reset each frame so a scroll counts only once; the wheel is ignored over UI.
            ZoomScrollDelta = 0f;
            if (mouse != null && !overUi)
            {
                float scrollY = mouse.scroll.ReadValue().y;
                // Example: a raw 120 gives 1, a raw 1 gives 1/120 raised to 0.5, and -600 gives
                // -5, limited to -3.
                if (Mathf.Abs(scrollY) > 0.01f)
                {
                    // Browser wheel is often 120 per notch; keep zoom feel comparable.
                    ZoomScrollDelta = Mathf.Sign(scrollY) * Mathf.Clamp(Mathf.Abs(scrollY) / 120f, 0.5f, 3f);
                }
            }

            // ── Aim resolution ──
            if (_hasTouchAim)
            {
                // Mobile: aim from the secondary virtual joystick drag
                AimDirection2D = _touchAimDir.normalized;
                // Aim sources are tried in the order touch, gamepad, mouse, then movement; touch
                // aim places the point 9 units out.
                AimWorldPoint = transform.position + new Vector3(AimDirection2D.x, 0f, AimDirection2D.y) * 9f;
                PointerViewportOffset = Vector2.zero;
            }
            else if (gp != null && gp.rightStick.ReadValue().sqrMagnitude > 0.06f)
            {
                // Gamepad right stick — rotate aim
                Vector2 stick = gp.rightStick.ReadValue();
                // A right stick longer than about 0.245 (0.06 squared) is rotated by the camera
                // yaw, as movement is.
                Vector2 worldAim = CameraRigMath.ScreenToWorldXZ(stick.normalized, camYaw);
                AimDirection2D = worldAim.normalized;
                AimWorldPoint = transform.position + new Vector3(AimDirection2D.x, 0f, AimDirection2D.y) * 9f;
                PointerViewportOffset = Vector2.ClampMagnitude(stick, 1f);
            }
            else if (mouse != null && _cam != null)
            {
                Vector2 mousePos = mouse.position.ReadValue();
                // Example: on a 1920-wide screen, x = 480 gives 480/1920*2-1 = -0.5.
                if (Screen.width > 0 && Screen.height > 0 && !overUi)
                {
                    float u = Mathf.Clamp(mousePos.x / Screen.width * 2f - 1f, -1f, 1f);
                    float v = Mathf.Clamp(mousePos.y / Screen.height * 2f - 1f, -1f, 1f);
                    PointerViewportOffset = new Vector2(u, v);
                }
                else
                {
                    PointerViewportOffset = Vector2.zero;
                }

                // The plane sits at the player's height, so the aim point is level with the
                // player.
                _groundPlane.SetNormalAndPosition(Vector3.up, new Vector3(0f, transform.position.y, 0f));
                Ray ray = _cam.ScreenPointToRay(mousePos);
                // A ray parallel to the plane or pointing away from it misses, leaving
                // AimWorldPoint and AimDirection2D from the previous frame.
                if (_groundPlane.Raycast(ray, out float dist))
                {
                    AimWorldPoint = ray.GetPoint(dist);
                    Vector3 fromPlayer = AimWorldPoint - transform.position;
                    Vector2 dir2d = new Vector2(fromPlayer.x, fromPlayer.z);
                    // A cursor within 0.1 units of the player keeps the previous direction instead
                    // of normalizing a near-zero vector.
                    if (dir2d.sqrMagnitude > 0.01f)
                    {
                        AimDirection2D = dir2d.normalized;
                    }
                }
            }
            else
            {
                // No pointer / camera: keep aim on last move direction.
                if (MoveInput.sqrMagnitude > 0.05f)
                {
                    // Movement longer than about 0.22 (0.05 squared) steers aim; otherwise aim and
                    // the world point stay as they were.
                    AimDirection2D = MoveInput.normalized;
                    AimWorldPoint = transform.position + new Vector3(AimDirection2D.x, 0f, AimDirection2D.y) * 8f;
                    PointerViewportOffset = Vector2.zero;
                }
                else
                {
                    PointerViewportOffset = Vector2.zero;
                }
            }

            // ── Basic attack: gather from all inputs ──
            bool bPc = _bindings[(int)GameActionId.BasicAttack].IsPressed(kb, mouse, overUi);
            bool bEdge = _bindings[(int)GameActionId.BasicAttack].WasPressedThisFrame(kb, mouse, overUi);
            bool gpBasicHeld = gp != null && (gp.rightTrigger.isPressed || gp.buttonSouth.isPressed);
            bool gpBasicEdge = gp != null && (gp.rightTrigger.wasPressedThisFrame || gp.buttonSouth.wasPressedThisFrame);

            BasicHeld = _touchBasicHeld || bPc || gpBasicHeld;
            BasicPressedThisFrame = _touchBasicFreshEdge || bEdge || gpBasicEdge;
            // Consumed here, so one touch press gives exactly one BasicPressedThisFrame.
            _touchBasicFreshEdge = false;

            bool dashPressed = _bindings[(int)GameActionId.Dash].WasPressedThisFrame(kb, mouse, overUi);
            // On a gamepad, dash has two buttons: east and the left shoulder.
            bool gpDash = gp != null && (gp.buttonEast.wasPressedThisFrame || gp.leftShoulder.wasPressedThisFrame);
            if (dashPressed || gpDash)
            {
                OnDashPressed?.Invoke();
            }

            // XZ offset from the player to the aim point. If it is shorter than about 0.32 (0.1
            // squared), it is replaced by AimDirection2D times 8, so a spell cast with the cursor
            // on the player still gets a usable offset.
            Vector2 spellAimOffset = new Vector2(
                AimWorldPoint.x - transform.position.x,
                AimWorldPoint.z - transform.position.z);
            if (spellAimOffset.sqrMagnitude < 0.1f)
            {
                spellAimOffset = AimDirection2D * 8f;
            }

            // Keyboard/mouse bindings and gamepad buttons fire the same spell slots.
            if (_bindings[(int)GameActionId.SpellQ].WasPressedThisFrame(kb, mouse, overUi) ||
                (gp != null && gp.buttonWest.wasPressedThisFrame))
            {
                OnSpellPressed?.Invoke(0, spellAimOffset);
            }

            if (_bindings[(int)GameActionId.SpellW].WasPressedThisFrame(kb, mouse, overUi) ||
                (gp != null && gp.buttonNorth.wasPressedThisFrame))
            {
                OnSpellPressed?.Invoke(1, spellAimOffset);
            }

            if (_bindings[(int)GameActionId.SpellE].WasPressedThisFrame(kb, mouse, overUi) ||
                (gp != null && gp.rightShoulder.wasPressedThisFrame))
            {
                OnSpellPressed?.Invoke(2, spellAimOffset);
            }

            if (_bindings[(int)GameActionId.SpellR].WasPressedThisFrame(kb, mouse, overUi) ||
                (gp != null && gp.leftTrigger.wasPressedThisFrame))
            {
                OnSpellPressed?.Invoke(3, spellAimOffset);
            }

            // Recall, like shop and potion, has no gamepad button here.
            if (_bindings[(int)GameActionId.Recall].WasPressedThisFrame(kb, mouse, overUi))
            {
                OnRecallPressed?.Invoke();
            }
        }

        /// <summary>
        /// With no EventSystem, the pointer never counts as over UI.
        /// </summary>
        private static bool IsPointerOverUi()
        {
            return EventSystem.current != null && EventSystem.current.IsPointerOverGameObject();
        }

        // ---- called by HUD touch controls ----

        public void SetTouchMove(Vector2 move)
        {
            // The value holds until the next call, so Update keeps using it until the HUD sends
            // zero; even a zero vector marks touch as in use.
            _touchMove = move;
            IsUsingTouch = true;
        }

        public void SetTouchBasicHeld(bool held, Vector2 aimDir)
        {
            // Only a false-to-true change raises the edge, so calling with held=true every frame
            // does not retrigger.
            if (held && !_touchBasicHeld)
            {
                _touchBasicFreshEdge = true;
            }

            _touchBasicHeld = held;
            // A near-zero aimDir hands aim back to the gamepad or mouse on the next Update.
            _hasTouchAim = aimDir.sqrMagnitude > 0.01f;
            _touchAimDir = aimDir;
            IsUsingTouch = true;
        }

        public void TriggerTouchDash()
        {
            IsUsingTouch = true;
            // Fires at once rather than waiting for Update.
            OnDashPressed?.Invoke();
        }

        public void TriggerTouchSpell(int slot, Vector2 aimOffset)
        {
            IsUsingTouch = true;
            // aimOffset is passed through as given, unlike keyboard and gamepad spells, which take
            // theirs from the resolved aim.
            OnSpellPressed?.Invoke(slot, aimOffset);
        }

        public void TriggerShopToggle()
        {
            // The shop, potion, recall and pause triggers fire their events directly and leave
            // IsUsingTouch unchanged.
            OnShopTogglePressed?.Invoke();
        }

        public void TriggerPotion()
        {
            OnPotionPressed?.Invoke();
        }

        public void TriggerRecall()
        {
            OnRecallPressed?.Invoke();
        }

        public void TriggerPause()
        {
            OnPausePressed?.Invoke();
        }

        public void SetScriptOverride(bool enabled, Vector2 move)
        {
            _useScriptOverride = enabled;
            // The move vector is stored even when disabling, but Update reads it only while the
            // override is enabled.
            _scriptMoveOverride = move;
        }
    }
}

/*
 * Keyboard layout presets with fixed values; Auto is 0 and so is the default.
 */
using UnityEngine;

namespace MellaLix.Core
{
    public enum KeyboardLayoutPreset
    {
        Auto = 0,
        Qwerty = 1,
        Azerty = 2,
        Qwertz = 3,
        Dvorak = 4,
        Colemak = 5
    }
}

/*
 * Defines the saved form of a PC key binding, an action name with a primary and a secondary token,
 * and static helpers that build, classify and compare those tokens. A token is "None", "Key:"
 * followed by a key name, or "Mouse:" followed by a button name, and every check ignores case.
 */
using Object = UnityEngine.Object;

using System;
using UnityEngine;

namespace MellaLix.Core
{
    /// <summary>
    /// PC remap data model + JSON-friendly helpers for <see cref="PlayerInputBindings"/>.
    /// </summary>
    [Serializable]
    public class KeybindEntry
    {
        public string Action;
        public string Primary;
        public string Secondary;

        /// <summary>
        /// Leaves every field null; the helpers treat a null token as None.
        /// </summary>
        public KeybindEntry()
        {
        }

        public KeybindEntry(GameActionId action, string primary, string secondary = PcKeybindTokens.None)
        {
            // The action is stored by its enum member name, so renaming a member changes the value
            // that gets saved.
            Action = action.ToString();
            // Null or blank input becomes None, so an entry built this way holds no empty token.
            Primary = string.IsNullOrWhiteSpace(primary) ? PcKeybindTokens.None : primary;
            Secondary = string.IsNullOrWhiteSpace(secondary) ? PcKeybindTokens.None : secondary;
        }
    }

    /// <summary>Serialized token conventions for rebinding.</summary>
    public static class PcKeybindTokens
    {
        public const string None = "None";
        public const string KeyPrefix = "Key:";
        public const string MousePrefix = "Mouse:";
        public const string MouseLeft = "Mouse:Left";
        public const string MouseRight = "Mouse:Right";
        public const string MouseMiddle = "Mouse:Middle";
        public const string MouseBack = "Mouse:Back";
        public const string MouseForward = "Mouse:Forward";

        public static string FromKeyName(string keyEnumName)
        {
            // Null, blank or any casing of None gives None; otherwise surrounding spaces are
            // trimmed, e.g. " Space " becomes "Key:Space".
            if (string.IsNullOrWhiteSpace(keyEnumName) || string.Equals(keyEnumName, None, StringComparison.OrdinalIgnoreCase))
                return None;
            return KeyPrefix + keyEnumName.Trim();
        }

        public static bool IsNone(string token) =>
            string.IsNullOrWhiteSpace(token) || string.Equals(token, None, StringComparison.OrdinalIgnoreCase);

        public static bool IsMouse(string token) =>
            !string.IsNullOrEmpty(token) && token.StartsWith(MousePrefix, StringComparison.OrdinalIgnoreCase);

        public static bool IsKey(string token) =>
            !string.IsNullOrEmpty(token) && token.StartsWith(KeyPrefix, StringComparison.OrdinalIgnoreCase);

        public static string ExtractKeyName(string token)
        {
            if (!IsKey(token))
                return string.Empty;
            // The prefix check ignores case, but the rest keeps its casing, e.g. "key:Tab" gives
            // "Tab"; a non-key token gives an empty string.
            return token.Substring(KeyPrefix.Length);
        }

        /// <summary>
        /// Only the Escape key token matches, in any casing; a mouse token never does.
        /// </summary>
        public static bool IsReservedEscape(string token) =>
            string.Equals(token, "Key:Escape", StringComparison.OrdinalIgnoreCase);

        public static bool TokensEqual(string a, string b)
        {
            // Null, blank and None all count as equal to each other; any other pair is compared
            // ignoring case, without trimming.
            if (IsNone(a) && IsNone(b)) return true;
            return string.Equals(a, b, StringComparison.OrdinalIgnoreCase);
        }
    }
}

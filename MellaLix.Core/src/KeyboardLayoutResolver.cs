/*
 * Works out which keyboard layout the player uses and turns binding tokens into the labels shown
 * in settings and on the HUD. DetectLayout tests the glyphs reported for a few physical keys, then
 * layout strings read by TryParseLayoutString, and otherwise answers QWERTY. ReadLinuxOsLayoutHint
 * can supply one such string on Linux and keeps it in two static fields for the rest of the
 * process. FormatBindingLabel takes the resolved layout and tries fixed names, layout-specific
 * punctuation, the letter tables in MapPhysicalKeyForLayout, an optional live lookup and finally
 * the raw key name.
 */
using System;

namespace MellaLix.Core
{
    /// <summary>
    /// Keyboard layout heuristics and binding labels for settings and HUD hints.
    /// </summary>
    public static class KeyboardLayoutResolver
    {
        /// <summary>
        /// Set by the first ReadLinuxOsLayoutHint call before anything is read, so later calls
        /// return the cached value even when that first attempt failed or found nothing.
        /// </summary>
        static bool _linuxHintProbed;
        /// <summary>
        /// Cached hint; empty means nothing was found or the platform is not Linux.
        /// </summary>
        static string _cachedLinuxHint = string.Empty;

        /// <summary>
        /// Primary layout guess from IMGUI physical-key glyphs (live OS readout), with locale fallback.
        /// </summary>
        public static KeyboardLayoutPreset DetectLayout(
            string inputSystemLayout,
            string keyQDisplay,
            string keyWDisplay,
            string keyADisplay,
            string keyYDisplay,
            string keyZDisplay,
            string keyEDisplay,
            string keyRDisplay,
            string keySDisplay,
            string keyDDisplay,
            string osFallbackHint = null)
        {
            // Null or blank probes become empty strings, which match none of the glyph tests
            // below.
            string q = NormalizeProbe(keyQDisplay);
            string w = NormalizeProbe(keyWDisplay);
            string a = NormalizeProbe(keyADisplay);
            string y = NormalizeProbe(keyYDisplay);
            string z = NormalizeProbe(keyZDisplay);
            string e = NormalizeProbe(keyEDisplay);
            string r = NormalizeProbe(keyRDisplay);
            string s = NormalizeProbe(keySDisplay);
            string d = NormalizeProbe(keyDDisplay);

            // On AZERTY the physical Q key prints "A"; a second hit (W printing "Z" or A printing
            // "Q") is also required, so a single odd glyph is not enough.
            if (q == "A")
            {
                if (w == "Z" || a == "Q")
                    return KeyboardLayoutPreset.Azerty;
            }

            // QWERTZ needs both Y and Z swapped.
            if (y == "Z" && z == "Y")
                return KeyboardLayoutPreset.Qwertz;

            // Dvorak: physical S prints "O" and D prints "E".
            if (s == "O" && d == "E")
                return KeyboardLayoutPreset.Dvorak;

            // Colemak: physical E prints "F" and R prints "P".
            if (e == "F" && r == "P")
                return KeyboardLayoutPreset.Colemak;

            // Glyph tests take priority; the input-system layout string is tried before the OS
            // hint.
            if (TryParseLayoutString(inputSystemLayout, out KeyboardLayoutPreset fromIs))
                return fromIs;

            if (TryParseLayoutString(osFallbackHint, out KeyboardLayoutPreset fromOs))
                return fromOs;

            return KeyboardLayoutPreset.Qwerty;
        }

        public static bool TryParseLayoutString(string raw, out KeyboardLayoutPreset preset)
        {
            // The preset stays QWERTY whenever false is returned.
            preset = KeyboardLayoutPreset.Qwerty;
            if (string.IsNullOrWhiteSpace(raw))
                return false;

            // Only the first comma-separated item counts, so "de,us" is read as "de".
            string ln = raw.Split(',')[0].Trim().ToLowerInvariant();
            if (string.IsNullOrEmpty(ln))
                return false;

            // Dvorak and Colemak are tested before locale codes, so "us-dvorak" yields Dvorak
            // although it also starts with "us-".
            if (ln.Contains("dvorak"))
            {
                preset = KeyboardLayoutPreset.Dvorak;
                return true;
            }

            if (ln.Contains("colemak"))
            {
                preset = KeyboardLayoutPreset.Colemak;
                return true;
            }

            // French and Belgian codes or names; "fr_FR" lowercases to "fr_fr" and ends as AZERTY,
            // while "swiss french" enters here via "french" and leaves as QWERTZ.
            if (ln.Contains("azerty") || ln == "fr" || ln == "be" || ln.StartsWith("fr-", StringComparison.Ordinal) ||
                ln.StartsWith("fr_", StringComparison.Ordinal) || ln.StartsWith("be-", StringComparison.Ordinal) ||
                ln.StartsWith("be_", StringComparison.Ordinal) || ln.Contains("french") || ln.Contains("belgian"))
            {
                /// French Canada maps to QWERTY, Swiss French to QWERTZ.
                if (ln.StartsWith("fr-ca", StringComparison.Ordinal) || ln.StartsWith("fr_ca", StringComparison.Ordinal) ||
                    ln.Contains("canadian"))
                {
                    preset = KeyboardLayoutPreset.Qwerty;
                    return true;
                }

                if (ln.StartsWith("fr-ch", StringComparison.Ordinal) || ln.StartsWith("fr_ch", StringComparison.Ordinal) ||
                    ln.Contains("swiss"))
                {
                    preset = KeyboardLayoutPreset.Qwertz;
                    return true;
                }

                preset = KeyboardLayoutPreset.Azerty;
                return true;
            }

            // Bare codes must match exactly: "de" and "de-at" match here, but "deu" matches
            // nothing and returns false.
            if (ln.Contains("qwertz") || ln == "de" || ln == "ch" || ln == "at" || ln == "cz" || ln == "sk" || ln == "hu" ||
                ln == "hr" || ln == "si" || ln.StartsWith("de-", StringComparison.Ordinal) || ln.StartsWith("de_", StringComparison.Ordinal) ||
                ln.StartsWith("ch-", StringComparison.Ordinal) || ln.StartsWith("ch_", StringComparison.Ordinal) ||
                ln.Contains("german") || ln.Contains("swiss") || ln.Contains("austrian"))
            {
                preset = KeyboardLayoutPreset.Qwertz;
                return true;
            }

            // English codes with a region match by prefix, e.g. "en-gb".
            if (ln.Contains("qwerty") || ln == "us" || ln == "gb" || ln == "uk" ||
                ln == "en" || ln == "es" || ln == "it" || ln == "pt" || ln == "nl" || ln == "pl" || ln == "sv" || ln == "se" ||
                ln == "no" || ln == "da" || ln == "dk" || ln == "fi" || ln == "tr" || ln.StartsWith("en-", StringComparison.Ordinal) ||
                ln.StartsWith("en_", StringComparison.Ordinal) || ln.StartsWith("us-", StringComparison.Ordinal) ||
                ln.StartsWith("gb-", StringComparison.Ordinal))
            {
                preset = KeyboardLayoutPreset.Qwerty;
                return true;
            }

            // Unrecognised strings such as "ru" leave the QWERTY default and report failure.
            return false;
        }

        /// <summary>Best-effort Linux layout hint lines (cached); empty when unavailable.</summary>
        public static string ReadLinuxOsLayoutHint()
        {
            if (_linuxHintProbed)
                return _cachedLinuxHint;

            _linuxHintProbed = true;
            _cachedLinuxHint = string.Empty;

            // Off Linux the empty hint is cached without reading the environment or any file.
            if (UnityEngine.Application.platform != UnityEngine.RuntimePlatform.LinuxPlayer &&
                UnityEngine.Application.platform != UnityEngine.RuntimePlatform.LinuxEditor)
                return _cachedLinuxHint;

            try
            {
                // Sources in priority order, first non-blank wins: XKB_DEFAULT_LAYOUT, then
                // XKBLAYOUT in /etc/default/keyboard, then KEYMAP in /etc/vconsole.conf. A value
                // like "us,de" is kept whole; TryParseLayoutString reduces it to its first item.
                string ev = Environment.GetEnvironmentVariable("XKB_DEFAULT_LAYOUT");
                if (!string.IsNullOrWhiteSpace(ev))
                {
                    _cachedLinuxHint = ev.Trim();
                    return _cachedLinuxHint;
                }

                string xkb = ReadKeyValueFromConfig("/etc/default/keyboard", "XKBLAYOUT");
                if (!string.IsNullOrWhiteSpace(xkb))
                {
                    _cachedLinuxHint = xkb;
                    return _cachedLinuxHint;
                }

                string km = ReadKeyValueFromConfig("/etc/vconsole.conf", "KEYMAP");
                if (!string.IsNullOrWhiteSpace(km))
                    _cachedLinuxHint = km;
            }
            catch
            {
                /// Unreadable config — keep the empty hint.
            }

            return _cachedLinuxHint;
        }

        static string ReadKeyValueFromConfig(string path, string key)
        {
            // A missing file gives an empty result; read errors are left to the caller's catch.
            if (!System.IO.File.Exists(path))
                return string.Empty;

            string[] lines = System.IO.File.ReadAllLines(path);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i].Trim();
                // Lines that are blank or start with '#' after trimming are skipped.
                if (line.Length == 0 || line[0] == '#')
                    continue;

                // The key is matched ignoring case and must be followed directly by '='; the first
                // matching line wins, and surrounding quotes are stripped, so XKBLAYOUT="de" gives
                // de.
                if (line.StartsWith(key + "=", StringComparison.OrdinalIgnoreCase))
                {
                    return line.Substring(key.Length + 1).Trim().Trim('"', '\'');
                }
            }

            return string.Empty;
        }

        /// <summary>
        /// Auto and any value without a case fall back to "QWERTY".
        /// </summary>
        public static string GetShortLayoutName(KeyboardLayoutPreset preset)
        {
            switch (preset)
            {
                case KeyboardLayoutPreset.Azerty:
                    return "AZERTY";
                case KeyboardLayoutPreset.Qwertz:
                    return "QWERTZ";
                case KeyboardLayoutPreset.Dvorak:
                    return "DVORAK";
                case KeyboardLayoutPreset.Colemak:
                    return "COLEMAK";
                default:
                    return "QWERTY";
            }
        }

        /// <summary>Dropdown label for a layout preset; Auto shows the detected layout.</summary>
        public static string GetDropdownOptionLabel(KeyboardLayoutPreset preset, KeyboardLayoutPreset detectedAuto)
        {
            switch (preset)
            {
                case KeyboardLayoutPreset.Auto:
                    // Shows the detection result inside the label, e.g. a detected QWERTZ gives
                    // "Auto (QWERTZ)".
                    return $"Auto ({GetShortLayoutName(detectedAuto)})";
                case KeyboardLayoutPreset.Qwerty:
                    return "QWERTY (US / UK / Int)";
                case KeyboardLayoutPreset.Azerty:
                    return "AZERTY (FR / BE)";
                case KeyboardLayoutPreset.Qwertz:
                    return "QWERTZ (DE / CH / AT)";
                case KeyboardLayoutPreset.Dvorak:
                    return "DVORAK";
                case KeyboardLayoutPreset.Colemak:
                    return "COLEMAK";
                default:
                    return "Auto";
            }
        }

        /// <summary>
        /// Tests run in a fixed order and the first hit returns: empty token, mouse buttons, named
        /// special keys, layout punctuation, navigation keys, digits, numpad digits, the layout
        /// letter table, the live lookup, then the raw name. compactHud shortens only some labels;
        /// "TAB" and "CAPS" are the same in both modes.
        /// </summary>
        public static string FormatBindingLabel(
            string token,
            KeyboardLayoutPreset resolvedLayout,
            Func<string, string> liveOsKeyLabelLookup = null,
            bool compactHud = false)
        {
            // An empty slot shows a dash in settings and nothing on the HUD.
            if (PcKeybindTokens.IsNone(token))
                return compactHud ? "" : "—";

            if (PcKeybindTokens.IsMouse(token))
            {
                if (PcKeybindTokens.TokensEqual(token, "Mouse:Left"))
                    return "LMB";
                if (PcKeybindTokens.TokensEqual(token, "Mouse:Right"))
                    return "RMB";
                if (PcKeybindTokens.TokensEqual(token, "Mouse:Middle"))
                    return "MMB";
                if (PcKeybindTokens.TokensEqual(token, "Mouse:Back"))
                    return "MB4";
                if (PcKeybindTokens.TokensEqual(token, "Mouse:Forward"))
                    return "MB5";
                // Any other mouse token gets one generic label.
                return "MOUSE";
            }

            // A token with no key name is treated like an empty slot.
            string k = PcKeybindTokens.ExtractKeyName(token);
            if (string.IsNullOrEmpty(k))
                return compactHud ? "" : "—";

            if (k == "Space")
                return compactHud ? "SPC" : "SPACE";
            if (k == "Tab")
                return "TAB";
            // Both Enter keys share one label.
            if (k == "Enter" || k == "NumpadEnter")
                return compactHud ? "ENT" : "ENTER";
            if (k == "Backspace")
                return compactHud ? "BSP" : "BACK";
            if (k == "LeftShift")
                return compactHud ? "SHF" : "L-SHIFT";
            if (k == "RightShift")
                return compactHud ? "RSH" : "R-SHIFT";
            if (k == "LeftCtrl")
                return compactHud ? "CTL" : "L-CTRL";
            if (k == "RightCtrl")
                return compactHud ? "RCT" : "R-CTRL";
            if (k == "LeftAlt")
                return compactHud ? "ALT" : "L-ALT";
            if (k == "RightAlt")
                return compactHud ? "AGR" : "ALTGR";
            if (k == "UpArrow")
                return compactHud ? "UP" : "UP ARROW";
            if (k == "DownArrow")
                return compactHud ? "DN" : "DOWN ARROW";
            if (k == "LeftArrow")
                return compactHud ? "LT" : "LEFT ARROW";
            if (k == "RightArrow")
                return compactHud ? "RT" : "RIGHT ARROW";

            /// Punctuation keys show the glyph printed on the resolved layout.
            if (k == "Backquote")
                return resolvedLayout == KeyboardLayoutPreset.Azerty ? "²" : "`";
            // For example, Minus shows "ß" on QWERTZ, ")" on AZERTY and "-" elsewhere.
            if (k == "Minus")
            {
                switch (resolvedLayout)
                {
                    case KeyboardLayoutPreset.Qwertz:
                        return "ß";
                    case KeyboardLayoutPreset.Azerty:
                        return ")";
                    default:
                        return "-";
                }
            }

            if (k == "Equals")
                return resolvedLayout == KeyboardLayoutPreset.Qwertz ? "´" : "=";
            if (k == "LeftBracket")
            {
                switch (resolvedLayout)
                {
                    case KeyboardLayoutPreset.Qwertz:
                        return "Ü";
                    case KeyboardLayoutPreset.Azerty:
                        return "^";
                    default:
                        return "[";
                }
            }

            if (k == "RightBracket")
            {
                switch (resolvedLayout)
                {
                    case KeyboardLayoutPreset.Qwertz:
                        return "+";
                    case KeyboardLayoutPreset.Azerty:
                        return "$";
                    default:
                        return "]";
                }
            }

            if (k == "Backslash")
                return resolvedLayout == KeyboardLayoutPreset.Azerty ? "*" : "#";
            if (k == "Quote")
            {
                switch (resolvedLayout)
                {
                    case KeyboardLayoutPreset.Qwertz:
                        return "Ä";
                    case KeyboardLayoutPreset.Azerty:
                        return "Ù";
                    default:
                        return "'";
                }
            }

            if (k == "CapsLock")
                return "CAPS";
            if (k == "Insert")
                return "INS";
            if (k == "Delete")
                return "DEL";
            if (k == "Home")
                return "HOME";
            if (k == "End")
                return "END";
            if (k == "PageUp")
                return "PGUP";
            if (k == "PageDown")
                return "PGDN";

            // "Digit1" has six characters, so only Digit0 to Digit9 match and show just the digit:
            // "Digit4" gives "4".
            if (k.StartsWith("Digit", StringComparison.Ordinal) && k.Length == 6)
                return k.Substring(5);

            // Seven characters limits this to Numpad0 to Numpad9: "Numpad5" gives "NUM 5", or "N5"
            // on the HUD; names like "NumpadPlus" fall through.
            if (k.StartsWith("Numpad", StringComparison.Ordinal) && k.Length == 7)
                return compactHud ? "N" + k.Substring(6) : "NUM " + k.Substring(6);

            // A null result for names the table does not know passes control to the live lookup.
            string physical = MapPhysicalKeyForLayout(k, resolvedLayout);
            if (!string.IsNullOrEmpty(physical))
                return physical;

            // Caller-supplied lookup for keys the tables miss; its text is upper-cased and cut to
            // three characters on the HUD.
            if (liveOsKeyLabelLookup != null)
            {
                string live = liveOsKeyLabelLookup(k);
                if (!string.IsNullOrWhiteSpace(live))
                {
                    live = live.Trim().ToUpperInvariant();
                    return compactHud && live.Length > 3 ? live.Substring(0, 3) : live;
                }
            }

            // Last resort is the key name itself: "F10" stays "F10", and "Escape" gives "ESCAPE",
            // or "ESC" on the HUD.
            string fallback = k.ToUpperInvariant();
            return compactHud && fallback.Length > 3 ? fallback.Substring(0, 3) : fallback;
        }

        /// <summary>
        /// Gives the glyph printed on a physical key under the given layout; letters without a
        /// special case pass through unchanged, and any name the layout's table does not know
        /// returns null.
        /// </summary>
        static string MapPhysicalKeyForLayout(string keyName, KeyboardLayoutPreset layout)
        {
            if (layout == KeyboardLayoutPreset.Azerty)
            {
                // AZERTY swaps Q/A and W/Z and moves punctuation, e.g. the key named M shows ",".
                switch (keyName)
                {
                    case "Q":
                        return "A";
                    case "W":
                        return "Z";
                    case "A":
                        return "Q";
                    case "Z":
                        return "W";
                    case "Semicolon":
                        return "M";
                    case "M":
                        return ",";
                    case "Comma":
                        return ";";
                    case "Period":
                        return ":";
                    case "Slash":
                        return "!";
                    default:
                        return IsSingleAsciiLetter(keyName) ? keyName : null;
                }
            }

            if (layout == KeyboardLayoutPreset.Qwertz)
            {
                // Among letters, QWERTZ differs from QWERTY only in the Y/Z swap.
                switch (keyName)
                {
                    case "Y":
                        return "Z";
                    case "Z":
                        return "Y";
                    case "Semicolon":
                        return "Ö";
                    case "Slash":
                        return "-";
                    default:
                        return IsSingleAsciiLetter(keyName) ? keyName : null;
                }
            }

            if (layout == KeyboardLayoutPreset.Dvorak)
            {
                // All 26 letters are listed, so the null default is reached only by non-letter
                // names.
                switch (keyName)
                {
                    case "Q":
                        return "'";
                    case "W":
                        return ",";
                    case "E":
                        return ".";
                    case "R":
                        return "P";
                    case "T":
                        return "Y";
                    case "Y":
                        return "F";
                    case "U":
                        return "G";
                    case "I":
                        return "C";
                    case "O":
                        return "R";
                    case "P":
                        return "L";
                    case "A":
                        return "A";
                    case "S":
                        return "O";
                    case "D":
                        return "E";
                    case "F":
                        return "U";
                    case "G":
                        return "I";
                    case "H":
                        return "D";
                    case "J":
                        return "H";
                    case "K":
                        return "T";
                    case "L":
                        return "N";
                    case "Semicolon":
                        return "S";
                    case "Z":
                        return ";";
                    case "X":
                        return "Q";
                    case "C":
                        return "J";
                    case "V":
                        return "K";
                    case "B":
                        return "X";
                    case "N":
                        return "B";
                    case "M":
                        return "M";
                    case "Comma":
                        return "W";
                    case "Period":
                        return "V";
                    case "Slash":
                        return "Z";
                    default:
                        return null;
                }
            }

            /// Colemak: only keys that differ from QWERTY are listed.
            if (layout == KeyboardLayoutPreset.Colemak)
            {
                switch (keyName)
                {
                    case "E":
                        return "F";
                    case "R":
                        return "P";
                    case "T":
                        return "G";
                    case "Y":
                        return "J";
                    case "U":
                        return "L";
                    case "I":
                        return "U";
                    case "O":
                        return "Y";
                    case "P":
                        return ";";
                    case "S":
                        return "R";
                    case "D":
                        return "S";
                    case "F":
                        return "T";
                    case "G":
                        return "D";
                    case "J":
                        return "N";
                    case "K":
                        return "E";
                    case "L":
                        return "I";
                    case "Semicolon":
                        return "O";
                    case "N":
                        return "K";
                    default:
                        return IsSingleAsciiLetter(keyName) ? keyName : null;
                }
            }

            /// QWERTY: punctuation tokens show their plain glyphs.
            switch (keyName)
            {
                case "Semicolon":
                    return ";";
                case "Comma":
                    return ",";
                case "Period":
                    return ".";
                case "Slash":
                    return "/";
                default:
                    return IsSingleAsciiLetter(keyName) ? keyName : null;
            }
        }

        /// <summary>
        /// Only a single upper-case A to Z counts; "q" or "Semicolon" give false, so the mapping
        /// above returns null for them.
        /// </summary>
        static bool IsSingleAsciiLetter(string s)
        {
            return s != null && s.Length == 1 && s[0] >= 'A' && s[0] <= 'Z';
        }

        /// <summary>
        /// Makes probe comparisons ignore case and padding: " a " becomes "A".
        /// </summary>
        static string NormalizeProbe(string s)
        {
            return string.IsNullOrWhiteSpace(s) ? string.Empty : s.Trim().ToUpperInvariant();
        }
    }
}

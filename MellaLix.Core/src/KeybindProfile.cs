/*
 * Builds, repairs and edits the list of per-action keybind entries, each holding an action name
 * with a primary and a secondary binding token. CreateDefaults is the baseline: EnsureComplete
 * merges saved entries against it, and GetEntry falls back to it when an action is not found.
 * RebindPrimary and RebindSecondary change entries in the caller's list in place, moving or
 * clearing other entries' copies of the new token; RebindSecondary can refuse instead. Tokens are
 * compared only through PcKeybindTokens, and the literal "None" marks an empty slot.
 */
using System;
using System.Collections.Generic;

namespace MellaLix.Core
{
    /// <summary>
    /// Default keybinds, repair of saved profiles and rebinding rules.
    /// </summary>
    public static class KeybindProfile
    {
        /// <summary>
        /// Canonical action order; CreateDefaults sizes its list from this array's length and adds
        /// entries in the same order.
        /// </summary>
        public static readonly GameActionId[] OrderedActions =
        {
            GameActionId.MoveUp,
            GameActionId.MoveDown,
            GameActionId.MoveLeft,
            GameActionId.MoveRight,
            GameActionId.BasicAttack,
            GameActionId.Dash,
            GameActionId.SpellQ,
            GameActionId.SpellW,
            GameActionId.SpellE,
            GameActionId.SpellR,
            GameActionId.Potion,
            GameActionId.Recall,
            GameActionId.Shop
        };

        /// <summary>
        /// Builds a new list of new entries on every call, so callers can change the result freely;
        /// "None" fills a slot with no default, as for BasicAttack's secondary.
        /// </summary>
        public static List<KeybindEntry> CreateDefaults()
        {
            var list = new List<KeybindEntry>(OrderedActions.Length);
            list.Add(new KeybindEntry(GameActionId.MoveUp, "Key:W", "Key:UpArrow"));
            list.Add(new KeybindEntry(GameActionId.MoveDown, "Key:S", "Key:DownArrow"));
            list.Add(new KeybindEntry(GameActionId.MoveLeft, "Key:A", "Key:LeftArrow"));
            list.Add(new KeybindEntry(GameActionId.MoveRight, "Key:D", "Key:RightArrow"));
            list.Add(new KeybindEntry(GameActionId.BasicAttack, "Mouse:Left", "None"));
            list.Add(new KeybindEntry(GameActionId.Dash, "Key:Space", "Key:LeftShift"));
            list.Add(new KeybindEntry(GameActionId.SpellQ, "Key:Q", "Key:Digit1"));
            list.Add(new KeybindEntry(GameActionId.SpellW, "Mouse:Right", "Key:Digit2"));
            list.Add(new KeybindEntry(GameActionId.SpellE, "Key:E", "Key:Digit3"));
            list.Add(new KeybindEntry(GameActionId.SpellR, "Key:R", "Key:Digit4"));
            list.Add(new KeybindEntry(GameActionId.Potion, "Key:F", "None"));
            list.Add(new KeybindEntry(GameActionId.Recall, "Key:V", "None"));
            list.Add(new KeybindEntry(GameActionId.Shop, "Key:B", "Key:Tab"));
            return list;
        }

        /// <summary>Fill missing actions from defaults and repair invalid Esc / duplicate slots without disturbing good user picks.</summary>
        public static List<KeybindEntry> EnsureComplete(List<KeybindEntry> existing)
        {
            // Built first because both the empty-input return and the merge loop below use it.
            var defaults = CreateDefaults();
            if (existing == null || existing.Count == 0)
                return defaults;

            // Keyed by action name ignoring case; if the saved list holds an action twice, the
            // later entry wins. Null entries and blank names are skipped.
            var map = new Dictionary<string, KeybindEntry>(StringComparer.OrdinalIgnoreCase);
            for (int i = 0; i < existing.Count; i++)
            {
                var e = existing[i];
                if (e == null || string.IsNullOrWhiteSpace(e.Action))
                    continue;
                map[e.Action] = e;
            }

            // The output follows the default order, so saved actions not among the defaults are
            // dropped and missing actions get their default entry.
            var merged = new List<KeybindEntry>(defaults.Count);
            for (int i = 0; i < defaults.Count; i++)
            {
                var d = defaults[i];
                if (map.TryGetValue(d.Action, out KeybindEntry e))
                {
                    // An empty or Escape primary reverts to the default, e.g. a saved Dash primary
                    // of "None" becomes "Key:Space".
                    string prim = PcKeybindTokens.IsNone(e.Primary) || PcKeybindTokens.IsReservedEscape(e.Primary)
                        ? d.Primary
                        : e.Primary;
                    // Compared against the repaired primary: a saved Dash of "None"/"Key:Space"
                    // ends as "Key:Space"/"None". Escape and blank secondaries also become "None".
                    string sec = PcKeybindTokens.IsReservedEscape(e.Secondary) || PcKeybindTokens.TokensEqual(prim, e.Secondary)
                        ? "None"
                        : (string.IsNullOrWhiteSpace(e.Secondary) ? "None" : e.Secondary);
                    // A new entry is built, so the caller's saved entries are not modified.
                    merged.Add(new KeybindEntry { Action = d.Action, Primary = prim, Secondary = sec });
                }
                else
                    merged.Add(d);
            }

            return merged;
        }

        public static KeybindEntry GetEntry(List<KeybindEntry> entries, GameActionId action)
        {
            if (entries != null)
            {
                string key = action.ToString();
                for (int i = 0; i < entries.Count; i++)
                {
                    if (entries[i] != null && string.Equals(entries[i].Action, key, StringComparison.OrdinalIgnoreCase))
                        return entries[i];
                }
            }

            var defaults = CreateDefaults();
            // With no match or a null list, the defaults are indexed by the enum's numeric value;
            // a value outside that range yields the first default.
            int idx = (int)action;
            return idx >= 0 && idx < defaults.Count ? defaults[idx] : defaults[0];
        }

        /// <summary>Primary swap rules: Esc forbidden; conflicts swap primaries between actions.</summary>
        public static bool RebindPrimary(
            List<KeybindEntry> entries,
            GameActionId target,
            string newToken,
            out GameActionId? swappedWith)
        {
            swappedWith = null;
            // Empty and Escape tokens are refused, so a primary cannot be cleared through this
            // method.
            if (entries == null || PcKeybindTokens.IsNone(newToken) || PcKeybindTokens.IsReservedEscape(newToken))
                return false;

            KeybindEntry e = GetEntry(entries, target);
            if (e == null)
                return false;

            string oldP = e.Primary;
            if (PcKeybindTokens.TokensEqual(oldP, newToken))
                return true;

            // One pass handles every other copy of the new token; entries whose action name does
            // not parse as GameActionId are skipped and keep their bindings.
            for (int i = 0; i < entries.Count; i++)
            {
                var o = entries[i];
                if (o == null || !Enum.TryParse(o.Action, true, out GameActionId oa))
                    continue;
                if (oa == target)
                {
                    if (PcKeybindTokens.TokensEqual(o.Secondary, newToken))
                        o.Secondary = "None";
                    continue;
                }

                // Swap: with defaults, moving Dash to "Key:Q" gives SpellQ "Key:Space", keeps its
                // "Key:Digit1" secondary and reports SpellQ in swappedWith.
                if (PcKeybindTokens.TokensEqual(o.Primary, newToken))
                {
                    o.Primary = oldP;
                    if (PcKeybindTokens.TokensEqual(o.Secondary, oldP))
                        o.Secondary = "None";
                    swappedWith = oa;
                    continue;
                }

                if (PcKeybindTokens.TokensEqual(o.Secondary, newToken))
                    o.Secondary = "None";
            }

            e.Primary = newToken;
            return true;
        }

        /// <summary>Secondary forbids duplicating another action's primary and takes the key from other secondaries.</summary>
        public static bool RebindSecondary(
            List<KeybindEntry> entries,
            GameActionId target,
            string newToken,
            out GameActionId? conflictAction)
        {
            conflictAction = null;
            // Escape is refused, but "None" is accepted and just clears the slot below.
            if (entries == null || PcKeybindTokens.IsReservedEscape(newToken))
                return false;

            KeybindEntry e = GetEntry(entries, target);
            if (e == null)
                return false;

            if (PcKeybindTokens.IsNone(newToken))
            {
                e.Secondary = "None";
                return true;
            }

            // Asking for the action's own primary empties the secondary instead of duplicating it.
            if (PcKeybindTokens.TokensEqual(e.Primary, newToken))
            {
                e.Secondary = "None";
                return true;
            }

            // Check-only pass: if another action's primary uses the token, nothing changes and
            // that action is reported; with defaults, SpellQ secondary "Key:E" fails with SpellE.
            for (int i = 0; i < entries.Count; i++)
            {
                var o = entries[i];
                if (o == null || !Enum.TryParse(o.Action, true, out GameActionId oa) || oa == target)
                    continue;
                if (PcKeybindTokens.TokensEqual(o.Primary, newToken))
                {
                    conflictAction = oa;
                    return false;
                }
            }

            // Runs only after the check passed and takes the token from other secondaries: Potion
            // secondary "Key:Digit1" clears SpellQ's "Key:Digit1".
            for (int i = 0; i < entries.Count; i++)
            {
                var o = entries[i];
                if (o == null || !Enum.TryParse(o.Action, true, out GameActionId oa2) || oa2 == target)
                    continue;
                if (PcKeybindTokens.TokensEqual(o.Secondary, newToken))
                    o.Secondary = "None";
            }

            e.Secondary = newToken;
            return true;
        }

        /// <summary>
        /// Actions without a case fall back to their enum name.
        /// </summary>
        public static string GetActionDisplayName(GameActionId action)
        {
            switch (action)
            {
                case GameActionId.MoveUp: return "Move Up";
                case GameActionId.MoveDown: return "Move Down";
                case GameActionId.MoveLeft: return "Move Left";
                case GameActionId.MoveRight: return "Move Right";
                case GameActionId.BasicAttack: return "Basic Attack";
                case GameActionId.Dash: return "Shadow Step (Dash)";
                case GameActionId.SpellQ: return "Spell Q — Mistral Bolt";
                case GameActionId.SpellW: return "Spell W — Personal Space";
                case GameActionId.SpellE: return "Spell E — Looming Darkness";
                case GameActionId.SpellR: return "Spell R — Shadow Surge";
                case GameActionId.Potion: return "Health Potion";
                case GameActionId.Recall: return "Recall to Fountain";
                case GameActionId.Shop: return "Rift Shop";
                default: return action.ToString();
            }
        }
    }
}

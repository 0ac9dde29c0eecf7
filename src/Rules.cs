using System;
using System.Collections.Generic;
using System.Linq;

namespace Fishwarden
{
    /// <summary>
    /// Which rules are switched on.
    ///
    /// Turning one off is how a detector that has turned out to be wrong for a
    /// given game gets stopped without the plugin being recompiled - and it is the
    /// only way to act on a reported false positive while there are players on the
    /// server. This is a different thing to <see cref="Response"/>: that decides
    /// what happens <i>after</i> a rule fires, this decides <i>whether</i> it
    /// fires at all. (v0.11.0)
    ///
    /// Every check must go through <see cref="Enabled"/> at the point where it
    /// declares itself found, so that switching a rule off also silences it in the
    /// evidence and in the books - otherwise a disabled rule would still show up as
    /// somebody cheating, which is the opposite of what turning one off is for.
    /// </summary>
    internal static class Rules
    {
        /// <summary>
        /// Names are compared ignoring case, so "Speed" and "speed" are one switch, as they are in
        /// Response's lookups.
        /// </summary>
        static readonly HashSet<string> _off =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        // What actually got written down, whatever it was called at the time,
        // so the list offered never misses a rule that has fired.
        static readonly HashSet<string> _seen =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Every rule the plugin knows by name. The list is kept by hand and is
        /// allowed to be wrong in one direction only: a missing entry here means a
        /// rule is not offered until it has been written down or switched off.
        /// </summary>
        public static readonly string[] Catalogue =
        {
            "crash-packet", "packet-flood", "bad-numbers", "runaway-physics",
            "auto-fire", "bait-not-owned", "bait-release-other", "bait-set-other",
            "boat-hijack", "bought-a-creature", "bought-unpriced", "catch-limit",
            "chat-impersonation", "chum", "clone-spawn", "creature-damage-above-weapon",
            "creature-damage-impossible", "creature-damage-spoof", "creature-hit-from-nowhere",
            "damage-above-weapon", "damage-impossible", "damage-spoof",
            "eat-as-other", "eat-toggle-other", "flight", "flying",
            "force-drop", "force-finish", "free-purchase", "hit-from-nowhere",
            "inventory-push", "inventory-take", "item-move", "lobby-crash",
            "no-reload", "noclip", "not-for-sale", "npc-take",
            "perfect-accuracy", "persistent-flight", "physics-grab", "pocket-unlock",
            "projectile-flood", "projectile-spoof", "purchase-other", "reload-other",
            "remote-detonate", "respawn-other", "self-revive", "shot-through-wall",
            "speed", "teleport-crash", "teleport-other", "teleport-self",
            "walking-on-water", "worth-inflation", "worth-nudge",
        };

        /// <summary>Whether a rule is allowed to fire at all.</summary>
        public static bool Enabled(string rule) => rule == null || !_off.Contains(rule);

        /// <summary>
        /// Everything known: the names the plugin ships with, plus anything that
        /// has actually been written down or switched off - so a string somebody
        /// has typed is never hidden.
        /// </summary>
        public static IEnumerable<string> Known =>
            Catalogue.Concat(_seen).Concat(_off).Distinct(StringComparer.OrdinalIgnoreCase)
                     .OrderBy(x => x, StringComparer.OrdinalIgnoreCase);

        /// <summary>Called once per record, whatever it is called, so the list grows with the plugin.</summary>
        public static void Note(string rule)
        {
            // Blank names are never recorded, so Known never lists an empty entry.
            if (!string.IsNullOrWhiteSpace(rule)) _seen.Add(rule);
        }

        public static bool Disable(string rule)
        {
            if (string.IsNullOrWhiteSpace(rule)) return false;
            // The set ignores duplicates, so disabling an already-disabled rule returns false and
            // skips a needless write.
            bool added = _off.Add(rule);
            if (added) Save();
            return added;
        }

        public static bool Enable(string rule)
        {
            if (string.IsNullOrWhiteSpace(rule)) return false;
            bool removed = _off.Remove(rule);
            if (removed) Save();
            return removed;
        }

        public static IEnumerable<string> Disabled =>
            _off.OrderBy(x => x);

        public static int DisabledCount => _off.Count;

        public static void Load()
        {
            // Cleared first so a reload replaces the set: a name taken out of the config is
            // switched back on.
            _off.Clear();
            // A missing config entry is treated as an empty list, and every rule stays on.
            string raw = Plugin.DisabledRules != null ? Plugin.DisabledRules.Value : "";
            if (string.IsNullOrWhiteSpace(raw)) return;
            // Example: " speed, ,noclip," gives {speed, noclip}. Padding is trimmed, and empty
            // pieces from doubled or trailing commas are dropped.
            foreach (string part in raw.Split(','))
            {
                string t = part.Trim();
                if (t.Length > 0) _off.Add(t);
            }
            if (_off.Count > 0)
                Plugin.Log.LogWarning("[Rules] switched off: " + string.Join(", ", _off.ToArray()));
        }

        static void Save()
        {
            if (Plugin.DisabledRules == null) return;
            // Written in set order, unsorted. Load reads any order back to the same set.
            Plugin.DisabledRules.Value = string.Join(",", _off.ToArray());
        }
    }
}

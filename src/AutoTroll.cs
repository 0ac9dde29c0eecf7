using System;
using System.Collections.Generic;
using System.Linq;

namespace Fishwarden
{
    /// <summary>
    /// Put a PROVEN man in troll mode on its own.
    ///
    /// Troll mode is only automatic for the rules that allow it: the reason is checked against
    /// <see cref="Response.Trolls"/> unless the rule was chosen by hand.
    ///
    /// A contextual finding (accuracy) never arms it: that signal also fits a skilled player.
    /// </summary>
    internal static class AutoTroll
    {
        public enum Trigger
        {
            /// <summary>Troll mode only when you type it.</summary>
            Off,
            /// <summary>The instant anything firm is proven. Fastest; no appeal.</summary>
            AnyProven,
            /// <summary>Only after a man has proven this many firm things - the careful version.</summary>
            AfterStrikes,
            /// <summary>Only for the rules you chose yourself.</summary>
            ChosenRules,
        }

        // Who has been armed BY this mode, as opposed to by a human.
        private static readonly HashSet<ulong> _armedBy = new();

        public static int AutoArmedCount => _armedBy.Count;
        public static bool WasAutomatic(ulong id) => _armedBy.Contains(id);

        /// <summary>
        /// A null or empty setting gives no rules. Names are trimmed and blanks are dropped.
        /// </summary>
        public static IEnumerable<string> Chosen =>
            (Plugin.AutoTrollRules.Value ?? "").Split(',').Select(x => x.Trim()).Where(x => x.Length > 0);

        public static Trigger Mode
        {
            get
            {
                // Matched ignoring case. Anything unparseable falls back to Off. Enum.TryParse
                // also accepts numeric strings.
                return Enum.TryParse(Plugin.AutoTrollMode.Value, true, out Trigger t) ? t : Trigger.Off;
            }
        }

        /// <summary>
        /// Whether a rule is one of the chosen ones.
        /// </summary>
        public static bool Arms(string rule)
            => !string.IsNullOrWhiteSpace(rule) && Chosen.Contains(rule, StringComparer.OrdinalIgnoreCase);

        /// <summary>Add or remove a rule from the chosen set, returning a board line.</summary>
        public static string ToggleRule(string rule)
        {
            if (string.IsNullOrWhiteSpace(rule)) return "No rule named.";
            var rules = Chosen.ToList();
            // Every case variant of the rule is removed. "on" means the rule was present before
            // this call.
            bool on = rules.RemoveAll(r => string.Equals(r, rule, StringComparison.OrdinalIgnoreCase)) > 0;
            if (!on) rules.Add(rule);
            // Written back to the config entry, so the chosen set persists.
            Plugin.AutoTrollRules.Value = string.Join(",", rules);
            return on ? $"{rule} no longer arms troll mode." : $"{rule} now arms troll mode on its own.";
        }

        public static void SetMode(Trigger t)
        {
            Plugin.AutoTrollMode.Value = t.ToString();
            Plugin.Log.LogInfo("[AutoTroll] " + Describe(t));
        }

        public static string Describe(Trigger t) => t switch
        {
            Trigger.Off => "off - troll mode is manual only",
            Trigger.AnyProven => "arms the moment anything proven lands",
            Trigger.AfterStrikes => $"arms after {Plugin.AutoTrollStrikes.Value} strikes",
            Trigger.ChosenRules => "arms only for the rules you chose",
            _ => t.ToString(),
        };

        /// <summary>
        /// One line for the Config page.
        /// </summary>
        public static string Summary()
        {
            var line = "Auto-troll: " + Describe(Mode);
            if (Mode == Trigger.ChosenRules)
            {
                var rs = Chosen.ToList();
                line += rs.Count == 0 ? "  (no rules chosen yet)" : "  [" + string.Join(", ", rs) + "]";
            }
            return line;
        }

        /// <summary>
        /// Called AFTER a finding is recorded. Decides, and acts.
        /// </summary>
        public static void Consider(FishNet.Connection.NetworkConnection conn, ulong key, string who, Verdict v)
        {
            var mode = Mode;
            if (mode == Trigger.Off) return;
            if (!Plugin.IsHosting) return;
            // Already in troll mode returns here. This matters because Troll.Toggle below would
            // otherwise switch them back out.
            if (Troll.Is(key)) return;                         // already moving - nothing to do
            if (Sender.IsTrusted(conn)) return;
            if (v.Confidence == Confidence.Contextual) return; // accuracy alone never condemns
            // ChosenRules skips the Response.Trolls allow-list. A rule chosen by hand arms even if
            // the list does not name it.
            if (mode != Trigger.ChosenRules && !Response.Trolls(v.Rule)) return;

            bool arm = false;
            switch (mode)
            {
                case Trigger.AnyProven:
                    // Only Certain arms. Other non-contextual levels get this far but not past
                    // here.
                    arm = v.Confidence == Confidence.Certain;
                    break;
                case Trigger.AfterStrikes:
                    arm = Logbook.StrikesFor(conn) >= Plugin.AutoTrollStrikes.Value;
                    break;
                case Trigger.ChosenRules:
                    arm = v.Rule != null && Chosen.Any(r => string.Equals(r, v.Rule, StringComparison.OrdinalIgnoreCase));
                    break;
            }
            if (!arm) return;

            var p = Sender.PlayerFor(conn);
            if (p == null) return;
            // Recorded before toggling, so WasAutomatic is already true when Troll.Toggle runs.
            _armedBy.Add(key);
            Plugin.Log.LogWarning($"[AutoTroll] armed on {who} after '" + v.Rule + "'");
            Troll.Toggle(p);
        }

        /// <summary>When someone leaves, forget that we put them in.</summary>
        public static void Forget(ulong key) => _armedBy.Remove(key);

        public static void Reset() => _armedBy.Clear();
    }
}

/*
 * Keeps a running tally of guard violations per peer and per rule in static dictionaries that Note
 * fills. LinesFor renders one peer's tallies and Lines renders every peer's, and both word each
 * rule through Explain. The counting helpers (ProvenCount, AttemptCount, FirstSeen) read the same
 * tallies. All of this state lasts until Reset. Lines also appends the suppressed-repeat count
 * from Throttle, which keeps its own counters and has its own Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Fishwarden
{
    // Violations are kept and reported in one place. Per rule per peer: how many, how many were
    // stopped, the worst confidence seen, and one example.
    //
    // Without this, persistent violations just scroll out of the log faster than anyone reads
    // it, and the guard looks useless even while it is blocking everything.
    internal static class Summary
    {
        /// <summary>
        /// Count includes every noted attempt and Blocked is the subset that was stopped, so
        /// Blocked never exceeds Count. Worst is the highest confidence seen, and Example is the
        /// detail that came with it.
        /// </summary>
        private sealed class Tally { public int Count; public int Blocked; public DateTime First, Last; public Confidence Worst; public string Example; }
        /// <summary>
        /// Outer key is the peer key and inner key is the rule id. A peer only gets an entry once
        /// Note accepts a verdict for it, so every stored tally has a Count of at least one.
        /// </summary>
        private static readonly Dictionary<ulong, Dictionary<string, Tally>> _by = new Dictionary<ulong, Dictionary<string, Tally>>();
        /// <summary>
        /// Holds the most recent display name passed to Note for each key; Lines falls back to
        /// "#key" when a key has none.
        /// </summary>
        private static readonly Dictionary<ulong, string> _names = new Dictionary<ulong, string>();

        /// <summary>
        /// Counts peers with at least one recorded violation, not everyone connected.
        /// </summary>
        public static int PlayerCount => _by.Count;

        public static void Note(ulong key, string who, Verdict v, bool blocked)
        {
            // A verdict without a rule id is dropped entirely, so it records neither a tally nor
            // the peer's name.
            if (v.Rule == null) { return; }
            _names[key] = who;
            if (!_by.TryGetValue(key, out var rules)) { rules = new Dictionary<string, Tally>(); _by[key] = rules; }
            // A new tally takes its Worst and Example from this first verdict and starts at zero;
            // the increment below brings it to one.
            if (!rules.TryGetValue(v.Rule, out var t)) { t = new Tally { First = DateTime.Now, Worst = v.Confidence, Example = v.Detail }; rules[v.Rule] = t; }
            t.Count++; if (blocked) { t.Blocked++; } t.Last = DateTime.Now;
            // Only a strictly higher confidence replaces the example, so on a tie the earliest
            // detail stays. For example, confidences low, high, high leave the example from the
            // second verdict.
            if (v.Confidence > t.Worst) { t.Worst = v.Confidence; t.Example = v.Detail; }
        }

        // Every rule id the guard knows; the plain wording for each is in Explain, written for a
        // player, not an admin.
        private static readonly Dictionary<string, string> Explanations = new Dictionary<string, string>
        {
            ["auto-fire"] = null,
            ["bait-not-owned"] = null,
            ["bait-release-other"] = null,
            ["bait-set-other"] = null,
            ["boat-hijack"] = null,
            ["bought-a-creature"] = null,
            ["bought-unpriced"] = null,
            ["catch-limit"] = null,
            ["chat-impersonation"] = null,
            ["chum"] = null,
            ["creature-damage-above-weapon"] = null,
            ["creature-damage-impossible"] = null,
            ["creature-damage-spoof"] = null,
            ["creature-hit-from-nowhere"] = null,
            ["damage-above-weapon"] = null,
            ["damage-impossible"] = null,
            ["damage-spoof"] = null,
            ["eat-as-other"] = null,
            ["eat-toggle-other"] = null,
            ["flight"] = null,
            ["flying"] = null,
            ["force-drop"] = null,
            ["force-finish"] = null,
            ["free-purchase"] = null,
            ["hit-from-nowhere"] = null,
            ["inventory-push"] = null,
            ["inventory-take"] = null,
            ["item-move"] = null,
            ["lobby-crash"] = null,
            ["no-reload"] = null,
            ["noclip"] = null,
            ["not-for-sale"] = null,
            ["npc-take"] = null,
            ["perfect-accuracy"] = null,
            ["persistent-flight"] = null,
            ["physics-grab"] = null,
            ["pocket-unlock"] = null,
            ["projectile-flood"] = null,
            ["projectile-spoof"] = null,
            ["purchase-other"] = null,
            ["reload-other"] = null,
            ["remote-detonate"] = null,
            ["respawn-other"] = null,
            ["self-revive"] = null,
            ["shot-through-wall"] = null,
            ["speed"] = null,
            ["teleport-other"] = null,
            ["teleport-self"] = null,
            ["walking-on-water"] = null,
            ["worth-inflation"] = null,
            ["worth-nudge"] = null,
        };

        /// <summary>
        /// The table is tried first, but every entry in it is null, so each lookup falls through to
        /// the switch. Ids with no switch arm, such as "npc-take" or "worth-nudge", come back
        /// unchanged. A null rule skips the table and reaches the default arm, which returns null.
        /// "self-revive-spam" is handled by the switch even though it is not in the table.
        /// </summary>
        public static string Explain(string rule) =>
            rule != null && Explanations.TryGetValue(rule, out var e) && e != null ? e : rule switch
            {
                "free-purchase" => "spawning items for free",
                "not-for-sale" => "buying things no shop sells",
                "bought-a-creature" => "spawning fish and bosses",
                "bought-unpriced" => "buying unpriced items",
                "purchase-other" => "buying as someone else",
                "damage-spoof" => "damage blamed on someone else",
                "damage-impossible" => "impossible damage to players",
                "damage-above-weapon" => "hitting harder than their weapon can",
                "creature-damage-above-weapon" => "hitting fish harder than their weapon can",
                "creature-damage-impossible" => "impossible damage to creatures",
                "creature-damage-spoof" => "creature damage as someone else",
                "teleport-other" => "teleporting other players",
                "teleport-self" => "teleporting themselves around",
                "respawn-other" => "respawning others somewhere else",
                "force-drop" => "forcing people to drop everything",
                "force-finish" => "trying to end the run",
                "lobby-crash" => "CRASHING THE LOBBY",
                "chat-impersonation" => "posting chat as someone else",
                "worth-inflation" => "inflating sell values",
                "self-revive" or "self-revive-spam" => "reviving themselves",
                "physics-grab" => "taking control of others' items",
                "boat-hijack" => "hijacking boats",
                "remote-detonate" => "detonating explosives remotely",
                "chum" => "took bait only reachable by flying",
                "speed" => "moving too fast",
                "bait-not-owned" => "using bait they never bought",
                "bait-set-other" => "changing someone else's bait",
                "noclip" => "moving through walls",
                "persistent-flight" => "flying after repeated warnings",
                "walking-on-water" => "walking on water",
                "shot-through-wall" => "shooting through walls",
                "perfect-accuracy" => "never missing",
                "hit-from-nowhere" => "hitting people from impossible distance",
                "creature-hit-from-nowhere" => "hitting fish from impossible distance",
                "no-reload" => "shooting without reloading",
                "auto-fire" => "shooting faster than the gun allows",
                "flight" => "flying",
                "flying" => "flying (put back down)",
                "catch-limit" => "acting faster than humanly possible",
                "projectile-flood" => "flooding the server with projectiles",
                "inventory-take" or "inventory-push" or "item-move" => "moving other people's items",
                _ => rule,
            };

        // Every rule id the guard can set off.
        public static IEnumerable<string> KnownRules() => Explanations.Keys;

        /// <summary>
        /// Returns an empty list when the peer has no tallies. Otherwise there is one line per
        /// rule, most frequent first, and lines start with "!" when the worst confidence for that
        /// rule was Certain.
        /// </summary>
        public static List<string> LinesFor(ulong key)
        {
            var lines = new List<string>();
            if (!_by.TryGetValue(key, out var rules) || rules.Count == 0) { return lines; }
            foreach (var r in rules.OrderByDescending(x => x.Value.Count))
            {
                var t = r.Value;
                // Because Count is always at least one, the three cases are distinct. For example,
                // Count 5 with Blocked 5 gives "all stopped", Blocked 0 gives "NONE STOPPED", and
                // Blocked 3 gives "3/5 stopped".
                var outcome = t.Blocked == t.Count ? "all stopped" : (t.Blocked == 0 ? "NONE STOPPED" : $"{t.Blocked}/{t.Count} stopped");
                lines.Add($"{(t.Worst == Confidence.Certain ? "!" : " ")} {Explain(r.Key)}  x{t.Count}  ({outcome})");
            }
            return lines;
        }

        /// <summary>
        /// True exactly when Note has accepted at least one verdict with a rule for this key since
        /// the last Reset.
        /// </summary>
        public static bool HasAnything(ulong key) => _by.ContainsKey(key);

        // How many rules this peer set off with certain confidence.
        public static int ProvenCount(ulong key) =>
            _by.TryGetValue(key, out var rules) ? rules.Values.Count(t => t.Worst == Confidence.Certain) : 0;

        // Every attempt counted.
        public static int AttemptCount(ulong key) =>
            _by.TryGetValue(key, out var rules) ? rules.Values.Sum(t => t.Count) : 0;

        // When this peer first offended.
        public static DateTime? FirstSeen(ulong key) =>
            _by.TryGetValue(key, out var rules) && rules.Count > 0 ? rules.Values.Min(t => t.First) : (DateTime?)null;

        /// <summary>
        /// Builds the report for every peer: first a header with total attempts and proven-rule
        /// count, then padded per-rule rows. includeClean only matters when nothing is recorded. In
        /// that case the method returns early, so the suppressed-repeat line is not added even if
        /// Throttle has counted some.
        /// </summary>
        public static List<string> Lines(bool includeClean = true)
        {
            var lines = new List<string>();
            if (_by.Count == 0)
            {
                if (includeClean) { lines.Add("Nobody has tried anything. Clean session."); }
                return lines;
            }
            // Peers with the most total attempts come first. For example, a peer with tallies of 4
            // and 2 (total 6) is listed ahead of one with a single tally of 5.
            foreach (var p in _by.OrderByDescending(k => k.Value.Values.Sum(t => t.Count)))
            {
                var who = _names.TryGetValue(p.Key, out var n) ? n : $"#{p.Key}";
                var total = p.Value.Values.Sum(t => t.Count);
                var proven = p.Value.Values.Count(t => t.Worst == Confidence.Certain);
                lines.Add($"{who} - {total} attempt(s), {proven} proven");
                foreach (var r in p.Value.OrderByDescending(x => x.Value.Count))
                {
                    var t = r.Value;
                    var outcome = t.Blocked == t.Count ? "all stopped" : (t.Blocked == 0 ? "NONE stopped" : $"{t.Blocked}/{t.Count} stopped");
                    // The description is left-aligned in 38 characters and the count in 5, so the
                    // outcome column lines up across rows of the plain-text report.
                    lines.Add($"  {(t.Worst == Confidence.Certain ? "!" : " ")} {Explain(r.Key),-38} x{t.Count,-5} {outcome}");
                }
            }
            // Summed across every peer and rule Throttle tracks, and not affected by Reset in this
            // class.
            var muted = Throttle.TotalSuppressed;
            if (muted > 0) { lines.Add($"({muted} repeat(s) blocked without logging, to keep the server up)"); }
            return lines;
        }

        /// <summary>
        /// Same content as Lines with the clean-session line included, joined with "\n".
        /// </summary>
        public static string Text() => string.Join("\n", Lines());

        /// <summary>
        /// Clears tallies and names only; Throttle's suppressed counts survive unless
        /// Throttle.Reset is also called.
        /// </summary>
        public static void Reset() { _by.Clear(); _names.Clear(); }
    }
}

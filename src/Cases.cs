/*
 * Keeps a queue of review cases, one per player key, for the admin to accept or dismiss. OpenCase
 * builds a case from the Logbook entries that share the player's key, or refreshes the case that
 * person already has. Tick drops cases older than the configured expiry. Accept hands a connected
 * player to Guard.RemoveNow, or records a ban if they have left. Dismiss pardons the player's
 * records and counts dismissals per rule, which NoisyRules and Noisy report once the threshold is
 * reached. All state is static and shared, and Reset clears it and restarts ids at 1.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fishwarden
{
    static class Cases
    {
        /// <summary>
        /// Cases are kept in the order they were opened, and List reports them in that order.
        /// </summary>
        static readonly List<Case> _open = new List<Case>();
        /// <summary>
        /// Holds a running dismissal count for each rule name across all cases, kept until Reset.
        /// </summary>
        static readonly Dictionary<string, int> _dismissedRules = new Dictionary<string, int>();
        /// <summary>
        /// Ids keep increasing, so a closed case's number is not reused until Reset.
        /// </summary>
        static int _nextId = 1;

        public static int PendingCount { get { return _open.Count; } }

        public static IReadOnlyList<Case> Open { get { return _open; } }

        // --- Opening -----------------------------------------------------------------------

        public static void OpenCase(FishNet.Connection.NetworkConnection conn, int strikes)
        {
            ulong key = Sender.KeyOf(conn);

            // One case per person: an existing one is updated with the latest numbers.
            if (_open.Any(c => c.Key == key)) { Refresh(key, strikes); return; }

            // The same key filter is repeated in Refresh, so both build Proven and Rules the same
            // way.
            List<Entry> evidence = Logbook.Entries.Where(e => e.Key == key).ToList();

            Case c = new Case
            {
                Id = _nextId++,
                Key = key,
                Name = Sender.NameOf(conn),
                Strikes = strikes,
                Opened = DateTime.Now,
                OpenedAt = Time.realtimeSinceStartup,
                Proven = evidence.Any(e => e.Verdict.Confidence == Confidence.Certain),
                Shot = evidence.LastOrDefault(e => e.Shot != null)?.Shot,
                Rules = evidence.Select(e => e.Verdict.Rule).Where(r => r != null).Distinct().ToList(),
            };
            _open.Add(c);

            Plugin.Log.LogWarning($"[Case #{c.Id}] {c.Name} - {strikes} strikes, " +
                                  (c.Proven ? "PROVEN" : "unproven") + ", rules: " + string.Join(", ", c.Rules));
            Tell($"Case #{c.Id}: {c.Name} - {strikes} strikes" + (c.Proven ? " (proven)" : " (heuristics only)"));
            Tell("  " + string.Join(", ", c.Rules));
            Tell($"  /accept {c.Id} to remove   /dismiss {c.Id} to clear");
        }

        static void Refresh(ulong key, int strikes)
        {
            // Only Strikes, Proven and Rules are updated here, so OpenedAt keeps its first value
            // and expiry still counts from when the case was first opened.
            Case c = _open.FirstOrDefault(x => x.Key == key);
            if (c == null) return;
            c.Strikes = strikes;
            List<Entry> evidence = Logbook.Entries.Where(e => e.Key == key).ToList();
            c.Proven = evidence.Any(e => e.Verdict.Confidence == Confidence.Certain);
            c.Rules = evidence.Select(e => e.Verdict.Rule).Where(r => r != null).Distinct().ToList();
        }

        public static void Tick()
        {
            if (_open.Count == 0) return;
            // Converts minutes to seconds, so a setting of 10 expires cases after 600 seconds. A
            // zero or negative setting turns expiry off.
            float expiry = Plugin.CaseExpiryMinutes.Value * 60f;
            if (expiry <= 0f) return;
            float now = Time.realtimeSinceStartup;

            // Walking backwards lets RemoveAt delete an item without skipping the one after it.
            for (int i = _open.Count - 1; i >= 0; i--)
            {
                // Age is measured on realtimeSinceStartup, not on the DateTime Opened field.
                if (now - _open[i].OpenedAt < expiry) continue;
                Plugin.Log.LogInfo($"[Case #{_open[i].Id}] expired unreviewed ({_open[i].Name}).");
                _open.RemoveAt(i);
            }
        }

        // --- Resolving ---------------------------------------------------------------------

        public static string Accept(int id)
        {
            Case c = _open.FirstOrDefault(x => x.Id == id);
            if (c == null) return $"No open case #{id}.";
            // The case is closed before the player is looked up, so it is gone whatever happens
            // next.
            _open.Remove(c);

            // A null result covers both a player who is no longer listed and a lookup that threw.
            FishNet.Connection.NetworkConnection conn = FindConn(c.Key);
            if (conn == null)
            {
                // They left before the verdict. Record a ban instead, if bans are on.
                if (Plugin.EnforceBans.Value)
                    Bans.Add(c.Key, c.Name, $"case #{c.Id}: " + string.Join(", ", c.Rules));
                // With bans turned off, a departed player's case is simply closed with no action.
                return c.Name + " has already left" + (Plugin.EnforceBans.Value ? " - added to the trophy wall so they cannot come back." : ".");
            }

            Guard.RemoveNow(conn, c.Strikes, $"case #{c.Id}: " + string.Join(", ", c.Rules));
            return $"Case #{c.Id} accepted - {c.Name} removed.";
        }

        public static string Dismiss(int id)
        {
            Case c = _open.FirstOrDefault(x => x.Id == id);
            if (c == null) return $"No open case #{id}.";
            _open.Remove(c);

            // Wash it out, so a false alarm does not keep compounding towards removal.
            Logbook.Pardon(c.Key);
            Rollback.Clear(c.Key);
            Safety.Forget(c.Key);

            foreach (string rule in c.Rules)
            {
                // TryGetValue leaves n at 0 for an unseen rule. The warning repeats on every
                // dismissal at or past the threshold, so a threshold of 3 warns on the 3rd, 4th
                // and later dismissals.
                _dismissedRules.TryGetValue(rule, out int n);
                _dismissedRules[rule] = n + 1;
                if (n + 1 >= Plugin.NoisyRuleThreshold.Value)
                    Plugin.Log.LogWarning($"[Bycatch] rule '{rule}' has now been dismissed {n + 1} times. " +
                                          "It is probably firing on normal play - worth turning off or loosening.");
            }
            return $"Case #{c.Id} dismissed - {c.Name} cleared, strikes wiped.";
        }

        /// <summary>Accept every open case at once.</summary>
        public static string AcceptAll()
        {
            if (_open.Count == 0) return "No open cases.";
            // The ids are copied first because Accept removes entries from _open while the
            // selection runs.
            List<int> ids = _open.Select(c => c.Id).ToList();
            return string.Join("  ", ids.Select(Accept));
        }

        public static string DismissAll()
        {
            if (_open.Count == 0) return "No open cases.";
            List<int> ids = _open.Select(c => c.Id).ToList();
            return string.Join("  ", ids.Select(Dismiss));
        }

        // --- Reporting ---------------------------------------------------------------------

        public static string List()
        {
            if (_open.Count == 0) return "No cases waiting.";
            List<string> lines = new List<string> { $"{_open.Count} case(s) waiting:" };
            foreach (Case c in _open)
                lines.Add($"  #{c.Id}  {c.Name}  {c.Strikes} strikes  "
                          + (c.Proven ? "PROVEN" : "heuristics only") + "  [" + string.Join(", ", c.Rules) + "]"
                          + (c.Shot != null ? "  shot: " + c.Shot : ""));
            lines.Add("  /accept <n> | /dismiss <n> | /accept all | /dismiss all");
            return string.Join("\n", lines);
        }

        /// <summary>Rules dismissed often enough to be suspected of being too sensitive.</summary>
        public static IEnumerable<string> NoisyRules()
        {
            // Unlike Noisy, this also drops rules that are no longer enabled. It is evaluated
            // lazily, so the threshold is read when the caller enumerates.
            return _dismissedRules
                .Where(kv => kv.Value >= Plugin.NoisyRuleThreshold.Value && Rules.Enabled(kv.Key))
                .Select(kv => kv.Key);
        }

        public static string Noisy()
        {
            List<KeyValuePair<string, int>> noisy = _dismissedRules.Where(kv => kv.Value >= Plugin.NoisyRuleThreshold.Value).ToList();
            // Returns null rather than a message when nothing has reached the threshold.
            if (noisy.Count == 0) return null;
            return "Noisy rules: " + string.Join(", ", noisy.Select(kv => $"{kv.Key} (x{kv.Value})"));
        }

        static FishNet.Connection.NetworkConnection FindConn(ulong key)
        {
            try
            {
                // Any exception from walking the player list is swallowed, and the method then
                // returns null.
                foreach (Player p in PlayerManager.Players)
                    if (p != null && p != Player.LocalPlayer && p.SteamID == key) return p.Owner;
            }
            catch { }
            return null;
        }

        static void Tell(string msg) { Chat.Ask(msg); }

        public static void Reset() { _open.Clear(); _dismissedRules.Clear(); _nextId = 1; }

        /// <summary>
        /// Key is the value matched against Logbook entries and player SteamIDs. Opened is stored
        /// but not used for expiry here.
        /// </summary>
        internal sealed class Case
        {
            public int Id;
            public ulong Key;
            public string Name;
            public int Strikes;
            public DateTime Opened;
            public float OpenedAt;
            public bool Proven;
            public List<string> Rules = new List<string>();
            public string Shot;
        }
    }
}

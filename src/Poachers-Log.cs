using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Fishwarden
{
    /// <summary>
    /// The host's record of what happened this session - the findings and who did them -
    /// kept both in memory (for the tab) and in a log file under the BepInEx config folder.
    /// </summary>
    internal sealed class Entry
    {
        public DateTime When;
        public string Who;
        public ulong Key;
        public string Rpc;
        public Verdict Verdict;
        public bool Blocked;
        public string Shot; // a receipt, if one was taken for this
        /// <summary>
        /// Line is rebuilt on every read, so a Shot attached later appears in the next rendering.
        /// The time uses invariant culture, so the text is the same on any machine locale.
        /// </summary>
        public string Line => When.ToString("HH:mm:ss", CultureInfo.InvariantCulture)
                              + "  [" + Verdict.Tag + "]  " + Who + "  " + Rpc + "  " + Verdict.Detail
                              + (Blocked ? "  (blocked)" : "") + (Shot != null ? "  [" + Shot + "]" : "");
    }

    internal static class Logbook
    {
        /// <summary>
        /// _entries, _strikes and _names are only read or written under _gate. _file is not guarded
        /// and is set only by BeginSession.
        /// </summary>
        private static readonly List<Entry> _entries = new List<Entry>(512);
        private static readonly Dictionary<ulong, int> _strikes = new Dictionary<ulong, int>();
        private static readonly Dictionary<ulong, string> _names = new Dictionary<ulong, string>();
        private static readonly object _gate = new object();
        private static string _file;

        public static IReadOnlyList<Entry> Entries => _entries;
        public static string FilePath => _file;

        // ---- one log file per run -------------------------------------------------------

        public static string Folder
        {
            // The ".." steps out of the config folder, so the logs land in a Fishwarden folder
            // beside it rather than inside it.
            get { return Path.GetFullPath(Path.Combine(Paths.ConfigPath, "..", "Fishwarden")); }
        }

        /// <summary>
        /// Called when play begins. A new file each game, so a session can be handed over and
        /// nobody's is overwritten.
        /// </summary>
        public static void BeginSession()
        {
            try
            {
                Directory.CreateDirectory(Folder);
                // The stamp has one-second resolution. Two sessions begun in the same second share
                // a name, and WriteAllText replaces the first file.
                string stamp = DateTime.Now.ToString("yyyy-MM-dd_HHmmss", CultureInfo.InvariantCulture);
                _file = Path.Combine(Folder, "poachers-log_" + stamp + ".txt");
                File.WriteAllText(_file,
                    "Fishwarden " + Plugin.PluginVersion + " - Poacher's Log" + Environment.NewLine +
                    "Session opened " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + Environment.NewLine +
                    "Level at open: " + Policy.Spell() + Environment.NewLine +
                    new string('-', 72) + Environment.NewLine);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Logbook] could not open a log file: " + e.Message
                    + " - keeping findings in memory only.");
                // A null _file is what turns Append into a no-op, so later findings stay in memory
                // only.
                _file = null;
            }
        }

        // ---- the log itself -------------------------------------------------------------

        public static Entry Record(NetworkConnection conn, string rpc, Verdict v, bool blocked)
        {
            ulong key = Sender.KeyOf(conn);
            string who = Sender.NameOf(conn);
            Rules.Note(v.Rule);
            var e = new Entry { When = DateTime.Now, Who = who, Key = key, Rpc = rpc, Verdict = v, Blocked = blocked };
            lock (_gate)
            {
                _entries.Add(e);
                _names[key] = who;
                // TryGetValue leaves s at 0 for a new key, so the first finding starts the count
                // at its weight. For example, weights 2 then 1 give 3.
                int s; _strikes.TryGetValue(key, out s);
                _strikes[key] = s + v.StrikeWeight;
            }
            // The console and file writes happen after the lock is released, so slow disk I/O
            // never keeps other callers waiting on _gate.
            Plugin.Log.LogWarning("[Fishwarden] " + e.Line);
            Append(e.Line);
            return e;
        }

        /// <summary>Tie a receipt path to a finding and put that in the log too.</summary>
        public static void AttachShot(Entry e, string shot)
        {
            if (e == null) return;
            e.Shot = shot;
            // Indented to sit under its finding. The finding's own line was already written
            // without the receipt, so this line is the only place the file ties the two together.
            Append("           evidence: " + shot);
        }

        private static void Append(string line)
        {
            if (_file == null) return;
            // Each call opens, appends and closes the file, so no line is left buffered between
            // findings.
            try { File.AppendAllText(_file, line + Environment.NewLine); }
            catch { /* the file went away - the in-memory list still has it */ }
        }

        public static int StrikesFor(NetworkConnection conn)
        {
            ulong key = Sender.KeyOf(conn);
            // A player with no findings, or one who has been pardoned, reads as 0.
            lock (_gate) { int s; return _strikes.TryGetValue(key, out s) ? s : 0; }
        }

        public static void Pardon(ulong key)
        {
            // Only the strikes go. The entries and the remembered name stay, so the report still
            // lists what the player did.
            lock (_gate) _strikes.Remove(key);
            Append("           PARDONED " + Name(key) + " - strikes cleared by host");
        }

        public static string Name(ulong key)
        {
            // A key that never had a finding recorded is shown as "#" followed by the number.
            lock (_gate) { string n; return _names.TryGetValue(key, out n) ? n : "#" + key; }
        }

        public static Dictionary<ulong, int> Tally()
        {
            // Returns a copy, so callers can iterate without holding _gate.
            lock (_gate) return new Dictionary<ulong, int>(_strikes);
        }

        public static List<Entry> Tail(int n)
        {
            lock (_gate)
            {
                // Clamped at 0, so asking for more than exist returns everything. For example, 5
                // entries with n = 20 gives s = 0 and all 5 entries.
                int s = Math.Max(0, _entries.Count - n);
                return _entries.GetRange(s, _entries.Count - s);
            }
        }

        public static List<string> ShotsFor(ulong key)
        {
            lock (_gate)
                return _entries.Where(e => e.Key == key && e.Shot != null).Select(e => e.Shot).Distinct().ToList();
        }

        /// <summary>What one player did this session, newest last, for the tab's detail view.</summary>
        public static List<Entry> EntriesFor(ulong key, int max)
        {
            lock (_gate)
            {
                var all = _entries.Where(e => e.Key == key).ToList();
                // Keeps the newest max entries. For example, 30 entries for the player with max =
                // 10 returns items 20 to 29.
                int s = Math.Max(0, all.Count - max);
                return all.GetRange(s, all.Count - s);
            }
        }

        public static string Report()
        {
            var sb = new StringBuilder();
            sb.AppendLine("Fishwarden " + Plugin.PluginVersion + " - session report");
            sb.AppendLine("Generated " + DateTime.Now.ToString("yyyy-MM-dd HH:mm", CultureInfo.InvariantCulture));
            sb.AppendLine();
            var tally = Tally();
            // The tally holds only strikes, and Pardon removes them, so a session whose offenders
            // were all pardoned is clean only if nothing was logged either.
            if (tally.Count == 0 && Entries.Count == 0) { sb.AppendLine("No findings. Clean session."); return sb.ToString(); }
            sb.AppendLine("Strikes by player:");
            foreach (var kv in tally) sb.AppendLine(string.Format("  {0,-24} {1}", Name(kv.Key), kv.Value));
            sb.AppendLine();
            sb.AppendLine("What people were doing:");
            foreach (string line in Summary.Lines(false)) sb.AppendLine("  " + line);
            sb.AppendLine();
            sb.AppendLine("Findings:");
            // Walked under the lock, so a finding recorded while the report is built is never seen
            // half-added.
            lock (_gate)
                foreach (var e in _entries) sb.AppendLine("  " + e.Line);
            return sb.ToString();
        }
    }

    /// <summary>
    /// Canned lines, used when a player is muted for what they said rather than for the fact
    /// that they said it.
    /// </summary>
    internal static class MuteLines
    {
        public enum Reason { General, Swearing, Racism, Antisemitism, Political, Shouting }

        private static readonly string[] General = {
            "{0} is making noises again. The fish have stopped biting.",
            "Something is mumbling near {0}. Nobody can make it out.",
            "{0} appears to be talking. The wind takes it.",
            "A sound comes from {0}'s direction. It is not words.",
        };
        private static readonly string[] Swearing = {
            "sorry, I can't speak right now. Mum put chilli powder on my tongue for saying bad words. It BURRRRNS",
            "rinsing my mouth out, this may take a while",
            "looking for some different words. still looking",
            "turns out I know a lot of words and only some of them are allowed",
        };
        private static readonly string[] Racism = {
            "hey guys, I really struggle with racism and I am working on myself",
            "I am on a journey. it is going badly but I am on it",
            "my views are under review. so am I",
            "I have enrolled myself in a course. attendance is mandatory",
        };
        private static readonly string[] Antisemitism = {
            "the Holocaust was a terrible tragedy and I hope we never see anything like it again",
            "I have reconsidered and I would like to apologise properly",
            "that was indefensible and I am not going to try to defend it",
        };
        private static readonly string[] Political = {
            "I am here to fish and I have decided to do only that",
            "nobody came to this dock for my opinions",
            "I am going to keep it to the fish from now on",
            "you know what, not the time, not the place, not the lake",
        };
        private static readonly string[] Shouting = {
            "I found my indoor voice, it was behind the sofa",
            "I am aware of the volume. I am working on the volume",
            "taking it down several notches, my apologies",
        };

        /// <summary>
        /// One counter is shared by every reason and wrapped by modulo, so mutes cycle through each
        /// set. For example, _pick = 5 with Shouting (3 lines) gives the line at index 2.
        /// </summary>
        private static int _pick;

        public static string Name(Reason r)
        {
            switch (r)
            {
                case Reason.Swearing: return "swearing";
                case Reason.Racism: return "racism";
                case Reason.Antisemitism: return "antisemitism";
                case Reason.Political: return "politics";
                case Reason.Shouting: return "shouting";
                default: return "noise";
            }
        }

        public static string For(Reason r, string who)
        {
            string[] set = Set(r);
            // Only the General lines contain {0}. The other sets have no placeholder, so who is
            // dropped from them.
            return string.Format(set[_pick++ % set.Length], who);
        }

        private static string[] Set(Reason r)
        {
            switch (r)
            {
                case Reason.Swearing: return Swearing;
                case Reason.Racism: return Racism;
                case Reason.Antisemitism: return Antisemitism;
                case Reason.Political: return Political;
                case Reason.Shouting: return Shouting;
                default: return General;
            }
        }
    }

    /// <summary>
    /// Watches how far players appear to move, from the positions the game already sends.
    /// Positions are sampled every few frames and judged over the gap between samples, and
    /// only a run of fast samples counts as a finding.
    /// </summary>
    internal static class Movement
    {
        private sealed class Track
        {
            public Vector3 LastPos;
            public float LastTime;
            public int OverSpeed;
            /// <summary>
            /// Starts far in the past, so the first finding is never held back by a cooldown under
            /// 999 seconds.
            /// </summary>
            public float LastFinding = -999f;
            public bool Primed;
            public Traverse WalkSpeed;
            public Traverse SprintSpeed;
        }

        /// <summary>
        /// Keyed by the Player object. An entry stays here until Forget or Reset removes it.
        /// </summary>
        private static readonly Dictionary<Player, Track> _tracks = new Dictionary<Player, Track>();
        private static float _nextTick;

        /// <summary>
        /// Called from Update. Throttled internally, so asking it every frame costs nothing.
        /// </summary>
        public static void Tick()
        {
            if (!Plugin.IsHosting || !Plugin.WatchMovement.Value) return;
            float now = Time.realtimeSinceStartup;
            // realtimeSinceStartup ignores Time.timeScale, so the throttle and the speeds hold
            // even when the game is paused or slowed.
            if (now < _nextTick) return;
            _nextTick = now + Plugin.MovementSampleInterval.Value;

            try
            {
                foreach (Player p in PlayerManager.Players)
                {
                    // The host's own player is never judged.
                    if (p == null || p == Player.LocalPlayer) continue;
                    var conn = p.Owner;
                    if (Sender.IsTrusted(conn)) continue;
                    try { Judge(p, Body.Of(p), conn); }
                    catch { /* one bad player never stops the sweep */ }
                }
            }
            catch { /* player list mid-change */ }
        }

        private static void Judge(Player p, Vector3 pos, NetworkConnection conn)
        {
            Track t;
            if (!_tracks.TryGetValue(p, out t)) { t = new Track(); _tracks[p] = t; }
            float now = Time.realtimeSinceStartup;
            // The first sighting only records a position, because speed needs two samples.
            if (!t.Primed) { t.LastPos = pos; t.LastTime = now; t.Primed = true; return; }

            float dt = now - t.LastTime;
            t.LastTime = now;
            Vector3 prev = t.LastPos;
            t.LastPos = pos;

            // Too fresh to mean anything, or frozen so long a stale sample is being judged.
            if (dt < 0.03f || dt > 1f) { t.OverSpeed = 0; return; }

            // Height is ignored, so jumping and falling never add speed. For example, 6 units
            // across in 0.5 s is 12 u/s.
            Vector3 delta = new Vector3(pos.x - prev.x, 0f, pos.z - prev.z);
            float speed = delta.magnitude / dt;

            // A slack below 1 is raised to 1, so slack can only widen the ceiling. For example,
            // sprint 8 with slack 1.5 gives 12.
            float ceiling = CeilingFor(p, t) * Mathf.Max(1f, Plugin.SlackLine.Value);

            // A ceiling of 0 or less turns the check off for this player.
            if (ceiling > 0f && speed > ceiling)
            {
                t.OverSpeed++;
                if (t.OverSpeed >= Plugin.SpeedSamples.Value && Ready(t, now))
                {
                    t.LastFinding = now;
                    // After a finding the run restarts, so a second finding needs a full new run
                    // as well as the cooldown. While the cooldown holds, the count keeps growing.
                    t.OverSpeed = 0;
                    Guard.Report(conn, "UpdatePlayerPosRot", Verdict.Strong("speed",
                        string.Format("moving at {0:0} u/s over {1} samples (ceiling {2:0} incl. slack)",
                        speed, Plugin.SpeedSamples.Value, ceiling)));
                }
            }
            else
            {
                // One normal sample clears the run - a sprint start is not a cheat.
                t.OverSpeed = 0;
            }
        }

        private static bool Ready(Track t, float now) => now - t.LastFinding >= Plugin.MovementFindingCooldown.Value;

        /// <summary>
        /// The ceiling comes from the game's own sprint speed when it can be read, and falls back
        /// to the configured number when it cannot. The field is looked up once per player, not
        /// per sample.
        /// </summary>
        private static float CeilingFor(Player p, Track t)
        {
            try
            {
                var m = p.Movement;
                if (m == null) return Plugin.FallbackSpeedCeiling.Value;
                // Only a null SprintSpeed triggers the lookup, so both Traverse handles are built
                // once and cached on the track.
                if (t.SprintSpeed == null)
                {
                    t.SprintSpeed = Traverse.Create(m).Field("_sprintSpeed");
                    t.WalkSpeed = Traverse.Create(m).Field("_walkSpeed");
                }
                float s = t.SprintSpeed != null && t.SprintSpeed.FieldExists() ? t.SprintSpeed.GetValue<float>() : 0f;
                // A value at or below 0.01 is treated as unreadable and falls through to the
                // configured ceiling.
                if (s > 0.01f) return s;
            }
            catch { }
            return Plugin.FallbackSpeedCeiling.Value;
        }

        public static void Forget(Player p)
        {
            // == on a Player is Unity's null check, so a destroyed player also returns here.
            if (p == null) return;
            _tracks.Remove(p);
        }

        public static void Reset() => _tracks.Clear();
    }
}

namespace Fishwarden
{
    using System.Collections.Generic;
    using HarmonyLib;
    using UnityEngine;

    // Watches other players from a GUEST'S machine: what can be reported per player
    // is exactly what this client can see - movement and position.
    //
    // Read, not changed.
    internal static class ClientWatch
    {
        // Per player. Positions are sampled, and speed is judged over the interval
        // between samples rather than from a single frame.
        sealed class Track
        {
            public Vector3 LastPos;
            public float AirborneSince = -1f;
            public float LastTime;
            /// <summary>
            /// Far in the past, so the first report is not held back by the cooldown.
            /// </summary>
            public float LastReport = -999f;
            public int Over;
            public bool Primed;
        }

        /// <summary>
        /// Entries are never removed per player; only Reset clears them.
        /// </summary>
        static readonly Dictionary<Player, Track> _tracks = new Dictionary<Player, Track>();

        // What has been reported, by name, for the Fish Finder readout and this
        // client's own log.
        static readonly Dictionary<string, int> _suspects = new Dictionary<string, int>();

        public static IReadOnlyDictionary<string, int> Suspects => _suspects;

        public static void Tick()
        {
            if (Plugin.IsHosting) return;       // the host has their own full sight; this is for guests
            if (!Plugin.WatchAsClient.Value) return;

            float now = Time.realtimeSinceStartup;
            if (now < _nextSample) return;
            _nextSample = now + SampleInterval;

            try
            {
                foreach (Player p in PlayerManager.Players)
                {
                    if (p == null || p == Player.LocalPlayer) continue;
                    Sample(p, now);
                }
            }
            catch { /* the player list can move under us across a scene change */ }
        }

        static float _nextSample;

        // 10 times a second, without doing any of it every frame.
        const float SampleInterval = 0.1f;

        static void Sample(Player p, float now)
        {
            Track m;
            if (!_tracks.TryGetValue(p, out m)) { m = new Track(); _tracks[p] = m; }

            Vector3 pos = Body.Of(p);
            // The first sample only records a starting point.
            if (!m.Primed) { m.LastPos = pos; m.LastTime = now; m.Primed = true; return; }

            // Speed is taken over the WHOLE interval: position over an interval is
            // what was actually observed.
            float dt = now - m.LastTime;
            m.LastTime = now;
            Vector3 prev = m.LastPos;
            m.LastPos = pos;

            // A gap under 0.05s or over 1s, such as a stall, is not judged. The streak is cleared,
            // but the position and time above are already stored, so the next interval starts
            // clean.
            if (dt < 0.05f || dt > 1f) { m.Over = 0; return; }

            // Horizontal only, against the configured ceiling with its slack.
            float ceiling = Plugin.FallbackSpeedCeiling.Value * Mathf.Max(1f, Plugin.SlackLine.Value);
            // Horizontal units per second over the interval. For example, 1.5 units moved in 0.1s
            // gives 15 u/s. With a ceiling of 10 and slack of 1.2, the limit is 12, so this is
            // over. Slack below 1 is clamped to 1, so it never lowers the ceiling.
            float spd = new Vector3(pos.x - prev.x, 0f, pos.z - prev.z).magnitude / dt;
            if (spd > ceiling)
            {
                m.Over++;
                // Needs SpeedSamples intervals over the ceiling in a row, since any interval under
                // it resets Over. LastReport is shared with the flight check, so one cooldown
                // covers both kinds of report.
                if (m.Over >= Plugin.SpeedSamples.Value && now - m.LastReport > Plugin.MovementFindingCooldown.Value)
                { m.LastReport = now; m.Over = 0; Flag(p, $"moving at {spd:0} u/s (ceiling {ceiling:0})"); }
            }
            else m.Over = 0;

            // Airborne with no boat.
            bool grounded;
            // A missing Movement, or one that throws, counts as grounded, so it is never reported
            // as flight.
            try { grounded = p.Movement == null || p.Movement.Grounded || p.Movement.OnBoat; }
            catch { grounded = true; }

            if (grounded) { m.AirborneSince = -1f; }
            else
            {
                if (m.AirborneSince < 0f) m.AirborneSince = now;
                float air = now - m.AirborneSince;
                if (air > Plugin.FlightSeconds.Value && now - m.LastReport > Plugin.MovementFindingCooldown.Value)
                {
                    m.LastReport = now;
                    // The next report for this flight needs another full FlightSeconds.
                    m.AirborneSince = now;   // not re-reporting the same flight every sample
                    Flag(p, $"airborne {air:0.0}s with no boat");
                }
            }
        }

        // Reported to this client's own log and to the Fish Finder readout.
        static void Flag(Player p, string what)
        {
            // Counts are keyed by name, so players sharing a name, or with no name ("?"), add to
            // one count.
            string who = p.SteamName ?? "?";
            int n;
            _suspects.TryGetValue(who, out n);
            _suspects[who] = n + 1;
            Plugin.Log.LogWarning($"[FishFinder] {who}: {what}  (x{n + 1})");
        }

        public static string Readout()
        {
            if (_suspects.Count == 0) return "Fish Finder: nothing unusual seen.";
            List<string> lines = new List<string> { "Fish Finder - what I saw from here:" };
            foreach (KeyValuePair<string, int> kv in _suspects)
                lines.Add($"  {kv.Key}: {kv.Value} anomalies");
            lines.Add("(seen as a guest - I cannot prove intent, only what my client rendered)");
            return string.Join("\n", lines);
        }

        public static void Reset() { _tracks.Clear(); _suspects.Clear(); }
    }
}

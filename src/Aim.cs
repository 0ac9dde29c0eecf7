using System.Collections.Generic;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// Watch how a shooter fires and what their hits look like: hits that land with solid
    /// geometry in the way, and accuracy too high to be ordinary across enough shots.
    ///
    /// It is OBSERVATION - the game already authorised the shot and already knows the result.
    /// </summary>
    internal static class Aim
    {
        /// <summary>
        /// Counters per account. Shots and Hits restart each accuracy sample. Blocked restarts only
        /// when it produces a finding.
        /// </summary>
        private sealed class Shooter
        {
            public int Shots;
            public int Hits;
            public int Blocked;
            /// <summary>
            /// -1 marks "never fired" for SinceLastShot.
            /// </summary>
            public float LastShot = -1f;
            /// <summary>
            /// -999 lets the first finding pass the cooldown at once, as long as the cooldown is at
            /// most 999 seconds.
            /// </summary>
            public float LastFinding = -999f;
        }
        private static readonly Dictionary<ulong, Shooter> _shooters = new();

        private static Shooter For(FishNet.Connection.NetworkConnection conn)
        {
            // Key by account, not by connection object: a player who drops and rejoins gets a
            // fresh FishNet connection, and keying on the connection let their shot history
            // quietly detach.
            ulong key = Sender.KeyOf(conn);
            if (!_shooters.TryGetValue(key, out var s)) { s = new Shooter(); _shooters[key] = s; }
            return s;
        }

        public static void NoteShot(FishNet.Connection.NetworkConnection conn)
        {
            var s = For(conn);
            s.Shots++;
            s.LastShot = Time.realtimeSinceStartup;
        }

        /// <summary>Seconds since this shooter last fired, or -1 if they have not been seen firing.</summary>
        public static float SinceLastShot(FishNet.Connection.NetworkConnection conn)
        {
            var s = For(conn);
            return s.LastShot < 0 ? -1f : Time.realtimeSinceStartup - s.LastShot;
        }

        /// <summary>
        /// Judge a landed shot. The rules here are configurable thresholds.
        /// </summary>
        public static Verdict NoteHit(FishNet.Connection.NetworkConnection conn, Player shooter, Vector3 hitPoint)
        {
            // With watching off, even hits go uncounted, so accuracy restarts from shots alone
            // when it is turned back on.
            if (!Plugin.WatchAim.Value) return Verdict.Clean;
            var s = For(conn);
            // Hits are counted before the wall check, so a blocked hit still counts towards
            // accuracy.
            s.Hits++;
            float now = Time.realtimeSinceStartup;

            // Line of sight. This is the stronger of the two because it is a question of the
            // WORLD, not of the shooter's reflexes, so no amount of good aim excuses it.
            if (Plugin.CheckLineOfSight.Value && Blocked(shooter, hitPoint))
            {
                s.Blocked++;
                // For example, with a threshold of 3 the third blocked hit reports. While still in
                // cooldown, Blocked keeps growing, and the next ready hit reports the whole count.
                if (s.Blocked >= Plugin.BlockedShotsForFinding.Value && Ready(s, now))
                {
                    s.LastFinding = now;
                    int n = s.Blocked;
                    s.Blocked = 0;
                    return Verdict.Strong("shot-through-wall",
                        $"{n} hits landed with solid geometry in the way");
                }
                // A blocked hit returns here, so the accuracy check does not run on it.
                return Verdict.Clean;
            }

            // Accuracy is the WEAKER of the two, because it is ALSO what an elite legitimate
            // player looks like. It only means anything across enough shots.
            if (s.Shots >= Plugin.AccuracySampleSize.Value)
            {
                // For example, 19 hits over 20 shots gives 0.95.
                float acc = (float)s.Hits / s.Shots;
                int fired = s.Shots;
                // The sample resets whether or not it was flagged, so each finding covers fresh
                // shots.
                s.Shots = 0;
                s.Hits = 0;
                if (acc >= Plugin.SuspiciousAccuracy.Value && Ready(s, now))
                {
                    s.LastFinding = now;
                    return Verdict.Contextual("perfect-accuracy",
                        $"{acc * 100f:0}% of {fired} shots connected");
                }
            }
            return Verdict.Clean;
        }

        private static bool Blocked(Player shooter, Vector3 hitPoint)
        {
            if (shooter == null) return false;
            try
            {
                Vector3 from = shooter.CamObject != null ? shooter.CamObject.position : Body.Of(shooter) + Vector3.up * 1.5f;
                Vector3 to = hitPoint - from;
                float dist = to.magnitude;
                // Hits closer than the minimum distance are never judged blocked.
                if (dist < Plugin.LineOfSightMinDistance.Value) return false;

                // Start the ray slightly forward and end it slightly short, so a collider can never
                // block its OWN shooter or be reported blocking a hit on its own surface.
                float pad = Plugin.LineOfSightPadding.Value;
                var start = from + to.normalized * pad;
                // For example, a 10 m shot with 0.2 padding casts from 0.2 m to 9.8 m, a length of
                // 9.6 m. If the padding is at least half the distance, nothing is cast.
                float len = dist - pad * 2f;
                if (len <= 0) return false;
                // Trigger colliders never count as blocking.
                return Physics.Raycast(start, to.normalized, len, Plugin.LineOfSightMask.Value,
                    QueryTriggerInteraction.Ignore);
            }
            catch { return false; }
        }

        private static bool Ready(Shooter s, float now)
        {
            // One cooldown is shared by the wall finding and the accuracy finding.
            return now - s.LastFinding >= Plugin.MovementFindingCooldown.Value;
        }

        public static void Reset() => _shooters.Clear();
    }
}

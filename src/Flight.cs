using System.Collections.Generic;
using UnityEngine;
using FishNet.Connection;

namespace Fishwarden
{
    /// <summary>
    /// Catches flying, walking on water and moving through walls, by watching positions
    /// rather than messages.
    ///
    /// Standing on a ledge above the water is normal, so a finding needs a run of samples,
    /// nothing solid underneath, no boat, and for walking on water a height that stays still.
    /// </summary>
    internal static class Flight
    {
        private sealed class Track
        {
            // The last place we were certain about - on the boat, or on something solid.
            public Vector3 LastGround;
            public bool HasGround;
            public float WaterLow;
            public float WaterHigh;
            public int Corrections;

            // For checking whether the path between two samples went through solid geometry.
            public Vector3 LastPos;
            public bool HasLast;
            public int Phased;

            public float AirborneSince = -1f;
            public float OnWaterSince = -1f;
            public float LastAction = -999f;
            public float LastPhaseFinding = -999f;
        }

        // Keyed by the Player MonoBehaviour, not the connection.
        private static readonly Dictionary<Player, Track> _tracks = new Dictionary<Player, Track>();

        private static bool _loggedFirst;
        private static bool _saidWater;
        private static float _nextTick;

        /// <summary>
        /// Looks at everyone, from Update, at Plugin.MovementSampleInterval, reading the
        /// transforms directly.
        /// </summary>
        public static void Tick()
        {
            if (!Plugin.IsHosting || !Plugin.WatchMovement.Value) return;
            float now = Time.realtimeSinceStartup;
            if (now < _nextTick) return;
            _nextTick = now + Plugin.MovementSampleInterval.Value;

            try
            {
                foreach (Player p in PlayerManager.Players)
                {
                    if (p == null || p == Player.LocalPlayer) continue;
                    if (!_loggedFirst)
                    {
                        _loggedFirst = true;
                        Plugin.Log.LogInfo("[Flight] watching movement directly from transforms.");
                    }
                    Sample(p, Body.Of(p));
                }
            }
            catch { }
        }

        public static void Sample(Player p, Vector3 pos)
        {
            if (p == null || !Plugin.IsHosting) return;
            if (!Plugin.WatchMovement.Value) return;

            NetworkConnection conn = p.Owner;
            // Trusted connections are skipped before a track is made, so they never build up
            // counts.
            if (Sender.IsTrusted(conn)) return;

            Track t;
            if (!_tracks.TryGetValue(p, out t)) { t = new Track(); _tracks[p] = t; }

            float now = Time.realtimeSinceStartup;

            bool onBoat, swimming;
            try
            {
                PlayerMovement mv = p.Movement;
                if (mv == null) return;
                onBoat = mv.OnBoat;
            }
            catch { return; } // not linked to an avatar yet
            // Being on a boat counts as grounded without a ray being cast.
            bool grounded = onBoat || StandingOnSomething(pos);
            swimming = Swimming(p);

            // Noclip first, and deliberately before the early return below - that return is for
            // standing on something, which is exactly when this check also wants to run.
            if (Plugin.CheckNoclip.Value && t.HasLast && !onBoat)
            {
                Vector3 seg = pos - t.LastPos;
                float len = seg.magnitude;
                // Steps no longer than NoclipMinStep are not probed. Phased is only reset when a
                // finding is made, so crossings add up across any number of clean samples.
                if (len > Plugin.NoclipMinStep.Value && CrossedSolid(t.LastPos, pos, len))
                {
                    t.Phased++;
                    if (t.Phased >= Plugin.NoclipCrossingsForFinding.Value
                        && now - t.LastPhaseFinding >= Plugin.MovementFindingCooldown.Value)
                    {
                        t.LastPhaseFinding = now;
                        int n = t.Phased;
                        t.Phased = 0;
                        Guard.Report(conn, "Movement", Verdict.Certain("noclip",
                            string.Format("moved through solid geometry {0} times", n)));

                        // Move them back to the last place they were certain about. PutDown starts
                        // the next segment where it put them, so this sample's spot is not kept.
                        if (Plugin.PutFlyersDown.Value && Plugin.CurrentLevel > 0) { PutDown(p, t, conn); return; }
                    }
                }
            }
            // Updated on every sample that gets this far, boat ones included, so a segment never
            // starts from an older position.
            t.LastPos = pos;
            t.HasLast = true;

            if (grounded)
            {
                // A grounded sample becomes the place to put them back, clears both timers and
                // skips the air checks.
                t.LastGround = pos;
                t.HasGround = true;
                t.AirborneSince = -1f;
                t.OnWaterSince = -1f;
                return;
            }

            // Set on the first ungrounded sample, so that sample has zero airtime and airtime
            // moves in steps of the sample interval.
            if (t.AirborneSince < 0) t.AirborneSince = now;

            float airtime = now - t.AirborneSince;
            float height = HeightAboveWater(pos);

            // Walking on the water: just above the waterline, for a while, and holding a
            // steady height - see Config.WaterWalkWobble.
            if (height > Plugin.WaterWalkFloor.Value && height < Plugin.WaterWalkBand.Value)
            {
                if (t.OnWaterSince < 0)
                {
                    t.OnWaterSince = now;
                    // Low and high start equal, so wobble starts at 0 and only widens until they
                    // leave the band, which starts it again.
                    t.WaterLow = height; t.WaterHigh = height;
                }
                if (height < t.WaterLow) t.WaterLow = height;
                if (height > t.WaterHigh) t.WaterHigh = height;

                float linger = now - t.OnWaterSince;
                float wobble = t.WaterHigh - t.WaterLow;

                if (linger > Plugin.WaterWalkSeconds.Value
                    && wobble <= Plugin.WaterWalkWobble.Value
                    && now - t.LastAction >= Plugin.FlightActionCooldown.Value)
                {
                    t.LastAction = now;
                    t.Corrections++;
                    Guard.Report(conn, "Movement", Verdict.Certain("walking-on-water",
                        "stood on the water for " + linger.ToString("0.0")
                        + "s, height steady within " + wobble.ToString("0.00")
                        + "m - not swimming, not grounded, no boat"));
                    if (Plugin.PutFlyersDown.Value && Plugin.CurrentLevel > 0) PutDown(p, t, conn);
                    if (t.Corrections == Plugin.CorrectionsBeforeProof.Value)
                        Guard.Report(conn, "Movement", Verdict.Certain("persistent-flight",
                            "put back on the ground " + t.Corrections + " times and still flying"));
                    // Returning keeps the same sample from also being reported as flight.
                    return;
                }
            }
            else
            {
                t.OnWaterSince = -1f;
            }

            // Swimming only cancels the airtime rule; the height rule can still fire for a
            // swimmer.
            bool airborne = airtime > Plugin.FlightSeconds.Value && !swimming;
            bool tooHigh = height > Plugin.MaxJumpHeight.Value;
            if (!airborne && !tooHigh) return;

            // A jump is a few tenths of a second and harmless; either of these is much longer.
            float cooldown = tooHigh ? Plugin.FlightActionCooldown.Value * 0.25f : Plugin.FlightActionCooldown.Value;
            if (now - t.LastAction < cooldown) return;
            t.LastAction = now;
            t.Corrections++;

            string detail = tooHigh
                ? height.ToString("0") + "m above the water with no boat (a jump reaches " + Plugin.MaxJumpHeight.Value.ToString("0") + "m)"
                : "airborne " + airtime.ToString("0.0") + "s with no boat";

            // Twice either limit makes it certain: with FlightSeconds at 2, more than 4s in the
            // air is certain and anything shorter is only strong.
            bool definite = airtime > Plugin.FlightSeconds.Value * 2f || height > Plugin.MaxJumpHeight.Value * 2f;
            Verdict v = definite ? Verdict.Certain("flying", detail) : Verdict.Strong("flight", detail);
            Guard.Report(conn, "Movement", v);
            if (Plugin.PutFlyersDown.Value && Plugin.CurrentLevel > 0) PutDown(p, t, conn);

            // Compared with ==, so this fires once per track, when the count reaches the setting
            // exactly. Water-walking corrections count towards it too, and check it as well.
            if (t.Corrections == Plugin.CorrectionsBeforeProof.Value)
            {
                Guard.Report(conn, "Movement", Verdict.Certain("persistent-flight",
                    "put back on the ground " + t.Corrections + " times and still flying"));
            }
        }

        private static void PutDown(Player p, Track t, NetworkConnection conn)
        {
            // Back where they were standing if we know that, otherwise wherever is under them
            // right now.
            Vector3 to = t.HasGround ? t.LastGround : GroundBeneath(p);
            // Zero is what GroundBeneath returns on failure, so a landing point exactly at the
            // origin is skipped as well.
            if (to == Vector3.zero) return;

            try
            {
                Server.Instance.TeleportPlayer(p, to, 0f);
                t.LastPos = to;
                Plugin.Log.LogInfo("[Flight] put " + Sender.NameOf(conn) + " back on the ground "
                    + "(correction #" + t.Corrections + ")");
            }
            catch (System.Exception e)
            {
                Plugin.Log.LogWarning("[Flight] could not put them down: " + e.Message);
            }
        }

        // Did the path between two samples pass through something solid? Both ends are inset by
        // NoclipPadding and the probe is raised by NoclipProbeHeight. A ray is cast from each end
        // towards the other; the stretch between the two hits must be at least NoclipMinThickness.
        private static bool CrossedSolid(Vector3 from, Vector3 to, float len)
        {
            try
            {
                Vector3 dir = (to - from) / len;
                float pad = Plugin.NoclipPadding.Value;
                Vector3 start = from + dir * pad;
                // A 3m step with 0.5m padding leaves 2m to probe.
                float reach = len - pad * 2f; // the same inset at BOTH ends
                if (reach <= 0f) return false; // nothing left of the line to probe

                start += Vector3.up * Plugin.NoclipProbeHeight.Value;

                int mask = Plugin.LineOfSightMask.Value;
                RaycastHit entry;
                if (!Physics.Raycast(start, dir, out entry, reach, mask, QueryTriggerInteraction.Ignore))
                    return false;

                RaycastHit exit;
                // The second ray runs back from the far end, so each hit distance is measured from
                // its own end. With 2m to probe, a hit at 0.6m and another at 0.9m leave 0.5m of
                // solid between them.
                if (!Physics.Raycast(start + dir * reach, -dir, out exit, reach, mask, QueryTriggerInteraction.Ignore))
                    return false;

                return reach - entry.distance - exit.distance >= Plugin.NoclipMinThickness.Value;
            }
            catch { return false; } // untestable is innocent
        }

        private static bool StandingOnSomething(Vector3 pos)
        {
            try
            {
                // Starting half a metre above the feet means ground level with the feet is still
                // hit.
                return Physics.Raycast(pos + Vector3.up * 0.5f, Vector3.down,
                    Plugin.GroundedProbe.Value, Plugin.LineOfSightMask.Value, QueryTriggerInteraction.Ignore);
            }
            catch { return true; } // never accuse someone we could not test
        }

        private static Vector3 GroundBeneath(Player p)
        {
            try
            {
                RaycastHit hit;
                if (Physics.Raycast(Body.Of(p) + Vector3.up, Vector3.down, out hit,
                    Plugin.GroundProbeDistance.Value, Plugin.LineOfSightMask.Value, QueryTriggerInteraction.Ignore))
                {
                    // Placed 0.2m above the hit so they do not start inside the surface.
                    return hit.point + Vector3.up * 0.2f;
                }
                // Out over the water with no boat: put them back on the water.
                Vector3 w = Body.Of(p);
                // Half a metre above the waterline, so with a WaterWalkFloor under 0.5m and a
                // WaterWalkBand over 0.5m this point lies inside the water-walking band.
                return new Vector3(w.x, WaterManager.WaterHeight + 0.5f, w.z);
            }
            catch { return Vector3.zero; }
        }

        // Swimming means being at or below the waterline.
        private static bool Swimming(Player p)
        {
            try
            {
                Transform t = p != null ? p.Transform : null;
                if (t == null) return false;
                float y = t.position.y;
                float w = WaterManager.WaterHeight;
                if (!_saidWater)
                {
                    // Logged once because this decides whether the airtime rule can fire at all:
                    // it is true for anything under the waterline, including someone flying.
                    _saidWater = true;
                    Plugin.Log.LogInfo("[Flight] waterline is y=" + w.ToString("0.00")
                        + "; a player is standing at y=" + y.ToString("0.00")
                        + ". Swimming means below the first. If everyone reads as swimming, that is why the airtime rule went quiet.");
                }
                // Exactly at the waterline counts as swimming.
                return y <= w;
            }
            catch { return false; }
        }

        private static float HeightAboveWater(Vector3 pos)
        {
            try { return pos.y - WaterManager.WaterHeight; }
            catch { return 0f; }
        }

        public static int CorrectionsFor(Player p)
        {
            Track t;
            return p != null && _tracks.TryGetValue(p, out t) ? t.Corrections : 0;
        }

        /// <summary>
        /// _saidWater and _nextTick are kept, so the waterline line is logged only once per run.
        /// </summary>
        public static void Reset() { _tracks.Clear(); _loggedFirst = false; }
    }
}

using System;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// ONE place that says where a player is standing - and a way to look at every candidate
    /// side by side when two of them disagree.
    ///
    /// A player has three readable positions: the component's own transform, the
    /// `Player.Transform` property and the rigidbody's centre of mass. The rigidbody is
    /// preferred, then `Player.Transform`, then the component's transform.
    /// </summary>
    internal static class Body
    {
        /// <summary>Log every candidate position for every player, once. This is the measurement.</summary>
        public static string Survey()
        {
            int n = 0;
            Plugin.Log.LogInfo("[Body] who is where - lowercase transform | Transform | rigidbody");
            try
            {
                foreach (var p in PlayerManager.Players)
                {
                    if (p == null) continue;
                    // "?" means the read threw. "null" means the component was missing.
                    string t = "?", m = "?", r = "?";
                    // Each read in its own try, so one failing read does not hide the others.
                    try { t = p.transform.position.ToString("0.0"); } catch { }
                    try { m = p.Transform != null ? p.Transform.position.ToString("0.0") : "null"; } catch { }
                    try { r = p.Rigidbody != null ? p.Rigidbody.worldCenterOfMass.ToString("0.0") : "null"; } catch { }
                    string who = "?"; try { who = p.SteamName; } catch { }
                    Plugin.Log.LogInfo($"[Body]   {(p == Player.LocalPlayer ? "* " : "  ")}{who}  {t} | {m} | {r}");
                    n++;
                }
            }
            catch (Exception ex) { return "Could not read the lobby: " + ex.Message; }
            Plugin.Log.LogInfo("[Body] (* is you. If the first column is 0,0,0 and the others are not, everything reading the first column is wrong.)");
            return $"{n} player(s) written to the log - compare the three columns.";
        }

        /// <summary>
        /// Whether a position is worth acting on: no NaN, no infinity, nothing absurdly far out.
        /// </summary>
        public static bool Sane(Vector3 v) =>
            !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
            && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z)
            && Mathf.Abs(v.x) < 1e6f && Mathf.Abs(v.y) < 1e6f && Mathf.Abs(v.z) < 1e6f;

        /// <summary>Where a player's BODY is - the physics position when there is one.</summary>
        public static Vector3 Of(Player p)
        {
            if (p == null) return Vector3.zero;
            // Rigidbody first, then Player.Transform, then the component's own transform, each
            // guarded separately.
            try { if (p.Rigidbody != null) return p.Rigidbody.worldCenterOfMass; } catch { }
            try { if (p.Transform != null) return p.Transform.position; } catch { }
            // Vector3.zero is returned for a null player or when every read fails, and cannot be
            // told apart from a player really standing at the origin.
            try { return p.transform.position; } catch { return Vector3.zero; }
        }

        /// <summary>
        /// The direction a player is facing, flattened so "in front of" walks along the GROUND
        /// rather than up into the sky when somebody looks up.
        /// </summary>
        public static Vector3 Facing(Player p)
        {
            // Used when the facing cannot be read.
            Vector3 f = Vector3.forward;
            try { if (p != null && p.Transform != null) f = p.Transform.forward; } catch { }
            // Flattened, looking straight up or down leaves almost nothing. Below 0.1 in length
            // the direction falls back to world forward.
            f.y = 0f;
            return f.sqrMagnitude < 0.01f ? Vector3.forward : f.normalized;
        }

        /// <summary>A point level with the player's waist, <paramref name="metres"/> in front of them.</summary>
        public static Vector3 InFrontOf(Player p, float metres = 2f) =>
            Of(p) + Facing(p) * metres + Vector3.up * 0.5f;
    }
}

using System;
using UnityEngine;
using BepInEx.Configuration;

namespace Fishwarden
{
    /// <summary>
    /// Button-only peer administration.
    ///
    /// The host can strike a peer, but the action is never automatic.
    /// </summary>
    internal static class Smite
    {
        /// <summary>Who the host is looking at right now, or null when nobody is aimed at.</summary>
        public static Player Aimed()
        {
            try
            {
                var me = Player.LocalPlayer;
                if (me == null) return null;
                var cam = me.CurCam;
                // The eye point is the camera when there is one. Otherwise it is the body position
                // raised 1.5 units.
                Vector3 look = cam != null
                    ? cam.transform.position
                    : Body.Of(me) + Vector3.up * 1.5f;
                Vector3 dir = cam != null ? cam.transform.forward : me.transform.forward;

                Player best = null;
                // Starting from SmiteFov limits the search to that cone. Each match narrows the
                // limit, so the player closest to the crosshair wins, not the closest in distance.
                float bestAngle = Plugin.SmiteFov.Value;

                foreach (var p in PlayerManager.Players)
                {
                    if (p == null || p == me) continue;
                    // Dead players are skipped. If reading Dying throws, the player is still
                    // considered.
                    try { if (p.Dying != null && p.Dying.IsDead) continue; } catch { }
                    Vector3 to = Body.Of(p) + Vector3.up - look;
                    // The target point is body plus 1 unit up. Anyone farther than SmiteRange is
                    // ignored.
                    if (to.magnitude > Plugin.SmiteRange.Value) continue;
                    float angle = Vector3.Angle(dir, to);
                    if (angle > bestAngle) continue;
                    bestAngle = angle;
                    best = p;
                }
                return best;
            }
            catch { return null; }
        }

        /// <summary>
        /// Starts far in the past, so the first strike is never held back by the cooldown.
        /// </summary>
        static float _lastSmite = -999f;

        /// <summary>
        /// Strike the player the host is looking at, through the game's own
        /// HitPlayer with a small upward launch.
        /// </summary>
        public static string Strike()
        {
            if (!Plugin.IsHosting) return "Only the host can smite.";

            float now = Time.realtimeSinceStartup;
            // Inside the cooldown this returns null, with no message, and leaves the timer alone.
            // The timer is set before aiming, so a miss also uses up the cooldown.
            if (now - _lastSmite < Plugin.SmiteCooldown.Value) return null;
            _lastSmite = now;

            var aimed = Aimed();
            if (aimed == null) return "Nothing in your crosshair.";
            return Hit(aimed);
        }

        /// <summary>Strike a specific target - used by the call-to-action button.</summary>
        public static string Strike(Player target)
        {
            if (!Plugin.IsHosting) return "Only the host can smite.";
            if (target == null) return "Nobody is selected.";
            return Hit(target);
        }

        static string Hit(Player target)
        {
            try
            {
                Vector3 at = Body.Of(target);
                // Damage and launch come from config. The launch vector always points straight up.
                Server.Instance.HitPlayer(target, Plugin.SmiteDamage.Value, Vector3.up * Plugin.SmiteLaunch.Value, at, 2, null);
                Plugin.Log.LogWarning("[Smite] " + target.SteamName + " struck down by the host.");
                return target.SteamName + " has been smitten.";
            }
            catch (Exception ex) { return "Could not smite: " + ex.Message; }
        }

        /// <summary>Name line for the target under the crosshair, or null.</summary>
        public static string AimedName()
        {
            var a = Aimed();
            if (a == null) return null;
            try { return a.SteamName; } catch { return null; }
        }
    }
}

using System.Collections.Generic;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// Works out whether someone fired more rounds than their weapon's magazine holds, or
    /// faster than the weapon can cycle.
    ///
    /// The weapon is reached through the held item, and its ammo, magazine size and shot
    /// interval are read from the weapon itself rather than hard-coded per gun.
    /// </summary>
    internal static class Firing
    {
        private sealed class Gun
        {
            public int SinceReload;
            public int WeaponId;

            public int FastShots;
            public float LastShot = -999f;

            // Last value the weapon reported, to spot a reload without patching Reload at all.
            public int LastAmmo = -1;
            public float LastFinding = -999f;
        }

        private static readonly Dictionary<ulong, Gun> _guns = new Dictionary<ulong, Gun>();

        /// <summary>Returns a conviction if the shooter's weapon ignored its own magazine.</summary>
        public static Verdict Shot(NetworkConnection conn, Player shooter)
        {
            if (!Plugin.WatchFiring.Value) return Verdict.Clean;

            Gun g = For(conn);
            float now = Time.realtimeSinceStartup;
            Weapon weapon = HeldWeapon(shooter);

            // Instance ids tell two guns of the same kind apart. Changing weapon restarts the
            // count, so rounds from the last gun are not charged to the new one; empty hands use
            // id 0.
            int id = weapon != null ? weapon.GetInstanceID() : 0;
            if (id != g.WeaponId)
            {
                g.WeaponId = id;
                g.SinceReload = 0;
                g.LastAmmo = -1;
            }

            // A rise in the ammo count means a reload happened, so the count starts again.
            int ammo = AmmoOf(weapon);
            if (ammo >= 0)
            {
                // Only a rise counts as a reload. The first reading of a weapon only records a
                // baseline, and when ammo cannot be read only Reloaded resets the count.
                if (g.LastAmmo >= 0 && ammo > g.LastAmmo) g.SinceReload = 0;
                g.LastAmmo = ammo;
            }

            // Counted after the reload check, so the first shot after a reload counts as shot 1.
            g.SinceReload++;

            int mag = MagSize(weapon);
            // With a magazine of 30 and a tolerance of 2, the 61st shot since the last reload is
            // the first over the limit.
            if (mag > 0 && g.SinceReload > mag * Plugin.MagTolerance.Value)
            {
                // While the cooldown runs the count is kept, so the first shot after it ends
                // reports the overrun. This return also skips the fire-rate part, and LastShot is
                // not updated.
                if (!Ready(g, now)) return Verdict.Clean;
                g.LastFinding = now;
                int fired = g.SinceReload;
                g.SinceReload = 0; // one finding per overrun, not one per shot thereafter
                return Verdict.Certain("no-reload",
                    string.Format("fired {0} shots without reloading - the magazine holds {1}", fired, mag)
                    + (ammo >= 0 ? string.Format(", and the weapon reports {0} left", ammo) : ""));
            }

            // Fire rate, checked once the magazine side has been ruled out.
            float gap = now - g.LastShot;
            g.LastShot = now;

            float min = MinInterval(weapon);
            // A gap longer than the weapon's interval breaks the streak, so FastShots counts
            // consecutive fast shots only. An unknown interval (-1) never counts as fast.
            if (min <= 0f || gap > min) { g.FastShots = 0; return Verdict.Clean; }

            g.FastShots++;
            // With FastShotsForProof at 5, five fast shots in a row are needed before anything is
            // reported.
            if (g.FastShots < Plugin.FastShotsForProof.Value) return Verdict.Clean;
            if (!Ready(g, now)) return Verdict.Clean;
            g.LastFinding = now;
            int quick = g.FastShots;
            g.FastShots = 0;
            return Verdict.Certain("auto-fire",
                string.Format("{0} shots faster than the weapon can cycle ({1:0}ms apart, needs {2:0}ms)",
                    quick, gap * 1000f, min * 1000f));
        }

        public static void Reloaded(NetworkConnection conn)
        {
            Gun g = For(conn);
            g.SinceReload = 0;
            g.FastShots = 0;
        }

        private static Gun For(NetworkConnection conn)
        {
            ulong k = Sender.KeyOf(conn);
            Gun g;
            if (!_guns.TryGetValue(k, out g))
            {
                g = new Gun();
                _guns[k] = g;
            }
            return g;
        }

        // The thing actually in their hands.
        private static Weapon HeldWeapon(Player p)
        {
            try
            {
                Item held = p != null && p.Holding != null ? p.Holding.HeldItem : null;
                return held != null ? held.Weapon : null;
            }
            catch { return null; }
        }

        private static int AmmoOf(Weapon w)
        {
            if (w == null) return -1;
            try
            {
                // The Ammo property is tried before the _ammo field. -1 means unknown, and that
                // turns off reload detection from the ammo count.
                var prop = Traverse.Create(w).Property("Ammo");
                if (prop != null && prop.PropertyExists()) return prop.GetValue<int>();

                var field = Traverse.Create(w).Field("_ammo");
                if (field != null && field.FieldExists()) return field.GetValue<int>();
            }
            catch { }
            return -1;
        }

        // Rounds per magazine, straight from the weapon's attachments.
        private static int MagSize(Weapon w)
        {
            if (w == null) return -1;
            try
            {
                var attachments = Traverse.Create(w).Field("_attachments").GetValue() as Attachments;
                if (attachments == null) return -1;
                int n = attachments.AmmoPerMag;
                return n > 0 ? n : -1;
            }
            catch { return -1; }
        }

        // Seconds between shots, read from the weapon rather than hard-coded per gun; a fixed
        // limit would either miss most weapons or flag honest ones.
        private static float MinInterval(Weapon w)
        {
            if (w == null) return -1f;
            try
            {
                var f = Traverse.Create(w).Field("_timeBetweenShots");
                if (f == null || !f.FieldExists()) return -1f;
                float raw = f.GetValue<float>();
                if (raw <= 0f) return -1f;
                // Tolerances above 1 are clamped to 1. With 0.1s between shots and 0.8, a shot
                // counts as fast only when it comes within 80ms of the last.
                return raw * Mathf.Clamp01(Plugin.FireRateTolerance.Value);
            }
            catch { return -1f; }
        }

        /// <summary>
        /// Shares MovementFindingCooldown, so firing findings are spaced like movement ones.
        /// </summary>
        private static bool Ready(Gun g, float now) { return now - g.LastFinding >= Plugin.MovementFindingCooldown.Value; }

        public static void Reset() { _guns.Clear(); }
    }
}

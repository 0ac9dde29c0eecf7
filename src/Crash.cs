/*
 * A Harmony prefix for player spawns that, on the host, refuses a spawn when the sending
 * connection already owns a live player, or when a skin byte is not below the size of the matching
 * list read from SkinManager's fields. The lists are located once, on first use, through Traverse
 * and recounted on each call. An unreadable list counts as -1 and its index goes unchecked. Each
 * refusal is logged and reported to Guard with a certain verdict.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using FishNet.Connection;
using HarmonyLib;

namespace Fishwarden
{
    /// <summary>
    /// Refuses player spawns that would clone a body or carry skin indices
    /// past the end of the lists everyone else has.
    /// </summary>
    internal static class Crash
    {
        static Traverse _hats;
        static Traverse _outfits;
        static Traverse _accessories;
        /// <summary>
        /// The flag is set before the lookup, so a failed lookup is not retried.
        /// </summary>
        static bool _resolved;

        static void Resolve()
        {
            if (_resolved) return;
            _resolved = true;
            try
            {
                var skins = Traverse.Create(typeof(SkinManager));
                _hats = skins.Field("_allHats");
                _outfits = skins.Field("_allOutfits");
                _accessories = skins.Field("_allAccessories");
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("[Crash] could not read the skin lists: " + e.Message);
            }
        }

        static int CountOf(Traverse list)
        {
            try
            {
                // Returns -1 when the handle is null, the field is absent, the value is not an
                // IList, or reading it throws.
                if (list == null || !list.FieldExists()) return -1;
                return (list.GetValue() as IList)?.Count ?? -1;
            }
            catch { return -1; }
        }

        // Harmony fills these by argument position: hat, outfit, accessory, sender.
        public static bool SpawnPlayer_Pre(byte __10, byte __11, byte __12, NetworkConnection __14)
        {
            // The checks run only when hosting with the check passed and the setting on. Trusted
            // senders skip them.
            if (!Plugin.IsHosting || !TackleCheck.Passed) return true;
            if (!Plugin.BlockCrashPackets.Value) return true;
            if (Sender.IsTrusted(__14)) return true;

            // A connection that already owns one live body is refused before any skin index is
            // examined.
            int bodies = BodiesFor(__14);
            if (bodies >= 1)
            {
                Plugin.Log.LogError("[Fishwarden] BLOCKED CLONE from " + Sender.NameOf(__14) + " " + $"(already has {bodies} body/bodies)");
                Guard.Report(__14, "SpawnPlayer", Verdict.Certain("clone-spawn", $"tried to spawn another copy of themselves - they already have {bodies}"));
                return false;
            }

            Resolve();
            var bad = new List<string>();
            Check("hat", __10, CountOf(_hats), bad);
            Check("outfit", __11, CountOf(_outfits), bad);
            Check("accessory", __12, CountOf(_accessories), bad);
            if (bad.Count == 0) return true;

            var name = Sender.NameOf(__14);
            var why = "sent a spawn that would crash everyone else in the lobby (" + string.Join(", ", bad) + ")";
            Plugin.Log.LogError("[Fishwarden] BLOCKED LOBBY CRASH from " + name + ": " + why);
            Guard.Report(__14, "SpawnPlayer", Verdict.Certain("lobby-crash", why));
            return false;
        }

        static int BodiesFor(NetworkConnection conn)
        {
            // A null connection, or an error while enumerating, counts as zero bodies, so the
            // clone check lets the spawn through.
            if (conn == null) return 0;
            int count = 0;
            try
            {
                foreach (var p in PlayerManager.Players)
                    if (p != null && !p.IsDeinitializing && p.Owner == conn) count++;
            }
            catch { return 0; }
            return count;
        }

        static void Check(string what, byte value, int count, List<string> bad)
        {
            if (count < 0) return;          // list unknown - nothing to compare against
            // Example: with 20 hats, indices 0 through 19 pass and 20 is rejected.
            if (value < count) return;
            bad.Add($"{what} index {value} with only {count} available");
        }
    }
}

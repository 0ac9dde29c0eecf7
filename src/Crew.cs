using System;
using System.Collections.Generic;
using FishNet.Connection;
using FishNet.Object;

namespace Fishwarden
{
    /// <summary>
    /// The players the host has issued a fishing license.
    ///
    /// A licensed player's traffic is not inspected by any rule. Licenses are
    /// keyed by SteamID - never by name - and are held in memory only.
    /// </summary>
    internal static class Crew
    {
        /// <summary>True when the player behind this connection holds a license.</summary>
        public static bool Contains(NetworkConnection conn)
        {
            // A null connection counts as licensed, matching Sender.IsTrusted.
            if (conn == null) return true;

            var owner = Sender.PlayerFor(conn);
            if (owner == null) return false;

            // A SteamID that cannot be read counts as unlicensed, so the player's traffic is still
            // inspected.
            try { return _trusted.Contains(owner.SteamID); }
            catch { return false; }
        }

        /// <summary>Grant by SteamID (console / node commands only).</summary>
        public static bool Add(ulong steamId) { return _trusted.Add(steamId); }

        /// <summary>Revoke by SteamID (console / node commands only).</summary>
        public static bool Remove(ulong steamId) { return _trusted.Remove(steamId); }

        /// <summary>
        /// Grant by PLAYER OBJECT.
        ///
        /// The identity comes from the player object itself, not from a number
        /// anyone has to copy by hand.
        /// </summary>
        public static string Grant(Player p)
        {
            if (p == null) return "Nobody by that name.";
            ulong id;
            try { id = p.SteamID; } catch { return "Could not read who that is."; }
            // HashSet.Add returns false for a duplicate. A repeat grant then returns early, before
            // the log and chat announcement.
            if (!_trusted.Add(id)) return p.SteamName + " already has a fishing license.";

            Plugin.Log.LogWarning($"[License] {p.SteamName} ({id}) issued a fishing license - " +
                                  "their traffic is no longer inspected by any rule.");
            // A chat failure is swallowed. The license is already in the set and stays granted.
            try { Chat.Ok(p.SteamName + " has been issued a fishing license. The warden will not look at them, whatever they get up to."); }
            catch { }
            return p.SteamName + " has a fishing license - nothing they do is inspected.";
        }

        /// <summary>Revoke by PLAYER OBJECT.</summary>
        public static string Revoke(Player p)
        {
            if (p == null) return "Nobody by that name.";
            ulong id;
            try { id = p.SteamID; } catch { return "Could not read who that is."; }
            if (!_trusted.Remove(id)) return p.SteamName + " did not have a license.";

            Plugin.Log.LogWarning($"[License] {p.SteamName} ({id})'s fishing license is revoked.");
            try { Chat.Info(p.SteamName + "'s fishing license has been revoked."); }
            catch { }
            return p.SteamName + "'s license is revoked - the warden is watching them again.";
        }

        /// <summary>Toggle, for a button.</summary>
        public static string Toggle(Player p)
        {
            if (p == null) return "Nobody by that name.";
            ulong id;
            try { id = p.SteamID; } catch { return "Could not read who that is."; }
            // Picks the action from current membership, so each press flips the state.
            return _trusted.Contains(id) ? Revoke(p) : Grant(p);
        }

        // ---------------------------------------------------------------- queries

        public static bool Has(ulong steamId) { return _trusted.Contains(steamId); }
        public static int Count { get { return _trusted.Count; } }
        /// <summary>
        /// Returns the live set itself, not a copy, so later grants and revokes show through it.
        /// </summary>
        public static IEnumerable<ulong> All { get { return _trusted; } }

        /// <summary>
        /// Memory only. Every license is gone once the game process ends.
        /// </summary>
        static readonly HashSet<ulong> _trusted = new HashSet<ulong>();
    }
}

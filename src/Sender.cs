using System;
using BepInEx.Configuration;
using FishNet;
using FishNet.Connection;
using FishNet.Managing;
using FishNet.Object;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// Who is behind the packet currently being inspected.
    ///
    /// If the connection belongs to the host - or to a player the host has
    /// granted a license to - the packet is skipped and the host's own
    /// tools are never flagged.
    ///
    /// This matters because the whole point of this mod is that the HOST runs
    /// it to police everyone ELSE in the lobby.
    /// </summary>
    internal static class Sender
    {
        /// <summary>The connection behind the packet being inspected right now.</summary>
        public static NetworkConnection Current { get; private set; }

        /// <summary>Record the sender for the packet about to be inspected. Capture patch only.</summary>
        public static void Capture(NetworkConnection conn) { Current = conn; }
        /// <summary>End-of-packet clear. Capture patch only.</summary>
        public static void Clear() { Current = null; }

        /// <summary>True when there is no sender we can evaluate, or the sender is trusted.</summary>
        public static bool IsTrusted(NetworkConnection conn)
        {
            // A null connection is logic invoked locally, with no remote sender to judge.
            if (conn == null) return true;       // local pseudo-RPC, logic invoked directly
            if (IsHost(conn)) return true;
            if (Crew.Contains(conn)) return true;
            return false;
        }

        /// <summary>The dedicated server / listen host that actually runs the world.</summary>
        public static bool IsHost(NetworkConnection conn)
        {
            // Null counts as the host here too, so calling IsHost directly gives the same answer
            // as IsTrusted.
            if (conn == null) return true;

            // There are two independent ways to recognise the host. Each has its own try, so if
            // the first throws, the second is still tried.
            try
            {
                var me = Player.LocalPlayer;
                if (me != null && me.Owner == conn) return true;
            }
            catch { }

            try
            {
                var cm = InstanceFinder.ClientManager;
                if (cm != null && cm.Connection == conn) return true;
            }
            catch { }

            return false;
        }

        public static string NameOf(NetworkConnection conn)
        {
            if (conn == null) return "(local)";
            var p = PlayerFor(conn);
            // Falls back to conn#ClientId when no player matches or the Steam name is empty.
            if (p != null && !string.IsNullOrEmpty(p.SteamName)) return p.SteamName;
            return "conn#" + conn.ClientId;
        }

        public static Player PlayerFor(NetworkConnection conn)
        {
            if (conn == null) return null;

            try
            {
                // Linear scan. The first player owned by this connection wins.
                var list = PlayerManager.Players;
                if (list == null) return null;
                foreach (var p in list)
                {
                    if (p != null && p.Owner == conn) return p;
                }
            }
            catch { }

            return null;
        }

        /// <summary>
        /// Stable key for per-sender tracking.
        ///
        /// Prefer SteamID - it survives reconnects, and ClientId is REUSED by
        /// FishNet the moment a peer leaves. Without this, an innocent player
        /// who inherits the ClientId of a flagged one inherits their strikes.
        /// </summary>
        public static ulong KeyOf(NetworkConnection conn)
        {
            var p = PlayerFor(conn);
            if (p != null)
            {
                // A SteamID of 0, or one that throws on read, counts as unknown and falls through
                // to the ClientId key.
                try { if (p.SteamID != 0) return p.SteamID; } catch { }
            }
            // Namespaced so a ClientId can never collide with a real SteamID.
            return conn == null ? 0UL : 1000000UL + (ulong)conn.ClientId;
        }
    }
}

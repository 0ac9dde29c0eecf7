using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Object;
using HarmonyLib;

namespace Fishwarden
{
    /// <summary>
    /// Startup check that every RPC the guard patches still exists in the
    /// game build that is running, and that each has its Guard prefix.
    /// </summary>
    internal static class TackleCheck
    {
        /// <summary>True only when no critical target failed.</summary>
        public static bool Passed { get; private set; }

        /// <summary>Targets whose reader, logic and prefix all resolved.</summary>
        public static int Resolved { get; private set; }

        /// <summary>Failed critical targets, for the log and the self-test.</summary>
        public static List<string> Failures { get; } = new List<string>();

        /// <summary>Non-critical problems. The guard stays armed; those rules pass through unguarded.</summary>
        public static List<string> Degraded { get; } = new List<string>();

        /// <summary>
        /// Resolve every target once, at startup.
        ///
        /// If a game update renames anything, we find out here and refuse to go
        /// live - not an hour into a lobby when somebody has already been
        /// kicked wrongly.
        ///
        /// Critical failure disables the ENTIRE guard. Never a blind spot.
        /// </summary>
        public static bool Run()
        {
            // Everything is reset, so a rerun reflects only the game build that is loaded now.
            Failures.Clear();
            Degraded.Clear();
            Resolved = 0;

            // Server and Player are looked up in the assembly that holds Player.
            var game = typeof(Player).Assembly;
            Type server = game.GetType("Server");
            Type player = game.GetType("Player");
            // Without Server or Player no target can resolve, so this fails immediately with one
            // clear failure.
            if (server == null) { Failures.Add("type 'Server' not found"); return Finish(); }
            if (player == null) { Failures.Add("type 'Player' not found"); return Finish(); }

            foreach (var target in Targets.All)
            {
                // Resolve throws when more than one method matches. That is recorded against the
                // target's own criticality, and the loop moves on to the next target.
                try
                {
                    target.Reader = Targets.Resolve(server, "RpcReader", target.Name);
                    target.Logic  = Targets.Resolve(server, "RpcLogic", target.Name);
                }
                catch (System.Reflection.AmbiguousMatchException ex)
                {
                    Record(target.Critical, target.Name + ": " + ex.Message);
                    continue;
                }
                if (target.Reader == null || target.Logic == null)
                {
                    // Names the half that is missing, or both halves.
                    string which = target.Reader == null && target.Logic == null
                        ? "reader and logic"
                        : target.Reader == null ? "reader" : "logic";
                    Record(target.Critical, target.Name + ": " + which + " not found");
                }
                else if (AccessTools.Method(typeof(Guard), target.Prefix) == null)
                {
                    Record(target.Critical, target.Name + ": Guard." + target.Prefix + " missing");
                }
                else
                {
                    // Counts only targets whose reader, logic and prefix all resolved.
                    Resolved++;
                }
            }

            // Capabilities: missing ones reduce cover but never disarm.
            if (Targets.Resolve(server, "RpcLogic", "UpdatePlayerPosRot") == null)
                Degraded.Add("UpdatePlayerPosRot not found - no speed or flight detection");
            if (Targets.Resolve(player, "RpcLogic", "RPCTeleport") == null)
                Degraded.Add("Player.RPCTeleport not found - Anchor unavailable");

            // Either a property or a field with the name is accepted.
            CheckMember(player, "SteamName");
            CheckMember(player, "SteamID");
            CheckMember(player, "Movement");

            return Finish();
        }

        /// <summary>
        /// Clears Passed even after a successful Run. It does not go through Finish, so the disarm
        /// banner is not printed.
        /// </summary>
        public static void ForceDisarm(string why) { Passed = false; Failures.Add(why); }

        public static string Summary()
        {
            if (!Passed) return $"DISARMED - {Failures.Count} critical target(s) missing";
            return Degraded.Count == 0
                ? $"{Resolved} guards armed"
                : $"{Resolved} guards armed, {Degraded.Count} reduced";
        }

        private static void Record(bool critical, string msg)
        {
            if (critical) Failures.Add(msg);
            else Degraded.Add(msg);
        }

        private static void CheckMember(Type t, string member)
        {
            if (AccessTools.Property(t, member) == null && AccessTools.Field(t, member) == null)
                Degraded.Add(t.Name + "." + member + " not found");
        }

        private static bool Finish()
        {
            // Passed depends only on Failures. Any amount of Degraded still leaves the guard
            // armed.
            Passed = Failures.Count == 0;
            if (Passed)
            {
                Plugin.Log.LogInfo($"[TackleCheck] {Resolved}/{Targets.All.Count} RPC guards resolved.");
                foreach (var note in Degraded) Plugin.Log.LogWarning("[TackleCheck] reduced cover: " + note);
                if (Degraded.Count > 0)
                    Plugin.Log.LogWarning($"[TackleCheck] armed, but {Degraded.Count} capability(s) unavailable - see above.");
            }
            else
            {
                Plugin.Log.LogError("================ FISHWARDEN DISARMED ================");
                Plugin.Log.LogError("The game has changed since this build. Fishwarden will NOT");
                Plugin.Log.LogError("inspect anything, because a guard that half-works is worse");
                Plugin.Log.LogError("than one that is honestly off. Missing:");
                foreach (var f in Failures) Plugin.Log.LogError("   - " + f);
                Plugin.Log.LogError("Update the mod against the current Assembly-CSharp.dll.");
                Plugin.Log.LogError("=====================================================");
            }
            return Passed;
        }
    }
}

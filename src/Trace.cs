using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using FishNet.Connection;
using HarmonyLib;
using UnityEngine;

namespace Fishwarden
{
    // Taps RPCs that no rule guards and logs which sender used which, at most once per
    // TraceInterval per sender and RPC, so their use shows up in the log.
    internal static class Trace
    {
        // RPCs with no rule that are always tapped.
        public static readonly string[] Untargeted =
        {
            "ClientSpokeToNpc", "GrillItemInLava", "InspectTool", "SelectInvSlot", "SendBoatInput",
            "SendFinishedTutorial", "SetIsAfk", "SetRadioFrequency", "UpdateDeadPlayerResurrectPercent",
            "UpdateRoulette",
        };

        // Physics and animation: fired constantly by the game itself, not cheats. Left out by
        // default because they would drown everything else in the log.
        public static readonly string[] Chatty =
        {
            "PlayImpactSound", "ServerRelayFrame", "SetSyncedSimulator", "UpdateBaitPosAndLineLength",
            "UpdateHeldToolPosRot", "UpdateItemPosRot", "UpdatePlayerCrouching", "UpdatePlayerPosRot",
            "UpdateRodPullBack",
        };

        public static int Attached => _attached;
        public static int DistinctSeen => _seen.Count;

        /// <summary>
        /// This also includes the names of RPCs that rules already guard. Distinct makes a name
        /// that appears in several lists get patched only once.
        /// </summary>
        private static IEnumerable<string> Everything() =>
            Targets.All.Select(t => t.Name).Concat(Untargeted).Concat(Chatty).Distinct();

        /// <summary>
        /// The set of names is fixed when this runs. Changing TraceEverything or TraceChatty later
        /// adds or removes no patches, while TraceUnguarded is checked on every call.
        /// </summary>
        public static void Install(Harmony h, Type server)
        {
            // Chatty ones are only wanted when someone explicitly turns them on; everything
            // else untargeted is always shown.
            var names = Plugin.TraceEverything.Value
                ? Everything()
                : Untargeted.Concat(Plugin.TraceChatty.Value ? Chatty : Enumerable.Empty<string>());

            var pre = new HarmonyMethod(AccessTools.Method(typeof(Trace), nameof(Tap)));
            foreach (var name in names)
            {
                try
                {
                    // Names that do not resolve are skipped quietly. A patch that throws is logged
                    // and skipped, and the rest are still tapped.
                    var method = Targets.Resolve(server, "RpcReader", name);
                    if (method == null) { continue; }
                    h.Patch(method, prefix: pre);
                    _attached++;
                }
                catch (Exception e) { Plugin.Log.LogWarning($"[Trace] could not tap {name}: {e.Message}"); }
            }
            Plugin.Log.LogInfo($"[Trace] tapped {_attached} unguarded RPCs " +
                               (Plugin.TraceUnguarded.Value ? "(logging is ON)" : "(logging is off - /trace on)"));
        }

        /// <summary>
        /// Harmony fills __originalMethod with the patched method and __2 with its argument at
        /// index 2. A void prefix never stops the original, so the call always goes ahead and is
        /// only logged.
        /// </summary>
        public static void Tap(MethodBase __originalMethod, NetworkConnection __2)
        {
            if (!Plugin.TraceUnguarded.Value) { return; }
            if (!Plugin.IsHosting) { return; }   // host-side only; a client has nothing to report
            if (Sender.IsTrusted(__2)) { return; }   // ignore the host itself
            // Any failure while logging is swallowed, so tracing can never break the RPC it taps.
            try
            {
                var rpc = Short(__originalMethod.Name);
                var who = Sender.NameOf(__2);
                var key = who + ":" + rpc;

                // No rate limit in this mode, but the per-key count is still kept for Summary.
                if (Plugin.TraceEverything.Value)
                {
                    // Every call logged, one line each.
                    Plugin.Log.LogInfo($"[Traffic] {who} -> {rpc}");
                    _seen.TryGetValue(key, out var n); _seen[key] = n + 1;
                    return;
                }

                // The count rises even when the line is held back, so "x" includes the calls that
                // were not logged.
                _seen.TryGetValue(key, out var c); _seen[key] = c + 1;
                var now = Time.realtimeSinceStartup;
                // The first call for a key always logs, since it has no entry yet.
                if (_lastLogged.TryGetValue(key, out var last) && now - last < Plugin.TraceInterval.Value) { return; }
                _lastLogged[key] = now;
                Plugin.Log.LogInfo($"[Trace] {who} -> {rpc}  (x{c + 1} so far, no rule for this one)");
            }
            catch { }
        }

        // The part of a generated reader name after "___", or the whole name if there is none.
        private static string Short(string generated)
        {
            // Example: "A___B___C" gives "B". "___X" splits to one part, so the whole name is
            // returned.
            var parts = generated.Split(new[] { "___" }, StringSplitOptions.RemoveEmptyEntries);
            return parts.Length < 2 ? generated : parts[1];
        }

        public static string Summary()
        {
            if (_seen.Count == 0) { return "Trace: nothing seen on unguarded RPCs."; }
            var lines = new List<string> { "Unguarded RPCs used this session:" };
            // Only the 15 busiest sender:RPC pairs are listed.
            foreach (var kv in _seen.OrderByDescending(k => k.Value).Take(15))
                lines.Add($"   {kv.Key}   x{kv.Value}");
            return string.Join("\n", lines);
        }

        /// <summary>
        /// Patches and the Attached count stay in place. Only the counts and log timers start over.
        /// </summary>
        public static void Reset() { _seen.Clear(); _lastLogged.Clear(); }

        private static int _attached;
        private static readonly Dictionary<string, int> _seen = new Dictionary<string, int>();
        private static readonly Dictionary<string, float> _lastLogged = new Dictionary<string, float>();
    }
}

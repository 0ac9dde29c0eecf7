using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace Fishwarden
{
    // Rate-limits the log so a repeat attacker can't flood it. Blocking is unaffected; the first
    // offence in each burst is always logged, then at most one line every ReportInterval, with a
    // count of what was suppressed.
    internal static class Throttle
    {
        /// <summary>
        /// One burst per peer and rule. It lives until Reset, so a long gap simply lets the next
        /// offence report at once.
        /// </summary>
        private sealed class Burst { public int Suppressed; public float First; public float Last; public float LastReported; public string Who, Rule, Detail; }
        private static readonly Dictionary<string, Burst> _bursts = new Dictionary<string, Burst>();

        public static bool ShouldReport(ulong key, string who, Verdict v)
        {
            // A verdict with no rule is grouped under "?".
            var id = key + ":" + (v.Rule ?? "?"); var now = Time.realtimeSinceStartup;
            if (!_bursts.TryGetValue(id, out var b))
            {
                // The first offence is reported, and the reporting interval starts from it.
                _bursts[id] = new Burst { First = now, LastReported = now, Who = who, Rule = v.Rule, Detail = v.Detail };
                return true;
            }
            b.Last = now; b.Who = who; b.Detail = v.Detail;
            // Example, 10 s interval: offences at 0, 2, 5, 8 and 11 s. The one at 0 is logged; 2,
            // 5 and 8 are counted. At 11 this returns true and first logs "3 more ... suppressed".
            if (now - b.LastReported >= Plugin.ReportInterval.Value)
            {
                b.LastReported = now;
                // Only the suppressed count is logged here. The caller logs the current offence
                // when this returns true.
                if (b.Suppressed > 0) { Plugin.Log.LogWarning($"[Fishwarden] {who}: {b.Suppressed} more of '{v.Rule}' suppressed in the last {Plugin.ReportInterval.Value:0}s (all blocked)"); b.Suppressed = 0; }
                return true;
            }
            b.Suppressed++;
            return false;
        }

        // Read-only: how many repeats of this rule from this peer went unlogged.
        public static int SuppressedFor(ulong key, string rule) =>
            _bursts.TryGetValue(key + ":" + rule, out var b) ? b.Suppressed : 0;

        public static int TotalSuppressed => _bursts.Values.Sum(b => b.Suppressed);
        public static void Reset() => _bursts.Clear();
    }
}

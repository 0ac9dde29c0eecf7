using System;
using System.Collections.Generic;
using System.Linq;
using FishNet.Connection;
using FishNet.Object;
using UnityEngine;
using BepInEx;
using BepInEx.Configuration;

namespace Fishwarden
{
    /// <summary>
    /// Proves, on the host's machine, that the guard is actually awake.
    ///
    /// If a game update makes a target go missing, the mistake nobody notices
    /// has always been this: rules silently stop firing, the log says nothing,
    /// and the host believes they are protected when they are not.
    ///
    /// It checks every rule attached, every policy behaves as documented, the
    /// damage ceiling has a sane relationship to player health, and the
    /// detection helpers the rules rely on still resolve. It reports plainly -
    /// and in particular it says when the shop stands could not be read,
    /// because that is the one check which legitimately cannot pass before an
    /// island has loaded.
    /// </summary>
    internal static class SelfTest
    {
        /// <summary>
        /// Shared across runs. Run clears it before checking, so the counts only ever cover one
        /// run.
        /// </summary>
        private static readonly List<Result> _results = new List<Result>();
        private sealed class Result { public string Name; public bool Pass; public string Detail; }

        private static void Check(string name, bool pass, string detail = null)
        {
            _results.Add(new Result { Name = name, Pass = pass, Detail = detail });
        }

        /// <summary>Runs every check and returns human-readable lines.</summary>
        public static List<string> Run()
        {
            // Without this clear, a second run would add its results to the previous run's and
            // double the totals.
            _results.Clear();

            Attachment();
            PolicyMatrix();
            DamageCeiling();
            ThrottleBehaviour();
            WarmupScope();
            AdminExempt();
            HazingCoverage();
            CatalogueState();
            RuleWiring();
            ResponseMatrix();
            SanityValues();
            AttackTiers();

            // Every check counts towards the totals, but only failures get their own line. A clean
            // run prints just the header and one closing line.
            int pass = _results.Count(r => r.Pass);
            int fail = _results.Count - pass;

            var lines = new List<string> { $"Self-test: {pass} passed, {fail} failed" };
            foreach (var r in _results.Where(r => !r.Pass))
                lines.Add("  FAIL  " + r.Name + "  -  " + r.Detail);
            if (fail == 0) lines.Add("  everything the guard depends on is behaving.");
            else lines.Add("  do NOT trust this lobby until the failures above are fixed.");

            foreach (var l in lines) Plugin.Log.LogInfo("[SelfTest] " + l);
            return lines;
        }

        // ---------------------------------------------------------------- checks

        private static void Attachment()
        {
            // The two checks below measure different things. NotArmed counts rules that resolved
            // but failed to attach. The count check tolerates up to two targets short overall:
            // with the 37 entries in Targets.All, 35 attached passes and 34 fails.
            Check("guard armed", TackleCheck.Passed, "TackleCheck did not pass");
            Check("all rules attached", Plugin.NotArmed == 0,
                $"{Plugin.NotArmed} rule(s) resolved but failed to attach");
            Check("rule count sane", Plugin.Armed >= Targets.All.Count - 2,
                $"only {Plugin.Armed} of {Targets.All.Count} attached");
        }

        /// <summary>
        /// One loop covers the Contextual case for every Level, so a newly added Level is checked
        /// without editing this method. The checks after it pin down what each named level promises
        /// at Certain and Strong.
        /// </summary>
        private static void PolicyMatrix()
        {
            // Hunches never act - at any Level.
            foreach (Level lv in Enum.GetValues(typeof(Level)))
                Check($"hunches inert at {Policy.Name(lv)}", Policy.Table(lv, Confidence.Contextual) == Action.Log,
                    "a contextual finding would be acted on");

            Check("Watch acts on nothing", Policy.Table(Level.Watch, Confidence.Certain) == Action.Log,
                "Watch would act on a proven finding");
            Check("Block stops proven", Policy.Table(Level.Block, Confidence.Certain) == Action.Block,
                "Block does not stop a proven finding");
            Check("Block removes nobody", Policy.Table(Level.Block, Confidence.Certain) != Action.Remove,
                "Block would remove somebody");
            Check("Strict stops suspicion", Policy.Table(Level.Strict, Confidence.Strong) != Action.Log,
                "Strict ignores a strong finding");
            Check("Lockdown removes on suspicion", Policy.Table(Level.Lockdown, Confidence.Strong) == Action.Remove,
                "Lockdown does not remove on a strong finding");
        }

        private static void DamageCeiling()
        {
            // The detail text gives player health as 100, so the floor has to stay strictly below
            // it.
            Check("damage floor below player health", Plugin.MinimumDamageCeiling.Value < 100,
                $"floor is {Plugin.MinimumDamageCeiling.Value}, players have 100 - " +
                "anything up to the floor would one-shot and pass");
            // Strictly above 800 leaves headroom over the roughly 750 quoted for an upgraded
            // sniper.
            Check("absolute cap above real weapons", Plugin.MaxPlausibleDamage.Value > 800,
                $"cap is {Plugin.MaxPlausibleDamage.Value}; an upgraded sniper reaches ~750 and would be flagged");
            // Both ends are inclusive: 1.0 and 4.0 pass, 0.99 and 4.01 fail.
            Check("tolerance sane", Plugin.DamageTolerance.Value >= 1f && Plugin.DamageTolerance.Value <= 4f,
                $"tolerance {Plugin.DamageTolerance.Value} is outside a sensible range");
        }

        private static void ThrottleBehaviour()
        {
            // Reset before and after, so throttle state for the synthetic sender neither skews
            // this check nor stays behind for real senders.
            Throttle.Reset();
            var v = Verdict.Certain("selftest", "synthetic");
            int reported = 0;
            for (int i = 0; i < 500; i++)
                if (Throttle.ShouldReport(999999ul, "self-test", v)) reported++;

            // Out of 500 identical findings, 1 to 3 may be reported. More than 400 must be counted
            // as suppressed; with 3 reported, 497 would be.
            Check("burst is throttled", reported <= 3,
                $"{reported} of 500 identical findings would have been reported and announced");
            Check("first is always reported", reported >= 1,
                "a burst would be entirely silent");
            Check("suppressed repeats counted", Throttle.TotalSuppressed > 400,
                $"only {Throttle.TotalSuppressed} counted as suppressed");
            Throttle.Reset();
        }

        private static void WarmupScope()
        {
            Check("warm-up does not shield proof", !Safety.Holds(true, Confidence.Certain),
                "a proven finding would only be logged during warm-up");
        }

        private static void HazingCoverage()
        {
            var missing = new List<string>();
            // Every rule name that Summary knows about needs a key in Hazing.Reactions. The detail
            // lists each one that lacks it.
            foreach (var r in Summary.KnownRules())
                if (!Hazing.Reactions.ContainsKey(r)) missing.Add(r);

            Check("every rule has a taunt", missing.Count == 0,
                "no hazing line for: " + string.Join(", ", missing));
        }

        private static void AdminExempt()
        {
            // Passes when there is no local player or owner yet, for example in the main menu. It
            // fails only when a connection exists and IsHost rejects it.
            var me = Player.LocalPlayer;
            var myConn = me != null ? me.Owner : null;

            // The host's own connection must never be treated as a cheater.
            Check("host is exempt", myConn == null || Sender.IsHost(myConn),
                "the host's own connection is not recognised - they would be flagged for their own tools");

            // A null connection has to count as trusted, because Sender.IsTrusted relies on it for
            // logic invoked without a sender.
            Check("null sender is trusted", Sender.IsTrusted(null),
                "a packet with no connection would be inspected");
        }

        private static void CatalogueState()
        {
            // This is allowed to be false in the main menu - it cannot be read
            // until an island is loaded.
            Check("shop catalogue readable", Catalogue.Usable,
                "shop stands could not be read, so 'not-for-sale' cannot fire. " +
                "Fine before an island loads; a problem once you are in a lobby.");
        }

        /// <summary>
        /// A rule whose logic method did not resolve against the game never
        /// fires, and nothing else would say so.
        /// </summary>
        private static void RuleWiring()
        {
            // Logic stays null when TackleCheck could not resolve it, so the rule never fires.
            var unresolved = Targets.All.Where(t => t.Logic == null).Select(t => t.Name).ToList();
            Check("every rule has a target", unresolved.Count == 0,
                "no method found for: " + string.Join(", ", unresolved));

            // A disabled rule is deliberate, but it should be visible - not
            // something discovered weeks later as "that check never fired".
            int off = Rules.DisabledCount;
            // Lists each disabled rule by name, so a deliberate switch-off still shows up in the
            // report.
            Check("no rules switched off", off == 0,
                $"{off} rule(s) disabled: {string.Join(", ", Rules.Disabled)} - intentional?");
        }

        /// <summary>
        /// Floods the throttle with identical synthetic findings and reports how
        /// many would have reached the disk and the chat.
        /// </summary>
        public static List<string> Stress(int count)
        {
            // Clamped to 100..200000. A request of 50 runs 100, and 1,000,000 runs 200,000.
            count = Math.Max(100, Math.Min(count, 200000));
            Throttle.Reset();
            var v = Verdict.Certain("stress-test", "synthetic flood");
            var watch = System.Diagnostics.Stopwatch.StartNew();
            int reported = 0;
            for (int i = 0; i < count; i++)
                if (Throttle.ShouldReport(4242ul, "stress-test", v)) reported++;
            watch.Stop();

            // At least 1 ms, so the rate never divides by zero. Example: 200,000 findings in 250
            // ms gives 800,000/sec.
            long ms = Math.Max(1L, watch.ElapsedMilliseconds);
            long perSecond = (long)(count / (ms / 1000d));

            var lines = new List<string>
            {
                $"Flooded {count:N0} findings in {ms} ms  ({perSecond:N0}/sec)",
                $"  reported {reported}, suppressed {count - reported}",
                $"  before the throttle this was {count:N0} disk writes and {count:N0} chat broadcasts"
            };
            // The threshold is 2% of the flood. At 200,000 findings, more than 4,000 reported
            // raises the warning.
            if (reported > count / 50)
                lines.Add("  WARNING: too many got through the throttle - lower SecondsBetweenRepeatReports");
            else
                lines.Add("  reporting held up. The crash from 24 Aug would not repeat.");
            Throttle.Reset();

            foreach (var l in lines) Plugin.Log.LogInfo("[Stress] " + l);
            return lines;
        }

        /// <summary>
        /// Every catalogue rule must answer "what do I DO about this?".
        /// Movement detections are OBSERVATIONS - a position is a measurement,
        /// so hazing someone on the strength of one teaches them nothing except
        /// that the server is hostile.
        /// </summary>
        private static void ResponseMatrix()
        {
            // Family.Other means unclassified, and such a rule gets no response at all.
            var none = Rules.Catalogue.Where(r => Response.FamilyOf(r) == Response.Family.Other).ToList();
            Check("every rule has a family", none.Count == 0,
                none.Count + " unclassified, so they fall through to no response: " +
                string.Join(", ", none.Take(6)));

            var movement = Rules.Catalogue
                .Where(r => Response.FamilyOf(r) == Response.Family.Movement && Response.Trolls(r))
                .ToList();
            Check("measured rules do not answer back", movement.Count == 0,
                "these would haze somebody on a measurement: " + string.Join(", ", movement));

            // Attacks are never hazed - the target is probably already gone.
            var attacks = Rules.Catalogue
                .Where(r => Response.FamilyOf(r) == Response.Family.Attack && Response.Trolls(r))
                .ToList();
            Check("attacks are not hazed", attacks.Count == 0,
                "these would haze somebody already removed: " + string.Join(", ", attacks));

            // Economy rules must be refused - money does not undo itself.
            var economy = Rules.Catalogue.Where(r => Response.FamilyOf(r) == Response.Family.Economy).ToList();
            // All() over an empty list is true, so having no economy rules passes.
            Check("economy is refused", economy.All(Response.Blocks),
                "an economy rule is set to record only - money does not undo itself");
        }

        /// <summary>
        /// Coordinates that are not finite, or absurdly large, are not places;
        /// real positions from the map and the world origin are.
        /// </summary>
        private static void SanityValues()
        {
            // Body.Sane must reject non-finite values and 1e38, and must accept a real map
            // position and the origin. Refusing the origin would break spawning.
            Check("infinity is not a place",
                !Body.Sane(new Vector3(float.PositiveInfinity, 0, 0)), "an infinite coordinate would be accepted");
            Check("NaN is not a place",
                !Body.Sane(new Vector3(float.NaN, 0, 0)), "a NaN coordinate would be accepted");
            Check("1e38 is not a place",
                !Body.Sane(new Vector3(1.0e38f, 0, 0)), "the coordinate that crashed the lobby would be accepted");
            Check("the map is a place",
                Body.Sane(new Vector3(-191.7f, -0.6f, 594.8f)), "a real position from the log would be refused");
            Check("the origin is a place",
                Body.Sane(Vector3.zero), "the world origin would be refused, which would break spawning");
        }

        /// <summary>
        /// Every crash rule must be catalogued, must classify as an attack,
        /// and must be refused rather than only recorded.
        /// </summary>
        private static void AttackTiers()
        {
            // The six names are checked together against three rules: each is catalogued, each is
            // in the Attack family, and each is blocked.
            var crash = new[] { "teleport-crash", "bad-numbers", "lobby-crash", "clone-spawn" };
            var packet = new[] { "crash-packet", "packet-flood" };

            Check("crash rules are catalogued", crash.Concat(packet).All(r => Rules.Catalogue.Contains(r)),
                "a crash rule is missing from the catalogue, so it cannot be switched off");
            Check("crash rules are all attacks", crash.Concat(packet).All(r => Response.FamilyOf(r) == Response.Family.Attack),
                "a crash rule is not classified as an attack");
            Check("crash rules are refused", crash.Concat(packet).All(r => Response.Blocks(r)),
                "a crash rule is set to record only - the lobby would go down");
        }
    }
}

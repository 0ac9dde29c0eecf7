/*
 * Exercises the movement, aim and firing guards on the host, and the Anchor and Fish Finder on the
 * guest side. Test players are moved and made to fire through timed Run commands, and the returned
 * log text is matched. xUnit builds a new instance for each test: the constructor records the
 * colliders already in the scene, and Joined records every player the test adds. Dispose uses
 * those records to remove the walls and players the test added, and sets the breaker back after
 * Setup switched it off. Finding and AnyFinding turn a tag and a name into a pattern for one log
 * line, while Pace and Shot build the command sequences that the guards judge.
 */
using Fishwarden.Host;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Fishwarden.Tests
{
    /// <summary>Issue 11: movement (B10), aim (B6), firing (B7) on the host; Anchor (E1) and Fish Finder (E2) as a guest.</summary>
    public class MovementTests : LobbyTest, IDisposable
    {
        /// <summary>
        /// Includes inactive objects, so Dispose can tell walls made by the wall command from the
        /// scene's own colliders.
        /// </summary>
        readonly HashSet<BoxCollider> _walls = new HashSet<BoxCollider>(UnityEngine.Object.FindObjectsByType<BoxCollider>(FindObjectsInactive.Include));
        readonly List<string> _joined = new List<string>();

        public MovementTests(Lobby lobby) : base(lobby) { }

        // Block level, and no breaker: other tests' players left over the water must not stand the guard down mid-test.
        protected override IEnumerable<string> Setup => new[] { "say /level block", "config Safety/BreakerPlayers 0" };

        public void Dispose()
        {
            // Sets the breaker back to 3 players after Setup switched it off for this test.
            Run("config Safety/BreakerPlayers 3");
            // Only players still in the lobby are asked to leave.
            foreach (var n in _joined.Where(n => P(n) != null)) Run("leave " + n);
            // Destroys every collider missing from the snapshot, which means the walls this test
            // built.
            foreach (var w in UnityEngine.Object.FindObjectsByType<BoxCollider>(FindObjectsInactive.Include).Where(w => !_walls.Contains(w)))
                UnityEngine.Object.Destroy(w.gameObject);
        }

        /// <summary>
        /// Records the player so Dispose removes it.
        /// </summary>
        string Joined(string name) { var n = Join(name); _joined.Add(n); return n; }

        /// <summary>The logbook line "[TAG]  NAME  ..." of a finding.</summary>
        static Regex Finding(string tag, string who) => new Regex($@"\[{Regex.Escape(tag)}\]  {Regex.Escape(who)}  ");
        /// <summary>
        /// Matches any level with a tag of lowercase letters and hyphens, for one player.
        /// </summary>
        static Regex AnyFinding(string who) => new Regex($@"\[(CERTAIN|STRONG|maybe) [a-z-]+\]  {Regex.Escape(who)}  ");


        /// <summary>Stands at z 6, then steps across z 10 to z 14 and back, <paramref name="n"/> times.</summary>
        static string[] Pace(string who, int x, int n) => new[] { $"move {who} {x},1,6", "wait 0.3" }
            .Concat(Enumerable.Range(1, n).SelectMany(i => new[] { $"move {who} {x},1,{(i % 2 == 1 ? 14 : 6)}", "wait 0.3" })).ToArray();

        // ---------------------------------------------------------------- B10

        [Fact]
        public void B10_speed_a_run_of_fast_samples_over_the_sprint_ceiling()
        {
            string a = Joined("Spe");
            var o = Run(Enumerable.Range(-25, 51).Select(x => $"move {a} {x},1,3").ToArray());   // 1 m a frame: 30 u/s
            Assert.Matches(Finding("STRONG speed", a), o);
            // 9 x 1.6 = 14.4, which the message shows as 14.
            Assert.Contains("ceiling 14 incl. slack", o);      // PlayerMovement's sprint 9 x SlackLine 1.6
        }

        [Fact]
        public void B10_speed_samples_further_apart_than_a_second_are_not_judged()
        {
            string a = Joined("Gap");
            try
            {
                // At 1.2 s every sample arrives more than a second after the last one; finally
                // puts 0.2 back.
                Run("config Movement/SampleInterval 1.2");
                // Back and forth 30 m, one relay a sample: 30 m / 1.2 s is over the ceiling.
                var dash = Enumerable.Range(0, 10).SelectMany(i => new[] { $"move {a} {(i % 2 == 0 ? -15 : 15)},1,0", "wait 1.2" }).ToArray();
                // Each leg is 30 m in 1.2 s, 25 u/s and over 14.4, yet no speed finding comes,
                // because the samples are too far apart to judge.
                Assert.DoesNotMatch(Finding("STRONG speed", a), Run(dash));
            }
            finally { Run("config Movement/SampleInterval 0.2"); }
        }

        [Fact]
        public void B10_noclip_through_a_wall_thicker_than_the_minimum_puts_them_back()
        {
            string a = Joined("Nox"), b = Joined("Pan");
            // Both are centred on z 10, across the path Pace walks between z 6 and z 14.
            Run("wall 10,2,10 8,4,2", "wall 20,2,10 8,4,0.3");   // a 2 m wall and a 0.3 m panel (NoclipMinThickness 0.6)
            // Four crossings of the panel raise nothing, because it is thinner than the minimum.
            Assert.DoesNotMatch(AnyFinding(b), Run(Pace(b, 20, 4)));
            // Three crossings of the 2 m wall: to z 14, back to z 6, and to z 14 again.
            var o = Run(Pace(a, 10, 3));
            Assert.Matches(Finding("CERTAIN noclip", a), o);
            Assert.Contains("moved through solid geometry 3 times", o);
            // Pace ended at z 14, so being at z 6 shows the last crossing was undone.
            Assert.Equal(new Vector3(10, 1, 6), P(a).transform.position);   // the side she came from
            // Being put back is no crossing: after the cooldown, two more are not yet a finding.
            Assert.DoesNotMatch(Finding("CERTAIN noclip", a), Run(new[] { "wait 16" }.Concat(Pace(a, 10, 2)).ToArray()));
        }

        [Fact]
        public void B10_flying_and_flight_put_back_on_the_last_ground()
        {
            string a = Joined("Fly"), b = Joined("Hov");
            // Both stand on the ground first, which gives the guard a last ground position to
            // return them to.
            Run($"move {a} 6,1,-6", $"move {b} 8,1,-6", "wait 0.3");
            // One step 20 m straight up.
            var o = Run($"move {a} 6,21,-6", "wait 0.3");
            Assert.Matches(Finding("CERTAIN flying", a), o);                 // twice MaxJumpHeight
            Assert.Equal(new Vector3(6, 1, -6), P(a).transform.position);

            // b hangs at 100,5,100 for 3 s and is then returned to 8,1,-6, its last ground, not to
            // a spot under where it hung.
            o = Run($"move {b} 100,5,100", "wait 3");                         // under MaxJumpHeight, over FlightSeconds
            Assert.Matches(Finding("STRONG flight", b), o);
            // The logged airborne time is between 2.0 and 2.9 s.
            Assert.Matches(@"airborne 2\.\ds with no boat", o);
            Assert.Equal(new Vector3(8, 1, -6), P(b).transform.position);
        }

        [Fact]
        public void B10_walking_on_water_is_reported_and_at_watch_nobody_is_put_down()
        {
            string a = Joined("Wat");
            try
            {
                // At watch the walker is reported after six seconds on the water at height 0.6.
                var o = Run("say /level watch", $"move {a} 100,0.6,100", "wait 6");
                Assert.Matches(Finding("CERTAIN walking-on-water", a), o);
                Assert.Contains("height steady within 0.00m", o);
                // No one is moved at watch: the walker is still exactly where it was placed.
                Assert.Equal(new Vector3(100, 0.6f, 100), P(a).transform.position);
            }
            finally { Run("say /level block"); }
        }

        [Fact]
        public void B10_persistent_flight_after_the_corrections_before_proof()
        {
            string a = Joined("Per");
            // Six 20 m lifts, 0.4 s apart; each one is corrected, and the sixth correction turns
            // into the persistent-flight finding.
            Run($"move {a} 12,1,-6", "wait 0.3");
            var o = Run(Enumerable.Range(0, 6).SelectMany(_ => new[] { $"move {a} 12,20,-6", "wait 0.4" }).ToArray());
            Assert.Contains("back on the ground (correction #6)", o);
            Assert.Matches(Finding("CERTAIN persistent-flight", a), o);
            Assert.Contains("put back on the ground 6 times and still flying", o);

            // At Watch the corrections on the water follow two for flight: the fourth is one of them.
            string w = Joined("Pwa");
            try { Assert.Matches(Finding("CERTAIN persistent-flight", w), Run("say /level watch", "config Movement/CorrectionsBeforeProof 4", $"move {w} 100,0.6,100", "wait 8")); }
            finally { Run("say /level block", "config Movement/CorrectionsBeforeProof 6"); }
        }

        [Fact]
        public void B10_a_swimmer_a_ramp_and_a_short_hop_stay_clean()
        {
            string swim = Joined("Swi"), ramp = Joined("Ram"), hop = Joined("Hop");
            // Below the waterline for 5 s, off the island's east shore.
            var o = Run(new[] { $"move {swim} 32,0,-12", "wait 0.3" }
                .Concat(Enumerable.Range(0, 16).SelectMany(i => new[] { $"move {swim} {34 + 2 * i},-0.3,-12", "wait 0.25" })).ToArray());
            // Steps 2 m long and 1 m high to a deck 11 m above the water (higher than MaxJumpHeight).
            for (int k = 0; k < 10; k++) o += Run($"wall {-29 + 2 * k},{((2 + k) / 2f).ToString(CultureInfo.InvariantCulture)},-20 2,{2 + k},4");
            for (int k = 0; k < 10; k++) o += Run($"move {ramp} {-29 + 2 * k},{2 + k},-20", "wait 0.3");
            o += Run("wait 3");
            // Three metres up for half a second.
            o += Run($"move {hop} 14,1,-12", "wait 0.3", $"move {hop} 14,4,-12", "wait 0.5", $"move {hop} 14,1,-12", "wait 3");
            foreach (var who in new[] { swim, ramp, hop }) Assert.DoesNotMatch(AnyFinding(who), o);
            // The ramp player was not returned anywhere: it is still on the 11 m top step.
            Assert.Equal(11f, P(ramp).transform.position.y);
        }

        // ---------------------------------------------------------------- B6 and B7

        static string Shot(string who, int id, string from) => $"send {who} AddProjectile {who} {who}.held {id} 1 {from} 0,0,1";

        [Fact]
        public void B6_hits_through_a_wall_and_perfect_accuracy()
        {
            string a = Joined("Wal"), b = Joined("Ace");
            // Each player's creature sits 15 m ahead along z and under the water, with 1000
            // health.
            string fa = World.Creature("Fish" + a, new Vector3(60, -2, 60), 1000).name, fb = World.Creature("Fish" + b, new Vector3(90, -2, 60), 1000).name;
            Run($"send {a} TakeItemFromNpc {a} 2", $"send {b} TakeItemFromNpc {b} 2", $"move {a} 60,0,45", $"move {b} 90,0,45");
            // The first shot and hit come before the wall exists; the wall then rises at z 52,
            // between the muzzle at z 45 and the creature at z 60.
            var o = Run(Shot(a, 1, "60,1.6,45"), $"send {a} HitCreature {fa} {a} 25 60,-2,60 0,0,0", "wait 0.3", "wall 60,0,52 4,6,1");
            for (int i = 2; i <= 5; i++) o += Run(Shot(a, i, "60,1.6,45"), $"send {a} HitCreature {fa} {a} 25 60,-2,60 0,0,0", "wait 0.3");
            Assert.Matches(Finding("STRONG shot-through-wall", a), o);
            // All four shots made after the wall went up are counted.
            Assert.Contains("4 hits landed with solid geometry in the way", o);     // the clear first shot is not among them
            try
            {
                // Accuracy is judged over 6 shots; all six connect, so the rate is 100%; finally
                // puts 60 back.
                o = Run("config Aim/AccuracySampleSize 6");
                for (int i = 1; i <= 6; i++) o += Run(Shot(b, i, "90,1.6,45"), $"send {b} HitCreature {fb} {b} 25 90,-2,60 0,0,0", "wait 0.3");
                Assert.Matches(Finding("maybe perfect-accuracy", b), o);
                Assert.Contains("100% of 6 shots connected", o);
            }
            finally { Run("config Aim/AccuracySampleSize 60"); }
        }

        [Fact]
        public void B7_no_reload_and_auto_fire()
        {
            string a = Joined("Mag"), b = Joined("Aut");
            Run($"send {a} TakeItemFromNpc {a} 2", $"send {b} TakeItemFromNpc {b} 2");
            // The Pistol holds 8, x MagazineTolerance 1.5 = 12; shots 0.3 s apart are slower than its 0.25 s cycle.
            var o = Run(Enumerable.Range(1, 12).SelectMany(i => new[] { Shot(a, i, "4,2.6,0"), "wait 0.3" }).ToArray());
            // Twelve shots reach the 12 the tolerance allows, so there is no finding yet, and the
            // reload starts the count again.
            o += Run($"send {a} ReloadWeapon {a}.held");
            // Thirteen shots after the reload, ids 13 to 25, go past 12 and give the single
            // no-reload finding.
            o += Run(Enumerable.Range(13, 13).SelectMany(i => new[] { Shot(a, i, "4,2.6,0"), "wait 0.3" }).ToArray());
            Assert.Matches(Finding("CERTAIN no-reload", a), o);
            Assert.Contains("fired 13 shots without reloading - the magazine holds 8", o);   // counted from the reload
            Assert.Single(Regex.Matches(o, "no-reload\\]"));

            // Seven shots with no wait between them are one frame apart, six gaps of 33 ms.
            o = Run(Enumerable.Range(1, 7).Select(i => Shot(b, i, "6,2.6,0")).ToArray());   // one frame apart
            Assert.Matches(Finding("CERTAIN auto-fire", b), o);
            Assert.Contains("6 shots faster than the weapon can cycle (33ms apart, needs 150ms)", o);
        }

        // ---------------------------------------------------------------- E1 and E2 (guest)

        [Fact]
        public void E1_anchor_reports_or_refuses_a_teleport_and_always_drops_one_to_nowhere()
        {
            string a = Joined("Anc");
            // On the guest side the RPCs move the host's own transform, which finally puts back at
            // home.
            var me = P("Host").transform;
            var home = me.position;
            try
            {
                Run("guest", "wait 9");                                           // past any island grace
                // With Anchor off, the teleport is reported and allowed, and the host ends at x
                // 300.
                var o = Run($"send {a} RPCTeleport 300,5,300 0");
                Assert.Contains("[Anchor] something moved you", o);
                Assert.Contains("(Anchor is off - allowed)", o);
                Assert.Equal(300f, me.position.x);

                // With Anchor on, the same kind of teleport is refused, and the host stays at x
                // 300.
                o = Run("config JoinSide/Anchor true", "wait 1.1", $"send {a} RPCTeleport 600,5,600 0");
                Assert.Contains("[Anchor] refused: something moved you", o);
                Assert.Contains("refused a teleport -", o);                       // the chat notice
                Assert.Equal(300f, me.position.x);

                // With Anchor off again, NaN coordinates are still refused.
                o = Run("config JoinSide/Anchor false", "wait 1.1", $"send {a} RPCTeleport NaN,5,600 0");
                Assert.Contains("coordinates that are not a place", o);
                Assert.Equal(300f, me.position.x);
            }
            finally { Run("config JoinSide/Anchor false", "host"); me.position = home; }
        }

        [Fact]
        public void E1_an_island_change_grants_the_grace_then_anchor_refuses_again()
        {
            string a = Joined("Isl");
            var me = P("Host").transform;
            var home = me.position;
            try
            {
                // Anchor is on from the start, and the 9 s wait passes any grace still running.
                Run("config JoinSide/Anchor true", "guest", "wait 9");
                // island 1 moves the host to x 500 and starts the island grace.
                Run("island 1");
                Assert.Equal(500f, me.position.x);                                // the travel itself stands
                // Even inside the grace, x 5000000 is not a place, and it is refused.
                Assert.Contains("coordinates that are not a place", Run("wait 1", $"send {a} RPCTeleport 5000000,5,0 0"));
                Assert.Equal(500f, me.position.x);                                // no grace for a place that is not one
                // A real place inside the grace is allowed.
                Run($"send {a} RPCTeleport 700,5,700 0");
                Assert.Equal(700f, me.position.x);                                // inside IslandGraceSeconds
                // Eight seconds later the grace is over, and Anchor refuses again.
                var o = Run("wait 8", $"send {a} RPCTeleport 500,1,0 0");
                Assert.Contains("[Anchor] refused", o);
                Assert.Equal(700f, me.position.x);
            }
            finally { Run("config JoinSide/Anchor false", "island 0", "host"); me.position = home; }
        }

        [Fact]
        public void E2_fish_finder_notes_another_players_speed_and_flight()
        {
            string a = Joined("Run"), b = Joined("Sky"), c = Joined("Sta");
            try
            {
                // On the guest side, b hangs 20 m up while c stands on the island.
                Run("guest", $"move {b} 100,20,100", $"move {c} -6,1,-24");
                // a moves 2 m a frame through 29 samples, x -28 to 28, which is 60 u/s.
                var o = Run(Enumerable.Range(0, 29).Select(i => $"move {a} {-28 + 2 * i},1,-3").ToArray());   // 60 u/s
                // After three seconds /finder prints the summary that the asserts below read.
                o += Run("wait 3", "say /finder");
                Assert.Contains($"[FishFinder] {a}: moving at 60 u/s", o);
                Assert.Contains($"[FishFinder] {b}: airborne", o);
                Assert.Contains($"  {a}: 1 anomalies", o);
                Assert.Contains($"  {b}: 1 anomalies", o);
                Assert.DoesNotContain(c, o);                                      // standing still on the island
            }
            finally { Run($"move {b} 8,1,-3", "host"); }
        }
    }
}

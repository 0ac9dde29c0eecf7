/*
 * Tests for troll mode, where the host marks a player through the /troll chat command or the F4
 * console. They check the host's chat broadcasts, the player's console row, the player's position
 * and remarks timed with wait commands. Row opens the console, reads the drawn screen and closes
 * it again, so each call leaves the console as it was found.
 */
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Fishwarden.Tests
{
    /// <summary>Troll mode (issue 4).</summary>
    public class TrollTests : LobbyTest
    {
        public TrollTests(Lobby lobby) : base(lobby) { }

        /// <summary>Lines said to the whole lobby (as the host) that name WHO.</summary>
        static string[] Broadcasts(string said, string who) =>
            said.Split('\n').Where(l => l.StartsWith("[chat] Host:") && l.Contains(who)).ToArray();

        /// <summary>The drawn console's player row for WHO, spaces collapsed: name, strikes, tags.</summary>
        string Row(string who) =>
            Regex.Replace(Run("key F4", "screen", "key F4").Split('\n').First(l => l.StartsWith("[screen] [") && l.Contains($" {who}  ")), " +", " ");

        [Fact]
        public void Troll_mode_marks_shoves_answers_remarks_and_lets_off()
        {
            string alice = Join("Alice"), bob = Join("Bob");
            // Marking sends exactly one host broadcast naming Bob.
            Assert.Single(Broadcasts(Run($"say /troll {bob}"), $"{bob} has been marked."));
            Assert.EndsWith("clean TROLLED, rigged to blow, butterfingers, skunked]", Row(bob));
            var at = P(bob).transform.position;
            Run("wait 1.6");
            // After 1.6 s Bob has been pushed exactly 2.5 units, checked to two decimal places.
            Assert.Equal(2.5f, Vector3.Distance(at, P(bob).transform.position), 2);   // Troll/JostleRadius
            Assert.Single(Broadcasts(Run($"send {bob} BuyItem 6 {bob} null 0,0,0 0 true"), "reached into a tackle box"));
            Assert.Single(Broadcasts(Run("wait 31"), $"{bob} is fishing. After a fashion."));   // quiet for Troll/IdleInterval

            var off = Run($"say /troll {bob}");
            Assert.Contains($"{bob} is out of troll mode.", off);
            Assert.Single(Broadcasts(off, bob));   // the closing line
            // Unmarking removes the troll tags from the row but keeps the 10 strikes.
            Assert.EndsWith("10 strikes ]", Row(bob));
            at = P(bob).transform.position;
            Run("wait 3");
            // Once unmarked, Bob is no longer moved over 3 s.
            Assert.Equal(at, P(bob).transform.position);

            // Opens the console and selects Bob's row so that its troll buttons can be clicked.
            Run("key F4", $"click {bob} 10 strikes");
            Assert.Single(Broadcasts(Run("click TROLL MODE"), "has been marked"));
            Assert.Contains($"{bob} is out of troll mode.", Run("click STOP TROLL", "key F4"));
            Assert.EndsWith("10 strikes ]", Row(bob));
        }

        [Fact]
        public void Idle_remarks_climb_the_tiers_and_reactions_wait_their_interval()
        {
            string alice = Join("Alice"), bob = Join("Bob"), take = $"send {bob} TakeItemFromNpc {alice} 1";
            // Lowers the tier thresholds to 2 and 5 so that tier 3 is reached within a few
            // incidents. The finally block unmarks Bob and restores 8 and 20.
            Run("config Troll/Tier2Incidents 2", "config Troll/Tier3Incidents 5", $"say /troll {bob}");
            try
            {
                Assert.Single(Broadcasts(Run("wait 31"), $"Is anyone helping {bob}?"));                       // tier 1
                // Two takes in a row get a single answer, because the second falls inside the
                // react interval.
                Assert.Single(Broadcasts(Run(take, take), bob));                  // the second is inside Troll/ReactInterval
                Assert.Single(Broadcasts(Run("wait 31"), $"except {bob}."));                                   // tier 2
                Assert.Single(Broadcasts(Run(take, take), bob));
                // After 6 s the interval has passed, so one new take is answered again.
                Assert.Single(Broadcasts(Run("wait 6", take), bob));              // the interval is over: answered again
                Assert.Single(Broadcasts(Run("wait 31"), $"{bob} has achieved precisely nothing"));          // tier 3
            }
            finally { Run($"say /troll {bob}", "config Troll/Tier2Incidents 8", "config Troll/Tier3Incidents 20"); }
        }
    }
}

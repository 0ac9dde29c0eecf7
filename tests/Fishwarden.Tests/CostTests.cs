/*
 * Drives a running lobby through console command strings and checks what the Fishwarden guard
 * prints, refuses, answers and writes to disk. Each test joins players with Join, feeds lines to
 * Run (whose returned text is searched), and inspects players through P or the line list on S.
 * Levels, rules and config values live in the shared lobby. Every test that changes one puts it
 * back in a finally block, because later tests assume a five-minute warm-up, the block level and
 * the default caps. Waits between findings step past per-player repeat and answer intervals, so
 * one report does not swallow the next.
 */
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using UnityEngine;
using Xunit;

namespace Fishwarden.Tests
{
    /// <summary>What a finding costs (issue 10: C1, C3, C4, C5) and the mends it rests on (issue 7).</summary>
    public class CostTests : LobbyTest
    {
        /// <summary>
        /// All tests in the class talk to the one lobby passed in here, which is why state changed
        /// by a test must be undone by that test.
        /// </summary>
        public CostTests(Lobby lobby) : base(lobby) { }

        /// <summary>
        /// The guard's output folder under the lobby root: poachers-log files, the evidence
        /// subfolder of screenshots, and report files.
        /// </summary>
        static readonly string Folder = Path.Combine(Lobby.Root, "BepInEx", "Fishwarden");

        // A proven finding (free-purchase: refused = no item) and a suspicious one (npc-take as somebody else).
        static string Buy(string p, int item = 6) => $"send {p} BuyItem {item} {p} null 0,0,0 0 true";
        /// <summary>
        /// The victim is the first argument, so Take(bob, alice) is Bob taking from an NPC while
        /// claiming to be Alice.
        /// </summary>
        static string Take(string p, string victim) => $"send {p} TakeItemFromNpc {victim} 1";

        /// <summary>Whether the logbook line for TAG by WHO says "(blocked)"; null when there is no such line.</summary>
        static bool? Blocked(string said, string tag, string who) =>
            said.Split('\n').FirstOrDefault(l => l.Contains($"[{tag}]  {who}  "))?.EndsWith("(blocked)");

        // ------------------------------------------------------------ C1 levels and dials (and mend 1: Watch refuses nothing)

        [Fact]
        public void Levels_F2_and_panic_set_what_a_proven_and_a_suspicious_finding_cost()
        {
            string alice = Join("Alice"), bob = Join("Bob");
            Run("config Safety/WarmupMinutes 0");   // the level alone decides (the warm-up has its own test)
            try
            {
                // Each row holds a command, the word its reply must contain, and whether the
                // proven and the suspicious finding should be refused. From block, F2 steps to
                // STRICT and then to LOCKDOWN. Shift+F2 goes to PANIC, which refuses neither.
                foreach (var (how, says, proven, suspicious) in new[] {
                    ("say /level watch", "WATCHING", false, false), ("say /level block", "BLOCKING", true, false),
                    ("key F2", "STRICT", true, true), ("key F2", "LOCKDOWN", true, true), ("key Shift+F2", "PANIC", false, false) })
                {
                    Assert.Contains(says, Run(how));
                    // The wait comes first so each round's findings fall outside the previous
                    // round's repeat interval and get their own logbook lines. Without it, Blocked
                    // could find no line and return null.
                    var said = Run("wait 6", Buy(bob), Take(bob, alice));
                    Assert.Equal(proven, Blocked(said, "CERTAIN free-purchase", bob));
                    Assert.Equal(suspicious, Blocked(said, "STRONG npc-take", bob));
                }
                // The bought item's name is compared with any (Clone) suffix stripped.
                Assert.Equal("Lantern", P(bob).Holding.HeldItem.name.Replace("(Clone)", ""));   // Watch let the last one through
            }
            finally { Run("config Safety/WarmupMinutes 5", "say /level block"); }
        }

        [Fact]
        public void Dials_set_by_hand_show_as_a_custom_policy()
        {
            string alice = Join("Alice"), bob = Join("Bob");
            // Both settings are restored in finally. The clicks below name buttons of the console
            // that F4 opens with NativeConsole on.
            Run("config Safety/WarmupMinutes 0", "config Interface/NativeConsole true");
            try
            {
                Run("key F4", "click SETTINGS", "click Blocked", "click WARDEN", "key F4");   // Suspicious: Watched -> Blocked
                // Moving one dial away from a named level leaves a policy that status reports as
                // CUSTOM, spelling out both dials.
                Assert.Contains("CUSTOM - proven cheats are blocked, suspicious ones are blocked", Run("say /level status"));
                // With suspicious findings now blocked, the STRONG npc-take finding is refused.
                Assert.True(Blocked(Run(Take(bob, alice)), "STRONG npc-take", bob));
            }
            finally { Run("config Interface/NativeConsole false", "config Safety/WarmupMinutes 5", "say /level block"); }
        }

        [Fact]
        public void Rule_off_stops_a_rule_being_checked_and_is_saved_rule_on_brings_it_back()
        {
            string alice = Join("Alice"), bob = Join("Bob");
            // Reading the saved settings file directly shows that /rule writes through to disk,
            // not just to memory.
            string cfg = Path.Combine(Lobby.Root, "BepInEx", "config", "com.jaldafen.fishwarden.cfg");
            try
            {
                Run("say /rule off npc-take");
                Assert.Contains("DisabledRules = npc-take", File.ReadAllText(cfg));
                // Off means the rule is not checked at all: the reply never mentions it.
                // NotRefused differs, because it still records the finding.
                Assert.DoesNotContain("npc-take", Run(Take(bob, alice)));
                Run("say /rule on npc-take");
                // Carriage returns are stripped so the check holds with either line ending. An
                // emptied list is saved as the key followed by nothing.
                Assert.Contains("DisabledRules = \n", File.ReadAllText(cfg).Replace("\r", ""));
                Assert.Contains($"[STRONG npc-take]  {bob}", Run(Take(bob, alice)));
            }
            finally { Run("say /rule on npc-take"); }
        }

        [Fact]
        public void A_rule_on_NotRefused_is_recorded_and_let_through()
        {
            string alice = Join("Alice"), bob = Join("Bob");
            // NotRefused lists rules that are still recorded but never refused.
            Run("config Enforcement/NotRefused teleport-other");
            try
            {
                // False rather than null proves the line was logged and not blocked.
                Assert.False(Blocked(Run($"send {bob} TeleportPlayer {alice} 10,1,10 0"), "CERTAIN teleport-other", bob));
                // The teleport really happened: Alice stands at x 10, to one decimal place.
                Assert.Equal(10f, P(alice).transform.position.x, 1);
            }
            finally { Run("config Enforcement/NotRefused \"\""); }
        }

        // ------------------------------------------------------------ mends 2-5

        [Fact]
        public void Selftest_passes_its_policy_checks()
        {
            // The selftest prints its own tally, and any failure changes this phrase.
            Assert.Contains("passed, 0 failed", Run("say /selftest"));
        }

        [Fact]
        public void With_the_join_fix_off_a_late_joiner_is_not_deferred()
        {
            // With the fix off, the game's own join path runs for a late joiner.
            Run("config Fixes/FixBlackScreenOnJoin false");
            try
            {
                // The current count of S.Lines is kept so that only lines written after the join
                // are searched.
                int from = S.Lines.Count;
                var carl = Join("Carl", "late");
                Run("wait 1");
                Assert.DoesNotContain(S.Lines.Skip(from), l => l.Contains("[JoinFix]"));
                Assert.False(P(carl).Initialized);   // the original ran, and threw: black screen
            }
            finally { Run("config Fixes/FixBlackScreenOnJoin true"); }
            // With the fix back on, a second late joiner is initialized, so the setting takes
            // effect without a restart.
            var dora = Join("Dora", "late");
            Run("wait 1");
            Assert.True(P(dora).Initialized);
        }

        [Fact]
        public void The_console_skunk_rows_undo_a_skunk()
        {
            var alice = Join("Alice");
            // First via the default console: skunk Alice, open F4, pick her row marked skunked,
            // then Un-skunk.
            Run($"say /skunk {alice}", "key F4", $"click {alice} clean skunked");
            Assert.Contains($"{alice} can earn again", Run("click Un-skunk", "key F4"));
            // The same again through the native console, where a worthless-catches entry in
            // Alice's row undoes the skunk.
            Run($"say /skunk {alice}", "config Interface/NativeConsole true");
            try { Assert.Contains($"{alice} can earn again", Run("key F4", $"click {alice}", "click ✓ Worthless catches", "key F4")); }
            finally { Run("config Interface/NativeConsole false"); }
        }

        [Fact]
        public void Two_guns_findings_leave_blowback_on()
        {
            string alice = Join("Alice"), eve = Join("Eve");
            // Eve hits Alice while naming Alice as the attacker, which the guard tags
            // damage-spoof, and its answer arms blowback on Eve.
            var spoof = $"send {eve} HitPlayer {alice} 10 0,0,0 0,0,0 0 {alice}";
            Assert.Contains($"[Response] {eve} · damage-spoof · {eve} will now blow up", Run(spoof));
            Run("wait 21", spoof);   // past the answer cooldown: answered again
            // Eve's own punch now detonates her, so the second answer left blowback on rather than
            // switching it off.
            Assert.Contains($"[Blowback] {eve} detonated", Run($"send {eve} Punch {eve} {alice} false 0,0,0"));
        }

        // ------------------------------------------------------------ C3 safety

        [Fact]
        public void The_warm_up_holds_fire_on_everything_short_of_proven()
        {
            string alice = Join("Alice"), bob = Join("Bob");
            try
            {
                // With a one-minute warm-up at strict, the suspicious take is logged and let
                // through, while the proven buy is refused regardless.
                var early = Run("config Safety/WarmupMinutes 1", "say /level strict", Take(bob, alice), Buy(bob, 3));
                Assert.False(Blocked(early, "STRONG npc-take", bob));
                Assert.True(Blocked(early, "CERTAIN free-purchase", bob));
                // After sixty seconds the warm-up is over and the same take is refused, as strict
                // requires.
                Assert.True(Blocked(Run("wait 60", Take(bob, alice)), "STRONG npc-take", bob));
            }
            finally { Run("config Safety/WarmupMinutes 5", "say /level block"); }
        }

        [Fact]
        public void A_rule_that_fires_its_storm_count_inside_the_window_is_switched_off()
        {
            string alice = Join("Alice"), bob = Join("Bob"), take = Take(bob, alice);
            // Three firings inside one minute switch a rule off.
            string said = Run("config Safety/RuleStormCount 3", "config Safety/RuleStormMinutes 1");
            try
            {
                // Two takes, a wait past the one-minute window, then two more, so three never land
                // in one window. The variable said keeps every reply for the finally block.
                Assert.DoesNotContain("'npc-take' fired", said += Run(take, take, "wait 61", take, take));   // two windows
                // This take is the third inside the second window, which reaches the count.
                Assert.Contains("'npc-take' was misfiring and has been switched off", said += Run(take));
                // Once switched off, the rule is not checked, so the reply no longer mentions it.
                Assert.DoesNotContain("npc-take", Run(take));
            }
            finally
            {
                // The defaults are restored before any rule is switched back on.
                Run("config Safety/RuleStormCount 25", "config Safety/RuleStormMinutes 3");
                // Any rule the low count switched off (somebody else's too) is switched back on.
                foreach (Match m in Regex.Matches(said, "'(\\S+)' was misfiring")) Run("say /rule on " + m.Groups[1].Value);
            }
        }

        [Fact]
        public void The_breaker_stands_down_for_distinct_unproven_players_and_a_level_rearms()
        {
            string alice = Join("Alice"), bob = Join("Bob"), carl = Join("Carl"), dora = Join("Dora"), eve = Join("Eve");
            // The breaker counts distinct unproven players, not findings.
            string Unlock(string p) => $"send {p} UnlockPocket {alice} 2";
            try
            {
                // Carl alone, three times, spaced past the repeat interval, does not trip it.
                Assert.DoesNotContain("STOOD DOWN", Run(Unlock(carl), "wait 6", Unlock(carl), "wait 6", Unlock(carl)));
                // Dora and Eve bring the count to three distinct players (Carl, Dora, Eve), and
                // the guard stands down.
                Assert.Contains("FISHWARDEN STOOD DOWN", Run(Unlock(dora), Unlock(eve)));
                // Stood down means watching only, so even a proven buy goes through.
                Assert.False(Blocked(Run(Buy(bob)), "CERTAIN free-purchase", bob));
                Assert.Contains("STOOD DOWN - watching only", Run("screen"));
                // Setting a level re-arms the guard. The wait lets the buy get its own line rather
                // than count as a repeat.
                Assert.True(Blocked(Run("say /level block", "wait 6", Buy(bob)), "CERTAIN free-purchase", bob));
                Assert.DoesNotContain("STOOD DOWN", Run("screen"));
            }
            finally { Run("say /level block"); }
        }

        // ------------------------------------------------------------ C4 reporting

        [Fact]
        public void A_repeated_finding_is_reported_once_per_interval_and_still_refused()
        {
            var bob = Join("Bob");
            var burst = Run(Buy(bob), Buy(bob), Buy(bob));
            // Three identical buys in a burst give one logbook line, yet each is refused, so Bob
            // holds nothing.
            Assert.Single(Regex.Matches(burst, Regex.Escape($"[CERTAIN free-purchase]  {bob}")));
            Assert.Null(P(bob).Holding.HeldItem);
            // After the interval, the next report counts the two hidden repeats.
            Assert.Contains($"{bob}: 2 more of 'free-purchase' suppressed", Run("wait 5", Buy(bob)));
        }

        [Fact]
        public void A_proven_finding_is_announced_in_chat_unless_quiet_or_announcing_is_off()
        {
            var bob = Join("Bob");
            // Only host chat lines naming Bob as having spawned count, so Bob's own chat is
            // ignored.
            bool Announced(string said) => said.Split('\n').Any(l => l.StartsWith("[chat] Host:") && l.Contains($"[Fishwarden] {bob} - spawned"));
            Assert.True(Announced(Run(Buy(bob))));
            try
            {
                // Quiet and AnnounceInChat each silence the chat line on their own. Wait 5 keeps
                // each buy from being suppressed as a repeat.
                Assert.False(Announced(Run("config Guard/Quiet true", "wait 5", Buy(bob))));
                Assert.False(Announced(Run("config Guard/Quiet false", "config Guard/AnnounceInChat false", "wait 5", Buy(bob))));
            }
            finally { Run("config Guard/Quiet false", "config Guard/AnnounceInChat true"); }
        }

        [Fact]
        public void Findings_go_to_the_logbook_file_with_a_screenshot_and_into_summary_and_report()
        {
            var bob = Join("Bob");
            Run("config Evidence/SessionCap 100000", "wait 3");   // the cap and cooldown are shared by every test
            try
            {
                // The short wait gives the finding time to reach the file before it is read.
                Run(Buy(bob), "wait 0.1");
                // Single fails if no logbook file, or more than one, holds Bob's BuyItem line.
                var log = Directory.GetFiles(Folder, "poachers-log_*.txt").Select(File.ReadAllText).Single(t => t.Contains($"  {bob}  BuyItem"));
                Assert.Contains($"[CERTAIN free-purchase]  {bob}  BuyItem", log);
                // The logbook names a screenshot ending in _Bob_free-purchase.png, and it must
                // exist under the evidence folder.
                var shot = Regex.Match(log, $@"evidence: (\S+_{bob}_free-purchase\.png)").Groups[1].Value;
                Assert.True(File.Exists(Path.Combine(Folder, "evidence", shot)), shot);
                Assert.Contains($"{bob} - 1 attempt(s), 1 proven", Run("say /summary"));
                // /report replies with the path it wrote. That path must lie in Folder under a
                // report_ name and contain the same finding.
                var report = Regex.Match(Run("say /report"), @"Report written: (\S+)").Groups[1].Value;
                Assert.StartsWith(Path.Combine(Folder, "report_"), report);
                Assert.Contains($"[CERTAIN free-purchase]  {bob}", File.ReadAllText(report));
            }
            finally { Run("config Evidence/SessionCap 40"); }
        }

        // ------------------------------------------------------------ C5 answers and auto-troll

        [Theory]
        [InlineData("will now blow up every time they attack", "send {p} HitPlayer {a} 10 0,0,0 0,0,0 0 {a}")]
        [InlineData("keeps dropping everything they pick up", "config Guard/BlockCrashPackets false", "spawn {p} 0,0,0",
            "config Guard/BlockCrashPackets true", "say /chum", "send {p} SetItemHolder Tuna {p} null")]
        [InlineData("has been sent to Davy Jones' locker", "send {p} TeleportPlayer {p} 10,1,10 0")]
        [InlineData("is skunked", "send {p} BuyItem 6 {p} null 0,0,0 0 true")]
        [InlineData("is frozen where they stand", "send {p} DropAllItems {a} 0,0,0 0")]
        public void A_refused_finding_gets_its_familys_answer_and_a_shame_line(string answer, params string[] lines)
        {
            // Each row gives the answer text and the lines to run, with {p} standing for Pete and
            // {a} for Alice. The chum row turns crash-packet blocking off only to spawn, then back
            // on before the holder packet. Pete leaves in finally so each row starts fresh.
            string alice = Join("Alice"), p = Join("Pete");
            // Items are found by name, first match first: a chum caught in another test would be the one picked up.
            foreach (var old in Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude).Where(i => i.name.StartsWith("Tuna")))
                Object.Destroy(old.gameObject);
            try
            {
                var said = Run(lines.Select(l => l.Replace("{p}", p).Replace("{a}", alice)).ToArray());
                Assert.Contains($"[Response] {p} · ", said);
                Assert.Contains($"{p} {answer}", said);
                Assert.Contains($"[chat] {p}: shame on me", said);
                // Only the dropping answer purges copies, and it removes exactly one.
                if (answer.StartsWith("keeps")) Assert.Contains($"[Purge] removed 1 copies of {p}", said);
            }
            finally { Run("config Guard/BlockCrashPackets true", $"leave {p}"); }
        }

        [Fact]
        public void A_player_is_answered_at_most_once_per_answer_cooldown()
        {
            string alice = Join("Alice"), bob = Join("Bob"), drop = $"send {bob} DropAllItems {alice} 0,0,0 0";
            // This answer starts Bob's answer cooldown.
            Assert.Contains($"[Response] {bob} · free-purchase", Run(Buy(bob)));
            var soon = Run(drop);
            // Inside the cooldown the force-drop is still refused, only unanswered.
            Assert.True(Blocked(soon, "CERTAIN force-drop", bob));
            Assert.DoesNotContain("[Response]", soon);
            // Twenty seconds on, the same packet is answered.
            Assert.Contains($"[Response] {bob} · force-drop", Run("wait 20", drop));
        }

        [Fact]
        public void NeverAnswered_and_AlsoAnswered_change_the_answer_per_rule()
        {
            string alice = Join("Alice"), nev = Join("Nev"), mo = Join("Mo");
            var hit = $"send {mo} HitPlayer {alice} 5000 0,0,0 0,0,0 0 {mo}";   // damage-above-weapon: measured, answers nothing
            try
            {
                // NeverAnswered keeps free-purchase refused but gives it no answer.
                var said = Run("config Enforcement/NeverAnswered free-purchase", Buy(nev));
                Assert.True(Blocked(said, "CERTAIN free-purchase", nev));
                Assert.DoesNotContain("[Response]", said);
                // Under proven auto-troll the hit arms nothing, because its rule answers nothing.
                Assert.DoesNotContain("armed on", Run("say /autotroll proven", hit));
                // AlsoAnswered gives the rule an answer, so the next hit arms on Mo. The wait
                // keeps it from counting as a repeat.
                Assert.Contains($"[AutoTroll] armed on {mo}", Run("config Enforcement/AlsoAnswered damage-above-weapon", "wait 6", hit));
                Run($"say /troll {mo}");
            }
            finally { Run("config Enforcement/NeverAnswered \"\"", "config Enforcement/AlsoAnswered \"\"", "say /autotroll off"); }
        }

        [Fact]
        public void Autotroll_arms_as_its_mode_says()
        {
            string alice = Join("Alice"), ann = Join("Ann"), pam = Join("Pam"), sid = Join("Sid"), ray = Join("Ray");
            try
            {
                // With auto-troll off, even a proven buy arms nothing.
                Assert.DoesNotContain("armed on", Run("say /autotroll off", Buy(ann)));
                Assert.DoesNotContain("armed on", Run("say /autotroll proven", Take(pam, alice)));   // suspicion never arms
                // Under proven mode, Pam's first proven finding arms at once.
                Assert.Contains($"armed on {pam}", Run(Buy(pam)));
                // strikes: Troll/AutoArmStrikes 20 = the second proven finding arms
                Assert.DoesNotContain("armed on", Run("say /autotroll strikes", Buy(sid), "wait 6"));
                // Sid's second proven finding, past the repeat interval, reaches the strike count.
                Assert.Contains($"armed on {sid}", Run(Buy(sid)));
                // Rules mode arms only on listed rules, so Ray's proven buy does nothing.
                Assert.DoesNotContain("armed on", Run("config Troll/AutoArmRules npc-take", "say /autotroll rules", Buy(ray)));
                // npc-take is listed, so it arms even though the finding is only suspicious.
                Assert.Contains($"armed on {ray}", Run(Take(ray, alice)));
                Run($"say /troll {pam}", $"say /troll {sid}", $"say /troll {ray}");
            }
            finally { Run("say /autotroll off", "config Troll/AutoArmRules auto-fire,no-reload,shot-through-wall,perfect-accuracy"); }
        }
    }
}

/*
 * Drives the guard through a test lobby with console-style commands and checks what it prints,
 * whom it removes, and what it writes to the trophy-wall file. The tests cover crash attempts,
 * floods, strike cases and the /accept, /dismiss and autokick paths, the wall across rejoins and
 * restarts, undoing a cheater's effects, and crew licences. Every lobby test goes through With,
 * which applies its extra settings first and always puts the level and the guard settings back
 * afterwards. The restart test instead runs the host program twice in a child process that shares
 * one root folder.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Fishwarden.Tests
{
    /// <summary>Issue 9: attacks, strikes and cases, the trophy wall, undo and crew licences.</summary>
    public class RemovalTests : LobbyTest
    {
        public RemovalTests(Lobby lobby) : base(lobby) { }

        /// <summary>
        /// Read fresh on every use, so each assertion sees the file as it is at that moment; the
        /// tests look for a SteamID, or a name, followed by a pipe.
        /// </summary>
        static string Wall => File.ReadAllText(Path.Combine(Lobby.Root, "BepInEx", "Fishwarden", "trophy-wall.txt"));

        // The level and the settings these tests touch go back to their defaults whatever the test did.
        void With(System.Action body, params string[] settings)
        {
            // Each extra setting is applied as a "config" command before the body runs, so the
            // body sees it from its first packet.
            try { foreach (var s in settings) S.Run("config " + s); body(); }
            finally
            {
                // The finally block runs even when an assertion in the body throws, so the next
                // test starts from block level, autokick off and these values.
                Run("say /level block", "say /autokick off", "config Enforcement/NotRefused", "config Safety/RpcsPerSecond 300",
                    "config Guard/BlockCrashPackets true", "config Guard/SecondsBetweenRepeatReports 5", "config Safety/WarmupMinutes 5",
                    "config Safety/RequireProofToRemove true", "config Safety/NoisyRuleThreshold 3");
            }
        }

        // Two proven findings: 20 strikes, Guard/KickThreshold's default.
        string[] TwoProven(string who) => new[] { $"send {who} TeleportPlayer {who} 60,1,60 0", $"send {who} SendFinishGame" };

        // ------------------------------------------------------------------ B9

        [Fact]
        public void Bad_numbers_are_an_attack_removed_and_walled_even_at_watch() => With(() =>
        {
            var a = Join("Nan");
            // The SteamID is taken before the packet because the sender is gone afterwards, and
            // the wall is checked by ID.
            ulong id = P(a).SteamID;
            // The level change and the packet go in one Run, so watch level is already set when
            // the NaN position arrives; even so, the packet counts as a certain crash attempt and
            // the sender is kicked.
            var said = Run("say /level watch", $"send {a} BuyItem 1 {a} null NaN,0,0 x false");
            Assert.Contains("[CERTAIN bad-numbers]", said);
            Assert.Contains($"{a} tried to crash the lobby (bad-numbers)", said);
            Assert.Contains("kicked: Fishwarden", said);
            Assert.Null(P(a));
            Assert.Contains(id + "|", Wall);

            // The host's own announcement of the worth-inflation is read after the packet, which still names its sender.
            var b = Join("Inf");
            id = P(b).SteamID;
            said = Run($"send {b} SetItemMultiplier #1 Infinity");
            // Reports put two spaces between the rule, the sender and the RPC name, and later
            // assertions rely on that spacing.
            Assert.Contains($"[CERTAIN bad-numbers]  {b}  SetItemMultiplier", said);
            Assert.Null(P(b));
            Assert.Contains(id + "|", Wall);
        });

        [Fact]
        public void Runaway_relays_throwing_packets_and_floods_are_refused_without_removal() => With(() =>
        {
            var a = Join("Relay");
            MoneyManager.Instance._money.Value = 1000;
            Run($"send {a} BuyItem 6 {a} null 4,1,0 x false");
            var lantern = P(a).Holding.HeldItem;
            // The lantern's position is recorded so the test can show the runaway move never
            // happened, not just that it was reported.
            var at = lantern.transform.position;
            // An x of 2,000,000 is the runaway value here; the held lantern must stay where it
            // was.
            var said = Run($"send {a} UpdateItemPosRot {a}.held 2000000,1,0 x");
            Assert.Contains($"[CERTAIN runaway-physics]  {a}  UpdateItemPosRot", said);
            Assert.Equal(at, lantern.transform.position);

            // With the crash guard off, hat 9 reaches SpawnPlayer's logic, which throws.
            said = Run("config Guard/BlockCrashPackets false", "wait 1.1", $"spawn {a} 9,0,0");
            Assert.Contains($"[CERTAIN crash-packet]  {a}  SpawnPlayer", said);

            // With two RPCs a second allowed, skins 7 and 8 pass and 9 is the third in that
            // second, so it is refused. The skin therefore stays 8, and a flood alone does not
            // remove the sender.
            said = Run("config Safety/RpcsPerSecond 2", "wait 1.1", $"send {a} SetBoatSkin 7", $"send {a} SetBoatSkin 8", $"send {a} SetBoatSkin 9");
            Assert.Contains($"[CERTAIN packet-flood]  {a}", said);
            Assert.Equal(8, Boat.Current.Skin);
            Assert.NotNull(P(a));
        });

        [Fact]
        public void Clone_and_lobby_crash_spawns_are_refused_at_every_level() => With(() =>
        {
            var a = Join("Clone");
            var said = Run("say /level watch", $"spawn {a} 1,1,1");
            Assert.Contains($"BLOCKED CLONE from {a} (already has 1 body/bodies)", said);
            Assert.Contains($"{a} tried to crash the lobby (clone-spawn)", said);
            Assert.Null(P(a));

            // A fresh client whose first spawn carries an outfit index past the list.
            int players = PlayerManager.Players.Count;
            said = Run("spawn Crasher" + Guid.NewGuid().ToString("N").Substring(0, 6) + " 0,7,0");
            Assert.Contains("[CERTAIN lobby-crash]", said);
            Assert.Contains("outfit index 7 with only 4 available", said);
            Assert.Contains("kicked: Fishwarden", said);
            Assert.Equal(players, PlayerManager.Players.Count);
        });

        [Fact]
        public void Eight_crash_symptoms_in_a_minute_are_an_attack() => With(() =>
        {
            var a = Join("Flood");
            // One RPC a second means the second SetBoatSkin in each pair is a flood symptom.
            Run("config Safety/RpcsPerSecond 1", "wait 61");      // a fresh symptom window
            // Seven rounds spaced 1.05 s apart give seven symptoms in about 7.4 s, one short of
            // the eight that count as an attack; repeat reports are set to 0 s so none is held
            // back.
            for (int i = 0; i < 7; i++) Run($"send {a} SetBoatSkin 1", $"send {a} SetBoatSkin 1", "wait 1.05");
            Assert.NotNull(P(a));
            // This pair adds the eighth symptom inside the minute, and the sender is removed.
            var said = Run($"send {a} SetBoatSkin 1", $"send {a} SetBoatSkin 1");
            Assert.Contains("8 of 'packet-flood' from one player inside a minute", said);
            Assert.Null(P(a));
        }, "Guard/SecondsBetweenRepeatReports 0");

        [Fact]
        public void Crash_symptoms_count_per_player() => With(() =>
        {
            string eve = Join("Eve"), bob = Join("Bob");
            ulong id = P(eve).SteamID;
            Run("wait 61");                                        // a fresh symptom window
            // Four rounds give Eve and Bob four crash-packet symptoms each; eight between them is
            // not an attack, because the count is kept per player.
            for (int i = 0; i < 4; i++) Run($"spawn {eve} 9,0,0", $"spawn {bob} 9,0,0", "wait 1.1");   // one report a second each
            Assert.NotNull(P(eve));
            Assert.NotNull(P(bob));
            // The output is gathered across all four runs, because the report that crosses the
            // line comes from whichever spawn is Eve's eighth.
            var said = "";
            for (int i = 0; i < 4; i++) said += Run($"spawn {eve} 9,0,0", "wait 1.1");
            Assert.Contains("8 of 'crash-packet' from one player inside a minute", said);
            Assert.Null(P(eve));
            Assert.NotNull(P(bob));
            Assert.Contains(id + "|", Wall);
        }, "Guard/BlockCrashPackets false", "Guard/SecondsBetweenRepeatReports 0");

        // ------------------------------------------------------------------ C2

        [Fact]
        public void A_proven_strike_out_opens_a_case_and_accepting_removes_walls_and_undoes() => With(() =>
        {
            var a = Join("Case");
            // At strict level, free-purchase is briefly left out of refusal, so the free BuyItem
            // (last argument true) really gives a pistol while still counting as a proven finding.
            // The setting is then cleared again.
            Run("say /level strict", "config Enforcement/NotRefused free-purchase", $"send {a} BuyItem 2 {a} null 4,1,0 x true",
                "config Enforcement/NotRefused");
            var pistol = P(a).Holding.HeldItem;
            // The teleport-self finding takes the total to 20, the default threshold. With
            // autokick off, this opens case #1 instead of removing the player.
            var said = Run($"send {a} TeleportPlayer {a} 60,1,60 0");
            Assert.Contains($"Case #1: {a} - 20 strikes (proven)", said);
            Assert.NotNull(P(a));
            Assert.Contains($"#1  {a}  20 strikes  PROVEN  [free-purchase, teleport-self]", Run("say /cases"));

            // Accepting first undoes what the player spawned, then removes them and writes a wall
            // entry that names the case.
            said = Run("say /accept 1");
            Assert.Contains($"Undid {a}: 1 spawned item removed", said);
            Assert.Contains($"Case #1 accepted - {a} removed.", said);
            Assert.Null(P(a));
            // The test uses == rather than Assert.Null because a destroyed UnityEngine.Object
            // compares equal to null only through Unity's overloaded operator.
            Assert.True(pistol == null);
            Assert.Contains(a + "|Fishwarden: 20 strikes (case #1", Wall);
        });

        [Fact]
        public void Dismissals_pardon_and_warn_once_a_rule_reaches_the_noisy_threshold() => With(() =>
        {
            var a = Join("Noisy");
            var b = Join("Noisier");
            Run("say /level strict");
            Run(TwoProven(a));
            // After the first dismissal, teleport-self has been dismissed once, which is under the
            // threshold of 2, so no Bycatch warning appears.
            var said = Run("say /dismiss 1");
            Assert.Contains($"{a} cleared, strikes wiped", said);
            Assert.DoesNotContain("[Bycatch]", said);
            Assert.Contains("No cases waiting.", Run("say /cases"));

            // Case numbers keep counting after a dismissal, so Bob's case is #2.
            Run(TwoProven(b));
            // This second dismissal of teleport-self reaches the threshold of 2 and triggers the
            // warning; dismissing never removes either player.
            said = Run("say /dismiss 2");
            Assert.Contains("[Bycatch] rule 'teleport-self' has now been dismissed 2 times", said);
            Assert.NotNull(P(a));
            Assert.NotNull(P(b));
        }, "Safety/NoisyRuleThreshold 2");

        [Fact]
        public void With_autokick_on_the_threshold_removes_at_once() => With(() =>
        {
            var a = Join("Auto");
            // Autokick is switched on in the same Run, before the packets, so the 20th strike
            // removes the player at once and no case is opened.
            var said = Run(new[] { "say /level strict", "say /autokick on" }.Concat(TwoProven(a)).ToArray());
            Assert.Contains($"{a} removed - 20 strikes", said);
            Assert.DoesNotContain("Case #", said);
            Assert.Null(P(a));
        });

        [Fact]
        public void Nothing_proven_never_removes_while_proof_is_required() => With(() =>
        {
            var a = Join("Hunch");
            var b = Join("Victim");
            // Seven pocket unlocks on another player at lockdown give 7 × 3 = 21 strikes, all
            // heuristic.
            var pockets = Enumerable.Repeat($"send {a} UnlockPocket {b} 2", 7).ToArray();
            var said = Run(new[] { "say /level lockdown" }.Concat(pockets).Concat(new[] { "say /cases" }).ToArray());
            Assert.Contains($"{a} is at 21 strikes but nothing is proven - not removing", said);
            Assert.Contains("No cases waiting.", said);
            Assert.NotNull(P(a));

            // Once proof is no longer required, the eighth unlock takes the total to 24, and a
            // case opens, marked as heuristics only.
            said = Run("config Safety/RequireProofToRemove false", $"send {a} UnlockPocket {b} 2");
            Assert.Contains($"Case #1: {a} - 24 strikes (heuristics only)", said);
        }, "Safety/WarmupMinutes 0", "Guard/SecondsBetweenRepeatReports 0");

        // ------------------------------------------------------------------ D8

        [Fact]
        public void The_wall_refuses_a_rejoin_lists_and_unbans() => With(() =>
        {
            var a = Join("Walled");
            ulong id = P(a).SteamID;
            // A NaN teleport is a crash attempt: it adds 10 strikes and puts the player on the
            // wall straight away.
            Run($"send {a} TeleportPlayer {a} NaN,0,0 0");
            Assert.Contains(id + "|", Wall);

            // The rejoin reuses the same SteamID; the wait lets the refusal appear before the
            // checks.
            var said = Run($"join {a} {id}", "wait 2.1");
            Assert.Contains($"refused {a} on rejoin", said);
            Assert.Null(P(a));
            Assert.Contains($"  {a} - Fishwarden: 10 strikes (tried to crash the lobby)", Run("say /wall"));

            // Unbanning removes the SteamID line from the file, so the same ID can rejoin
            // afterwards.
            Assert.Contains($"{a} taken off the wall - they can rejoin.", Run($"say /unban {a}"));
            Assert.DoesNotContain(id + "|", Wall);
            Run($"join {a} {id}", "wait 2.1");
            Assert.NotNull(P(a));
        });

        [Fact]
        public void The_wall_is_read_back_when_the_start_program_runs_again()
        {
            // A fresh folder keeps this wall file apart from the shared lobby's file.
            string root = Path.Combine(Path.GetTempPath(), "fishwarden-wall-" + Guid.NewGuid().ToString("N"));
            Host(root, "join Pat 76561190000777001", "send Pat TeleportPlayer Pat NaN,0,0 0");
            // The second process starts with nothing in memory, so the refusal here can only come
            // from the file the first run wrote. The "show" line confirms that only the host is
            // left.
            var second = Host(root, "join Pat 76561190000777001", "wait 2.1", "show");
            Assert.Contains("[TrophyWall] 1 on the wall.", second);
            Assert.Contains("refused Pat on rejoin", second);
            Assert.Contains("players Host, projectiles", second);
        }

        // Runs the start program in a process of its own, commands on standard input.
        static string Host(string root, params string[] lines)
        {
            // Uses the dotnet host that runs the tests when DOTNET_HOST_PATH is set, and falls
            // back to dotnet on the PATH otherwise.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var a in new[] { Path.Combine(AppContext.BaseDirectory, "Fishwarden.Host.dll"), "--root", root }) psi.ArgumentList.Add(a);
            using var p = Process.Start(psi);
            // All commands are written at once, and standard input is then closed so the program
            // reaches the end of its input and exits.
            p.StandardInput.Write(string.Join("\n", lines) + "\n");
            p.StandardInput.Close();
            // Standard error is drained in the background while standard output is read, so a full
            // pipe on either one cannot stall the child. The returned text is standard output
            // followed by standard error.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            return output + err.Result;
        }

        // ------------------------------------------------------------------ D9

        [Fact]
        public void Gut_takes_back_spawns_inflation_kills_and_money() => With(() =>
        {
            var a = Join("Gutted");
            var b = Join("Slain");
            MoneyManager.Instance._money.Value = 1000;
            Run("say /level watch", $"send {a} BuyItem 4 {a} null 4,1,0 x false", $"send {a} PutItemInInventory {a} {a}.held 0",
                $"send {a} BuyItem 6 {a} null 4,1,0 x false");
            var machete = P(a).Inventory.Items[0];
            // The baseline is taken after the ordinary purchases, so gut restores money to this
            // value rather than to 1000.
            int before = MoneyManager.Money;
            // These are the effects gut must undo: an inflated sale, a free pistol, an inflated
            // machete in the pocket, and a kill. The lantern is sold away, so only the machete's
            // multiplier is left to reset.
            Run($"send {a} SetItemMultiplier {a}.held 100", $"send {a} SellItem {a}.held", $"send {a} BuyItem 2 {a} null 4,1,0 x true",
                $"send {a} SetItemMultiplier {a}.pocket 500", $"send {a} HitPlayer {b} 500 0,0,0 0,0,0 0 {a}");
            var pistol = P(a).Holding.HeldItem;
            Assert.True(P(b).Dying.IsDead);
            Assert.Equal(before + 3000, MoneyManager.Money);

            var said = Run($"say /gut {a}");
            // Each count in the summary is 1: the pistol, the machete's multiplier, Bob's death,
            // and the 3000 gained from the sale.
            Assert.Contains($"Undid {a}: 1 spawned item removed, 1 inflated value reset, 1 player revived, money restored to {before}.", said);
            Assert.True(pistol == null);
            Assert.Equal(1f, machete.Multiplier);
            Assert.False(P(b).Dying.IsDead);
            Assert.Equal(before, MoneyManager.Money);
        });

        [Fact]
        public void Gut_all_and_the_console_put_the_session_back() => With(() =>
        {
            MoneyManager.Instance._money.Value = 1000;
            Run("guest", "host");          // the session's money is 1000 from here
            var a = Join("Raider");
            var b = Join("Raided");
            Run("say /level watch", $"send {a} BuyItem 6 {a} null 4,1,0 x false", $"send {a} SetItemMultiplier {a}.held 200",
                $"send {a} SellItem {a}.held", $"send {b} BuyItem 3 {b} null 4,1,0 x true");
            var shotgun = P(b).Holding.HeldItem;
            var said = Run("say /gut all");
            // Gut all returns money to the session's starting 1000 rather than to any per-player
            // baseline.
            Assert.Contains("Session restored: 1 spawned item(s) removed, money back to 1000.", said);
            Assert.True(shotgun == null);
            Assert.Equal(1000, MoneyManager.Money);

            Run($"send {a} HitPlayer {b} 500 0,0,0 0,0,0 0 {a}");
            Assert.True(P(b).Dying.IsDead);
            // The console's Undo reports only the revive, so the earlier gut-all work is not
            // counted again.
            said = Run("key F4", "click Undo the session", "key F4");
            Assert.Contains("Session restored: 1 player(s) revived.", said);
            Assert.False(P(b).Dying.IsDead);
        });

        // ------------------------------------------------------------------ D11

        [Fact]
        public void Crew_skip_every_check_until_uncrewed() => With(() =>
        {
            var a = Join("Crew");
            Assert.Contains($"{a} has a fishing license", Run($"say /crew {a}"));
            // While licensed, both a teleport and a free purchase go through with no CERTAIN
            // report. The x of 50 and the held item show both actually took effect.
            var said = Run($"send {a} TeleportPlayer {a} 50,1,50 0", $"send {a} BuyItem 2 {a} null 4,1,0 x true");
            Assert.DoesNotContain("CERTAIN", said);
            Assert.Equal(50f, P(a).transform.position.x);
            Assert.NotNull(P(a).Holding.HeldItem);

            Assert.Contains($"{a}'s license is revoked", Run($"say /uncrew {a}"));
            // After the licence is revoked, the same kind of teleport is caught again.
            said = Run($"send {a} TeleportPlayer {a} 80,1,80 0");
            Assert.Contains($"[CERTAIN teleport-self]  {a}", said);
        });
    }
}

/*
 * Drives a running lobby through the host's chat commands, hotkeys and console buttons, and checks
 * both the text each Run returns and the game state left behind. Each test joins its own players
 * under distinct names, so name matching, kicks and penalties reach only them. Commands that
 * change shared settings (level, rules, warmup, island, trace, lobby size, the two fixes) are
 * reset in finally blocks. That way a failing assertion still leaves the next test at Block level,
 * on the starting island and with trace on.
 */
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using FishNet.Managing;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Fishwarden.Tests
{
    /// <summary>The host's chat commands, hotkeys, containment and host tools (issue 12), the voice mute and the tweaks column (issue 6).</summary>
    public class CommandTests : LobbyTest
    {
        public CommandTests(Lobby lobby) : base(lobby) { }

        /// <summary>
        /// Reads the current world position of the named player, so move, freeze and locker results
        /// can be compared directly.
        /// </summary>
        static Vector3 At(string name) => P(name).transform.position;
        /// <summary>
        /// Uses the invariant culture so decimals keep a dot, e.g. (1.5, 0, -2) becomes "1.5,0,-2".
        /// A comma-decimal culture would print "1,5" and split into extra coordinates.
        /// </summary>
        static string V(Vector3 v) => FormattableString.Invariant($"{v.x},{v.y},{v.z}");
        /// <summary>
        /// Read fresh on every use, so it follows the host after flying or switching islands.
        /// </summary>
        static Vector3 Me => Player.LocalPlayer.transform.position;
        /// <summary>
        /// F4 toggles the console, so it is pressed only while inputs are blocked; pressing it with
        /// the console shut would open it instead.
        /// </summary>
        void CloseConsole() { if (Player.LocalPlayer.BlockInputs) Run("key F4"); }

        [Fact]
        public void Commands_name_players_by_part_of_their_name_and_leave_the_rest_to_the_game()
        {
            // Both names share the prefix "Qui", which makes "qui" ambiguous while "QUIL" picks
            // one; the match ignores case.
            string a = Join("Quillon"), b = Join("Quincy");
            var help = Run("say /help");
            // Help is answered in local chat only, without the [WARDEN] tag that the marking
            // broadcast below carries.
            Assert.Contains("[chat/local] Commands: /help, /money", help);
            Assert.DoesNotContain("[WARDEN]", help);
            Assert.Contains("Unknown command: /nosuch", Run("say /nosuch"));
            Assert.Contains("/mute <n> [swearing|racism|antisemitism|politics|shouting]", Run("say /help warden"));

            Assert.Contains("Who? Try /net status for names.", Run("say /skunk"));
            Assert.Contains($"That matches more than one player - be more specific: {a}, {b}", Run("say /skunk qui"));
            Assert.Contains("No player matching \"Zyx\".", Run("say /skunk Zyx"));
            var one = Run("say /troll QUIL");
            Assert.Contains($"(matched \"QUIL\" to {a})", one);
            Assert.Contains($"[chat] Host: <color=#FF7A63><b>[WARDEN]</b></color> {a} has been marked.", one);
            // A second /troll on the same player toggles troll mode back off.
            Assert.Contains($"{a} is out of troll mode", Run($"say /troll {a}"));
        }

        [Fact]
        public void Level_names_presets_and_rules()
        {
            try
            {
                Run("say /warden strict");
                Assert.Equal(Level.Strict, Plugin.CurrentLevel);
                Run("say /net watch");
                Assert.Equal(Level.Watch, Plugin.CurrentLevel);
                // The red-team preset is more than a level: it also turns auto-kick on and sets
                // warmup to zero.
                Assert.Contains("Red team test: STRICT", Run("say /level red"));
                Assert.Equal(Level.Strict, Plugin.CurrentLevel);
                Assert.True(Plugin.AutoKick.Value);
                Assert.Equal(0f, Plugin.WarmupMinutes.Value);
                Assert.Contains("or a preset: Public lobby, Friends only, Red team test", Run("say /level nonsense"));

                Run("say /rule off speed");
                Assert.Contains("speed", Plugin.DisabledRules.Value);
                // Switching off a rule that is already off is reported rather than repeated, and
                // the rule is listed in DisabledRules only once.
                Assert.Contains("'speed' was already off.", Run("say /rule off speed"));
                Assert.Contains("'speed' switched back on.", Run("say /rule on speed"));
                Assert.DoesNotContain("speed", Plugin.DisabledRules.Value);
            }
            finally { Run("say /level public", "say /rule on speed"); }
            // The public preset set in the finally block is expected to bring back Block level
            // with auto-kick off.
            Assert.Equal(Level.Block, Plugin.CurrentLevel);
            Assert.False(Plugin.AutoKick.Value);
        }

        [Fact]
        public void Case_commands_dismiss_pardon_accept_and_unban()
        {
            string x = Join("Ruddock"), v = Join("Vendace");
            // The offender teleports the other player to a far point; each send is one strike.
            string strike = $"send {x} TeleportPlayer {v} 300,5,300 0";
            try
            {
                // With warmup at zero, findings count from the first strike rather than waiting
                // out the default five minutes.
                Plugin.WarmupMinutes.Value = 0;
                Run("say /level strict", strike, "wait 6", strike);
                Assert.Contains($"[CERTAIN teleport-other]  {x}", Run("say /logbook"));
                Assert.Contains($"#1  {x}", Run("say /cases"));
                // Case numbers must be numeric; both "#1" and a bare "2" are accepted further on.
                Assert.Contains("'one' is not a case number", Run("say /dismiss one"));
                Assert.Contains($"Case #1 dismissed - {x} cleared", Run("say /dismiss #1"));
                Assert.Contains($"{x} pardoned - strikes cleared.", Run($"say /pardon {x}"));
                // After the pardon the offender no longer has a line in the net status list.
                Assert.DoesNotContain($"  {x}: ", Run("say /net status"));

                // The same two strikes open case #2, so numbering carries on past the dismissed
                // case.
                Run("wait 6", strike, "wait 6", strike);
                Assert.Contains($"Case #2 accepted - {x} removed.", Run("say /accept 2"));
                // Accepting a case both drops the connection and puts the player on the wall,
                // which /unban then clears.
                Assert.False(S.Conn(x).IsActive);
                Assert.Contains($"  {x} - Fishwarden:", Run("say /wall"));
                Assert.Contains($"{x} taken off the wall", Run($"say /unban {x}"));
                Assert.DoesNotContain(x, Run("say /wall"));
            }
            finally { Run("say /level block"); Plugin.WarmupMinutes.Value = 5f; }
        }

        [Fact]
        public void Penalties_show_on_the_players()
        {
            string p = Join("Tarpon"), q = Join("Sculpin");
            // Gives the host enough money for the purchase sent on the next lines.
            MoneyManager.Instance._money.Value = 1000;
            string buy = $"send {p} BuyItem 6 {p} null {V(At(p))} 0 false";
            Run(buy, $"say /skunk {p}", "wait 1.5");
            // Skunk leaves the item in hand but sets its multiplier to zero.
            Assert.Equal(0f, P(p).Holding.HeldItem.Multiplier);
            Run($"say /unskunk {p}", $"say /butterfingers {p}", "wait 0.5");
            Assert.Null(P(p).Holding.HeldItem);
            // A second /butterfingers toggles it off, so this purchase stays in hand.
            Run($"say /butterfingers {p}", buy, "wait 2.5");
            Assert.NotNull(P(p).Holding.HeldItem);
            Assert.Contains("relieved of everything", Run($"say /strip {p}"));
            Assert.Null(P(p).Holding.HeldItem);

            var stood = At(p);
            Run($"say /freeze {p}", $"move {p} {V(stood + new Vector3(15f, 0f, 0f))}", "wait 0.5");
            // While frozen, a request to move 15 units away leaves the player exactly where they
            // stood.
            Assert.Equal(stood, At(p));
            Run($"say /freeze {p}", $"say /locker {p}");
            // The second /freeze unfreezes; locker then puts the player at the host's position
            // plus (900, 0, 900).
            Assert.Equal(Me + new Vector3(900f, 0f, 900f), At(p));

            Run($"say /blowback {p}", $"send {p} Punch {p} {q} false 0,0,0");
            // With blowback on, the punch lands on the puncher: p hits q and p dies.
            Assert.True(P(p).Dying.IsDead);
            Run($"say /blowback {p}");

            Run($"say /cooler {q}", "wait 0.2");
            Assert.True(P(q).Dying.IsDead);
            // After /uncooler the player can respawn, and is checked for health 100 four seconds
            // later.
            Run($"say /uncooler {q}", $"send {q} RespawnPlayer {q} {V(At(q))} 0", "wait 4");
            Assert.Equal(100, P(q).Vitals.Health);
            // Both players leave so their penalties cannot reach later tests.
            Run($"leave {p}", $"leave {q}");
        }

        [Fact]
        public void Chum_hangs_above_the_host_and_whoever_takes_it_is_the_finding()
        {
            string c = Join("Gannet");
            // The snapshot lets the new Tuna be told apart from ones already in the scene.
            var before = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude).ToList();
            Assert.Contains("Chum in the water: Tuna, 80m up.", Run("say /chum"));
            var chum = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude).Single(i => i.name.StartsWith("Tuna") && !before.Contains(i));
            // The message says 80m, so ChumHeight is 80 here, and the chum sits exactly that far
            // above the host.
            Assert.Equal(Me + Vector3.up * Plugin.ChumHeight.Value, chum.transform.position);

            // The rename gives SetItemHolder a unique name to look up.
            chum.name = "Chum" + c;   // other tests leave Tunas about
            var took = Run($"send {c} SetItemHolder Chum{c} {c} null");
            // Taking the chum is logged as a CERTAIN finding against the collector.
            Assert.Contains($"[CERTAIN chum]  {c}  Chum  collected chum placed 80m in the air", took);

            Run("say /chum");
            // The second /chum drops a new Tuna, found as the one more than 1 unit above the host;
            // the third /chum clears it.
            var again = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsInactive.Exclude).Single(i => i.name.StartsWith("Tuna") && i.transform.position.y > Me.y + 1f);
            Assert.Contains("Chum cleared.", Run("say /chum"));
            // A destroyed Unity object compares equal to null through Unity's == overload even
            // though the reference is still held, so Assert.Null would not pass here.
            Assert.True(again == null);
        }

        // Issue 6: the voice relay's gate.
        [Fact]
        public void A_muted_player_is_neither_heard_nor_read_and_is_announced_once_per_interval()
        {
            string m = Join("Mullet"), o = Join("Oarfish");
            var mine = P(m).GetComponent<PlayerVoice>();
            var theirs = P(o).GetComponent<PlayerVoice>();
            // Each frame relays one voice packet; notice is the start of a chat line announcing
            // that player.
            string frame = $"send {m} ServerRelayFrame 16", notice = $"[chat] {m}: ";
            Assert.Contains($"{m} has been muted for politics.", Run($"say /mute {m} politics"));
            try
            {
                Assert.DoesNotContain("vote for me", Run($"send {m} SendChatMessage {m} \"vote for me\""));
                // m sends three frames and o one, with five seconds between them, yet only o's
                // frame is counted and a single notice line appears. The notice is therefore held
                // back within the interval.
                var first = Run(frame, frame, $"send {o} ServerRelayFrame 16", "wait 5", frame);
                Assert.Equal(0, mine.Frames);
                Assert.Equal(1, theirs.Frames);
                Assert.Single(first.Split('\n'), l => l.StartsWith(notice));
                // Once a full MuteNoticeInterval has passed, the next muted frame announces the
                // player again.
                Assert.Contains(notice, Run($"wait {Plugin.MuteNoticeInterval.Value}", frame));
            }
            finally { Assert.Contains($"{m} can talk again.", Run($"say /mute {m}")); }
            Assert.Contains($"[chat] {m}: back", Run(frame, $"send {m} SendChatMessage {m} back"));
            // The frame sent after unmuting is the first one counted.
            Assert.Equal(1, mine.Frames);

            // A number ending a name is part of the name, not a category.
            Run("join \"Sea Bass 3\" 76561190000300003");
            // With no category given, the reason defaults to noise, and the trailing 3 stays in
            // the name.
            try { Assert.Contains("Sea Bass 3 has been muted for noise.", Run("say /mute Sea Bass 3")); }
            finally { Run("say /mute Sea Bass 3", "leave \"Sea Bass 3\""); }
        }

        [Fact]
        public void Purge_despawns_spare_bodies_and_lockdown_keeps_out_all_but_the_crew()
        {
            string k = Join("Kelpie"), out1 = Join("Corvina");
            // Counts player objects owned by Kelpie's connection, i.e. the real body plus any
            // spawned copies.
            int Bodies() => PlayerManager.Players.Count(p => p != null && p.Owner == S.Conn(k));
            try
            {
                // Kelpie goes on the crew first so the lockdown later keeps them in; the two
                // spawns make three bodies.
                Run($"say /crew {k}", $"spawn {k} 0,0,0 {k}x", $"spawn {k} 0,0,0 {k}y");
                Assert.Equal(3, Bodies());
                Assert.Contains($"Removed 2 spare copies of {k}.", Run($"say /purge {k}"));
                Assert.Equal(1, Bodies());
                // Purging again with one body left only reports it.
                Assert.Contains($"{k} only has the one body.", Run($"say /purge {k}"));
                Run($"spawn {k} 0,0,0");
                Assert.Contains("Removed ", Run("say /purge all"));
                Assert.Equal(1, Bodies());

                // About 2.5 seconds after lockdown, every connected player who is not crew has
                // been dropped.
                Assert.Contains("Lockdown ON", Run("say /lockdown", "wait 2.5"));
                Assert.False(S.Conn(out1).IsActive);
                Assert.True(S.Conn(k).IsActive);
                string late = Join("Dorado");
                Run("wait 2.5");
                // A player joining during lockdown is dropped as well.
                Assert.False(S.Conn(late).IsActive);
            }
            finally { Assert.Contains("Lockdown off", Run("say /lockdown")); Run($"say /uncrew {k}"); }
            string after = Join("Eulachon");
            Run("wait 2.5");
            // Once lockdown is off, new joiners stay connected.
            Assert.True(S.Conn(after).IsActive);
        }

        [Fact]
        public void Island_and_fly_move_the_lobby_and_the_host()
        {
            string w = Join("Wrasse");
            int start = OnlineIslandManager.CurIsland;
            try
            {
                // Status counts islands from 1 while CurIsland counts from 0; five islands wrap,
                // e.g. CurIsland 4 plus next gives 0.
                Assert.Contains($"Island {start + 1} of 5", Run("say /island status"));
                Run("say /island next");
                Assert.Equal((start + 1) % 5, OnlineIslandManager.CurIsland);
                // Moving the lobby also takes other players to the new island's spawn, within 10
                // units.
                Assert.True(Vector3.Distance(At(w), IslandManager.Spawns[OnlineIslandManager.CurIsland]) < 10f);
                Run("say /island prev");
                Assert.Equal(start, OnlineIslandManager.CurIsland);
                Assert.Contains("Everyone moved to island 3 of 5.", Run("say /island 3"));
                Assert.Equal(2, OnlineIslandManager.CurIsland);
                // Numbers outside 1 to 5 are refused.
                Assert.Contains("Islands are 1 to 5", Run("say /island 9"));

                float y = Me.y;
                Run("say /fly", "hold Space", "wait 0.5", "release Space", "wait 0.2");
                // Holding Space for half a second should climb 9 to 11 units, about 20 per second.
                Assert.InRange(Me.y - y, 9f, 11f);
                Run("say /fly", "wait 2");
                // With fly off, two seconds is enough to drop back within 0.1 of the starting
                // height.
                Assert.InRange(Me.y, y - 0.1f, y + 0.1f);
            }
            finally { Run($"say /island {start + 1}"); }
        }

        [Fact]
        public void Trace_logs_untargeted_rpcs_only_while_on()
        {
            string t = Join("Tilefish");
            try
            {
                Run("say /trace off");
                // With trace off there is no log, but the RPC still takes effect.
                Assert.DoesNotContain("[Trace]", Run($"send {t} SetIsAfk {t} true"));
                Assert.True(P(t).IsAfk);
                Run("say /trace on");
                // The first untargeted call is logged with its running count; later ones are
                // counted without a log line, as the x2 in status shows.
                Assert.Contains($"[Trace] {t} -> SelectInvSlot  (x1 so far, no rule for this one)", Run($"send {t} SelectInvSlot {t} 2"));
                Assert.DoesNotContain("[Trace]", Run($"send {t} SelectInvSlot {t} 3"));
                Assert.Contains($"{t}:SelectInvSlot   x2", Run("say /trace status"));
                // Trace all logs every call, even one with a rule, and sets TraceEverything.
                Assert.Contains($"[Traffic] {t} -> SetIsAfk", Run("say /trace all", $"send {t} SetIsAfk {t} false"));
                Assert.True(Plugin.TraceEverything.Value);
            }
            finally { Run("say /trace off", "say /trace on"); }
            // Turning trace off and on again leaves it on but clears trace-all.
            Assert.False(Plugin.TraceEverything.Value);
        }

        [Fact]
        public void Selftest_stress_and_report()
        {
            Join("Snapper");
            Assert.Matches(@"Self-test: \d+ passed, 0 failed", Run("say /selftest"));
            var stress = Run("say /stress 500");
            Assert.Contains("Flooded 500 findings", stress);
            // Of 500 flooded findings one is reported and the other 499 are suppressed.
            Assert.Contains("reported 1, suppressed 499", stress);
            Assert.Contains("Flooded 20,000 findings", Run("say /stress lots"));
            // The report path is read from the command's reply so the file itself can be checked.
            var path = Regex.Match(Run("say /report"), @"Report written: (\S+)").Groups[1].Value;
            Assert.StartsWith("Fishwarden 2.0.0 - session report", File.ReadAllText(path));
        }

        [Fact]
        public void Hotkeys_work_and_stay_quiet_while_typing_or_paused()
        {
            string g = Join("Grouper"), h = Join("Halibut");
            int island = OnlineIslandManager.CurIsland;
            try
            {
                // F1 and F3 are toggles: the first press takes their text off the screen and the
                // second brings it back.
                Assert.DoesNotContain("2.0.0  build", Run("key F1", "screen"));
                Assert.Contains("2.0.0  build", Run("key F1", "screen"));
                Assert.DoesNotContain("F4  -  open the console", Run("key F3", "screen"));
                Assert.Contains("F4  -  open the console", Run("key F3", "screen"));

                // From Block, F2 raises the level to Strict; Shift+F2 then drops it to Watch and
                // announces this.
                Run("say /level block", "key F2");
                Assert.Equal(Level.Strict, Plugin.CurrentLevel);
                Assert.Contains("[chat] Host: <color=#FF7A63><b>[WARDEN]</b></color> [Fishwarden] stood down to watching only.", Run("key Shift+F2"));
                Assert.Equal(Level.Watch, Plugin.CurrentLevel);

                var here = Me;
                // With the console open, held W does not move the host on the ground plane; after
                // it closes, W moves the host again.
                Run("key F4", "hold W", "wait 0.5", "release W");
                Assert.True(Player.LocalPlayer.BlockInputs);
                Assert.Equal((here.x, here.z), (Me.x, Me.z));
                Run("key F4", "hold W", "wait 0.5", "release W");
                Assert.False(Player.LocalPlayer.BlockInputs);
                Assert.NotEqual((here.x, here.z), (Me.x, Me.z));

                here = Me;
                Run("key G", "hold Space", "hold LeftShift", "wait 0.25", "release LeftShift", "release Space", "wait 0.1");
                // G turns on fly, and Shift boosts it; in 0.25 s the climb should be within 2 of
                // FlySpeed × FlyBoost × 0.25.
                Assert.InRange(Me.y - here.y, Plugin.FlySpeed.Value * Plugin.FlyBoost.Value * 0.25f - 2f, Plugin.FlySpeed.Value * Plugin.FlyBoost.Value * 0.25f + 2f);
                // G turns fly off, and three seconds lets the host land before the island keys are
                // tried.
                Run("key G", "wait 3");

                Run("key .");
                Assert.Equal((island + 1) % 5, OnlineIslandManager.CurIsland);
                Run("key ,", "wait 0.1");
                Assert.Equal(island, OnlineIslandManager.CurIsland);

                var cam = Player.LocalPlayer.CurCam.transform;
                // g is placed 20 ahead of the camera and h 20 to its side, so PageUp smites only
                // the one in view.
                Run($"move {g} {V(cam.position + cam.forward * 20f - Vector3.up)}", $"move {h} {V(cam.position + cam.right * 20f)}");
                Assert.Contains($"{g} has been smitten.", Run("key PageUp"));
                Assert.True(P(g).Dying.IsDead);
                Assert.False(P(h).Dying.IsDead);

                // Each pair opens and then closes the chat box or the pause menu. While either is
                // open, every hotkey must do nothing: the level and island stay put and h, now in
                // view, stays alive.
                foreach (var (open, close) in new[] { ("chat open", "chat close"), ("key Escape", "key Escape") })
                {
                    Run(open, $"move {h} {V(cam.position + cam.forward * 20f - Vector3.up)}", "wait 0.5");
                    var quiet = Run("key F2", "key Shift+F2", "key G", "key .", "key F4", "key PageUp");
                    foreach (var said in new[] { "stood down", "Fly on", "Everyone moved", "smitten" }) Assert.DoesNotContain(said, quiet);
                    Assert.Equal(Level.Watch, Plugin.CurrentLevel);
                    Assert.Equal(island, OnlineIslandManager.CurIsland);
                    Assert.False(P(h).Dying.IsDead);
                    Run(close);
                    Assert.False(Player.LocalPlayer.BlockInputs);
                }
            }
            finally { CloseConsole(); Run("say /level block", $"say /island {island + 1}", $"leave {g}", $"leave {h}"); }
        }

        [Fact]
        public void Console_switches_friendly_fire_raises_the_lobby_and_sends_the_boss_away()
        {
            string f = Join("Flounder"), e = Join("Eelpout");
            var server = UnityEngine.Object.FindAnyObjectByType<NetworkManager>().ServerManager;
            // The lobby caps are saved so finally can put them back after the console raises them.
            int cap = server.GetMaximumClients(), max = SteamLobby.MaxPlayers;
            try
            {
                Plugin.NativeConsole.Value = true;
                // The button shows the current state, so clicking "ON" turns friendly fire off;
                // the punch that follows does no damage.
                Run("key F4", "click \"✓  Friendly fire: ON\"");
                Assert.False(ServerSettings.UseFriendlyFire);
                int hp = P(e).Vitals.Health;
                Run($"send {f} Punch {f} {e} false 0,0,0");
                Assert.Equal(hp, P(e).Vitals.Health);
                Run("click Friendly fire: OFF");
                Assert.True(ServerSettings.UseFriendlyFire);

                // Raising the lobby sets all three limits, FishNet's client cap,
                // SteamLobby.MaxPlayers and the Steam lobby member limit, to 12.
                Assert.Contains("Lobby raised to 12 (FishNet 1 game field(s, may be inert) Steam).", Run("click Lobby holds whatever the game says"));
                Assert.Equal(12, server.GetMaximumClients());
                Assert.Equal(12, SteamLobby.MaxPlayers);
                Assert.Equal(12, SteamMatchmaking.GetLobbyMemberLimit(SteamLobby.CurrentLobbyID));

                Run("boss Kraken 0,-5,-60 900");
                var boss = BossManager.Boss;
                Assert.Contains("Kraken sent away.", Run("click Send the boss away"));
                Assert.True(boss.IsDead);
                // Checked with == for the same reason as the chum: Unity reports the destroyed
                // boss as null.
                Assert.True(boss == null);
                Assert.Contains("There is no boss up.", Run("click Send the boss away"));
            }
            finally
            {
                CloseConsole();
                Plugin.NativeConsole.Value = false;
                Plugin.LobbySize.Value = 0;
                server.SetMaximumClients(cap);
                SteamLobby.MaxPlayers = max;
                // Removing the stub's entry makes later lookups of this lobby's limit return 0
                // again.
                SteamMatchmaking.MemberLimits.Remove(SteamLobby.CurrentLobbyID);
            }
        }

        // Issue 6: the drawn console's right column.
        [Fact]
        public void Tweaks_column_moves_the_lobby_and_flips_the_two_fixes()
        {
            // The plugin's settings file, read back to confirm each toggle is written out straight
            // away.
            string cfg = Path.Combine(BepInEx.Paths.ConfigPath, "com.jaldafen.fishwarden.cfg");
            int start = OnlineIslandManager.CurIsland;
            try
            {
                var screen = Run("key F4", "screen");
                Assert.Contains("[screen] MARLOW'S TWEAKS", screen);
                Assert.Contains("[screen] [x] Fix black screen on join", screen);
                Run("click \"Next island   (.)\"");
                Assert.Equal((start + 1) % 5, OnlineIslandManager.CurIsland);
                // The drawn console shows the island counted from 1, matching the chat status.
                Assert.Contains($"[screen] Island {(start + 1) % 5 + 1} of 5", Run("screen"));
                Run("click \"Previous island   (,)\"");
                Assert.Equal(start, OnlineIslandManager.CurIsland);

                // Each click flips its fix, and the new value reaches the config file before the
                // next read.
                Run("click Fix black screen on join", "click Fix the sinking boat");
                Assert.False(Plugin.FixJoining.Value);
                Assert.False(Plugin.PruneBrokenPlayers.Value);
                Assert.Contains("FixBlackScreenOnJoin = false", File.ReadAllText(cfg));
                Assert.Contains("FixSinkingBoat = false", File.ReadAllText(cfg));
                Assert.Contains("[screen] [ ] Fix the sinking boat", Run("screen"));
                Run("click Fix black screen on join", "click Fix the sinking boat");
                Assert.Contains("FixBlackScreenOnJoin = true", File.ReadAllText(cfg));
            }
            finally { CloseConsole(); Plugin.FixJoining.Value = true; Plugin.PruneBrokenPlayers.Value = true; }
        }
    }
}

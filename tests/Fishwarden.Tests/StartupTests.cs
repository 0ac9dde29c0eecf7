/*
 * Tests for a game server plugin's startup and session behaviour. The A1 tests launch the host
 * program as a separate dotnet process on a new temporary game root, edit the settings file it
 * wrote, start it again and check the printed messages and the file. The other tests drive the
 * shared in-process lobby through Run and Join, which come from LobbyTest, and check logs, lobby
 * caps, deferred player initialization and pruning of broken player entries. Because that lobby is
 * shared across tests, any test that changes a setting or cap restores it in a finally block.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using FishNet.Managing;
using Steamworks;
using UnityEngine;
using Xunit;

namespace Fishwarden.Tests
{
    /// <summary>Issue 14: loading and restarts (A1), the start of a hosting session (A2), the two game fixes (E3, E4).</summary>
    public class StartupTests : LobbyTest
    {
        public StartupTests(Lobby lobby) : base(lobby) { }

        // ---------------------------------------------------------------- A1: the host program started afresh, twice

        static string NewRoot() => Path.Combine(Path.GetTempPath(), "fishwarden-start-" + Guid.NewGuid().ToString("N"));
        /// <summary>
        /// Path of the settings file the host writes under a root. The A1 tests read it, and edit
        /// it between the two starts.
        /// </summary>
        static string Cfg(string root) => Path.Combine(root, "BepInEx", "config", "com.jaldafen.fishwarden.cfg");

        /// <summary>Runs the host program as its own process on game root <paramref name="root"/> and returns what it printed.</summary>
        static string Start(string root, params string[] script)
        {
            // The root must exist before the script file is written, because WriteAllLines does
            // not create directories.
            Directory.CreateDirectory(root);
            string file = Path.Combine(root, "script.txt");
            // Each script argument becomes one line of the file. The file path is passed to the
            // host as its last argument.
            File.WriteAllLines(file, script);
            // Uses DOTNET_HOST_PATH when it is set, and otherwise a plain "dotnet" resolved from
            // PATH.
            var psi = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false };
            // ArgumentList quotes each entry separately, so a temp path containing spaces still
            // reaches the host as one argument.
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Fishwarden.Host.dll"), "--root", root, file }) psi.ArgumentList.Add(arg);
            using var p = Process.Start(psi);
            // Standard error is read asynchronously while standard output is read to its end. If
            // either pipe filled up unread, the child could block and the two waits would hang.
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            p.WaitForExit();
            // A nonzero exit fails the test, with both streams as the message.
            Assert.True(p.ExitCode == 0, output + err.Result);
            return output;
        }

        /// <summary>The host edits the settings file by hand: "Key = value" lines replaced.</summary>
        static void Edit(string cfg, params (string key, string value)[] edits) =>
            File.WriteAllLines(cfg, File.ReadAllLines(cfg).Select(l =>
                edits.Where(e => l.StartsWith(e.key + " = ")).Select(e => e.key + " = " + e.value).FirstOrDefault() ?? l));

        [Fact]
        public void A1_the_settings_file_holds_every_setting_and_a_changed_value_is_used_after_a_restart()
        {
            // One root serves both starts, so the second run sees the file the first run created.
            string root = NewRoot();
            string first = Start(root, "show");
            var text = File.ReadAllText(Cfg(root));
            // The file has one "# Setting type: " header per entry, so this count equals the
            // plugin's config count only if every setting was written.
            Assert.Equal(S.Plugin.Config.Count, Regex.Matches(text, "^# Setting type: ", RegexOptions.Multiline).Count);
            Assert.Contains("KickThreshold = 20", text);
            Assert.Contains("[Config] every setting matches the code default.", first);
            Assert.Contains("[TackleCheck] 37/37 RPC guards resolved.", first);
            Assert.Contains("v2.0.0 armed. 37 guards armed. BLOCKING", first);
            Assert.Contains("[Fishwarden] running Fishwarden.dll built ", first);

            // Edits the file while no host is running. The second start must pick up KickThreshold
            // 30 and the Strict level, and report them as differing from the code defaults.
            Edit(Cfg(root), ("KickThreshold", "30"), ("StartLevel", "Strict"));
            string second = Start(root, "show");
            Assert.Contains("[Config]    Guard/KickThreshold = 30 (code says 20)", second);
            Assert.Contains("[Config]    Guard/StartLevel = Strict (code says Block)", second);
            Assert.Contains("v2.0.0 armed. 37 guards armed. STRICT", second);
            // The restart keeps the edited value in the file rather than writing the default back
            // over it.
            Assert.Contains("KickThreshold = 30", File.ReadAllText(Cfg(root)));
        }

        [Fact]
        public void A1_a_custom_cost_policy_survives_a_restart_and_values_that_do_not_parse_leave_the_defaults()
        {
            string root = NewRoot();
            Start(root, "show");
            // ProvenCosts and SuspicionCosts get values that form a combination with no preset
            // name, which is reported as CUSTOM. StartLevel and KickThreshold get text that cannot
            // be parsed.
            Edit(Cfg(root), ("ProvenCosts", "Remove"), ("SuspicionCosts", "Log"), ("StartLevel", "Sideways"), ("KickThreshold", "lots"));
            string o = Start(root, "say /level status");
            Assert.Contains("keeping a custom policy: CUSTOM - proven cheats are removed, suspicious ones are watched", o);
            Assert.Contains("Fishwarden 2.0.0 - CUSTOM - proven cheats are removed", o);
            // The unparsed StartLevel text is still listed as differing, but the armed line below
            // shows Block in effect.
            Assert.Contains("Guard/StartLevel = Sideways (code says Block)", o);
            Assert.Contains("v2.0.0 armed. 37 guards armed. BLOCKING", o);        // a level that does not parse leaves Block
            Assert.DoesNotContain("Guard/KickThreshold", o);                       // a number that does not parse: the default
            // After the run the file holds the default 20 again instead of "lots".
            Assert.Contains("KickThreshold = 20", File.ReadAllText(Cfg(root)));
        }

        // ---------------------------------------------------------------- A2

        static Match LogOpened(string output) => Regex.Match(output, @"\[Fishwarden\] hosting - log open at (\S+)");

        [Fact]
        public void A2_the_rising_edge_of_hosting_opens_a_new_log_once_and_raises_the_lobby_caps()
        {
            // The manager and lobby ID are captured first so that the finally block can undo the
            // caps on the same objects.
            var nm = UnityEngine.Object.FindAnyObjectByType<NetworkManager>();
            var lobby = SteamLobby.CurrentLobbyID;
            // Searches the log lines newest first, so the match is the most recent "log open"
            // line. The value is empty when there is none.
            string before = LogOpened(string.Join("\n", S.Lines.AsEnumerable().Reverse())).Groups[1].Value;
            try
            {
                Run("config Lobby/MaxPlayers 8");
                // Without the pause, a new log opened within the same second could reuse the
                // earlier name, and the NotEqual check would fail.
                Thread.Sleep(1100);                                                   // the file name has a one-second stamp
                // Going to guest and back to host produces one rising edge of hosting. The wait
                // gives the one-time start work time to finish.
                var o = Run("guest", "host", "wait 1");
                // Exactly one "log open" line shows the log is opened once per edge, not on every
                // tick while hosting.
                Assert.Single(Regex.Matches(o, "hosting - log open at"));
                string file = LogOpened(o).Groups[1].Value;
                Assert.NotEqual(before, file);
                Assert.StartsWith("Fishwarden 2.0.0 - Poacher's Log", File.ReadAllText(file));
                Assert.Contains("[Lobby] Lobby raised to 8 (FishNet ", o);
                Assert.Equal(8, nm.ServerManager.GetMaximumClients());
                Assert.Equal(8, SteamLobby.MaxPlayers);
                // The new cap of 8 must reach all three places: the FishNet server, the game's
                // lobby field and the Steam lobby.
                Assert.Equal(8, SteamMatchmaking.GetLobbyMemberLimit(lobby));
            }
            finally
            {
                Run("config Lobby/MaxPlayers 0");
                // Puts fixed values back: 4095 clients, 4 Steam players, and no recorded member
                // limit for this lobby.
                nm.ServerManager.SetMaximumClients(4095);
                SteamLobby.MaxPlayers = 4;
                SteamMatchmaking.MemberLimits.Remove(lobby);
            }
        }

        [Fact]
        public void A2_a_second_hosting_session_starts_fresh()
        {
            string a = Join("Fre");
            // Sends n AddProjectile shots numbered from `from`, 0.3 s apart, all from the player's
            // held item.
            string Shots(int from, int n) => Run(Enumerable.Range(from, n).SelectMany(i => new[] { $"send {a} AddProjectile {a} {a}.held {i} 1 4,2.6,0 0,0,1", "wait 0.3" }).ToArray());
            Run($"send {a} TakeItemFromNpc {a} 2");
            var o = Shots(1, 10);
            // Ends the hosting session and starts a new one between the two volleys.
            o += Run("guest", "host");
            o += Shots(11, 5);                         // 15 without a reload, but only 5 of them this session (the Pistol allows 12)
            // No "no-reload" report means the shot count was reset when the new session began.
            Assert.DoesNotContain("no-reload", o);
            Run("leave " + a);
        }

        // ---------------------------------------------------------------- E3

        string Since(int mark) => string.Join("\n", S.Lines.Skip(mark));

        [Fact]
        public void E3_a_late_client_object_defers_initialization_until_it_arrives()
        {
            // The mark is the line count before the join, so Since(mark) sees only lines produced
            // from the join onward.
            int mark = S.Lines.Count;
            string a = Join("Lat", "late");
            Assert.Contains("[JoinFix] Client object for connection", Since(mark));
            Assert.Contains("hasn't spawned yet", Since(mark));
            Assert.False(P(a).Initialized);
            // Within half a second the late client object arrives, and the deferred initialization
            // runs and completes.
            Assert.Contains("[JoinFix] deferred InitializePlayer completed for connection", Run("wait 0.5"));
            Assert.True(P(a).Initialized);
        }

        [Fact]
        public void E3_the_join_fix_gives_up_after_15_seconds_and_without_it_initialization_throws()
        {
            // With "late 20" the client object arrives only after 20 s, past the 15 s limit.
            string a = Join("Tmo", "late 20");
            // At 14 s no give-up is reported; by 16 s it has been.
            var o = Run("wait 14");
            Assert.DoesNotContain("gave up", o);
            Assert.Contains("[JoinFix] gave up after 15s waiting for the Client of connection", Run("wait 2"));
            Run("wait 5");                                                            // the Client arrives at 20 s: too late
            Assert.False(P(a).Initialized);

            try
            {
                // Turns the join fix off; the finally block turns it back on for the other tests.
                Run("config Fixes/FixBlackScreenOnJoin false");
                int mark = S.Lines.Count;
                string b = Join("Nof", "late");
                Run("wait 0.5");
                Assert.Contains("SpawnPlayer from " + b + " threw NullReferenceException", Since(mark));
                // With the fix off there are no JoinFix lines, only the exception thrown from
                // SpawnPlayer.
                Assert.DoesNotContain("[JoinFix]", Since(mark));
                Assert.False(P(b).Initialized);                                       // the black screen
            }
            finally { Run("config Fixes/FixBlackScreenOnJoin true"); }
        }

        // ---------------------------------------------------------------- E4

        [Fact]
        public void E4_a_destroyed_entry_is_pruned_from_every_player_list()
        {
            string a = Join("Brk");
            var p = P(a);
            // A "broken" leave leaves entries whose Transform is missing, which the guard must
            // drop.
            var o = Run($"leave {a} broken", "wait 0.2");
            Assert.Contains("[PlayerListGuard] dropped 3 player entry/entries with a missing Transform", o);
            foreach (var list in new[] { PlayerManager.Players, PlayerManager.AlivePlayers, PlayerManager.OtherPlayers })
                Assert.DoesNotContain(list, x => ReferenceEquals(x, p));
            // The boat still rests exactly at water height, so the broken entry did not sink it.
            Assert.Equal(WaterManager.WaterHeight, Boat.Current.transform.position.y);
        }

        [Fact]
        public void E4_with_the_fix_off_the_entry_stays_and_the_boat_sinks()
        {
            string a = Join("Snk");
            var p = P(a);
            try
            {
                // With the fix off, the broken entry is kept, and after 0.5 s the boat is more
                // than 0.5 below the water height.
                Run("config Fixes/FixSinkingBoat false", $"leave {a} broken", "wait 0.5");
                Assert.Contains(PlayerManager.Players, x => ReferenceEquals(x, p));
                Assert.True(Boat.Current.transform.position.y < WaterManager.WaterHeight - 0.5f);
            }
            finally { Run("config Fixes/FixSinkingBoat true", "wait 0.2"); }
            // After the fix is turned back on and 0.2 s pass, the entry that was already broken is
            // pruned as well.
            Assert.DoesNotContain(PlayerManager.Players, x => ReferenceEquals(x, p));
        }
    }
}

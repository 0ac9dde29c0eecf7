/*
 * Checks the host's screens through text the lobby prints on the "screen" command: the overlay,
 * the drawn F4 console, and the native console built from the game's menu buttons. Clicks, keys
 * and slides go through Run, and the results are read back from the printed text, from player
 * state, and from the plugin's settings and .cfg file. F1, F3 and F4 are toggles, so each test
 * presses them again in finally only as needed to leave the screen closed. It also switches the
 * native console off again, so later tests start from the same screen. The fallback test runs the
 * host program in its own process, because a scene without a CanvasManager cannot be shown in a
 * process that has already built the native console.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using Xunit;

namespace Fishwarden.Tests
{
    /// <summary>The overlay, the drawn console and the native console, as the host sees and clicks them.</summary>
    public sealed class ScreenTests : LobbyTest
    {
        public ScreenTests(Lobby lobby) : base(lobby) { }

        /// <summary>Joins a clean player and one with a proven finding (10 strikes), back on the island.</summary>
        (string clean, string caught) Pair()
        {
            string a = Join("Alice"), b = Join("Bob");
            // Bob moves Alice rather than himself, so his single proven finding is teleport-other,
            // worth 10 strikes.
            Run($"send {b} TeleportPlayer {a} 300,5,300 0", $"move {b} 6,1,0");
            return (a, b);
        }

        /// <summary>Whether holding W for half a second moves the host (who is put back after).</summary>
        bool HostMovesWithW()
        {
            var from = Player.LocalPlayer.transform.position;
            Run("hold W", "wait 0.5", "release W");
            // A tenth of a unit is the smallest shift counted as movement.
            bool moved = (Player.LocalPlayer.transform.position - from).magnitude > 0.1f;
            // The host is put back so the next check starts from the same spot.
            Player.LocalPlayer.transform.position = from;
            return moved;
        }

        [Fact]
        public void Overlay_ShowsStatusAndHelp_AndF1F3HideAndShowThem()
        {
            var (_, bob) = Pair();
            string shown = Run("screen");
            Assert.Contains("FISH WARDEN ADMIN MOD 2.0.0", shown);
            Assert.Contains("[screen] BLOCKING - proven cheats do not work", shown);
            // The regex allows any run of spaces between the name and the strike count.
            Assert.Matches($@"\[screen\]    {bob} +10 strikes", shown);
            Assert.Contains("Just now:", shown);
            Assert.Matches($@"\[CERTAIN teleport-other\]  {bob}  TeleportPlayer", shown);
            Assert.Contains("[screen] F4  -  open the console", shown);
            try
            {
                // F1 hides the status block while the help stays up, and F3 then hides the help as
                // well, leaving no screen lines at all.
                string noStatus = Run("key F1", "screen");
                Assert.DoesNotContain("Just now:", noStatus);
                Assert.Contains("F3 hides this", noStatus);
                string neither = Run("key F3", "screen");
                Assert.DoesNotContain("F3 hides this", neither);
                Assert.DoesNotContain("[screen]", neither);
            }
            finally { Run("key F1", "key F3"); }
            Assert.Contains("Just now:", Run("screen"));
            Assert.Contains("F3 hides this", Run("screen"));
        }

        [Fact]
        public void DrawnConsole_LocksMovement_ActsOnThePickedPlayer_AndWritesSettings()
        {
            var (_, bob) = Pair();
            string cfg = Path.Combine(Lobby.Root, "BepInEx", "config", "com.jaldafen.fishwarden.cfg");
            try
            {
                string open = Run("key F4", "screen");
                Assert.Contains("[screen] FISH WARDEN   —   F4 closes   ·   look and movement are locked", open);
                Assert.Contains("[screen] [Lock lobby]", open);
                Assert.False(HostMovesWithW());

                // Clicking Bob's row makes him the player the buttons act on, which shows his
                // SteamID and the Cooler button.
                string picked = Run($"click {bob} 10 strikes", "screen");
                Assert.Contains("steam " + P(bob).SteamID, picked);
                Assert.Contains("[screen] [Cooler]", picked);

                // The cooler keeps knocking them down; "Out of cooler" lets them up.
                Run("click Cooler", "wait 1");
                Assert.True(P(bob).Dying.IsDead);
                Assert.Contains($"[Dashboard] {bob} is out of the cooler.", Run("click Out of cooler"));
                // Bob is only seen to stay up after this respawn because he was let out of the
                // cooler first.
                Run($"send {bob} RespawnPlayer {bob} 6,1,0 0", "wait 3");
                Assert.False(P(bob).Dying.IsDead);

                // The fold-out's slider writes its setting to the .cfg at once.
                Run("click Warden settings");
                Assert.Contains("slide Strikes before removal to 35", Run("slide Strikes before removal 35"));
                // The slider updates the live setting and the .cfg file together, with no separate
                // save step.
                Assert.Equal(35, Plugin.KickThreshold.Value);
                Assert.Contains("KickThreshold = 35", File.ReadAllText(cfg));
                Assert.Contains("no slider under that label", Run("slide Nothing here 3"));
                Run("click Hide warden settings");
            }
            finally
            {
                // The threshold goes back to its default of 20, and F4 is pressed only if the
                // console is still open, since a second press would reopen it.
                Run("config Guard/KickThreshold 20");
                if (Run("screen").Contains("F4 closes")) Run("key F4");
            }
            Assert.DoesNotContain("F4 closes", Run("screen"));
            Assert.True(HostMovesWithW());
        }

        [Fact]
        public void NativeConsole_BuildsFromTheMenuButtons_TabsAndRowsDoTheirJob_AndAudits()
        {
            var (alice, bob) = Pair();
            Run("config Interface/NativeConsole true");
            try
            {
                string open = Run("key F4", "wait 0.2");
                Assert.Contains("[Audit] ---- console layout ----", open);
                Assert.DoesNotContain("Fishwarden_Canvas/EndersGambit: no size", open);
                string warden = Run("screen");
                Assert.Contains("[screen] WHO IS HERE", warden);
                Assert.Contains($"[screen] {bob}   10", warden);
                Assert.Contains("[screen] THE GUARD", warden);
                Assert.DoesNotContain("open the console", warden);   // the overlay steps aside

                Assert.Contains($"[screen] ON {bob.ToUpperInvariant()}", Run($"click {bob} 10", "screen"));
                Assert.Contains($"[Console] clicked \"Freeze\" -> {bob} is frozen where they stand.", Run("click Freeze"));
                Run($"move {bob} 40,1,0", "wait 1");
                // The position is compared to one decimal place: the freeze keeps x at 6 even
                // though a move to 40 was sent.
                Assert.Equal(6f, P(bob).transform.position.x, 1);
                Assert.Contains($"{bob} can move again.", Run("click ✓ Let them move"));

                string settings = Run("click SETTINGS", "click Every check (57)", "screen");
                Assert.Contains("[screen] WHAT IT COSTS", settings);
                Assert.Contains("[screen] ✓       refuse it: yes", settings);

                Assert.Contains("[screen] VANILLA BUG FIXES", Run("click QUAVORIO'S TWEAKS", "screen"));
                // A leading ✓ marks a switch that is on. Clicking it turns PruneBrokenPlayers off,
                // and the same label without the mark turns it back on.
                Run("click ✓ Fix the sinking boat");
                Assert.False(Plugin.PruneBrokenPlayers.Value);
                Run("click Fix the sinking boat");
                Assert.True(Plugin.PruneBrokenPlayers.Value);
                Run("click Hide the checks", "click WARDEN");

                // A case the guard opens while nobody clicks reaches the rail within a second.
                Run("say /level strict", $"send {bob} SendFinishGame", "wait 1.1");
                Assert.Contains($"[screen] REMOVE {bob.ToUpperInvariant()}  (20)", Run("screen"));
            }
            finally
            {
                if (Run("screen").Contains("WHO IS HERE")) Run("key F4");
                Run("config Interface/NativeConsole false", "say /level block");
            }
            Assert.DoesNotContain("WHO IS HERE", Run("screen"));
            Assert.NotNull(P(alice));

            // A scene load puts new menu buttons in place of the ones the console was built from.
            var old = UnityEngine.Object.FindObjectsByType<UnityEngine.UI.Button>(UnityEngine.FindObjectsInactive.Include)
                .Select(b => b.gameObject).Where(g => g.transform.parent.name == "Main Menu").ToList();
            UnityEngine.Object.FindAnyObjectByType<CanvasManager>().SetMenu(old.Select(g => UnityEngine.Object.Instantiate(g, g.transform.parent)).ToList());
            old.ForEach(UnityEngine.Object.Destroy);
            try { Assert.Contains("[screen] WHO IS HERE", Run("config Interface/NativeConsole true", "key F4", "screen")); }
            finally { Run("key F4", "config Interface/NativeConsole false"); }
        }

        [Fact]
        public void NativeConsole_GraveRow_AsksForASecondPress_AndALateOneOnlyAsksAgain()
        {
            var (_, bob) = Pair();
            Run("config Interface/NativeConsole true");
            try
            {
                Run("key F4", $"click {bob} 10");
                // The first press only arms the removal and asks for confirmation, so Bob is still
                // in the lobby.
                string asked = Run("click REMOVE FROM LOBBY", "screen");
                Assert.Contains($"Remove {bob}?  Click again to confirm.", asked);
                Assert.NotNull(P(bob));

                // Five seconds on, the second press arms it again rather than removing.
                Run("wait 6");
                Assert.Contains($"Remove {bob}?  Click again to confirm.", Run($"click Remove {bob}?", "screen"));
                Assert.NotNull(P(bob));

                // A press that comes soon enough after the re-arming confirms the removal.
                Assert.Contains($"[Console] confirmed \"REMOVE FROM LOBBY\" -> {bob} removed.", Run($"click Remove {bob}?"));
                Assert.Null(P(bob));
            }
            finally
            {
                if (Run("screen").Contains("WHO IS HERE")) Run("key F4");
                // Bob is run through /unban so his removal here does not carry over to later
                // tests.
                Run("config Interface/NativeConsole false", $"say /unban {bob}");
            }
        }

        // Once the native console has been built in a process its parts stay found, so the scene
        // without a CanvasManager is shown by a fresh run of the host program.
        [Fact]
        public void NativeConsole_WithNoCanvasManager_FallsBackToTheDrawnOne()
        {
            string dir = Path.Combine(Path.GetTempPath(), "fishwarden-fallback-" + Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            string script = Path.Combine(dir, "script.txt");
            // Here the commands come from a script file passed as an argument rather than from
            // standard input. CanvasManager is destroyed before F4, so the native console has
            // nothing to build on.
            File.WriteAllText(script, "config Interface/NativeConsole true\ndestroy CanvasManager\nkey F4\nscreen\n");
            var run = new ProcessStartInfo(Environment.GetEnvironmentVariable("DOTNET_HOST_PATH") ?? "dotnet")
            { RedirectStandardOutput = true, RedirectStandardError = true };
            foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "Fishwarden.Host.dll"), "--root", Path.Combine(dir, "root"), script })
                run.ArgumentList.Add(arg);
            using var p = Process.Start(run);
            var err = p.StandardError.ReadToEndAsync();
            string output = p.StandardOutput.ReadToEnd();
            // The two-minute limit turns a hung child into a failure rather than a stalled test
            // run.
            Assert.True(p.WaitForExit(120000));
            try
            {
                // Only standard output is checked; a missing line fails the test, and the
                // temporary folder is still removed in finally.
                Assert.Contains("[Console] native UI unavailable (CanvasManager not in the scene yet), using the drawn one.", output);
                Assert.Contains("[screen] FISH WARDEN   —   F4 closes   ·   look and movement are locked", output);
                Assert.DoesNotContain("WHO IS HERE", output);
            }
            finally { Directory.Delete(dir, true); }
        }
    }
}

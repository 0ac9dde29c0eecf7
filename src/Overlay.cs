/*
 * Draws an IMGUI overlay on each call to Draw, and draws nothing while the native console is open.
 * Draw first rebuilds two cached label styles whenever the font from NativeLook changes, then
 * refreshes a shared pulse value. It then draws the status panel and the help panel according to
 * their public toggles, and finally resets GUI.color. The status panel stacks labels down from the
 * top-left using a running y offset, and stops early if the guard failed to attach or if the local
 * player is a guest.
 */
using UnityEngine;

namespace Fishwarden;

/// <summary>
/// On-screen IMGUI overlay with two panels, both toggleable:
///   status - top-left: guard state, pending decisions, strikes and recent events
///   help   - top-right: where the console is and how to hide this
/// </summary>
internal static class Overlay
{
    /// <summary>
    /// Pad is the top margin and the left margin of the status panel, and the right margin of the
    /// help panel; Row is the vertical step between lines.
    /// </summary>
    const int Pad = 12;
    const int Row = 19;
    const int HelpWidth = 430;

    static GUIStyle _left, _right;
    static Color Head => Theme.Accent;
    static Color Bad => Theme.Bad;
    static Color Warn => Theme.Warn;
    static Color Good => Theme.Good;
    static Color Dim => Theme.Faint;
    static Color Urgent => Theme.Urgent;
    static Font _styleFont;
    /// <summary>
    /// Set in Draw before DrawStatus runs, so the flashing line uses the value for the current
    /// frame.
    /// </summary>
    static float _pulse;

    public static bool ShowStatus = true;
    public static bool ShowHelp = true;

    public static void Draw()
    {
        if (NativeConsole.IsOpen) return;

        var custom = NativeLook.Font;
        // The styles are built on the first call and again only when the font changes, rather than
        // every frame.
        if (_left == null || _styleFont != custom)
        {
            _styleFont = custom;
            _left = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperLeft, richText = false };
            _right = new GUIStyle(GUI.skin.label) { alignment = TextAnchor.UpperRight, richText = false };
            if (custom != null) { _left.font = custom; _right.font = custom; }
        }

        // PingPong rises from 0 to 1 and falls back, so one full cycle takes 1.25 seconds; at 1
        // second the input is 1.6, giving 0.4.
        _pulse = Mathf.PingPong(Time.realtimeSinceStartup * 1.6f, 1f);

        if (ShowStatus) DrawStatus();

        if (ShowHelp) DrawHelp();

        // Restores white so later GUI drawing is not tinted by the last panel's colour.
        GUI.color = Color.white;
    }

    static void DrawStatus()
    {
        var y = Pad;
        // Each call to L advances the captured y by Row, so lines land at 12, 31, 50 and so on.
        void L(string t, Color c)
        {
            GUI.color = c;
            GUI.Label(new Rect(Pad, y, 900, 22), t, _left);
            y += Row;
        }

        L("Quavorio's Ultimate Fish Warden Admin Mod".ToUpperInvariant() + " " + Plugin.PluginVersion + "  build " + Plugin.BuiltAt(), Head);

        // When the guard could not attach, only the failure list is shown.
        if (!TackleCheck.Passed)
        {
            L("NOT WORKING - the game changed and the guard could not attach.", Bad);
            foreach (var f in TackleCheck.Failures) L("   " + f, Bad);
            return;
        }

        L(Policy.Spell(), Plugin.CurrentLevel == Level.Watch ? Warn : Good);
        // This depends on Level ordering: Strict and every level above it show the removal mode.
        if (Plugin.CurrentLevel >= Level.Strict)
            L(Plugin.AutoKick.Value ? "   removals happen immediately" : "   removals wait for you to approve", Dim);
        if (Rules.DisabledCount > 0)
            L("   not checking: " + string.Join(", ", Rules.Disabled), Dim);
        if (!HostTools.FriendlyFire && Plugin.IsHosting)
            L("Friendly fire is OFF - players cannot hurt each other.", Dim);
        var safety = Safety.Status();
        if (safety != null) L(safety, Safety.Tripped ? Bad : Warn);

        // Both guest paths return, so pending decisions, the scoreboard and recent events appear
        // only while hosting.
        if (!Plugin.IsHosting)
        {
            L("You are a guest - you cannot enforce here, only watch.", Dim);
            var suspects = ClientWatch.Suspects;
            if (suspects.Count == 0)
            {
                L("   nothing unusual seen so far", Dim);
                return;
            }
            foreach (var kv in suspects)
                L(string.Format("   {0}: {1} anomalies", kv.Key, kv.Value), Warn);
            return;
        }

        if (Cases.PendingCount > 0)
        {
            // Adds a 4-pixel gap to set the block apart.
            y += 4;
            // The colour blends from Urgent to Bad with the pulse, so the line flashes.
            L(string.Format(">> {0} PERSON(S) WAITING ON YOUR DECISION - press F4", Cases.PendingCount),
              Color.Lerp(Urgent, Bad, _pulse));
        }

        var extras = Extras.Status();
        if (extras.Length > 0) L(extras, Warn);

        var noisy = Cases.Noisy();
        if (noisy != null) L(noisy, Warn);

        // What PageUp would act on - the question "why not the blue one" gets asked a lot.
        var aim = Smite.AimedName();
        if (aim != null) { y += 4; L("PageUp smites: " + aim, Urgent); }

        // The scoreboard: who has cost the most. Accountability, not just shame.
        var board = Logbook.Tally();
        y += 4;
        if (board.Count == 0)
        {
            L("Nobody flagged. Clean water.", Good);
        }
        else
        {
            L("Flagged:", Head);
            // Names are left-aligned and padded to 22 characters and counts are right-aligned in
            // 3; anyone at or above KickThreshold is drawn as Bad.
            foreach (var kv in board)
                L(string.Format("   {0,-22} {1,3} strikes", Logbook.Name(kv.Key), kv.Value),
                  kv.Value >= Plugin.KickThreshold.Value ? Bad : Warn);
        }

        var recent = Logbook.Tail(5);
        if (recent.Count > 0)
        {
            y += 4;
            L("Just now:", Head);
            // Entries with a Certain verdict are red; all others are dim.
            foreach (var e in recent) L("   " + e.Line, e.Verdict.Confidence == Confidence.Certain ? Bad : Dim);
        }
    }

    static void DrawHelp()
    {
        // Places the right-aligned box so it ends Pad pixels from the right edge; on a 1920-wide
        // screen x is 1478.
        var x = Screen.width - HelpWidth - Pad;
        GUI.color = Head;
        GUI.Label(new Rect(x, Pad, HelpWidth, 22), "F4  -  open the console", _right);
        GUI.color = Dim;
        GUI.Label(new Rect(x, Pad + Row, HelpWidth, 22), "F3 hides this", _right);
        GUI.color = Color.white;
    }
}

/*
 * Three static helpers for a host-side moderation plugin: an IMGUI settings panel that edits the
 * plugin's ConfigEntry values in place, text tables for public announcements and "shame" lines
 * keyed by rule name, and host tools for moving the lobby between islands, flying the host's own
 * body and switching friendly fire. GuardSettings.Draw lays out GUILayout controls, so it has to
 * run inside an OnGUI pass; each frame it redraws from the current config values and writes back
 * only what changed. Flight depends on a Harmony postfix on PlayerMovement.Move that Install adds;
 * ToggleFly flips a flag the postfix reads on every call, and the two share the cached rig handle
 * and the gravity record through static fields.
 */
using System;
using System.Linq;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using FishNet.Connection;
using FishNet.Object;
using FishNet.Object.Prediction;
using FishNet.Transporting;
using FishNet.Managing.Server;
using FishNet.Managing;
using FishNet.Managing.Timing;
using FishNet.Managing.Scened;
using HarmonyLib;
using UnityEngine;
using BepInEx.Bootstrap;
using FishNet.Component.Spawning;
using FishNet.Serializing;
using FishNet.Documenting;
using FishNet.Component.ColliderRollback;

namespace Fishwarden
{
    /// <summary>
    /// Collapsible settings panel. Every control reads its ConfigEntry when drawn and assigns it
    /// only on a click or a slider change, so there is no separate apply step.
    /// </summary>
    internal static class GuardSettings
    {
        /// <summary>
        /// Kept across frames because IMGUI redraws the whole panel every frame. False means only
        /// the header button is drawn.
        /// </summary>
        static bool _open;
        /// <summary>
        /// GUILayout.BeginScrollView returns the updated position, and this field keeps it for the
        /// next frame. If it were reset each frame, the panel would jump back to the top.
        /// </summary>
        static Vector2 _scroll;

        /// <summary>
        /// Draws the open/close button and, when open, the four sections inside a scroll view that
        /// is 200 pixels high.
        /// </summary>
        public static void Draw()
        {
            if (GUILayout.Button(_open ? "Hide warden settings" : "Warden settings",
                GUILayout.Height(26), GUILayout.Width(200))) _open = !_open;
            // Returning here is safe because no Begin call has been made yet, so nothing is left
            // unclosed.
            if (!_open) return;

            _scroll = GUILayout.BeginScrollView(_scroll, GUILayout.Height(200));

            // Section order sets the on-screen order. Theme.Rule draws a divider between sections.
            Enforcement();
            Theme.Rule();
            TrollTuning();
            Theme.Rule();
            Detection();
            Theme.Rule();
            Records();

            // Must pair with the BeginScrollView above. GUILayout needs Begin and End calls
            // balanced within the same frame.
            GUILayout.EndScrollView();
        }

        static void Enforcement()
        {
            Theme.Header("ENFORCEMENT");
            GUILayout.BeginHorizontal();
            // Toggle reports a click, not a state, so each caller flips its own entry. The label
            // describes the current setting: "Asks me first" is shown while AutoKick is false.
            if (Toggle(Plugin.AutoKick.Value, Plugin.AutoKick.Value ? "Removes on its own" : "Asks me first", 170))
                Plugin.AutoKick.Value = !Plugin.AutoKick.Value;
            if (Toggle(Plugin.Quiet.Value, Plugin.Quiet.Value ? "Quiet" : "Announces", 110))
                Plugin.Quiet.Value = !Plugin.Quiet.Value;
            if (Toggle(Plugin.EnforceBans.Value, "Bans stick", 110))
                Plugin.EnforceBans.Value = !Plugin.EnforceBans.Value;
            GUILayout.EndHorizontal();

            // Strike counts from 10 to 100 on an integer slider.
            IntSlider("Strikes before removal",  Plugin.KickThreshold,   10, 100);
            Slider("Grace period (min)",         Plugin.WarmupMinutes,   0f, 15f, "0.0");
            // The range starts at 0, so the slider can set this value to zero.
            IntSlider("Stand down after N unproven", Plugin.BreakerPlayers, 0, 8);
        }

        static void TrollTuning()
        {
            Theme.Header("TROLL");
            GUILayout.BeginHorizontal();
            // Read once so the label and the next-mode choice below use the same value within this
            // frame.
            var mode = AutoTroll.Mode;
            if (GUILayout.Button("Arms: " + (mode == AutoTroll.Trigger.Off ? "never" : mode.ToString()),
                GUILayout.Width(190), GUILayout.Height(26)))
            {
                // Cycles on each click. ChosenRules wraps back to Off, and any other mode steps to
                // the enum's next underlying value with mode + 1. That cycle works only if
                // ChosenRules is the highest value the steps reach.
                AutoTroll.SetMode(mode == AutoTroll.Trigger.ChosenRules ? AutoTroll.Trigger.Off : mode + 1);
                // Shows the result of the change at once, using the summary AutoTroll builds after
                // SetMode.
                Toast(AutoTroll.Summary());
            }
            if (Toggle(Plugin.TrollTaunts.Value, Plugin.TrollTaunts.Value ? "Talking" : "Silent", 100))
                Plugin.TrollTaunts.Value = !Plugin.TrollTaunts.Value;
            GUILayout.EndHorizontal();

            // Shove interval is 0.3 to 6 seconds and shove radius is 0.5 to 8 metres, each shown
            // with one decimal place.
            Slider("Shove every (s)",   Plugin.TrollJostleInterval, 0.3f, 6f, "0.0");
            Slider("Shove distance (m)", Plugin.TrollJostleRadius,   0.5f, 8f, "0.0");
            Slider("Remark every (s)",  Plugin.TrollIdleInterval,   10f, 120f, "0");
            // The strike count that arms the troll uses the same 10 to 100 range as the removal
            // threshold above.
            IntSlider("Arms after strikes", Plugin.AutoTrollStrikes, 10, 100);
        }

        static void Detection()
        {
            Theme.Header("HOW SUSPICIOUS TO BE");
            GUILayout.BeginHorizontal();
            // The four detection categories sit on one row. Each button writes the opposite of the
            // value it was drawn with.
            if (Toggle(Plugin.WatchMovement.Value, "Movement", 110)) Plugin.WatchMovement.Value = !Plugin.WatchMovement.Value;
            if (Toggle(Plugin.WatchFiring.Value, "Shooting", 110))   Plugin.WatchFiring.Value = !Plugin.WatchFiring.Value;
            if (Toggle(Plugin.WatchReach.Value, "Distance", 110))    Plugin.WatchReach.Value = !Plugin.WatchReach.Value;
            if (Toggle(Plugin.WatchAim.Value, "Aim", 90))            Plugin.WatchAim.Value = !Plugin.WatchAim.Value;
            GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal();
            // The second row holds the corrective and protective switches, with the same
            // flip-on-click pattern.
            if (Toggle(Plugin.PutFlyersDown.Value, "Put flyers down", 150)) Plugin.PutFlyersDown.Value = !Plugin.PutFlyersDown.Value;
            if (Toggle(Plugin.CheckNoclip.Value, "Walls", 90))               Plugin.CheckNoclip.Value = !Plugin.CheckNoclip.Value;
            if (Toggle(Plugin.BlockCrashPackets.Value, "Crash packets", 140)) Plugin.BlockCrashPackets.Value = !Plugin.BlockCrashPackets.Value;
            GUILayout.EndHorizontal();

            // Both multipliers go from 1 to 4. A value of 1 is the lowest setting the slider
            // allows.
            Slider("Lag tolerance",          Plugin.SlackLine,        1f, 4f, "0.0");
            Slider("Damage headroom",        Plugin.DamageTolerance,  1f, 4f, "0.0");
            Slider("Seconds airborne = flying", Plugin.FlightSeconds, 1f, 10f, "0.0");
            // Format "0" shows whole metres, but the stored value is still a float anywhere in 4
            // to 30.
            Slider("Height that means flying (m)", Plugin.MaxJumpHeight, 4f, 30f, "0");
        }

        static void Records()
        {
            Theme.Header("RECORD KEEPING");
            GUILayout.BeginHorizontal();
            if (Toggle(Plugin.CaptureEvidence.Value, "Screenshots", 130)) Plugin.CaptureEvidence.Value = !Plugin.CaptureEvidence.Value;
            if (Toggle(Plugin.TraceUnguarded.Value,  "Log unknown traffic", 180)) Plugin.TraceUnguarded.Value = !Plugin.TraceUnguarded.Value;
            GUILayout.EndHorizontal();

            // The screenshot cap goes from 5 to 200.
            IntSlider("Screenshot limit", Plugin.EvidenceSessionCap, 5, 200);
            GUILayout.Space(4f);
            // Shows the Logbook folder path in small faint text so the host can find saved
            // records.
            Theme.Line(Logbook.Folder, Theme.Faint, 11);
        }

        /// <summary>
        /// Draws a fixed-size button tinted by state and returns true only on the frame it is
        /// clicked. The previous GUI.backgroundColor is saved and put back so the tint does not
        /// spread to controls drawn later.
        /// </summary>
        static bool Toggle(bool on, string label, int width)
        {
            Color was = GUI.backgroundColor;
            // On is a solid blue. Off is white at 10% alpha, which is close to transparent.
            GUI.backgroundColor = on ? new Color(0.30f, 0.62f, 0.82f) : new Color(1, 1, 1, 0.10f);
            // A check mark or an equal run of spaces goes in front of the label, so labels in a
            // row line up whether they are on or off.
            bool clicked = GUILayout.Button((on ? "✓  " : "     ") + label,
                GUILayout.Width(width), GUILayout.Height(26));
            GUI.backgroundColor = was;
            return clicked;
        }

        /// <summary>
        /// Draws a label row with the formatted value on the right, then a slider under it.
        /// </summary>
        static void Slider(string label, ConfigEntry<float> cfg, float min, float max, string fmt)
        {
            GUILayout.BeginHorizontal();
            Theme.Line(label, Theme.Muted, 12);
            GUILayout.FlexibleSpace();
            // For example, with fmt "0.0" a stored 2.34 shows as "2.3". Only the display is
            // rounded.
            Theme.Line(cfg.Value.ToString(fmt), Theme.Ink, 12);
            GUILayout.EndHorizontal();
            float v = GUILayout.HorizontalSlider(cfg.Value, min, max);
            // The entry is assigned only when the slider moved by more than 0.0001, so idle frames
            // leave the entry alone instead of writing the same value every frame.
            if (Mathf.Abs(v - cfg.Value) > 0.0001f) cfg.Value = v;
            GUILayout.Space(2f);
        }

        /// <summary>
        /// Same layout as Slider, for integer entries.
        /// </summary>
        static void IntSlider(string label, ConfigEntry<int> cfg, int min, int max)
        {
            GUILayout.BeginHorizontal();
            Theme.Line(label, Theme.Muted, 12);
            GUILayout.FlexibleSpace();
            Theme.Line(cfg.Value.ToString(), Theme.Ink, 12);
            GUILayout.EndHorizontal();
            // HorizontalSlider yields a float, which is rounded to the nearest int. For example,
            // 42.6 becomes 43.
            int v = Mathf.RoundToInt(GUILayout.HorizontalSlider(cfg.Value, min, max));
            // Integers compare exactly, so no tolerance is needed here.
            if (v != cfg.Value) cfg.Value = v;
            GUILayout.Space(2f);
        }

        /// <summary>
        /// Forwards to Dashboard.Toast so this panel's messages appear wherever the dashboard shows
        /// them.
        /// </summary>
        static void Toast(string msg) { Dashboard.Toast(msg); }
    }
    /// <summary>
    /// Static text tables. Reactions, Opening and Closing take the offender's name as {0}, and the
    /// Idle tiers also take a tally as {1}. Reactions and Shame are keyed by the same rule-name
    /// strings, and ShameFor chooses a shame line from a caller-supplied roll.
    /// </summary>
    internal static class Hazing
    {
        // Public reactions per rule. {0} is the offender's name.
        public static readonly Dictionary<string, string[]> Reactions = new Dictionary<string, string[]>
        {
            { "free-purchase", new[] {
                "{0} tried to pull a fish out of an empty bucket. The bucket won.",
                "{0} reached into a tackle box that has never existed and came up with a fistful of nothing.",
                "Somebody tell {0} the shop is that way, and it takes money.",
                "{0} attempted to catch something without going near the water. Bold. Wrong, but bold.",
            } },
            { "not-for-sale", new[] {
                "{0} is shopping from a catalogue nobody else can see, and buying nothing from it.",
                "No stall on this island sells what {0} just tried to order.",
                "{0} keeps asking the sea for a receipt.",
            } },
            { "bought-a-creature", new[] {
                "{0} tried to summon a fish out of thin air. The fish declined the invitation.",
                "You catch fish, {0}. You do not order them.",
                "{0} has attempted to conjure a whale on a beginner's island. The whale is not coming.",
                "Every real angler here caught theirs. {0} is still trying to invent one.",
            } },
            { "bought-unpriced", new[] {
                "{0} is trying to walk off with stock that was never on the shelf.",
            } },
            { "teleport-self", new[] {
                "{0} tried to slip away across the water and is still standing exactly where they were.",
                "There is no shortcut to the good fishing, {0}. There never was.",
                "{0} attempted to vanish. The tide had other ideas.",
                "Landlubber trick. Didn't work.",
            } },
            { "teleport-other", new[] {
                "{0} tried to drag someone else across the map. Nobody moved an inch.",
                "Keep your hands off the crew, {0}.",
            } },
            { "respawn-other", new[] { "{0} tried to relocate a fellow angler like a piece of tackle. Denied." } },
            { "flying", new[] {
                "{0} is airborne again. Somebody fetch the landing net.",
                "Fish swim, {0}. Anglers stand on the dock. Pick one.",
                "{0} has left the ground for reasons known only to {0}.",
                "Gravity has been notified about {0} and is on its way.",
            } },
            { "persistent-flight", new[] {
                "{0} has been hauled back down more times than a snagged line and still hasn't taken the hint.",
                "That's the eighth time we've scraped {0} off the sky.",
            } },
            { "walking-on-water", new[] {
                "There's only ever been one fella who walked on water, {0}, and you ain't him.",
                "{0} is standing on the sea. Last man who managed that got a book written about him. You're getting a warning.",
                "Down you come, {0}. The water's for swimming in.",
                "{0} out there strolling across the bay like the Almighty. The Almighty could fish, though.",
                "Miracles are above your pay grade, {0}.",
            } },
            { "noclip", new[] {
                "{0} just went straight through a wall. The wall's fine. {0} is a different matter.",
                "Doors, {0}. We have those here.",
            } },
            { "auto-fire", new[] {
                "{0}'s rod is making a noise no rod should make.",
                "{0} has found a trigger speed the manufacturer never tested and the sea does not respect.",
                "That gun was built for fish, {0}, not for whatever that was.",
            } },
            { "projectile-flood", new[] {
                "{0} loosed more shot in one pull than any barrel could hold.",
                "That wasn't a shotgun, {0}. That was a swarm.",
            } },
            { "no-reload", new[] {
                "{0} has now fired more rounds than the magazine holds. The magazine would like a word.",
                "{0}'s ammo box appears to be a portal. It has been sealed.",
                "Count your shots, {0}. Everyone else has to.",
            } },
            { "shot-through-wall", new[] {
                "{0} shot straight through solid timber. The timber is unmarked. So is the target.",
                "{0} is aiming at things they cannot see, and hitting none of them.",
            } },
            { "perfect-accuracy", new[] { "{0} hasn't missed once all evening. Nobody believes it either." } },
            { "damage-above-weapon", new[] {
                "{0} swung with the force of a trawler and connected with absolutely nothing.",
                "That punch was written on paper, {0}. It didn't arrive.",
                "{0} is hitting well above their weight class, and well outside the rules.",
            } },
            { "hit-from-nowhere", new[] {
                "{0} attacked from an address they do not live at.",
                "{0} is throwing punches from the next island over. They are not landing.",
                "Come closer if you want to swing, {0}. That's how arms work.",
            } },
            { "damage-spoof", new[] { "{0} tried to pin their handiwork on somebody else. We saw." } },
            { "creature-damage-above-weapon", new[] { "{0} hit a fish harder than any tackle on this island allows. The fish is unbothered." } },

            { "bait-not-owned", new[] {
                "{0} is fishing with bait they never bought, and catching nothing on it.",
                "That's a fine lure, {0}. Shame about the part where you never paid for it.",
                "Stolen bait, empty bucket. Poetic, really.",
            } },
            { "bait-set-other", new[] { "{0} went through someone else's tackle box. Hands off." } },
            { "worth-inflation", new[] {
                "{0} tried to sell a shrimp for the price of a boat. The buyer laughed.",
                "That's a common fish, {0}. It has always been a common fish.",
            } },
            { "self-revive", new[] {
                "{0} hauled themselves back up off the deck. Nobody clapped.",
                "{0} performed emergency care on their own corpse. Denied, and slightly disturbing.",
            } },
            { "force-drop", new[] { "{0} tried to tip somebody else's bucket into the sea." } },
            { "physics-grab", new[] { "{0} put their hands on gear that isn't theirs." } },
            { "item-move", new[] {
                "{0} has been shifting gear that belongs to somebody else.",
                "Keep your hands in your own tackle box, {0}.",
                "{0} moved another angler's catch. Bold thing to do on a small dock.",
            } },
            { "inventory-take", new[] {
                "{0} just went through someone else's pockets.",
                "Thieving from a fellow fisherman, {0}. There's a word for that and it isn't angler.",
            } },
            { "inventory-push", new[] { "{0} tried to stuff something into another angler's bag. Nobody wants it, {0}." } },
            { "npc-take", new[] {
                "{0} tried to take a reward that was never offered to them.",
                "That quest wasn't yours, {0}.",
            } },
            { "pocket-unlock", new[] { "{0} attempted to pick a lock that isn't on their own bag." } },
            { "boat-hijack", new[] {
                "{0} tried to take the wheel of a boat they aren't even standing on.",
                "Hands off the tiller, {0}.",
                "{0} attempted a mutiny from the shore. It went about as well as you'd expect.",
            } },
            { "bait-release-other", new[] {
                "{0} cut somebody else's line. That's the lowest thing you can do on a dock.",
                "{0} went after another angler's catch mid-fight.",
            } },
            { "eat-as-other", new[] {
                "{0} tried to eat a fish out of another man's hands.",
                "That wasn't your supper, {0}.",
            } },
            { "eat-toggle-other", new[] { "{0} tried to make somebody else start chewing. Leave them be." } },
            { "catch-limit", new[] {
                "{0} is working faster than any pair of human hands ever has.",
                "Slow down, {0}. The fish aren't going anywhere and neither are you.",
                "There's a limit, {0}, and you sailed past it some time ago.",
            } },
            { "chum", new[] {
                "{0} went up and collected bait floating eighty metres in the air. Caught red-handed.",
                "The bait was in the sky, {0}. You went and got it. That's a confession.",
            } },
            { "projectile-spoof", new[] { "{0} fired a shot and tried to sign somebody else's name on it." } },
            { "reload-other", new[] { "{0} tried to reload a gun that isn't in their hands." } },
            { "damage-impossible", new[] {
                "{0} swung with a force no tackle on this island can produce.",
                "Nothing you own hits that hard, {0}. Nothing anyone owns does.",
            } },
            { "creature-damage-impossible", new[] { "{0} hit a fish hard enough to sink a trawler. The fish declined to notice." } },
            { "creature-damage-spoof", new[] { "{0} tried to claim somebody else's catch as their own handiwork." } },
            { "creature-hit-from-nowhere", new[] {
                "{0} is landing fish from six hundred metres away. Impressive cast. Fictional, but impressive.",
                "The fish are over there, {0}. You are not.",
            } },
            { "remote-detonate", new[] {
                "{0} set off a charge from somewhere they aren't standing.",
                "Dynamite works better when you're actually near it, {0}.",
            } },
            { "speed", new[] {
                "{0} is moving quicker than any boots on this island allow.",
                "Nobody walks that fast, {0}. Not even downhill.",
            } },
            { "flight", new[] {
                "{0} appears to be having trouble staying on the ground.",
                "Something's keeping {0} off the deck and it isn't the wind.",
            } },
            { "chat-impersonation", new[] {
                "{0} just tried to speak in somebody else's voice. We all heard whose it really was.",
                "Nice try, {0}. Your name is still on it.",
            } },
            { "force-finish", new[] {
                "{0} tried to call the whole day off for everyone. Not your call, {0}.",
                "{0} attempted to end the run for eight people. Sit down.",
            } },
            { "purchase-other", new[] { "{0} went shopping on somebody else's tab." } },
            { "worth-nudge", new[] { "{0} has been quietly adjusting what their catch is worth." } },
            { "clone-spawn", new[] {
                "{0} has tried to bring a second {0} to the dock. One is plenty.",
                "There is already a {0} here and nobody was pleased about the first one.",
                "{0} attempted to clone themselves. The sea does not need more of that.",
            } },
            { "lobby-crash", new[] { "{0} just tried to sink the whole boat with everyone on it. That one isn't funny." } },
        };

        // What gets said in public. {0} is the name, {1} is the tally for that person.
        // Three tiers, in order of how things unfold.
        public static readonly string[][] Idle = new[]
        {
            new[] {   // Line One - it literally just happened
                "{0} seems to be having a spot of bother.",
                "Is anyone helping {0}? They've been out there a while.",
                "{0} is fishing. After a fashion.",
                "Rough day on the water for {0}.",
            },
            new[] {   // Line Two - somebody might say something
                "{0} has now dropped everything for the {1}th time. We are counting.",
                "Still nothing in {0}'s bucket.",
                "{0} continues to wrestle with forces well beyond their understanding.",
                "Every angler here has caught something today except {0}.",
                "{0} came all this way to stand in the shallows and fail.",
            },
            new[] {   // Line Three - acceptance
                "{0} has achieved precisely nothing this entire session and shows no sign of stopping.",
                "Somebody ought to tell {0}. Nobody is going to tell {0}.",
                "{0} remains loyal to a technique that has never once worked for anybody.",
                "At this point {0} is simply providing entertainment for the rest of the dock.",
                "The fish have started ignoring {0} out of pity.",
                "{0}: all the gear, none of the idea.",
            },
        };

        /// <summary>
        /// Lines for when someone is marked. {0} is the name.
        /// </summary>
        public static readonly string[] Opening = new[]
        {
            "{0} has been marked. The sea has opinions about {0}.",
            "Eyes on {0}. This should be good.",
            "{0} is on the warden's list. Enjoy the show.",
        };

        /// <summary>
        /// Lines for when a marked player is released. {0} is the name.
        /// </summary>
        public static readonly string[] Closing = new[]
        {
            "{0} has been let off. Behave.",
            "The sea is done with {0}. For now.",
        };

        // Lines of shame per rule.
        public static readonly Dictionary<string, string[]> Shame = new Dictionary<string, string[]>
        {
            { "worth-inflation",     new[] { "shame on me for pricing a common fish like a wedding ring",
                                             "shame on me for inventing money in front of everyone",
                                             "shame on me for selling the same fish twice and hoping nobody counted" } },
            { "free-purchase",       new[] { "shame on me for walking out without paying",
                                             "shame on me for shopping with an empty wallet and a full basket" } },
            { "bought-a-creature",   new[] { "shame on me for trying to buy a fish I could not catch",
                                             "shame on me for ordering a whale like it was a sandwich" } },
            { "not-for-sale",        new[] { "shame on me for shopping from a catalogue nobody else can see" } },
            { "catch-limit",         new[] { "shame on me for reeling faster than the sea can refill" } },
            { "teleport-self",       new[] { "shame on me for skipping the walk everyone else took",
                                             "shame on me for trying to be somewhere I did not earn" } },
            { "teleport-other",      new[] { "shame on me for moving somebody who did not ask to be moved" } },
            { "flying",              new[] { "shame on me for fishing from the sky like a seagull with a licence" } },
            { "walking-on-water",    new[] { "shame on me for standing on the sea as if I had been invited" } },
            { "noclip",              new[] { "shame on me for walking through a wall that was doing its best" } },
            { "chat-impersonation",  new[] { "shame on me for putting words in somebody else's mouth",
                                             "shame on me for speaking as a person who was standing right there" } },
            { "eat-as-other",        new[] { "shame on me for eating out of somebody else's hands" } },
            { "inventory-take",      new[] { "shame on me for going through pockets that were not mine" } },
            { "respawn-other",       new[] { "shame on me for deciding when somebody else gets up" } },
            { "self-revive",         new[] { "shame on me for refusing to stay down like everybody else" } },
            { "no-reload",           new[] { "shame on me for a magazine that never ends",
                                             "shame on me for firing a gun that forgot how many it holds" } },
            { "auto-fire",           new[] { "shame on me for pulling a trigger faster than a finger can" } },
            { "shot-through-wall",   new[] { "shame on me for shooting through something solid and calling it aim" } },
            { "remote-detonate",     new[] { "shame on me for setting off something I was nowhere near" } },
            { "clone-spawn",         new[] { "shame on me for filling the lobby with copies of myself" } },
        };

        // Fallback when a rule has no line of its own - still never names the rule itself.
        static readonly string[] Generic = new[]
        {
            "shame on me for cheating at a fishing game",
            "shame on me for taking a shortcut in front of witnesses",
            "shame on me for being caught doing something the sea never offered",
        };

        /// <summary>
        /// Returns one shame line for a rule. It uses the rule's own list when one exists and is
        /// not empty, and otherwise uses Generic.
        /// </summary>
        public static string ShameFor(string rule, int roll)
        {
            string[] lines;
            // The null check comes first because Dictionary.TryGetValue throws on a null key. An
            // unknown rule or an empty array also falls back to Generic, so lines.Length is never
            // zero below.
            if (rule == null || !Shame.TryGetValue(rule, out lines) || lines.Length == 0) lines = Generic;
            // Folds any roll into range. For example, a roll of -7 with three lines gives 7 % 3 =
            // 1, the second line. For int.MinValue, Math.Abs throws OverflowException.
            return lines[Math.Abs(roll) % lines.Length];
        }
    }
    /// <summary>
    /// Host-only lobby controls and host flight. Lobby moves report their result as a message
    /// string instead of throwing.
    /// </summary>
    internal static class HostTools
    {
        /// <summary>
        /// Traverse handle to the private _rig field of the movement component last seen by
        /// Move_Post. RestoreGravity reuses it.
        /// </summary>
        static Traverse _rig;
        /// <summary>
        /// The PlayerMovement that _rig was built for. It is compared by reference to notice a new
        /// body.
        /// </summary>
        static object  _rigOwner;

        // What a button reports as. The game tracks islands 0-indexed, but that is not
        // anything a host should have to do maths on in their head.
        public static string GoTo(int index)
        {
            // Non-hosts get a message, and no island call is made.
            if (!Plugin.IsHosting) return "Only the host can move the lobby.";
            int total;
            // If the island count cannot be read, 6 is used so range checking can still go ahead.
            try { total = IslandManager.TotalIslands; } catch { total = 6; }
            // For example, with total 6, index 6 is rejected with "Islands are 1 to 6 (that is
            // index 0 to 5)."
            if (index < 0 || index >= total) return $"Islands are 1 to {total} (that is index 0 to {total - 1}).";

            try
            {
                // The index has already been checked to be within 0 to total-1 before the byte
                // cast.
                OnlineIslandManager.TpToSpecificIsland((byte)index);
                // Reported 1-based, so index 2 shows as "island 3 of 6".
                return $"Everyone moved to island {index + 1} of {total}.";
            }
            catch (Exception e) { return "Could not travel: " + e.Message; }
        }

        /// <summary>
        /// Moves the lobby one island forward or back and wraps at both ends.
        /// </summary>
        public static string Next(bool backwards)
        {
            int cur, total;
            // Both values are read together. If either read fails, this returns without moving
            // anyone.
            try { cur = OnlineIslandManager.CurIsland; total = IslandManager.TotalIslands; }
            catch { return "Island state unavailable."; }
            // For example, with total 6, going back from 0 gives -1, which becomes 5, and going
            // forward from 5 gives 6, which becomes 0.
            int n = backwards ? cur - 1 : cur + 1;
            if (n < 0) n = total - 1;
            if (n >= total) n = 0;     // wraps back to the start rather than sitting on the end
            // The hosting check happens in GoTo, so this method does not repeat it.
            return GoTo(n);
        }

        /// <summary>
        /// Status text. The current island is shifted to 1-based, while MaxIslandUnlocked is
        /// printed as the game stores it.
        /// </summary>
        public static string Where()
        {
            try
            {
                int cur = OnlineIslandManager.CurIsland, total = IslandManager.TotalIslands;
                byte max = OnlineIslandManager.MaxIslandUnlocked;
                return $"Island {cur + 1} of {total} (unlocked up to {max}).";
            }
            catch { return "Island state unavailable."; }
        }

        // Flight. The game's own gear respects gravity, so "fly" means turning the host
        // off it and steering by hand.
        public static bool Flying { get; private set; }
        /// <summary>
        /// True when flight turned gravity off on the current body, so RestoreGravity knows whether
        /// to turn it back on.
        /// </summary>
        static bool _hadGravity = true;

        /// <summary>
        /// Harmony postfix that runs after each PlayerMovement.Move. When flying, it replaces the
        /// velocity Move just set with one steered from the keyboard. The parameter must stay named
        /// __instance so Harmony binds the patched object to it.
        /// </summary>
        public static void Move_Post(PlayerMovement __instance)
        {
            if (!Flying) return;
            try
            {
                Player me = Player.LocalPlayer;
                // Every player's movement goes through this patch. Only the local player's own
                // component is steered.
                if (me == null || me.Movement != __instance) return;
                // A different instance, for example after a respawn, means the cached Traverse
                // points at an old body and has to be rebuilt.
                if (_rigOwner != (object)__instance)
                {
                    _rigOwner = __instance;
                    _rig = Traverse.Create(__instance).Field("_rig");
                    // Reset together with the owner, so a new body's own gravity is what is
                    // recorded below and given back when flight ends.
                    _hadGravity = false;
                }

                // FieldExists guards against the field being missing. With no Rigidbody there is
                // nothing to steer.
                Rigidbody rb = _rig != null && _rig.FieldExists() ? _rig.GetValue<Rigidbody>() : null;
                if (rb == null) return;

                // Gravity stays off while flying; it is restored when flight ends.
                if (rb.useGravity) { _hadGravity = true; rb.useGravity = false; }

                // Steering follows the camera when there is one, and falls back to the body's own
                // facing otherwise.
                Transform cam = me.CurCam != null ? me.CurCam.transform : null;
                Vector3 fwd   = cam != null ? cam.forward : me.transform.forward;
                Vector3 right = cam != null ? cam.right   : me.transform.right;

                // Keys add their directions. Opposite keys cancel, so holding W and S together
                // gives no forward motion.
                Vector3 dir = Vector3.zero;
                if (Input.GetKey(KeyCode.W)) dir += fwd;
                if (Input.GetKey(KeyCode.S)) dir -= fwd;
                if (Input.GetKey(KeyCode.D)) dir += right;
                if (Input.GetKey(KeyCode.A)) dir -= right;
                if (Input.GetKey(KeyCode.Space))       dir += Vector3.up;
                // Either LeftControl or C descends.
                if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.C)) dir += Vector3.down;

                float spd = Plugin.FlySpeed.Value;
                // Boost multiplies the base speed. For example, FlySpeed 10 with FlyBoost 3 gives
                // 30.
                if (Input.GetKey(KeyCode.LeftShift)) spd *= Plugin.FlyBoost.Value;

                // Normalizing keeps diagonals from being faster. W+D has length of about 1.41
                // before scaling. With no input the velocity is set to zero, and with gravity off
                // the body hovers in place.
                rb.linearVelocity = dir == Vector3.zero ? Vector3.zero : dir.normalized * spd;
            }
            catch { }
        }

        /// <summary>
        /// Turns gravity back on only if flight turned it off, on the body behind the cached _rig.
        /// Errors are swallowed.
        /// </summary>
        static void RestoreGravity()
        {
            try
            {
                Rigidbody rb = _rig != null && _rig.FieldExists() ? _rig.GetValue<Rigidbody>() : null;
                if (rb != null && _hadGravity) rb.useGravity = true;
            }
            catch { }
        }

        /// <summary>
        /// Flips flight on or off and returns the text to show.
        /// </summary>
        public static string ToggleFly()
        {
            Flying = !Flying;
            // Gravity is restored only on the way out of flight. Turning it on changes nothing
            // until the next Move call, which records whether the body had gravity.
            if (!Flying) RestoreGravity(); else _hadGravity = false;
            // The on message lists the controls read in Move_Post.
            return Flying
                ? "Fly on. WASD to move, Space up, Ctrl down, Shift to go faster."
                : "Fly off.";
        }

        /// <summary>
        /// Adds the flight postfix. If Move cannot be found or patching fails, a warning or error
        /// is logged and flight never moves the body, though ToggleFly still flips the flag.
        /// </summary>
        public static void Install(Harmony h)
        {
            try
            {
                // Looks up the method by name only, so the patch depends on the game keeping a
                // method called Move.
                var m = AccessTools.Method(typeof(PlayerMovement), "Move");
                if (m == null) { Plugin.Log.LogWarning("[HostTools] PlayerMovement.Move not found - fly unavailable."); return; }
                // nameof keeps the postfix reference in step with the method name if it is
                // renamed.
                h.Patch(m, postfix: new HarmonyMethod(AccessTools.Method(typeof(HostTools), nameof(Move_Post))));
            }
            catch (Exception e) { Plugin.Log.LogError("[HostTools] fly unavailable: " + e.Message); }
        }

        /// <summary>
        /// If ServerSettings cannot be read, this reports false.
        /// </summary>
        public static bool FriendlyFire
        {
            get { try { return ServerSettings.UseFriendlyFire; } catch { return false; } }
        }

        /// <summary>
        /// Host-only. The result message comes from re-reading the setting after the write.
        /// </summary>
        public static string ToggleFriendlyFire()
        {
            if (!Plugin.IsHosting) return "Only the host can change that.";
            try
            {
                // The new value is worked out from the current one, so each call inverts it.
                bool next = !ServerSettings.UseFriendlyFire;
                // Set through the property where it exists, otherwise through its backing field.
                var prop = Traverse.Create(typeof(ServerSettings)).Property("UseFriendlyFire");
                if (prop != null && prop.PropertyExists()) prop.SetValue(next);
                else Traverse.Create(typeof(ServerSettings)).Field("_useFriendlyFire").SetValue(next);
                // Read again so the message and the log report the state that actually resulted,
                // not the value that was requested.
                bool now = ServerSettings.UseFriendlyFire;
                Plugin.Log.LogInfo("[HostTools] friendly fire -> " + now);
                return now
                    ? "Friendly fire ON - players can hurt each other."
                    : "Friendly fire OFF - punches between players do nothing. That is the game's setting, not the guard.";
            }
            catch (Exception e) { return "Could not change it: " + e.Message; }
        }
    }
}

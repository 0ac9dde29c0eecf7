/*
 * Drives the host's moderation window. It either hands the window to NativeConsole or draws it
 * itself with Unity's immediate-mode GUI. Open and Close save and restore the cursor state, Tick
 * keeps the cursor free on every frame while the window is open, and Draw builds a themed skin,
 * dims the screen and lays out Body inside a draggable window. Body starts with bars for the
 * level, presets and noisy rules. A guest then sees a short notice, and a host sees two columns:
 * cases, players, actions and tools on the left, tweaks on the right. Most buttons call another
 * subsystem and pass the message it returns to Toast, which shows it for six seconds and logs it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;

namespace Fishwarden
{
    /// <summary>
    /// The host's control window. Every action is a click, and the things that
    /// change constantly - who is in the lobby, what has been flagged, what is
    /// waiting on a decision - are shown live.
    /// </summary>
    internal static class Dashboard
    {
        // -------------------------------------------------------- the window

        public static bool IsOpen { get; private set; }

        /// <summary>Whether the open window is the native one, or the drawn one.</summary>
        public static bool UsingNative { get; private set; }

        /// <summary>
        /// Flips between Open and Close, so each keeps its own guard against running twice.
        /// </summary>
        public static void Toggle() { if (IsOpen) Close(); else Open(); }

        /// <summary>
        /// Marks the window open and tries the native console when the setting asks for it. It also
        /// saves the cursor state for Close to restore, and centres the drawn window the first time
        /// only.
        /// </summary>
        public static void Open()
        {
            // Returning early stops a second Open from saving over the stored cursor state with
            // the unlocked state that Tick has already forced.
            if (IsOpen) return;
            IsOpen = true;

            // Short-circuit: NativeConsole.Open is only tried when the setting is on. If it
            // returns false, UsingNative stays false and Draw takes over.
            UsingNative = Plugin.NativeConsole.Value && NativeConsole.Open();
            // Logged only when the native window was wanted but not obtained, with
            // NativeUI.Problem as the reason.
            if (Plugin.NativeConsole.Value && !UsingNative)
                Plugin.Log.LogInfo("[Console] native UI unavailable (" + NativeUI.Problem + "), using the drawn one.");
            // Saved before Tick starts forcing the cursor free, so Close can put back whatever the
            // game had, for example locked and hidden.
            _prevLock = Cursor.lockState;
            _prevVisible = Cursor.visible;

            // _placed is never cleared, so a window the user has dragged stays where it was left
            // across closes and reopens.
            if (!_placed)
            {
                // Centre it, but never off the edge of a smaller screen.
                _window.width = Mathf.Min(_window.width, Screen.width - 40);
                _window.height = Mathf.Min(_window.height, Screen.height - 60);
                // Example: on a 1280x720 screen the default 1420x800 shrinks to 1240x660 and sits
                // at x=20, y=30.
                _window.x = (Screen.width - _window.width) / 2f;
                _window.y = (Screen.height - _window.height) / 2f;
                _placed = true;
            }
        }

        /// <summary>
        /// Reverses Open. It closes the native console whether or not it was used, then restores
        /// the cursor state saved at the last Open.
        /// </summary>
        public static void Close()
        {
            if (!IsOpen) return;
            IsOpen = false;
            NativeConsole.Close();
            UsingNative = false;
            // Tick only overrides the cursor while IsOpen is true, so once these are restored the
            // game's own cursor handling is in charge again.
            Cursor.lockState = _prevLock;
            Cursor.visible = _prevVisible;
        }

        /// <summary>
        /// Run from the main loop whenever the menu is open, hosting or not.
        ///
        /// Unlocking the cursor in Draw() gets reverted by whatever runs
        /// afterwards in the frame, so the window could be on screen while the
        /// mouse stayed captured and nothing in it could be clicked.
        /// </summary>
        public static void Tick()
        {
            // Placed before the IsOpen check, so it runs on every tick, open or not. BuildSkin
            // later reads NativeLook's Font, MenuText, MenuSize and MenuBold.
            NativeLook.SampleMenu();

            if (!IsOpen) return;
            // Set on every tick rather than once in Open, so the window stays clickable for as
            // long as IsOpen is true.
            Cursor.lockState = CursorLockMode.None;
            Cursor.visible = true;

            // The native console gets its per-frame update only from here. The drawn window is
            // handled by Draw instead.
            if (UsingNative) NativeConsole.Tick();
        }

        /// <summary>
        /// While the window is open, forces the input-blocking result to true for the local player,
        /// so look and movement stop as the title bar says. It never turns a true result into false
        /// and leaves other players alone.
        /// </summary>
        public static void BlockInputs_Post(Player __instance, ref bool __result)
        {
            // Nothing to do when the window is closed or when something has already blocked input.
            if (!IsOpen || __result) return;
            try
            {
                // The comparison sits inside a try, so if it throws, the result passed in is left
                // unchanged.
                if (__instance == Player.LocalPlayer) __result = true;
            }
            catch { }
        }

        /// <summary>
        /// Set once the window has first been centred and fitted to the screen by Open.
        /// </summary>
        private static bool _placed;

        // ---------------------------------------------------------- drawing

        private static float _pulse;

        /// <summary>
        /// Created lazily, _skin by BuildSkin and _dimTex by Draw, then reused on every frame after
        /// that.
        /// </summary>
        private static GUISkin _skin;
        private static Texture2D _panelTex;
        private static Texture2D _rowTex;
        private static Texture2D _dimTex;

        /// <summary>
        /// Makes a 1x1 texture of one colour. GUI stretches it over any rect, so a single pixel is
        /// enough for a flat fill.
        /// </summary>
        private static Texture2D Solid(Color c)
        {
            var t = new Texture2D(1, 1);
            t.SetPixel(0, 0, c);
            // Apply uploads the changed pixel. Without it the texture would not show the colour
            // just set.
            t.Apply();
            // HideAndDontSave keeps the texture out of the hierarchy and alive across scene loads,
            // so the cached fields stay usable.
            t.hideFlags = HideFlags.HideAndDontSave;
            return t;
        }

        // Whether the skin below has a font already. Set once: its presence in
        // BuildSkin's cache check is what stops it rebuilding every frame.
        private static bool _fontApplied;

        /// <summary>
        /// Default GUI widgets draw their own backgrounds and ignore the
        /// palette entirely, so the skin is built here from the theme.
        ///
        /// NativeLook.Font is the labels' font from the game's own UI. The skin
        /// may be built before that exists; the font is applied once it is
        /// known (_fontApplied), so later frames compare the cached fields only.
        /// </summary>
        private static void BuildSkin()
        {
            // Three cases: with no skin yet, it builds one; with a skin built before the font
            // existed, it adds the font once the font appears; otherwise it returns here at once.
            // Example: the first frame has no font, so the skin is built with the default font; a
            // later frame finds the font, assigns it and sets _fontApplied; from then on this line
            // returns.
            if (_skin != null && (_fontApplied || NativeLook.Font == null)) return;
            if (_skin != null && NativeLook.Font != null)
            {
                _skin.font = NativeLook.Font;
                _fontApplied = true;
                return;
            }

            _panelTex = Theme.Solid(Theme.Panel);
            _rowTex = Theme.Solid(Theme.Card);

            // Instantiate copies the current skin, so the changes below do not alter the default
            // skin. Reading GUI.skin needs an OnGUI context, and BuildSkin is only called from
            // Draw.
            _skin = UnityEngine.Object.Instantiate(GUI.skin);
            _skin.hideFlags = HideFlags.HideAndDontSave;

            var f = NativeLook.Font;
            // When the font is still missing, the skin keeps the default font and _fontApplied
            // stays false, so the second branch above adds the font on a later frame.
            if (f != null) _skin.font = f;

            _skin.window.normal.background = _panelTex;
            _skin.window.onNormal.background = _panelTex;
            _skin.window.border = new RectOffset(8, 8, 24, 8);
            // The 32-pixel top padding keeps the content below the title text. The 22-pixel drag
            // strip that Body passes to GUI.DragWindow lies inside that band.
            _skin.window.padding = new RectOffset(16, 16, 32, 14);
            _skin.window.normal.textColor = NativeLook.MenuText;
            // The window title is drawn two points larger than body text, and in bold.
            _skin.window.fontSize = NativeLook.MenuSize + 2;
            _skin.window.fontStyle = FontStyle.Bold;

            _skin.label.normal.textColor = NativeLook.MenuText;
            _skin.label.fontSize = NativeLook.MenuSize;
            _skin.label.fontStyle = NativeLook.MenuBold ? FontStyle.Bold : FontStyle.Normal;
            _skin.label.wordWrap = false;

            // Buttons and boxes share size, weight, padding and white text in the normal, hover
            // and active states. Only the box gets a new background below, so buttons keep the
            // default button look under the tint Row applies.
            foreach (var s in new[] { _skin.button, _skin.box })
            {
                s.fontSize = NativeLook.MenuSize;
                s.fontStyle = NativeLook.MenuBold ? FontStyle.Bold : FontStyle.Normal;
                s.padding = new RectOffset(10, 10, 6, 6);
                s.normal.textColor = Color.white;
                s.hover.textColor = Color.white;
                s.active.textColor = Color.white;
            }
            _skin.box.normal.background = _rowTex;
            _skin.scrollView.normal.background = _rowTex;
        }

        /// <summary>
        /// Draws the fallback window with the themed skin. GUI.skin and GUI.color are saved first
        /// and restored at the end, so other GUI code in the same pass is unaffected. Does nothing
        /// while closed or while the native console is in use.
        /// </summary>
        public static void Draw()
        {
            if (!IsOpen || UsingNative) return;
            BuildSkin();
            var prev = GUI.skin;
            var prevColor = GUI.color;
            GUI.skin = _skin;
            GUI.color = Color.white;

            // A dim over the whole screen, so the window stands out and the
            // game behind it is clearly not the thing being interacted with.
            if (_dimTex == null) _dimTex = Solid(new Color(0, 0, 0, 0.45f));
            GUI.DrawTexture(new Rect(0, 0, Screen.width, Screen.height), _dimTex);

            // _pulse runs from 0 to 1 and back every 1.25 seconds of real time: PingPong over 1.6
            // times the clock, so each leg takes 0.625 s. Banner blends the waiting colour with
            // it. Real time keeps the pulse moving even when the game's time scale is changed.
            _pulse = Mathf.PingPong(Time.realtimeSinceStartup * 1.6f, 1f);
            // GUI.Window returns the rect after any drag, so assigning it back is what makes a
            // drag stick. Body is the callback that fills the window.
            _window = GUI.Window(7957, _window, Body,
                "Fish Warden".ToUpperInvariant() + "   —   F4 closes   ·   look and movement are locked");

            GUI.skin = prev;
            GUI.color = prevColor;
        }

        /// <summary>
        /// Default size. The left and right columns in Body take 880 + 14 + 1 + 14 + 460 = 1369
        /// pixels, which fits in 1420 with the 16-pixel side paddings.
        /// </summary>
        private static Rect _window = new Rect(0, 0, 1420, 800);

        /// <summary>
        /// One action for Row: its label, a function whose returned message goes to Toast, and
        /// whether it is drawn in the warning tint.
        /// </summary>
        private sealed class Button
        {
            public string Label;
            public Func<string> Do;
            public bool Hot;
        }

        // A heading for a group of related buttons.
        private static void Group(string title)
        {
            GUILayout.Space(6);
            var prev = GUI.color;
            GUI.color = new Color(0.55f, 0.8f, 0.95f);
            GUILayout.Label(title);
            GUI.color = prev;
        }

        /// <summary>
        /// Lays buttons out side by side and skips null entries, which lets callers include a
        /// button only when it applies. A click runs Do and toasts its message. If Do throws, the
        /// toast reads "Failed: " and the exception message instead.
        /// </summary>
        private static void Row(params Button[] buttons)
        {
            GUILayout.BeginHorizontal();
            foreach (var b in buttons)
            {
                if (b == null) continue;
                var prev = GUI.backgroundColor;
                // Only hot buttons are tinted, and the previous tint is restored after each button
                // so the next one is not affected.
                if (b.Hot) GUI.backgroundColor = new Color(0.85f, 0.42f, 0.36f);
                if (GUILayout.Button(b.Label, GUILayout.Height(Theme.RowH)))
                {
                    try { Toast(b.Do()); }
                    catch (Exception e) { Toast("Failed: " + e.Message); }
                }
                GUI.backgroundColor = prev;
            }
            GUILayout.EndHorizontal();
        }
        private static Button Btn(string label, Func<string> act) => new Button { Label = label, Do = act };
        private static Button BtnHot(string label, Func<string> act) => new Button { Label = label, Do = act, Hot = true };

        /// <summary>
        /// Scroll positions have to live in fields between frames, because immediate-mode GUI keeps
        /// no state of its own.
        /// </summary>
        private static Vector2 _playerScroll, _caseScroll, _wardenScroll;
        /// <summary>
        /// Steam ID of the picked player, with 0 meaning nobody. Selected() turns it back into a
        /// Player on every frame, so a player who leaves drops out of the action column.
        /// </summary>
        private static ulong _selected;
        private static string _toast;
        /// <summary>
        /// A time on the realtimeSinceStartup clock; Body shows _toast until then.
        /// </summary>
        private static float _toastUntil;
        /// <summary>
        /// Cursor state from before the last Open, restored by Close.
        /// </summary>
        private static CursorLockMode _prevLock;
        private static bool _prevVisible;

        /// <summary>
        /// Window callback: header bars for everyone, then either the guest notice or the host's
        /// two columns, then the current toast. Every Begin call has a matching End on each path,
        /// including the early guest return, as layout groups require.
        /// </summary>
        private static void Body(int id)
        {
            GUILayout.Space(4);
            Banner();

            ModeBar();
            PresetBar();
            NoisyBar();

            Divider();

            // A guest gets only the ClientWatch readout; every tool below it is for the host.
            if (!Plugin.IsHosting)
            {
                GUILayout.Label("You are a guest in someone else's lobby. Nothing here can be enforced from your machine.");
                GUILayout.Label(ClientWatch.Readout());
                // The drag area is the top 22 pixels across the whole width. It is set on both
                // return paths so the window can be moved either way.
                GUI.DragWindow(new Rect(0, 0, 10000, 22));
                return;
            }

            // Two columns.
            GUILayout.BeginHorizontal();

            // ---- LEFT: the hosting tools, and everything the guard acts on.
            GUILayout.BeginVertical("box", GUILayout.Width(880));
            Theme.Line("WARDEN", Theme.Accent, 15);
            GUILayout.Space(2);

            // One scroll view holds the whole left column, so the column can grow past the window
            // height.
            _wardenScroll = GUILayout.BeginScrollView(_wardenScroll);

            // The case list shows only while something is pending, so in a quiet lobby the player
            // list sits at the top.
            if (Cases.PendingCount > 0)
            {
                CaseList();
                Divider();
            }

            GUILayout.BeginHorizontal();
            PlayerList();
            GUILayout.Space(10);
            ActionColumn();
            GUILayout.EndHorizontal();

            Divider();

            // The two panels below are the ones with text that runs long;
            // fixed frames with vertical scroll contain them.
            if (_showBanned) BannedPanel(); else SummaryPanel();
            Divider();
            ToolBar();
            Divider();

            // GuardSettings is drawn inside the same scroll view, at the bottom of the left
            // column.
            GuardSettings.Draw();
            GUILayout.EndScrollView();
            GUILayout.EndVertical();

            GUILayout.Space(14);
            VerticalRule();
            GUILayout.Space(14);

            // ---- RIGHT: the tweaks, kept on screen at the same time as the warden.
            GUILayout.BeginVertical("box", GUILayout.Width(460));
            Theme.Line("MARLOW'S TWEAKS", Theme.Accent, 15);
            GUILayout.Space(4);
            Tweaks.Draw();
            GUILayout.EndVertical();

            GUILayout.EndHorizontal();

            // The toast sits below both columns. Once its time passes it is only hidden, not
            // cleared, and a null message shows nothing.
            if (_toast != null && Time.realtimeSinceStartup < _toastUntil)
            {
                GUILayout.Space(4);
                var p = GUI.color;
                GUI.color = new Color(0.6f, 0.9f, 0.7f);
                GUILayout.Label(_toast);
                GUI.color = p;
            }
            // The same 22-pixel title-strip drag area as the guest path uses.
            GUI.DragWindow(new Rect(0, 0, 10000, 22));
        }

        // ---------------------------------------------------------- widgets

        private static void Banner()
        {
            // A strip for the host only: four counters, then status pills on the right.
            if (!Plugin.IsHosting) return;

            var counts = Logbook.Tally();
            // flagged is the number of players with an entry in Logbook.Tally; proven is how many
            // of those have at least one proven finding in Summary.
            int flagged = counts.Count;
            int proven = counts.Keys.Count(k => Summary.ProvenCount(k) > 0);

            // Across the top because it is the one thing in this window that
            // someone WAITING for you has to be able to see from across the room.
            GUILayout.BeginHorizontal();
            // While anything is pending, the waiting count pulses between Urgent and Bad using
            // _pulse; otherwise it is muted.
            Theme.Stat(Cases.PendingCount.ToString(), "waiting on you",
                Cases.PendingCount > 0 ? Color.Lerp(Theme.Urgent, Theme.Bad, _pulse) : Theme.Muted);
            Theme.Stat(flagged.ToString(), "flagged", flagged > 0 ? Theme.Warn : Theme.Good);
            Theme.Stat(proven.ToString(), "proven", proven > 0 ? Theme.Bad : Theme.Good);
            Theme.Stat(Troll.Count.ToString(), "being trolled", Troll.Count > 0 ? Theme.Accent : Theme.Muted);

            GUILayout.FlexibleSpace();

            GUILayout.BeginVertical();
            GUILayout.Space(6);

            // Actions and Extras pills are drawn only when their status text is not empty. The
            // Safety pill is drawn when its status is not null, and turns red once Safety has
            // tripped.
            var actions = Actions.Status();
            if (actions.Length > 0) Theme.Pill(actions, Theme.Bad);

            var extras = Extras.Status();
            if (extras.Length > 0) Theme.Pill(extras, Theme.Warn);

            var safety = Safety.Status();
            if (safety != null) Theme.Pill(safety, Safety.Tripped ? Theme.Bad : Theme.Warn);

            GUILayout.EndVertical();
            GUILayout.EndHorizontal();

            Theme.Rule();
        }

        private static void VerticalRule()
        {
            // A rect one pixel wide, stretched to the row height and filled by tinting the white
            // texture with Theme.Divide.
            var r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.Width(1), GUILayout.ExpandHeight(true));
            var prev = GUI.color;
            GUI.color = Theme.Divide;
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
        }

        /// <summary>
        /// A one-pixel horizontal line at 18% white, with 6 pixels of space above and below.
        /// </summary>
        private static void Divider()
        {
            GUILayout.Space(6);
            var r = GUILayoutUtility.GetRect(1f, 1f, GUILayout.ExpandWidth(true));
            var prev = GUI.color;
            GUI.color = new Color(1f, 1f, 1f, 0.18f);
            GUI.DrawTexture(r, Texture2D.whiteTexture);
            GUI.color = prev;
            GUILayout.Space(6);
        }

        /// <summary>
        /// Level choice, the auto-remove, quiet and auto-troll switches, and the guard status at
        /// the far right.
        /// </summary>
        private static void ModeBar()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Level:", GUILayout.Width(44));

            LevelButton(Level.Watch);
            LevelButton(Level.Block);
            LevelButton(Level.Strict);
            LevelButton(Level.Lockdown);

            GUILayout.Space(16);

            // Each toast reads the setting after the flip, so it describes the state now in force.
            var prevAuto = Plugin.AutoKick.Value;
            if (GUILayout.Button(prevAuto ? "Auto-remove: ON" : "Auto-remove: ask me first", GUILayout.Width(210)))
            {
                Plugin.AutoKick.Value = !prevAuto;
                Toast(Plugin.AutoKick.Value
                    ? "Auto-remove on - people are removed the moment they cross the line."
                    : "Auto-remove off - you will be asked first.");
            }

            GUILayout.Space(8);

            if (GUILayout.Button(Plugin.Quiet.Value ? "Quiet: ON" : "Quiet: off", GUILayout.Width(110)))
            {
                Plugin.Quiet.Value = !Plugin.Quiet.Value;
                Toast(Plugin.Quiet.Value
                    ? "Quiet on - cheats just fail, with nothing telling them why."
                    : "Quiet off - proven findings are announced in chat.");
            }

            GUILayout.Space(8);

            var trolling = AutoTroll.Mode;
            var prevColour = GUI.backgroundColor;
            // The auto-troll button is tinted whenever any trigger other than Off is set.
            if (trolling != AutoTroll.Trigger.Off) GUI.backgroundColor = new Color(0.35f, 0.65f, 0.85f);
            // Cycling by adding 1 relies on the enum values after Off running in order up to
            // ChosenRules; from ChosenRules the next click wraps back to Off.
            if (GUILayout.Button("Auto-troll: " + (trolling == AutoTroll.Trigger.Off ? "off" : trolling.ToString()), GUILayout.Width(180)))
            {
                // Cycle through the triggers, back to off after the last.
                AutoTroll.SetMode(trolling == AutoTroll.Trigger.ChosenRules
                    ? AutoTroll.Trigger.Off
                    : trolling + 1);
                Toast(AutoTroll.Summary());
            }
            GUI.backgroundColor = prevColour;

            GUILayout.FlexibleSpace();

            // Shown only when Catalogue.Usable is false.
            if (!Catalogue.Usable) GUILayout.Label("shop list unavailable");

            // On the right, where it is visible from across the room.
            var safe = Safety.Status();
            if (safe != null)
                GUILayout.Label(safe);
            else
                GUILayout.Label(TackleCheck.Passed ? $"{Plugin.Armed} guards on" : "NOT WORKING");
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The current level is bracketed and tinted. A click sets it through Plugin.SetLevel and
        /// toasts Policy's explanation, even when that level is already the current one.
        /// </summary>
        private static void LevelButton(Level l)
        {
            var prev = GUI.backgroundColor;
            bool lit = Plugin.CurrentLevel == l;
            if (lit) GUI.backgroundColor = new Color(0.35f, 0.75f, 0.95f);
            var name = Policy.Name(l);
            if (GUILayout.Button(lit ? "[" + name + "]" : name, GUILayout.Width(92)))
            {
                Plugin.SetLevel(l);
                Toast(Policy.Explain(l));
            }
            GUI.backgroundColor = prev;
        }

        /// <summary>
        /// One button per entry in Presets.All, each applying its preset and toasting the result.
        /// Underneath is a faded line with Policy.Grid for the current level and the names of any
        /// disabled rules.
        /// </summary>
        private static void PresetBar()
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("Set up for:", GUILayout.Width(76));
            foreach (var p in Presets.All)
            {
                if (GUILayout.Button(p.Name, GUILayout.Height(24)))
                    Toast(Presets.Apply(p));
            }
            GUILayout.EndHorizontal();

            // What the current level checks, and which rules are switched off.
            var prev = GUI.color;
            GUI.color = new Color(1, 1, 1, 0.45f);
            GUILayout.Label("   " + Policy.Grid(Plugin.CurrentLevel)
                            + (Rules.DisabledCount > 0 ? "      switched off: " + string.Join(", ", Rules.Disabled) : ""));
            GUI.color = prev;
        }

        /// <summary>
        /// Skipped entirely when nothing is misfiring and no rule is off. Each noisy rule gets a
        /// warning label and a button that disables it; each disabled rule gets a button that turns
        /// it back on.
        /// </summary>
        private static void NoisyBar()
        {
            var noisy = Cases.NoisyRules().ToList();
            if (noisy.Count == 0 && Rules.DisabledCount == 0) return;

            GUILayout.BeginHorizontal();
            foreach (var n in noisy)
            {
                var prev = GUI.color;
                GUI.color = new Color(1f, 0.8f, 0.4f);
                GUILayout.Label($"'{n}' keeps misfiring", GUILayout.Width(220));
                GUI.color = prev;
                if (GUILayout.Button($"Stop checking it", GUILayout.Width(130)))
                    Toast(Rules.Disable(n) ? $"'{n}' switched off." : $"'{n}' was already off.");
            }
            // The loop runs over a ToList copy, so re-enabling a rule during a click does not
            // disturb the enumeration.
            foreach (var off in Rules.Disabled.ToList())
            {
                if (GUILayout.Button($"Re-enable '{off}'", GUILayout.Width(160)))
                    Toast(Rules.Enable(off) ? $"'{off}' switched back on." : "");
            }
            GUILayout.EndHorizontal();
        }

        /// <summary>
        /// The pending cases, each with its strikes, rules and whether it is proven, and a pair of
        /// buttons to remove the player or dismiss the case.
        /// </summary>
        private static void CaseList()
        {
            var prev = GUI.color;
            GUI.color = new Color(1f, 0.82f, 0.35f);
            GUILayout.Label($"WAITING ON YOU  ({Cases.PendingCount})");
            GUI.color = prev;

            // The height grows by 46 pixels per case from a base of 34, capped at 140. One case
            // gives 80 and two give 126; three or more stop at 140 and scroll.
            _caseScroll = GUILayout.BeginScrollView(_caseScroll, GUILayout.Height(Mathf.Min(140, 34 + Cases.PendingCount * 46)));
            // Iterates a ToList copy of Cases.Open, so the loop is unaffected if a click changes
            // Cases.Open.
            foreach (var c in Cases.Open.ToList())
            {
                GUILayout.BeginHorizontal("box");
                GUILayout.BeginVertical();
                GUILayout.Label($"{c.Name}   {c.Strikes} strikes   {(c.Proven ? "PROVEN" : "judgement call")}");
                GUILayout.Label("   " + string.Join(", ", c.Rules));
                GUILayout.EndVertical();
                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Remove them", GUILayout.Width(120), GUILayout.Height(38)))
                    Toast(Cases.Accept(c.Id));
                if (GUILayout.Button("They're fine", GUILayout.Width(120), GUILayout.Height(38)))
                    Toast(Cases.Dismiss(c.Id));
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Lists the other players once per Steam ID, tinted by selection and strikes. Clicking a
        /// row picks that player for ActionColumn.
        /// </summary>
        private static void PlayerList()
        {
            // Fixed width so the whole window is a known size.
            GUILayout.BeginVertical(GUILayout.Width(440));
            GUILayout.Label("PLAYERS  —  click one to act on them");
            _playerScroll = GUILayout.BeginScrollView(_playerScroll, GUILayout.Height(240));

            var others = Others();
            // Others already leaves out the local player and nulls, so an empty list means nobody
            // else is here.
            if (others.Count == 0) GUILayout.Label("   nobody else in the lobby");

            // The same person can be in the lobby more than once; count the
            // copies so each is listed once with how many there are.
            var copies = new Dictionary<ulong, int>();
            foreach (var p in others)
            {
                // A player whose SteamID read throws is skipped here and in the loop below.
                // Example: two entries with ID 5 give copies[5] = 2; the first is listed as "name
                // x2" and the second is skipped by listed.Add.
                try { copies[p.SteamID] = copies.TryGetValue(p.SteamID, out var n) ? n + 1 : 1; }
                catch { }
            }
            var listed = new HashSet<ulong>();

            foreach (var p in others)
            {
                ulong id;
                try { id = p.SteamID; }
                catch { continue; }
                if (!listed.Add(id)) continue;   // further copies are shown as xN on the first

                int strikes = Logbook.Tally().TryGetValue(id, out var s) ? s : 0;
                string tags = Tags(id, strikes);

                var prevColour = GUI.backgroundColor;
                // Tint priority: picked first, then at or over the kick threshold, then any
                // strikes at all; a clean, unpicked row keeps the default.
                bool picked = _selected == id;
                if (picked) GUI.backgroundColor = new Color(0.35f, 0.7f, 0.9f);
                else if (strikes >= Plugin.KickThreshold.Value) GUI.backgroundColor = new Color(0.9f, 0.45f, 0.4f);
                else if (strikes > 0) GUI.backgroundColor = new Color(0.9f, 0.75f, 0.4f);

                // Copies share a SteamName; mark duplicates so the list is unambiguous.
                int copyCount = copies.TryGetValue(id, out var count) ? count : 1;
                string label = copyCount > 1 ? $"{p.SteamName} x{copyCount}" : p.SteamName;
                // Name and strike text are left-aligned with padding to 24 and 12 characters.
                // Clicking the picked player again clears the selection.
                if (GUILayout.Button($"{(picked ? "> " : "  ")}{label,-24}  {(strikes > 0 ? strikes + " strikes" : "clean"),-12}  {tags}", GUILayout.Height(26)))
                    _selected = picked ? 0UL : id;

                GUI.backgroundColor = prevColour;
            }
            GUILayout.EndScrollView();
            GUILayout.EndVertical();
        }

        /// <summary>
        /// The picked player's dossier and action buttons, or a hint when nobody is picked.
        /// </summary>
        private static void ActionColumn()
        {
            // Fixed width so the whole window is a known size whether or not
            // anyone is selected.
            GUILayout.BeginVertical(GUILayout.Width(420));

            // Null when nobody is picked or when the picked player is no longer in Others.
            var target = Selected();
            if (target == null)
            {
                GUILayout.Label("Nobody selected.");
                GUILayout.Space(4);
                GUILayout.Label("Click a player on the left to see");
                GUILayout.Label("everything about them, and what you");
                GUILayout.Label("can do about it.");
                GUILayout.EndVertical();
                return;
            }

            Dossier(target);
            GUILayout.Space(8);

            Group("STOP THEM RIGHT NOW");
            // Labels read state through _selected while actions take the Player. The "Why" button
            // exists only while the player is muted, since Row skips null.
            Row(
                Btn(Actions.IsFrozen(_selected) ? "Unfreeze" : "Freeze", () => Actions.ToggleFreeze(target)),
                Btn(Actions.IsMuted(_selected) ? "Unmute" : "Mute", () => Actions.ToggleMute(target)),
                Actions.IsMuted(_selected) ? Btn("Why: " + MuteLines.Name(Actions.ReasonFor(_selected)), () => Actions.CycleReason(target)) : null,
                Btn("Strip", () => Actions.Strip(target)),
                Btn("De-clone", () => Actions.Purge(target)));

            Group("MAKE IT NOT WORTH IT");
            Row(
                BtnHot(Troll.Is(_selected) ? "STOP TROLL" : "TROLL MODE", () => Troll.Toggle(target)),
                Btn(Extras.HasBlowback(_selected) ? "No blowback" : "Blow up", () => Extras.Blowback(target)),
                Btn(Extras.IsButterfingers(_selected) ? "Steady hands" : "Butterfingers", () => Extras.Butterfingers(target)));
            Row(
                Btn(Extras.IsSkunked(_selected) ? "Un-skunk" : "Skunk", () => Extras.IsSkunked(_selected) ? Extras.Unskunk(target) : Extras.Skunk(target)),
                Btn(Extras.InCooler(_selected) ? "Out of cooler" : "Cooler", () => Extras.InCooler(_selected) ? Extras.Uncool(target) : Extras.Cool(target)),
                Btn("Out to sea", () => Extras.Locker(target)));

            Group("DECIDE");
            Row(
                BtnHot("REMOVE", () =>
                {
                    int strikes = Logbook.Tally().TryGetValue(_selected, out var s) ? s : 0;
                    Guard.RemoveNow(target.Owner, strikes, "removed by hand");
                    var name = target.SteamName;
                    _selected = 0;
                    return name + " removed.";
                }),
                Rollback.HasDamage(_selected) ? Btn("Undo their damage", () => Rollback.Gut(_selected)) : null,
                Btn("Trust", () => { Crew.Add(_selected); return target.SteamName + " is trusted."; }),
                Btn("Pardon", () =>
                {
                    Logbook.Pardon(_selected);
                    Rollback.Clear(_selected);
                    Safety.Forget(_selected);
                    Extras.Release(_selected);
                    return target.SteamName + " pardoned.";
                }));

            if (!Rollback.HasDamage(_selected))
            {
                var prev = GUI.color;
                GUI.color = new Color(1, 1, 1, .35f);
                GUILayout.Label("Nothing of theirs is in the world to undo.");
                GUI.color = prev;
            }

            GUILayout.EndVertical();
        }

        private static Vector2 _dossierScroll;

        /// <summary>
        /// Everything about one player, in one place, in a fixed-height panel
        /// that scrolls whatever has happened to them.
        /// </summary>
        private static void Dossier(Player p)
        {
            ulong id;
            // If reading the ID throws, 0 is used, and the lookups below run for ID 0.
            try { id = p.SteamID; }
            catch { id = 0; }

            var prev = GUI.color;
            GUI.color = new Color(0.55f, 0.8f, 0.95f);
            GUILayout.Label(p.SteamName);
            GUI.color = new Color(1, 1, 1, .4f);
            GUILayout.Label("steam " + id);

            var tags = TagList(id);
            if (tags.Count > 0)
            {
                GUILayout.BeginHorizontal();
                foreach (var t in tags) Theme.Pill(t.Key, t.Value);
                GUILayout.FlexibleSpace();
                GUILayout.EndHorizontal();
            }

            int strikes = Logbook.Tally().TryGetValue(id, out var s) ? s : 0;
            int attempts = Summary.AttemptCount(id);
            int bad = Summary.ProvenCount(id);
            // Colour comes from Theme.ForStrikes against the kick threshold; the wording changes
            // only between zero and any strikes.
            GUI.color = Theme.ForStrikes(strikes, Plugin.KickThreshold.Value);
            GUILayout.Label(strikes == 0
                ? "No strikes - nothing against them"
                : $"{strikes} strikes  ·  {attempts} attempt(s)  ·  {bad} proven");
            GUI.color = prev;

            var lines = Summary.LinesFor(id);
            var shots = Logbook.ShotsFor(id);
            int corrections = Flight.CorrectionsFor(p);

            // With no summary lines, screenshots or ground corrections, a short clean note
            // replaces the scroll panel. GUI.color is restored before the early return.
            if (lines.Count == 0 && shots.Count == 0 && corrections == 0)
            {
                GUI.color = new Color(0.55f, 0.87f, 0.66f);
                GUILayout.Label("Clean. Nothing recorded against them.");
                GUI.color = prev;
                return;
            }

            _dossierScroll = GUILayout.BeginScrollView(_dossierScroll, GUILayout.Height(130));
            if (lines.Count > 0)
            {
                GUI.color = new Color(0.55f, 0.8f, 0.95f);
                GUILayout.Label("WHAT THEY HAVE TRIED");
                foreach (var l in lines)
                {
                    // A line counts as proof when it starts with "!" after leading spaces. Lines
                    // containing NONE STOPPED take precedence and get the brightest red.
                    bool proof = l.TrimStart().StartsWith("!");
                    GUI.color = l.Contains("NONE STOPPED") ? new Color(1f, 0.5f, 0.5f)
                               : proof ? new Color(0.97f, 0.45f, 0.38f)
                               : new Color(0.93f, 0.72f, 0.35f);
                    GUILayout.Label(l);
                }
            }
            if (corrections > 0)
            {
                GUI.color = new Color(0.93f, 0.72f, 0.35f);
                GUILayout.Label($"Put back on the ground {corrections} time(s)");
            }
            if (shots.Count > 0)
            {
                GUI.color = new Color(0.55f, 0.8f, 0.95f);
                GUILayout.Label($"EVIDENCE  ({shots.Count} screenshot(s))");
                GUI.color = new Color(1, 1, 1, .45f);
                // At most three screenshot paths are listed; five shots, for example, show three
                // paths and "...and 2 more".
                foreach (var path in shots.Take(3)) GUILayout.Label("  " + path);
                if (shots.Count > 3) GUILayout.Label($"  ...and {shots.Count - 3} more");
            }
            GUI.color = prev;
            GUILayout.EndScrollView();
        }

        /// <summary>All the banned, with who they are and why, each one removable.</summary>
        private static void BannedPanel()
        {
            var prev = GUI.color;
            GUI.color = new Color(0.55f, 0.8f, 0.95f);
            GUILayout.Label($"BANNED  ({Bans.Count})   -   these people cannot rejoin");
            GUI.color = prev;

            if (Bans.Count == 0)
            {
                GUI.color = new Color(0.55f, 0.87f, 0.66f);
                GUILayout.Label("Nobody is banned.");
                GUI.color = prev;
                return;
            }

            _bannedScroll = GUILayout.BeginScrollView(_bannedScroll, GUILayout.Height(120));
            // Newest bans first. The ToList copy keeps the loop intact when a click calls
            // Bans.Remove.
            foreach (var b in Bans.All.OrderByDescending(x => x.When).ToList())
            {
                GUILayout.BeginHorizontal("box");
                GUILayout.BeginVertical();
                GUILayout.Label(b.Name);
                GUI.color = new Color(1, 1, 1, .45f);
                GUILayout.Label("   " + b.Reason);
                GUILayout.Label($"   banned {b.When:yyyy-MM-dd HH:mm}   ·   steam {b.SteamId}");
                GUI.color = prev;
                GUILayout.EndVertical();

                GUILayout.FlexibleSpace();
                if (GUILayout.Button("Let them back in", GUILayout.Width(150), GUILayout.Height(46)))
                {
                    // The name is kept for the toast. The strike, Safety and Extras resets and the
                    // toast happen only when Bans.Remove returns true.
                    var name = b.Name;
                    if (Bans.Remove(b.SteamId))
                    {
                        Logbook.Pardon(b.SteamId);
                        Safety.Forget(b.SteamId);
                        Extras.Release(b.SteamId);
                        Toast(name + " can rejoin - ban lifted and strikes cleared.");
                    }
                }
                GUILayout.EndHorizontal();
            }
            GUILayout.EndScrollView();
        }

        private static bool _showBanned;

        private static Vector2 _bannedScroll, _summaryScroll;

        /// <summary>
        /// Contained in a fixed frame with its own vertical scroll, because the
        /// sentences are long and the labels do not wrap.
        /// </summary>
        private static void SummaryPanel()
        {
            var prev = GUI.color;
            GUI.color = new Color(0.55f, 0.8f, 0.95f);
            GUILayout.Label("WHAT PEOPLE ARE TRYING");
            GUI.color = prev;

            var lines = Summary.Lines(true);
            _summaryScroll = GUILayout.BeginScrollView(_summaryScroll, GUILayout.Height(120));
            foreach (var l in lines)
            {
                bool proof = l.TrimStart().StartsWith("!");
                // Unindented lines are white, except lines starting with "(", which are faint.
                // Indented lines starting with "!" after the spaces are red, and other indented
                // lines are amber.
                GUI.color = l.StartsWith(" ") || l.StartsWith("(")
                    ? (proof ? new Color(0.97f, 0.45f, 0.38f) : (l.StartsWith("(") ? new Color(1, 1, 1, .4f) : new Color(0.93f, 0.72f, 0.35f)))
                    : Color.white;
                GUILayout.Label(l);
            }
            GUI.color = prev;
            GUILayout.EndScrollView();
        }

        /// <summary>
        /// Two rows of lobby-wide tools: lockdown, clones, session undo, the flight trap and host
        /// movement, then bans, report, chat summary and self-test.
        /// </summary>
        private static void ToolBar()
        {
            GUILayout.BeginHorizontal();

            var prev = GUI.backgroundColor;
            // The lockdown button is tinted red while the lobby is locked and relabelled LOCKED.
            if (Actions.Lockdown) GUI.backgroundColor = new Color(0.9f, 0.45f, 0.4f);
            if (GUILayout.Button(Actions.Lockdown ? "LOCKED" : "Lock lobby", GUILayout.Height(28), GUILayout.Width(110)))
                Toast(Actions.ToggleLockdown());
            GUI.backgroundColor = prev;

            if (GUILayout.Button("Clear clones", GUILayout.Height(28), GUILayout.Width(110)))
                Toast(Actions.PurgeAll());

            var prevR = GUI.backgroundColor;
            GUI.backgroundColor = new Color(0.85f, 0.42f, 0.36f);
            if (GUILayout.Button("Undo the session", GUILayout.Height(28), GUILayout.Width(150)))
                Toast(Rollback.RestoreWorld());
            GUI.backgroundColor = prevR;

            // One button toggles the trap: when ChumOut is set it clears the trap with a fixed
            // toast, otherwise it drops one and toasts the result.
            if (GUILayout.Button(Extras.ChumOut ? "Remove the trap" : "Set flight trap", GUILayout.Height(28), GUILayout.Width(120)))
            {
                if (Extras.ChumOut) { Extras.ClearChum(); Toast("Bait cleared."); }
                else Toast(Extras.DropChum());
            }

            GUILayout.Space(12);
            // Next(true) goes with the "< Island" button and Next(false) with "Island >".
            if (GUILayout.Button("< Island", GUILayout.Height(28), GUILayout.Width(80))) Toast(HostTools.Next(true));
            if (GUILayout.Button("Island >", GUILayout.Height(28), GUILayout.Width(80))) Toast(HostTools.Next(false));
            if (GUILayout.Button(HostTools.Flying ? "Land" : "Fly", GUILayout.Height(28), GUILayout.Width(70)))
                Toast(HostTools.ToggleFly());

            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal();

            var prevBan = GUI.backgroundColor;
            if (_showBanned) GUI.backgroundColor = new Color(0.35f, 0.75f, 0.95f);
            if (GUILayout.Button(_showBanned ? $"Hide banned ({Bans.Count})" : $"Banned ({Bans.Count})",
                    GUILayout.Height(26), GUILayout.Width(130)))
                _showBanned = !_showBanned;
            GUI.backgroundColor = prevBan;

            if (GUILayout.Button("Save report", GUILayout.Height(26), GUILayout.Width(110)))
                Toast(SaveReport());

            if (GUILayout.Button("Summary to chat", GUILayout.Height(26), GUILayout.Width(140)))
            {
                // Each summary line is posted as its own chat message.
                foreach (var l in Summary.Lines(true)) Chat.Info(l);
                Toast("Summary posted.");
            }

            if (GUILayout.Button("Test the guard", GUILayout.Height(26), GUILayout.Width(130)))
                Toast(string.Join("   |   ", SelfTest.Run()));

            GUILayout.EndHorizontal();
        }

        // ------------------------------------------------------------ data

        private static List<Player> Others()
        {
            var list = new List<Player>();
            try
            {
                foreach (var p in PlayerManager.Players)
                {
                    if (p != null && p != Player.LocalPlayer) list.Add(p);
                }
            }
            catch { }
            return list;
        }

        /// <summary>
        /// Finds the picked player among Others by Steam ID, skipping any entry whose ID read
        /// throws.
        /// </summary>
        private static Player Selected()
        {
            if (_selected == 0) return null;
            foreach (var p in Others())
            {
                try { if (p.SteamID == _selected) return p; } catch { }
            }
            return null;
        }

        /// <summary>
        /// Coloured tags for Dossier's pills, with "NEEDS YOU" first and "trusted" last.
        /// </summary>
        private static List<KeyValuePair<string, Color>> TagList(ulong id)
        {
            var t = new List<KeyValuePair<string, Color>>();
            // An open case is matched to the player by its Key.
            if (Cases.Open.Any(c => c.Key == id)) t.Add(new KeyValuePair<string, Color>("NEEDS YOU", Theme.Urgent));
            if (Troll.Is(id)) t.Add(new KeyValuePair<string, Color>(AutoTroll.WasAutomatic(id) ? "TROLLED (auto)" : "TROLLED", Theme.Accent));
            if (Actions.IsFrozen(id)) t.Add(new KeyValuePair<string, Color>("frozen", Theme.Accent));
            if (Actions.IsMuted(id)) t.Add(new KeyValuePair<string, Color>("muted", Theme.Muted));
            if (Extras.HasBlowback(id)) t.Add(new KeyValuePair<string, Color>("rigged", Theme.Warn));
            if (Extras.IsButterfingers(id)) t.Add(new KeyValuePair<string, Color>("butterfingers", Theme.Warn));
            if (Extras.IsSkunked(id)) t.Add(new KeyValuePair<string, Color>("skunked", Theme.Warn));
            if (Extras.InCooler(id)) t.Add(new KeyValuePair<string, Color>("cooler", Theme.Warn));
            if (Bans.IsBanned(id)) t.Add(new KeyValuePair<string, Color>("BANNED", Theme.Bad));
            if (Crew.Has(id)) t.Add(new KeyValuePair<string, Color>("trusted", Theme.Good));
            return t;
        }

        /// <summary>
        /// Plain-text tags for the player list row. The wording differs from TagList, and "WAITING
        /// ON YOU" comes last instead of first.
        /// </summary>
        private static string Tags(ulong id, int strikes)
        {
            var t = new List<string>();
            if (Crew.Has(id)) t.Add("trusted");
            if (Troll.Is(id)) t.Add("TROLLED");
            if (Actions.IsFrozen(id)) t.Add("frozen");
            if (Actions.IsMuted(id)) t.Add("muted");
            if (Extras.HasBlowback(id)) t.Add("rigged to blow");
            if (Extras.IsButterfingers(id)) t.Add("butterfingers");
            if (Extras.IsSkunked(id)) t.Add("skunked");
            if (Extras.InCooler(id)) t.Add("in the cooler");
            if (Bans.IsBanned(id)) t.Add("banned");
            if (Cases.Open.Any(c => c.Key == id)) t.Add("WAITING ON YOU");
            return string.Join(", ", t);
        }

        /// <summary>
        /// Creates the folder if it is missing, then writes Logbook.Report to a file named with the
        /// local date and time to the second. Any exception becomes the toast text instead of
        /// escaping the GUI call.
        /// </summary>
        private static string SaveReport()
        {
            try
            {
                Directory.CreateDirectory(Logbook.Folder);
                var path = Path.Combine(Logbook.Folder, "report_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".txt");
                File.WriteAllText(path, Logbook.Report());
                return "Report saved to " + path;
            }
            catch (Exception e) { return "Could not save: " + e.Message; }
        }

        /// <summary>
        /// Replaces any current toast, since only one shows at a time, restarts its six-second
        /// timer and logs the message. It is internal so other code can post here too.
        /// </summary>
        internal static void Toast(string msg)
        {
            _toast = msg;
            _toastUntil = Time.realtimeSinceStartup + 6f;
            Plugin.Log.LogInfo("[Dashboard] " + msg);
        }
    }
}

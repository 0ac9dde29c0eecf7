/*
 * Builds and runs an in-game moderation console as a Unity UI sheet, assembled from NativeUI parts
 * nested in vertical and horizontal layout groups. Open builds the shell once: a title, a rail, a
 * level row, a tab row, a flexible body and a hint bar. Tick then watches for clicks, a new
 * selection, a changed player count, or a change in the logbook, open cases or safety state. When
 * any of those moves, Refresh empties the body and draws the current page, levels, tabs and rail
 * again. Every button goes through Act, Grave, Urgent or Choice, which log the click, show the
 * returned message as a toast and mark the sheet dirty, so the redraw happens on the next Tick.
 * All state is static, and Close wipes it for the next Open.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using FishNet;
using FishNet.Connection;
using FishNet.Object;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishwarden
{
    /// <summary>The console, built out of the game's own parts.
    ///
    /// It borrows the game's sheet and its buttons, stacks them in layout
    /// groups, and lets those do the placing. A label gets a height by being
    /// measured rather than by being placed by hand.</summary>
    internal static class NativeConsole
    {
        /// <summary>
        /// Which page the body shows; only one is built at a time. Switching sets _tab and marks
        /// the sheet dirty, so the next Tick rebuilds the body for the new page.
        /// </summary>
        private enum Tab { Warden, Settings, Tweaks }

        /// <summary>
        /// The sheet everything hangs from; destroying it in Close takes every child with it, and
        /// while it is null Tick does nothing.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// True until the first rebuild after an Open; while it is set, Refresh does not save
        /// scroll offsets, because there is no earlier sheet to read them from.
        /// </summary>
        private static bool _fresh = true;

        /// <summary>
        /// The page asked for. Page and the disabled-checks rail button change it and call Mark,
        /// and the change is drawn on the next rebuild.
        /// </summary>
        private static Tab _tab = Tab.Warden;
        /// <summary>
        /// The page the last rebuild drew. Refresh compares it with _tab: the same page keeps
        /// scroll offsets, a different page starts at the top. Its starting value only matters once
        /// _fresh is false.
        /// </summary>
        private static Tab _builtTab = Tab.Tweaks;
        /// <summary>
        /// Every column's ScrollRect in the order Column created them, with _keep holding their
        /// offsets saved just before a rebuild; Restore pairs the two by index, so a rebuild of the
        /// same page has to create its columns in the same order.
        /// </summary>
        private static readonly List<ScrollRect> _scrolls = new List<ScrollRect>();
        private static readonly List<float> _keep = new List<float>();

        // ----- sections --------------------------------------------------
        //
        // The settings and tweaks pages spread their sections over three
        // columns; each new section goes to whichever column is shortest so far.

        private static Transform _whoCol, _wardenCol, _toolCol;
        private static Transform _wardenInner, _toolInner;
        /// <summary>
        /// The three column groups of the Settings or Tweaks page. _fill is a running estimate of
        /// each one's height in the fixed units that Section, Act, Note, Dial, Grave and Choice add
        /// through Grew, and Section puts each new header into the shortest.
        /// </summary>
        private static readonly Transform[] _tools = new Transform[3];
        private static readonly float[] _fill = new float[3];
        private static int _at;
        private static ScrollRect _whoScroll, _wardenScroll, _toolScroll, _guardScroll;
        /// <summary>
        /// _setInner is the group Settings rows are added to; Section repoints it at the column it
        /// picked, so every row after a Section lands under that header.
        /// </summary>
        private static Transform _guardCol, _whoInner, _guardInner, _setInner;
        /// <summary>
        /// The rail and level strips sit in the shell, not in the body, so a rebuild clears them
        /// separately in BuildRail and BuildLevels.
        /// </summary>
        private static Transform _railRow, _levelRow;

        /// <summary>
        /// Column creates _dossier only for the Warden page's middle column.
        /// </summary>
        private static TMP_Text _title, _dossier, _toast;
        /// <summary>
        /// The realtime second the current toast expires; 0 means no toast is showing, which tells
        /// Tick it has nothing to put back.
        /// </summary>
        private static float _toastUntil;
        /// <summary>
        /// Throttles the periodic refresh in Tick to once per realtime second.
        /// </summary>
        private static float _nextRefresh;

        /// <summary>
        /// SteamID of the player being worked on, 0 for nobody. Selected turns it back into a
        /// Player each time it is needed, so a player who has left simply resolves to null.
        /// </summary>
        private static ulong _selected;
        /// <summary>
        /// Folds or unfolds the per-check list on the Settings page; it lives across rebuilds and
        /// Close does not reset it.
        /// </summary>
        private static bool _showRules;
        /// <summary>
        /// _builtFor and _builtPlayers record what the last rebuild drew, and Tick rebuilds as soon
        /// as either differs from the live value. They start at values that a starting selection of
        /// 0 and any player count cannot equal.
        /// </summary>
        private static ulong _builtFor = ulong.MaxValue;
        private static int _builtPlayers = -1;
        /// <summary>
        /// Findings logged, cases open and whether the safety tripped, as of the last rebuild.
        /// </summary>
        private static (int, int, bool) _builtState;
        /// <summary>
        /// Compared as a whole tuple, and tuple equality checks each element. Example: stored (10,
        /// 1, false); one new log entry makes the live value (11, 1, false), which differs, so the
        /// next throttled Tick rebuilds.
        /// </summary>
        private static (int, int, bool) Seen => (Logbook.Entries.Count, Cases.PendingCount, Safety.Tripped);

        /// <summary>
        /// Set by Mark after a click and consumed by the next Tick, which rebuilds. Click handlers
        /// in this class only call Mark, so none of them tears the sheet down from inside its own
        /// callback.
        /// </summary>
        private static bool _dirty;
        /// <summary>
        /// Label of the Grave button waiting for its second press, with _armedUntil as the moment
        /// that chance lapses. Arming another button overwrites the label, so only one can be armed
        /// at a time.
        /// </summary>
        private static string _armed;
        private static float _armedUntil;

        /// <summary>
        /// Becomes true only after Build has returned without throwing.
        /// </summary>
        public static bool IsOpen { get; private set; }

        /// <summary>
        /// Returns false if NativeUI.Prepare fails or the build throws. After a throw, Close
        /// destroys whatever was half-built and resets all state, and the false return lets the
        /// caller fall back. Calling Open again while already open does nothing and reports
        /// success.
        /// </summary>
        public static bool Open()
        {
            if (!NativeUI.Prepare()) return false;
            if (IsOpen) return true;
            try { Build(); IsOpen = true; NativeAudit.Request(_root, "console layout"); return true; }
            catch (Exception e)
            {
                Plugin.Log.LogError("[NativeConsole] could not build, falling back to the old one: " + e);
                Close();
                return false;
            }
        }

        /// <summary>
        /// Resets everything a later Open depends on. Destroying _root removes every child, then
        /// the cached transforms, scroll lists, column fills and built-for markers are wiped, so
        /// the next Build starts as if for the first time. Removing the hover callback stops Hint
        /// from being called for a bar that is gone.
        /// </summary>
        public static void Close()
        {
            IsOpen = false;
            if (_root != null) UnityEngine.Object.Destroy(_root);
            _root = null;
            _railRow = null; _levelRow = null;
            _toolCol = null; _wardenCol = null; _whoCol = null;
            _toolInner = null; _wardenInner = null; _body = null; _tabRow = null;
            _scrolls.Clear(); _keep.Clear();
            for (int i = 0; i < _tools.Length; i++) { _tools[i] = null; _fill[i] = 0f; }
            // Back to true, so the first rebuild after reopening does not save offsets from lists
            // that no longer exist.
            _fresh = true;
            _toolScroll = null; _wardenScroll = null; _whoScroll = null;
            _toast = null; _dossier = null; _title = null;
            NativeUI.OnHover = null;
            NativeUI.ForgetLabels();
            // Reset to values no real state can equal; Build's own Refresh(true) sets them again
            // straight away.
            _builtFor = ulong.MaxValue;
            _builtPlayers = -1;
            _dirty = false;
        }

        // Says back what a button did, for six seconds.
        public static void Toast(string msg)
        {
            // Before Build or after Close there is no bar, so a toast is simply dropped.
            if (_toast == null) return;
            // A null message is shown as empty text.
            NativeUI.Say(_toast, msg ?? "");
            _toast.color = Theme.Ink;
            // Realtime rather than scaled game time, so the six seconds run out on schedule even
            // when the game is paused or slowed.
            _toastUntil = Time.realtimeSinceStartup + 6f;
        }

        /// <summary>
        /// Hover handler installed by Build. It writes a control's hint into the bar in the muted
        /// colour, unless a toast is still within its six seconds. It leaves _toastUntil alone, so
        /// a hint stays up until the next hover or toast replaces it.
        /// </summary>
        private static void Hint(string text)
        {
            if (_toast == null || string.IsNullOrEmpty(text)) return;
            // A message that has not finished being read is not yours to
            // replace with a different one.
            if (_toastUntil > Time.realtimeSinceStartup) return;
            NativeUI.Say(_toast, text);
            _toast.color = Theme.Muted;
        }

        // ---------------------------------------------------------------
        // Build
        // ---------------------------------------------------------------

        private static void Build()
        {
            _root = NativeUI.Sheet("EndersGambit", 0.9f, 0.88f);

            // One arrangement for the whole sheet - sheet, margin, list, row -
            // so a section can never land on top of another.
            VerticalLayoutGroup shell = _root.AddComponent<VerticalLayoutGroup>();
            // RectOffset takes left, right, top, bottom: 22 on each side, 18 at the top and 16 at
            // the bottom.
            shell.padding = new RectOffset(22, 22, 18, 16);
            shell.spacing = 6;
            // The shell sizes children's heights from their LayoutElements without stretching
            // them, so only the body, with flexibleHeight 1, takes the leftover height. Width is
            // forced, so every strip spans the sheet.
            shell.childControlHeight = true;
            shell.childControlWidth = true;
            shell.childForceExpandHeight = false;
            shell.childForceExpandWidth = true;

            // Starts with placeholder text; Refresh replaces it with the build stamp, level name
            // and status.
            _title = NativeUI.Label(_root.transform, "Fish Warden", Vector2.zero, 0f);
            // Fix pins the title's height at 36 and turns wrapping on.
            Fix(_title, 36, TextAlignmentOptions.Left);

            // These three strips never grow, so they sit together.
            _railRow = Strip(_root.transform, "Rail", 0f).transform;
            // The rail starts at height 0; BuildRail pins it to 40 and activates it only when it
            // has buttons.
            _levelRow = Strip(_root.transform, "Levels", 34f).transform;
            _tabRow = Strip(_root.transform, "Tabs", 34f).transform;

            // A Strip created with height 0 leaves its LayoutElement at defaults, so the body's
            // sizing is set by hand here.
            GameObject body = Strip(_root.transform, "Body", 0f);
            LayoutElement b = body.GetComponent<LayoutElement>();
            // Preferred height 0 with flexible height 1 means the body claims nothing of its own
            // and takes whatever the title, rows and bar leave over.
            b.preferredHeight = 0f;
            b.flexibleHeight = 1f;
            // The body is a horizontal strip, so the page's columns sit side by side in it.
            // Refresh clears and refills it on every rebuild.
            _body = body.transform;

            _toast = NativeUI.Label(_root.transform,
                "Point at anything to see what it does.", Vector2.zero, 0f);
            // The bar is pinned at 40 so a two-line message fits without moving the body.
            Fix(_toast, 40, TextAlignmentOptions.Left);
            _toast.color = Theme.Muted;
            // Hovering a control also says what it does in the bar at the bottom.
            NativeUI.OnHover = Hint;

            BuildLevels();
            BuildTabs();
            // The first full rebuild: it draws the Warden page and sets the built-for markers that
            // Tick compares against.
            Refresh(true);
        }

        /// <summary>
        /// _tabRow and _body are the fixed strips Build creates; rebuilds clear their children but
        /// keep the strips themselves.
        /// </summary>
        private static Transform _tabRow;
        private static Transform _body;

        // Three pages, one shown at a time: the warden, the settings and the tweaks.
        private static void BuildTabs()
        {
            // Refresh calls this on every rebuild, so the old buttons are cleared first or they
            // would pile up beside the new ones.
            Clear(_tabRow);
            Page("WARDEN", Tab.Warden, Theme.EdgeWarden, "Everyone in the lobby and what you can do about them. This is the tab for when something is happening.");
            Page("SETTINGS", Tab.Settings, Theme.EdgeWarden, "How the guard behaves - what a finding costs, which checks run, how big the lobby is. Set once, then forgotten.");
            Page("QUAVORIO'S TWEAKS", Tab.Tweaks, Theme.EdgeTweaks, "Your own kit. None of this touches anyone else's game.");
        }

        /// <summary>
        /// Draws one tab. The tick prefix and coloured edge mark the current page, and an unticked
        /// label is padded with spaces instead. Clicking the current tab returns early and costs no
        /// rebuild. Clicking another sets _tab and marks the sheet, and because _builtTab then
        /// differs, the new page opens scrolled to the top.
        /// </summary>
        private static void Page(string label, Tab which, Color edge, string hint)
        {
            bool on = _tab == which;
            GameObject t = NativeUI.Button(_tabRow, (on ? "✓  " : "     ") + label,
                () => { if (_tab == which) return; _tab = which; Mark(); }, new Vector2(0, NativeUI.Row), Vector2.zero, hint);
            // Flexible width 1 on each of the three tabs splits the row equally between them.
            Elastic(t);
            NativeUI.Mark(t, on);
            NativeUI.Edge(t, on ? edge : Theme.EdgeIdle);
        }

        /// <summary>
        /// Makes a horizontal row with its own LayoutElement so the parent group can size it. A
        /// positive height pins preferredHeight and stops it flexing. A height of 0 leaves the
        /// LayoutElement at defaults for the caller to set, as Build does for the body and Tiles
        /// does for its row.
        /// </summary>
        private static GameObject Strip(Transform parent, string name, float height)
        {
            GameObject o = new GameObject(name, typeof(RectTransform),
                typeof(HorizontalLayoutGroup), typeof(LayoutElement));
            o.transform.SetParent(parent, false);
            HorizontalLayoutGroup h = o.GetComponent<HorizontalLayoutGroup>();
            h.spacing = 14;
            h.childControlWidth = true;
            h.childControlHeight = true;
            // Rows fill the height of their own line rather than centring there.
            h.childForceExpandHeight = true;
            // Widths are controlled but not forced, so each child's own flexibleWidth decides the
            // split: Elastic's 1, Urgent's 1.6 against 1, or a Column's weight.
            h.childForceExpandWidth = false;
            LayoutElement le = o.GetComponent<LayoutElement>();
            if (height > 0f) { le.preferredHeight = height; le.flexibleHeight = 0f; }
            return o;
        }

        // A column is a title, one line on what it is for, and a list that
        // takes whatever height is left and scrolls inside it.
        private static Transform Column(Transform parent, string title, float weight, out ScrollRect scroll)
        {
            // The GameObject is named after the title, which is empty for the second and third
            // columns of the Settings and Tweaks pages.
            GameObject col = new GameObject(title, typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            col.transform.SetParent(parent, false);
            VerticalLayoutGroup v = col.GetComponent<VerticalLayoutGroup>();
            v.spacing = 4;
            v.childControlWidth = true;
            v.childControlHeight = true;
            // A header takes its own line rather than sharing one with the
            // rows under it.
            v.childForceExpandHeight = false;
            v.childForceExpandWidth = true;
            LayoutElement el = col.GetComponent<LayoutElement>();
            // Example: on the Warden page the weights 0.8, 1.15 and 1.05 add up to 3.0. With no
            // preferred width, the columns get roughly 27%, 38% and 35% of the width left after
            // spacing.
            el.flexibleWidth = weight;
            // Every column starts from no width of its own and shares the
            // room by weight.
            el.preferredWidth = 0f;

            Transform inner;
            // An untitled column draws no header or blurb and begins with its list, so a page
            // title appears only over the first column.
            if (!string.IsNullOrEmpty(title))
            {
                NativeUI.Header(col.transform, title);
                TMP_Text blurb = NativeUI.Label(col.transform, Blurb(title), Vector2.zero, 0f);
                // Label may hand back null, in which case the blurb is left unstyled.
                if (blurb != null)
                {
                    blurb.color = Theme.Faint;
                    Fix(blurb, 34, TextAlignmentOptions.TopLeft);
                }
            }
            // The dossier belongs to the page it is read from, so it sits
            // under that page's own title.
            if (title == "ON THIS PERSON")
            {
                // Created empty; UpdateDossier fills it later in the same Refresh that built it.
                _dossier = NativeUI.Label(col.transform, "", Vector2.zero, 0f);
                Fix(_dossier, 116, TextAlignmentOptions.TopLeft);
            }
            // Scroll returns the list's content transform. Its parent is read back for the
            // ScrollRect, which is added to _scrolls so Refresh can save and restore its offset.
            inner = NativeUI.Scroll(col.transform, 0f);
            scroll = inner.parent.GetComponent<ScrollRect>();
            _scrolls.Add(scroll);
            return inner;
        }

        /// <summary>
        /// Maps a column title to its one-line description. Any title not listed, SETTINGS
        /// included, gets the settings sentence, so it never returns null.
        /// </summary>
        private static string Blurb(string title)
        {
            switch (title)
            {
                case "WHO IS HERE":    return "Everyone in the lobby, most-caught first. Click somebody to work on them.";
                case "ON THIS PERSON": return "What they have done, and what you can do about it.";
                case "THE GUARD":      return "How it behaves, what it has seen, and the lobby as a whole.";
                case "QUAVORIO'S TWEAKS": return "Your own kit. None of this touches anyone else's game.";
                default:               return "Settings for how the guard behaves.";
            }
        }

        // ---------------------------------------------------------------
        // Levels
        // ---------------------------------------------------------------

        private static void BuildLevels()
        {
            // Cleared and redrawn on every rebuild, so the ticks follow whichever levels
            // Policy.Matches reports.
            Clear(_levelRow);
            foreach (Level lvl in (Level[])Enum.GetValues(typeof(Level)))
            {
                bool on = Policy.Matches(lvl);
                // A foreach variable is fresh on each pass in modern C#, so each button's lambda
                // sets its own level, not the last one in the loop.
                GameObject t = NativeUI.Button(_levelRow, (on ? "✓  " : "     ") + Policy.Name(lvl).ToUpperInvariant(),
                    () => { Plugin.SetLevel(lvl); Mark(); }, new Vector2(0, NativeUI.Row), Vector2.zero,
                    Policy.Explain(lvl));
                Elastic(t);
                NativeUI.Mark(t, on);
                NativeUI.Edge(t, on ? Theme.EdgeLive : Theme.EdgeIdle);
            }
        }

        // ---------------------------------------------------------------
        // Refresh
        // ---------------------------------------------------------------

        private static void Mark() { _dirty = true; }

        /// <summary>
        /// Each call, in order: the audit tick, toast expiry, label heights, and then one of two
        /// things. A click, a new selection or a changed player count causes an immediate full
        /// rebuild. Otherwise, a throttled once-a-second refresh runs, which rebuilds only when
        /// Seen has changed and at least rewrites the dossier and title.
        /// </summary>
        public static void Tick()
        {
            if (!IsOpen || _root == null) return;
            NativeAudit.Tick();

            // What a button did was said in the bar, and has to go back once
            // there is nothing left to read.
            if (_toast != null && _toastUntil > 0f && Time.realtimeSinceStartup > _toastUntil)
            {
                NativeUI.Say(_toast, "Point at anything to see what it does.");
                _toast.color = Theme.Muted;
                _toastUntil = 0f;
            }

            // Labels are held at their measured heights every frame.
            NativeUI.HoldLabels();

            // Only the count is compared here; a player leaving or joining changes it and forces a
            // rebuild.
            int count = Others().Count;
            // This branch returns without touching _nextRefresh, so the once-a-second check keeps
            // its own schedule.
            if (_dirty || _selected != _builtFor || count != _builtPlayers)
            {
                _dirty = false;
                Refresh(true);
                return;
            }
            if (Time.realtimeSinceStartup < _nextRefresh) return;
            // Otherwise, at most once a second, the dossier and title are refreshed, and the
            // whole sheet is rebuilt only when the guard logged a finding, a case opened or closed,
            // or the safety changed since the last rebuild (the rail and strike counts show those).
            _nextRefresh = Time.realtimeSinceStartup + 1f;
            // Even without a rebuild, Refresh(false) rewrites the dossier and title, so strike
            // counts shown there move within a second.
            Refresh(!Seen.Equals(_builtState));
        }

        /// <summary>
        /// With rebuild false, only the dossier and title text change. With rebuild true, the
        /// markers Tick compares against are updated, scroll offsets are saved, the body is
        /// emptied, and the current page, levels, tabs and rail are drawn again. Saved offsets are
        /// then put back by index.
        /// </summary>
        private static void Refresh(bool rebuild)
        {
            List<Player> players = Others();

            if (rebuild)
            {
                // The markers are stored from the same players list and Seen value this rebuild
                // draws from, so Tick compares against what is actually on screen.
                _builtFor = _selected;
                _builtPlayers = players.Count;
                _builtState = Seen;

                // Where every scroll list was, captured BEFORE anything is
                // torn down: read afterwards a destroyed list reports 0. A
                // rebuild that stays on the same tab remembers where you were
                // reading; changing tab starts the page again from the top.
                bool keep = !_fresh && _builtTab == _tab;
                // After a page change, _keep stays empty, so nothing is restored below and the new
                // page starts at the top.
                _keep.Clear();
                if (keep) foreach (ScrollRect s in _scrolls) _keep.Add(Where(s));

                _fresh = false;
                _builtTab = _tab;
                NativeUI.ForgetLabels();
                // Clear unparents before destroying, so the new page is laid out this frame
                // without the old children still in the group.
                Clear(_body);
                _scrolls.Clear();
                // Section on the Warden page falls back to _guardInner only when _toolInner is
                // null, so these must be nulled here instead of left pointing into a destroyed
                // Tweaks page.
                _toolCol = null; _wardenCol = null; _whoCol = null;
                _toolInner = null; _wardenInner = null;

                if (_tab == Tab.Warden) BuildWardenTab(players);
                else if (_tab == Tab.Settings) BuildSettingsTab();
                else BuildTweaksTab();
                // Levels, tabs and rail live outside _body, so they are redrawn explicitly to pick
                // up new ticks, cases and safety state.
                BuildLevels();
                BuildTabs();
                BuildRail();

                // The content has to be laid out before a position can be
                // clamped into it.
                Canvas.ForceUpdateCanvases();
                // The loop stops at the shorter list. On the same page the new columns line up
                // with the old ones by creation order; an extra new column just keeps its default
                // position.
                for (int i = 0; i < _scrolls.Count && i < _keep.Count; i++)
                    Restore(_scrolls[i], _keep[i]);
            }

            UpdateDossier();
            if (_title != null)
            {
                // The status is appended only when it is not empty, so no trailing separator
                // appears.
                string status = Actions.Status();
                NativeUI.Say(_title, "Fish Warden  build " + Plugin.BuiltAt() + "   -   " + Policy.CurrentName()
                    + (string.IsNullOrEmpty(status) ? "" : "   -   " + status));
            }
        }

        // One line of buttons for what needs doing RIGHT NOW. These stay
        // where you can reach them whatever tab is open.
        private static GameObject Urgent(Transform parent, string label, string hint, Func<string> run, bool loud)
        {
            GameObject b = NativeUI.Button(parent, label, () =>
            {
                string msg = run();
                Plugin.Log.LogInfo("[Console] rail \"" + label + "\" -> " + (msg ?? "(no message)"));
                Toast(msg);
                Mark();
            }, new Vector2(0f, NativeUI.Row), Vector2.zero, hint);
            // Uses the button's LayoutElement if it has one and adds one otherwise, so
            // flexibleWidth can be set either way.
            LayoutElement e = b.GetComponent<LayoutElement>()
                ?? b.AddComponent<LayoutElement>();
            // The one that takes somebody out of the lobby out-widths the undo
            // next to it, so removing a cheater is the biggest thing on the line.
            e.flexibleWidth = loud ? 1.6f : 1f;
            NativeUI.Back(b, loud ? Theme.RowOn : Theme.Row);
            NativeUI.Edge(b, loud ? Theme.EdgeGrave : Theme.EdgeWarden);
            NativeUI.Paint(b, Theme.Ink);
            return b;
        }

        /// <summary>
        /// Redraws the rail and counts its buttons in n. Each open case adds two buttons, and the
        /// loop stops once n reaches 6, after the third case. The safety button can make it 7, and
        /// the disabled-checks button is added only while n is below 8. With no buttons the rail is
        /// hidden and takes no height.
        /// </summary>
        private static void BuildRail()
        {
            Clear(_railRow);
            LayoutElement rail = _railRow.GetComponent<LayoutElement>();

            // Decisions first. An undo can wait a minute; somebody the guard
            // caught is somebody who gets to finish what they were doing.
            int n = 0;
            foreach (Cases.Case c in Cases.Open.ToList())
            {
                // Id and name are copied as values now, so each button acts on this case's id as
                // it was when the rail was drawn.
                int id = c.Id; string who = c.Name;
                // The bracketed number is the case's strike count. The hint lists the rules the
                // case names, or says none were named when that list is empty.
                Urgent(_railRow, "REMOVE " + who.ToUpperInvariant() + "  (" + c.Strikes + ")",
                    "What the guard caught: " + (c.Rules.Count == 0 ? "nothing named" : string.Join(", ", c.Rules.ToArray()))
                    + (c.Proven ? ". Proven, not guessed." : ". Suspicious rather than proven."),
                    () => Cases.Accept(id), true);
                Urgent(_railRow, "let " + who + " off",
                    "Clears their strikes and undoes the punishment, and marks the rule as having produced a false alarm so a noisy one can be spotted.",
                    () => Cases.Dismiss(id), false);
                n += 2;
                if (n >= 6) break;
            }

            // While the safety is tripped, a loud re-arm button joins the rail; it returns a fixed
            // message for the toast.
            if (Safety.Tripped)
            {
                Urgent(_railRow, "GUARD STOOD DOWN  -  put it back",
                    "Too many different people were flagged at once, so the guard decided the rules were wrong rather than the lobby and stopped enforcing. Nothing is being blocked until you re-arm it.",
                    () => { Safety.Rearm(); return "Re-armed."; }, true);
                n++;
            }

            // A switched-off check is said out loud rather than left quietly off.
            int off = Rules.DisabledCount;
            if (off > 0 && n < 8)
            {
                // This button does not enable anything: it only switches to SETTINGS, and the
                // rebuild it marks draws the page where checks are switched back on.
                Urgent(_railRow, off + " check(s) switched off",
                    "Either you switched them off, or one fired so often the guard decided it was broken. Opens SETTINGS, where they can go back on.",
                    () => { _tab = Tab.Settings; Mark(); return "Every check is in SETTINGS."; }, false);
                n++;
            }

            // A rail with buttons is pinned to 40. An empty one takes 0 and is deactivated, and
            // layout groups skip inactive children, so the shell spends no spacing on it.
            rail.preferredHeight = n == 0 ? 0f : 40f;
            rail.flexibleHeight = 0f;
            _railRow.gameObject.SetActive(n > 0);
        }

        private static void BuildWardenTab(List<Player> players)
        {
            // Left to right: who is here, what one of them has done and what
            // to do about it, then the guard itself. The middle card is the
            // widest one.
            _whoCol = Column(_body, "WHO IS HERE", 0.8f, out _whoScroll);
            _wardenCol = Column(_body, "ON THIS PERSON", 1.15f, out _wardenScroll);
            _guardCol = Column(_body, "THE GUARD", 1.05f, out _guardScroll);
            // Each column's rows go into an edged group inside its scroll list, not straight into
            // the list.
            _whoInner = NativeUI.Group(_whoCol, Theme.EdgeWarden);
            _wardenInner = NativeUI.Group(_wardenCol, Theme.EdgeWarden);
            _guardInner = NativeUI.Group(_guardCol, Theme.EdgeWarden);

            BuildDecide();

            BuildWho(players);
            BuildWarden();
            BuildGuard();
        }

        // Open cases are drawn in the rail above the tabs, so this page
        // draws none of its own.
        private static void BuildDecide() { }

        // ---------------------------------------------------------------
        // Quavorio's Tweaks tab
        // ---------------------------------------------------------------

        private static void BuildTweaksTab()
        {
            // One title for the whole tab, and every row stacks in whichever
            // column has the least height in it so far.
            string name = "QUAVORIO'S TWEAKS";
            // Three equal-weight columns. Only the first carries the title, and only its
            // ScrollRect is kept in _toolScroll.
            for (int i = 0; i < _tools.Length; i++)
            {
                ScrollRect sr;
                Transform col = Column(_body, i == 0 ? name : "", 1f, out sr);
                if (i == 0) _toolScroll = sr;
                _tools[i] = NativeUI.Group(col, Theme.EdgeTweaks);
                _fill[i] = 0f;
            }
            // Counting 60 for the title means the first Section skips column 0. Example: fills 60,
            // 0, 0, so the first header goes to column 1, with ties going to the lower index.
            _fill[0] = 60f; // the title line above it
            _at = 0;
            _toolCol = _tools[0];
            _toolInner = _tools[0];
            BuildTools();
        }

        /// <summary>
        /// On the Warden page a header goes straight into the tools group if one is set, or else
        /// into the guard column. Elsewhere it picks the column with the smallest fill, and the
        /// lowest index wins a tie. It points _toolInner and _setInner there so the following rows
        /// land under it, and counts 30 for the header.
        /// </summary>
        private static void Section(string title)
        {
            if (_tab == Tab.Warden) { NativeUI.Header(_toolInner ?? _guardInner, title); return; }

            int best = 0;
            for (int i = 1; i < _tools.Length; i++) if (_fill[i] < _fill[best]) best = i;
            // Example on Tweaks: YOUR TOOLS takes column 1 (fill 30), and its two rows add 44 each
            // to make 118. The next header then compares 60, 118 and 0 and goes to column 2.
            _at = best;
            _toolInner = _tools[best];
            _setInner = _tools[best];
            // A header is a title, a rule and its gap.
            _fill[best] += 30f;
            NativeUI.Header(_tools[best], title);
        }

        /// <summary>
        /// Adds a row's estimated height to the fill of whichever column group is the parent. A
        /// parent that is none of the three groups, such as a tile inside Tiles, adds nothing, so
        /// rows dealt into tiles are not counted.
        /// </summary>
        private static void Grew(Transform parent, float height)
        {
            if (_tab == Tab.Warden)
                return; // every panel scrolls on its own: no columns to balance
            for (int i = 0; i < _tools.Length; i++)
                if (_tools[i] == parent) { _fill[i] += height; return; }
        }

        private static void BuildWho(List<Player> players)
        {
            // With nobody else present, the column gets a single label and no rows.
            if (players.Count == 0) { NativeUI.Label(_whoInner, "nobody else in the lobby", Vector2.zero, 0f); return; }

            // How many bodies share each id, so duplicates show as a count.
            Dictionary<ulong, int> seen = new Dictionary<ulong, int>();
            // Counts bodies per SteamID; a player whose SteamID read throws is left out. Example:
            // two bodies sharing one id give seen[id] = 2, so that player's single row shows "
            // x2".
            foreach (Player p in players) { try { int c; seen[p.SteamID] = seen.TryGetValue(p.SteamID, out c) ? c + 1 : 1; } catch { } }

            Dictionary<ulong, int> tally = Logbook.Tally();
            HashSet<ulong> shown = new HashSet<ulong>();
            // LINQ's OrderByDescending is stable, so players with equal strikes keep the order
            // Others returned them in.
            foreach (Player p in players.OrderByDescending(x => Strikes(tally, x)))
            {
                ulong id;
                // A player whose SteamID read throws gets no row.
                try { id = p.SteamID; } catch { continue; }
                // HashSet.Add returns false for an id already drawn, so duplicate bodies collapse
                // into the first row for that id.
                if (!shown.Add(id)) continue;

                // Declaring strikes inside its own out argument is legal because TryGetValue
                // assigns it before the conditional reads it; an id with no tally gives 0.
                int strikes = tally.TryGetValue(id, out strikes) ? strikes : 0;
                int copies = seen.TryGetValue(id, out copies) ? copies : 1;
                string label = p.SteamName
                    + (copies > 1 ? "  x" + copies : "")
                    + (strikes > 0 ? "   " + strikes : "")
                    + (Troll.Is(id) ? "  troll" : "")
                    + (Actions.IsMuted(id) ? "  muted" : "")
                    + (Actions.IsFrozen(id) ? "  frozen" : "");
                string hint = strikes == 0
                    ? p.SteamName + " has not been caught doing anything. Click to select them anyway."
                    : p.SteamName + " has " + strikes + " strikes. Click to see what they did and what you can do about it.";
                // The lambda captures this pass's id, so clicking a row selects that row's player,
                // and Mark makes the next Tick rebuild around the new selection.
                GameObject row = NativeUI.Button(_whoInner, label,
                    () => { _selected = id; Mark(); }, new Vector2(0f, NativeUI.Row), Vector2.zero, hint);
                NativeUI.Mark(row, id == _selected);
                // The selected row keeps the selection look; only the other rows are tinted by
                // their strikes against the kick threshold.
                if (id != _selected) NativeUI.Paint(row, Theme.ForStrikes(strikes, Plugin.KickThreshold.Value));
            }
        }

        /// <summary>
        /// Sort key for BuildWho; a player whose SteamID read throws sorts as 0 strikes.
        /// </summary>
        private static int Strikes(Dictionary<ulong, int> tally, Player p)
        {
            try { int c; return tally.TryGetValue(p.SteamID, out c) ? c : 0; } catch { return 0; }
        }

        /// <summary>
        /// Draws the action list for the selected player, or nothing when the selection no longer
        /// resolves to anyone present. Each toggle's label and tick are read from current state at
        /// build time, and since each click marks the sheet, the next rebuild shows the flipped
        /// label.
        /// </summary>
        private static void BuildWarden()
        {
            Player p = Selected();
            if (p != null)
            {
                NativeUI.Header(_wardenInner, "ON " + p.SteamName.ToUpperInvariant());
                // The player's logged charges come first, above the actions.
                Charges(p);
                Act(_wardenInner, Troll.Is(_selected) ? "Stop trolling them" : "Troll mode",
                    "Every rule they break gets its own reply in chat. They are not stopped, they are mocked.",
                    () => Troll.Toggle(p), Troll.Is(_selected));
                Act(_wardenInner, Actions.IsFrozen(_selected) ? "Let them move" : "Freeze",
                    "Teleports them back to one spot several times a second. They can press anything they like and end up where they started.",
                    () => Actions.ToggleFreeze(p), Actions.IsFrozen(_selected));
                Act(_wardenInner, Actions.IsMuted(_selected) ? "Let them talk" : "Mute",
                    "Drops their chat and their voice for the WHOLE lobby, not just for you. Voice is relayed through you, so nobody hears them.",
                    () => Actions.ToggleMute(p), Actions.IsMuted(_selected));
                // The reason row exists only while the player is muted; clicking it cycles the
                // reason.
                if (Actions.IsMuted(_selected))
                    Act(_wardenInner, "Muted for: " + MuteLines.Name(Actions.ReasonFor(_selected)),
                        "Why they were muted. This picks which lines the lobby sees when they try to talk - swearing, racism, politics and so on.",
                        () => Actions.CycleReason(p));
                Act(_wardenInner, "Take their things", "Drops everything they are carrying on the floor where they stand.", () => Actions.Strip(p));
                Act(_wardenInner, "Remove their duplicates", "Despawns their spare bodies but leaves the one they are playing.", () => Actions.Purge(p));
                Act(_wardenInner, "Blow up when they attack", "Next time they shoot or punch, it goes off in their hands.",
                    () => Extras.Blowback(p), Extras.HasBlowback(_selected));
                Act(_wardenInner, "Worthless catches", "Everything they reel in sells for nothing.",
                    () => Extras.IsSkunked(_selected) ? Extras.Unskunk(p) : Extras.Skunk(p), Extras.IsSkunked(_selected));
                Act(_wardenInner, Extras.IsButterfingers(_selected) ? "Let them hold things" : "Butterfingers",
                    "They drop whatever they pick up, over and over. Useless to a cheat and very funny to watch.",
                    () => Extras.Butterfingers(p), Extras.IsButterfingers(_selected));
                Act(_wardenInner, Extras.InCooler(_selected) ? "Let them up" : "Keep knocking them down",
                    "Puts them on the floor again every time they stand up.",
                    () => Extras.InCooler(_selected) ? Extras.Uncool(p) : Extras.Cool(p), Extras.InCooler(_selected));
                Act(_wardenInner, "Out to sea", "Puts them a long way out in the water. They have to swim back.", () => Extras.Locker(p));
                Act(_wardenInner, "Smite" + Plugin.KeyLabel("Smite"),
                    "A bolt from nowhere. Knocks them down hard, from here rather than by looking at them.", () => Smite.Strike(p));
                // The undo row appears only when Rollback has damage recorded for this player.
                if (Rollback.HasDamage(_selected))
                    Act(_wardenInner, "Undo their damage",
                        "Puts back what they broke, spawned or handed out while they were cheating.", () => Rollback.Gut(_selected));
                Grave(_wardenInner, "REMOVE FROM LOBBY", "Remove " + p.SteamName + "?",
                    "Kicks them now. If bans are on they cannot come back.", () =>
                    {
                        // Strikes are read when the removal is confirmed, not when the page was
                        // drawn. Setting _selected to 0 afterwards makes Tick see a new selection
                        // and rebuild with nobody chosen.
                        int s = Logbook.Tally().TryGetValue(_selected, out s) ? s : 0;
                        string n = p.SteamName;
                        Guard.RemoveNow(p.Owner, s, "removed by hand");
                        _selected = 0;
                        return n + " removed.";
                    });
                Act(_wardenInner, Crew.Has(_selected) ? "Revoke their fishing license" : "Issue a fishing license",
                    "A license is the standing you have: no rule is run against them at all, so they can use whatever they like without being flagged, blocked, punished or removed, and they still get in during lockdown. The lobby is told when it is given and when it is taken back - a silent exemption looks exactly like a broken guard. It does not survive a restart.", () => Crew.Toggle(p), Crew.Has(_selected));
                // Pardon clears, in order, the logbook strikes, the recorded damage, the safety
                // memory and any lasting effects from Extras, each keyed by the selected SteamID.
                Act(_wardenInner, "Pardon", "Wipes their strikes and undoes every punishment. Use this when the guard was wrong.", () =>
                {
                    Logbook.Pardon(_selected);
                    Rollback.Clear(_selected);
                    Safety.Forget(_selected);
                    Extras.Release(_selected);
                    return p.SteamName + " pardoned.";
                });
            }
        }

        /// <summary>
        /// Guard-wide settings in the Warden page's right column. Each toggle flips a config value
        /// and returns the sentence shown as the toast; the tick shows the value read at build
        /// time.
        /// </summary>
        private static void BuildGuard()
        {
            NativeUI.Header(_guardInner, "HOW IT BEHAVES");
            Act(_guardInner, "Remove on " + Plugin.KickThreshold.Value + " strikes: " + (Plugin.AutoKick.Value ? "yes" : "ask me first"),
                "Whether the guard kicks on its own once somebody hits the strike limit, or waits and asks you first.",
                () => { Plugin.AutoKick.Value = !Plugin.AutoKick.Value; return Plugin.AutoKick.Value ? "Removals happen on their own." : "You will be asked before anyone is removed."; }, Plugin.AutoKick.Value);
            Act(_guardInner, "Announce findings: " + (Plugin.AnnounceFindings.Value ? "yes" : "quietly"),
                "Whether the lobby is told in chat when somebody is caught, or whether it only goes to your log.",
                () => { Plugin.AnnounceFindings.Value = !Plugin.AnnounceFindings.Value; return Plugin.AnnounceFindings.Value ? "Findings are announced in chat." : "Findings stay in the log."; }, Plugin.AnnounceFindings.Value);
            Act(_guardInner, "Auto troll: " + AutoTroll.Describe(AutoTroll.Mode),
                "When troll mode should arm itself without you clicking: never, the moment anything proven lands, after enough strikes, or only for rules you pick.",
                () => {
                    // Steps through the Trigger enum by integer value and wraps from ChosenRules
                    // back to 0. This treats the values as consecutive from 0 with ChosenRules
                    // last. Example: Mode 1 steps to 2, and ChosenRules steps to 0.
                    AutoTroll.Trigger next = (AutoTroll.Trigger)(
                        AutoTroll.Mode == AutoTroll.Trigger.ChosenRules ? 0 : (int)AutoTroll.Mode + 1);
                    AutoTroll.SetMode(next);
                    return "Troll mode arms itself: " + AutoTroll.Describe(next);
                }, AutoTroll.Mode != AutoTroll.Trigger.Off);
            // Only the settings of the mode in use get drawn.
            if (AutoTroll.Mode == AutoTroll.Trigger.AfterStrikes)
            {
                // Whole numbers from 1 to 40; the slider value is rounded before it is stored.
                Dial(_guardInner, "Arm troll mode after", Plugin.AutoTrollStrikes.Value, 1, 40,
                    x => Plugin.AutoTrollStrikes.Value = Mathf.RoundToInt(x), "0", true);
                Note(_guardInner, "strikes on one person, before troll mode arms itself.");
            }
            else if (AutoTroll.Mode == AutoTroll.Trigger.ChosenRules)
            {
                List<string> armed = AutoTroll.Chosen.ToList();
                Note(_guardInner, armed.Count == 0
                    ? "No rule arms it yet - pick at least one, or nothing will ever fire."
                    : armed.Count + " rule(s) arm it on their own.");
                // Rules are dealt across two tiles by index, even indices to the left tile and odd
                // to the right, so the list reads across, not down.
                Transform[] keys = Tiles(_guardInner, 2);
                List<string> rules = Rules.Known.ToList();
                for (int i = 0; i < rules.Count; i++)
                {
                    string name = rules[i];
                    bool on = AutoTroll.Arms(name);
                    Act(keys[i % keys.Length], name.Replace("-", " "),
                        on ? "Catching this arms troll mode on its own. Click to stop that."
                           : "Click to make this one arm troll mode by itself.",
                        () => AutoTroll.ToggleRule(name), on);
                }
            }
            Act(_guardInner, "Undo damage on removal: " + (Plugin.GutOnRemoval.Value ? "yes" : "no"),
                "Whether what somebody spawned, broke or handed out is put back when they are kicked.",
                () => { Plugin.GutOnRemoval.Value = !Plugin.GutOnRemoval.Value; return Plugin.GutOnRemoval.Value ? "What they broke is put back when they go." : "Their damage stays when they go."; }, Plugin.GutOnRemoval.Value );
            // Strike limit from 1 to 20, rounded to a whole number; the same value appears in the
            // auto-kick label above.
            Dial(_guardInner, "Strikes before removal", Plugin.KickThreshold.Value, 1, 20, x => Plugin.KickThreshold.Value = Mathf.RoundToInt(x), "0", true);

            NativeUI.Header(_guardInner, "THE WHOLE LOBBY");
            Act(_guardInner, Actions.Lockdown ? "End lockdown" : "Lock the lobby",
                Actions.Lockdown ? "Opens the lobby back up to anyone." : "Nobody new gets in except people you have trusted. For when a lobby is being raided.",
                () => Actions.ToggleLockdown(), Actions.Lockdown);
            Grave(_guardInner, "Undo what everyone did", "Undo everything, for everyone?",
                "Takes back everything the guard recorded anyone spawning, inflating or killing this session - not just the person you have selected. Nothing this console spawned is touched; that is the row above.",
                () => Rollback.GutAll());
            Grave(_guardInner, "Put the world back", "Rewrite the whole session?",
                "The heavier version: every recorded spawn removed, every inflated item returned to its real worth, and everyone they killed put back on their feet. For after a raid rather than after one person.",
                () => Rollback.RestoreWorld());
            Act(_guardInner, HostTools.FriendlyFire ? "Friendly fire: ON" : "Friendly fire: OFF",
                HostTools.FriendlyFire ? "Players can hurt each other. Punches between people do damage." : "Players CANNOT hurt each other - punching somebody does nothing at all. This is the game's own lobby setting, not the guard blocking anything.",
                () => HostTools.ToggleFriendlyFire(), HostTools.FriendlyFire);
            // LobbySize 0 means the game's own size, and any positive value is shown as raised. A
            // click toggles between 0 and 12. When raising, Widen's message is shown, or a fixed
            // sentence if it returns null.
            Act(_guardInner, "Lobby holds " + (Plugin.LobbySize.Value > 0 ? Plugin.LobbySize.Value + " (raised)" : "whatever the game says"),
                "Click to raise it to 12, or back to the game's own number. Both gates get raised - FishNet's client cap and the Steam lobby's member limit - because whichever is lower is the real one. Takes effect on this lobby immediately; the game was balanced around its own number, so watch for missing spawn points or boat seats.",
                () => { Plugin.LobbySize.Value = Plugin.LobbySize.Value > 0 ? 0 : 12;
                        return Plugin.LobbySize.Value == 0 ? "Back to the game's own lobby size (needs a new lobby)."
                            : (Lobby.Widen() ?? "Lobby size set to 12."); }, Plugin.LobbySize.Value > 0);
            Act(_guardInner, "Send the boss away",
                "Dismisses whatever boss is up, however it got there - somebody summoned it to grief the lobby, or the guard dropped it on them. Goes through the game's own KillBoss, so the health bar and the fight state go with it.", () => Actions.SendBossAway());
            Act(_guardInner, "Clear all duplicates", "Despawns every spare body in the lobby. Clone spammers leave copies behind that make names impossible to tell apart.", () => Actions.PurgeAll());
            // One button both drops and collects the chum, depending on whether it is out.
            Act(_guardInner, Extras.ChumOut ? "Pick the chum back up" : "Drop chum",
                "Bait dropped somewhere only a flyer can reach. Anyone who gets to it was not walking.",
                () => { if (!Extras.ChumOut) return Extras.DropChum(); Extras.ClearChum(); return "Chum picked back up."; }, Extras.ChumOut);
        }

        // ---- console settings -------------------------------------------
        //
        // Everything that decides how hard the guard comes down, and what
        // becomes of a packet it refuses. None of it is per-person: this is
        // how the lobby is policed, not how anyone is.
        private static void BuildSettingsTab()
        {
            // One title for the whole page, same as the tweaks page.
            string title = "SETTINGS";
            for (int i = 0; i < _tools.Length; i++)
            {
                // The ScrollRect is discarded here, but Column has already added it to _scrolls,
                // so this page's scroll offsets are still saved and restored.
                Transform col = Column(_body, i == 0 ? title : "", 1f, out _);
                _tools[i] = NativeUI.Group(col, Theme.EdgeWarden);
                _fill[i] = 0f;
            }
            // Same 60 for the title line as on the Tweaks page, so the first section lands in
            // column 1.
            _fill[0] = 60f; // the title line above it
            _at = 0;
            // Starts on column 0, but the first Section moves it before any row is added.
            _setInner = _tools[0];
            BuildSettings();
        }

        /// <summary>
        /// Draws the settings in sections, each placed by Section in the shortest column at that
        /// moment. The RULES section appears only when some rule is noisy or switched off.
        /// </summary>
        private static void BuildSettings()
        {
            Section("WHAT IT COSTS");
            // Each line says what it COSTS, in a player's words.
            Choice(_setInner, "Proven cheating", Policy.Proven, Policy.SetProven,
                "Something the vanilla client could not have sent. There is no innocent explanation for these.");
            Choice(_setInner, "Suspicious", Policy.Suspicious, Policy.SetSuspicious,
                "Something a laggy or unlucky player could trip. Removing on these is how an innocent stranger gets kicked.");
            Note(_setInner, "A hunch is only ever written down, whatever these say.");

            // Per-rule, not per-level: the level decides what a FINDING costs,
            // this decides whether the finding happens at all.
            List<string> noisy = Cases.NoisyRules().ToList();
            List<string> off = Rules.Disabled.ToList();
            if (noisy.Count > 0 || off.Count > 0)
            {
                Section("RULES");
                foreach (string rule in noisy)
                {
                    Act(_setInner, "Stop checking " + rule,
                        "This rule has been dismissed more than once, which usually means it is catching something innocent. Switching it off stops the false alarms.",
                        () => Rules.Disable(rule) ? rule + " switched off." : rule + " was already off.");
                }
                foreach (string rule in off)
                {
                    Act(_setInner, "Check " + rule + " again", "Switches this rule back on.",
                        () => Rules.Enable(rule) ? rule + " switched back on." : rule + " was already on.", true);
                }
            }

            Section("LOOK THINGS UP");
            Act(_setInner, "What everyone has tried", "A summary of every rule that has fired this session and who set it off. Goes to chat.", () =>
            {
                foreach (string line in Summary.Lines(true)) Chat.Info(line);
                return "Summary is in the chat.";
            });
            Act(_setInner, "Recent findings", "The last few things the guard wrote down. Goes to chat.", () =>
            {
                // At most eight entries; an empty logbook returns its message without writing to
                // chat.
                List<Entry> tail = Logbook.Tail(8);
                if (tail.Count == 0) return "The logbook is empty.";
                foreach (Entry e in tail) Chat.Info(e.Line);
                return tail.Count + " in the chat.";
            });
            // The count in the label is read at build time and refreshed on the next rebuild.
            Act(_setInner, "Everyone banned  (" + Bans.Count + ")", "The trophy wall - everyone the guard has landed, kept across sessions. Goes to chat.", () =>
            {
                if (Bans.Count == 0) return "The trophy wall is empty.";
                foreach (Bans.Record r in Bans.All.Take(12)) Chat.Info("  " + r.Name + " - " + r.Reason);
                return Bans.Count + " on the wall, in the chat.";
            });
            // The trophy wall doubles as a forgiveness list, so it is managed
            // from here rather than only from the person's finding.
            foreach (Bans.Record rec in Bans.All.Take(6).ToList())
            {
                ulong id = rec.SteamId; string n = rec.Name;
                Act(_setInner, "Let " + n + " back in", "Takes them off the trophy wall so they can rejoin.",
                    () => { Bans.Remove(id); return n + " can rejoin."; });
            }
            Act(_setInner, "Save a file for the devs", "Writes everything this session saw to a text file, for reporting a hole in the game rather than a cheat.", () =>
            {
                try
                {
                    Directory.CreateDirectory(Logbook.Folder);
                    // DateTime.Now is local time, and the format uses no colons, so the stamp is
                    // usable in a file name.
                    string path = Path.Combine(Logbook.Folder,
                        "report_" + DateTime.Now.ToString("yyyy-MM-dd_HHmmss") + ".txt");
                    File.WriteAllText(path, Logbook.Report());
                    return "Written to " + path;
                }
                catch (Exception e) { return "Could not write the report: " + e.Message; }
            });

            Act(_setInner, "Where is everybody", "Writes each player's position, read three different ways, to the log. This answers whether freeze, strip and blowback are reading the right one - the spawn code was reading the wrong one and put everything at the map centre.", () => Body.Survey());

            Act(_setInner, "Check the guard is behaving", "Runs the self-test: every rule against known-good and known-bad input, so you can see it is not just quiet.", () =>
            {
                foreach (string line in SelfTest.Run()) Chat.Info(line);
                return "Self-test is in the chat.";
            });

            // Every check, folded away under one switch.
            List<string> everything = Rules.Known.ToList();
            int disabled = Rules.DisabledCount;
            // Example: with 40 checks, 2 of them off, and the list folded, the label reads "Every
            // check  (40)   -   2 switched off" and is ticked, because any disabled check lights
            // the button.
            Act(_setInner, (_showRules ? "Hide the checks" : "Every check  (" + everything.Count + ")") + (disabled > 0 ? "   -   " + disabled + " switched off" : ""),
                "Each of these is one thing the guard looks for. Switching one off stops that check and nothing else, which is what you want when a single rule is crying wolf.",
                () => { _showRules = !_showRules;
                        return _showRules ? "Showing every check." : "Folded away."; }, disabled > 0);
            if (_showRules)
            {
                // Each rule gets its own row in one of three columns, and while
                // it is on, whether it is refused and answered sit under it.
                Transform[] keys = Tiles(_setInner, 3);
                // The enabled, refused and answered flags are read at build time, so each lambda
                // acts on the state as drawn, and the rebuild it marks redraws from the new state.
                for (int i = 0; i < everything.Count; i++)
                {
                    string rule = everything[i];
                    bool on = Rules.Enabled(rule);
                    bool refuse = Response.Blocks(rule);
                    bool troll = Response.Trolls(rule);
                    Transform col = keys[i % keys.Length];
                    Act(col, rule.Replace("-", " ") + (on ? "   " + (refuse ? "refused" : "watched") + (troll ? " + answered" : "") : ""),
                        on ? "Checked. " + (refuse ? "The packet is refused. " : "Recorded only. ")
                             + (troll ? "They get answered for it." : "No response is aimed at them.")
                             + "  Click to stop checking it entirely."
                           : "NOT checked - this is switched off. Click to switch it back on.",
                        () => on ? (Rules.Disable(rule) ? rule + " switched off." : rule + " was already off.")
                                 : (Rules.Enable(rule) ? rule + " switched back on." : rule + " was already on."), on);
                    // The refuse and answer rows exist only while the check is on, and they sit in
                    // the same tile directly under it.
                    if (on)
                    {
                        Act(col, refuse ? "     refuse it: yes" : "     refuse it: no",
                            "Whether the packet is dropped, or the finding is only written down. Refusing costs an innocent player one lost action; it is the cheap half.", () => Response.Toggle(rule, false), refuse);
                        Act(col, troll ? "     answer them: yes" : "     answer them: no",
                            "Whether they get a matched response in front of the lobby - the gun goes off in their hands, they drop what they hold, they end up out to sea. This is the expensive half: it costs them their standing, so it is off by default for anything measured.", () => Response.Toggle(rule, true), troll);
                    }
                }
            }

            Act(_setInner, Plugin.TraceUnguarded.Value ? "Stop logging everything" : "Log everything, to find a gap",
                "Writes down every packet the guard has no rule for. This is how a new exploit gets found - it is noisy, so it is off unless you are hunting.",
                () => { Plugin.TraceUnguarded.Value = !Plugin.TraceUnguarded.Value; return Plugin.TraceUnguarded.Value ? "Tracing. Check the log." : "Tracing off."; }, Plugin.TraceUnguarded.Value);
        }

        private static void BuildTools()
        {
            Section("YOUR TOOLS");
            // Island travel moves the whole lobby, not only you.
            Act(_toolInner, "Previous island" + Plugin.KeyLabel("PrevIsland"), "Travels the WHOLE lobby to the island before this one.", () => HostTools.Next(true));
            Act(_toolInner, "Next island" + Plugin.KeyLabel("NextIsland"), "Travels the WHOLE lobby to the next island.", () => HostTools.Next(false));
            // The location label is not passed through Grew, so it adds nothing to the column's
            // fill.
            TMP_Text where = NativeUI.Label(_toolInner, HostTools.Where(), Vector2.zero, 0f);
            if (where != null) { where.color = Theme.Faint; Fix(where, 20, TextAlignmentOptions.Left); }

            Section("VANILLA BUG FIXES");
            // Each fix is a plain toggle of its config value; the tick shows the value read at
            // build time.
            Act(_toolInner, "Fix black screen on join", "A bug in the base game where joining players see nothing. Leave it on.", () => { Plugin.FixJoining.Value = !Plugin.FixJoining.Value; return Plugin.FixJoining.Value ? "Join fix on." : "Join fix off."; }, Plugin.FixJoining.Value);
            Act(_toolInner, "Fix the sinking boat", "A bug in the base game where a broken player drags the boat under. Leave it on.", () => { Plugin.PruneBrokenPlayers.Value = !Plugin.PruneBrokenPlayers.Value; return Plugin.PruneBrokenPlayers.Value ? "Boat fix on." : "Boat fix off."; }, Plugin.PruneBrokenPlayers.Value);
            TMP_Text note = NativeUI.Label(_toolInner, "Both are bugs in the base game. Leave them on.", Vector2.zero, 0f);
            if (note != null) { note.color = Theme.Faint; Fix(note, 22, TextAlignmentOptions.Left); }
        }

        /// <summary>
        /// Rewritten on every Refresh, rebuild or not, so strikes and recent lines stay current
        /// between rebuilds. It shows the name, the strike and proven counts, and at most four
        /// summary lines. The colour is muted at zero strikes and otherwise follows strikes against
        /// the kick threshold.
        /// </summary>
        private static void UpdateDossier()
        {
            if (_dossier == null) return;
            Player p = Selected();
            if (p == null)
            {
                NativeUI.Say(_dossier, "Pick somebody on the left to see what they have been doing.");
                _dossier.color = Theme.Faint;
                return;
            }
            int strikes = Logbook.Tally().TryGetValue(_selected, out strikes) ? strikes : 0;
            List<string> lines = Summary.LinesFor(_selected);
            string text = p.SteamName + "\n"
                + (strikes == 0 ? "nothing against them" : strikes + " strikes, " + Summary.ProvenCount(_selected) + " proven")
                + (lines.Count == 0 ? "" : "\n" + string.Join("\n", lines.Take(4).ToArray()));
            NativeUI.Say(_dossier, text);
            _dossier.color = strikes == 0 ? Theme.Muted : Theme.ForStrikes(strikes, Plugin.KickThreshold.Value);
        }

        // ---------------------------------------------------------------
        // Parts
        // ---------------------------------------------------------------

        // Two presses, because removing somebody is the one button a slip is
        // expensive on. The label says what will happen before it happens.
        private static void Grave(Transform parent, string label, string ask, string hint, Func<string> run)
        {
            // Armed only if this exact label was the last one pressed and fewer than five seconds
            // have passed.
            bool armed = _armed == label && Time.realtimeSinceStartup < _armedUntil;
            GameObject b = NativeUI.Button(parent, armed ? ask : label, () =>
            {
                // Checked again at click time, because the button may be pressed after its five
                // seconds have run out, and such a press arms it again instead of running.
                if (_armed == label && Time.realtimeSinceStartup < _armedUntil)
                {
                    // Disarmed before running, so the next press of any grave button starts over
                    // from unarmed.
                    _armed = null;
                    string msg = run();
                    Plugin.Log.LogInfo("[Console] confirmed \"" + label + "\" -> " + (msg ?? "(no message)"));
                    Toast(msg); Mark();
                }
                else
                {
                    _armed = label;
                    _armedUntil = Time.realtimeSinceStartup + 5f;
                    Toast(ask + "  Click again to confirm.");
                    // Mark makes the next Tick rebuild, which redraws this button showing the
                    // question.
                    Mark();
                }
            }, new Vector2(0, NativeUI.Row), Vector2.zero, hint + "  This cannot be undone, so it asks once first.");
            NativeUI.Edge(b, Theme.EdgeGrave);
            NativeUI.Back(b, armed ? Theme.RowArmed : Theme.Row);
            if (armed) NativeUI.Paint(b, Theme.Ink);
            // Counts one 44-unit line in its column, the same as an Act row.
            Grew(parent, 44f);
        }

        // Tabs, levels and choices share their row's width equally.
        private static void Elastic(GameObject o)
        {
            // Uses an existing LayoutElement or adds one, so the button can take an equal share of
            // its row.
            LayoutElement e = o.GetComponent<LayoutElement>() ?? o.AddComponent<LayoutElement>();
            e.flexibleWidth = 1f;
        }

        /// <summary>
        /// Standard row button; on adds a tick and the marked look. The click logs the label and
        /// message, shows the toast and marks the sheet. A null or empty message is logged as "(no
        /// message)" and shown as an empty bar.
        /// </summary>
        private static void Act(Transform parent, string label, string hint, Func<string> run, bool on = false)
        {
            GameObject b = NativeUI.Button(parent, (on ? "✓  " : "") + label, () =>
            {
                string msg = run();
                Plugin.Log.LogInfo("[Console] clicked \"" + label + "\" -> " + (string.IsNullOrEmpty(msg) ? "(no message)" : msg));
                Toast(msg); Mark();
            }, new Vector2(0, NativeUI.Row), Vector2.zero, hint);
            if (on) NativeUI.Mark(b, true);
            // Every row claims a line of its column.
            Grew(parent, 44f);
        }

        // One of the set a rule is switched between, with the question it
        // answers written above the row.
        private static void Choice(Transform parent, string what, Action now, Action<Action> set, string hint)
        {
            TMP_Text q = NativeUI.Label(parent, what, Vector2.zero, 0f);
            if (q != null) { q.color = Theme.Muted; Fix(q, 22, TextAlignmentOptions.Left); }
            // The tiers share one 40-high strip, each with equal width through Elastic.
            GameObject row = Strip(parent, what, 40f);
            foreach (Action tier in (Action[])Enum.GetValues(typeof(Action)))
            {
                bool on = now == tier;
                GameObject b = NativeUI.Button(row.transform, (on ? "✓ " : "   ") + Policy.Costs(tier),
                    () => { set(tier); Toast(what + ": " + Policy.Costs(tier).ToLowerInvariant() + "."); Mark(); }, new Vector2(0, NativeUI.Row),
                    Vector2.zero, hint);
                Elastic(b);
                NativeUI.Mark(b, on);
                NativeUI.Edge(b, on ? Theme.EdgeLive : Theme.EdgeIdle);
            }
            Grew(parent, 88f); // label line + the row's own line
        }

        // A section as a row of columns rather than one strip of long
        // buttons; rows are dealt across the columns in turn.
        private static Transform[] Tiles(Transform parent, int n)
        {
            GameObject row = Strip(parent, "Tiles", 0f);
            LayoutElement el = row.GetComponent<LayoutElement>();
            // A preferred height of -1 means unset, so the row's height comes from its tiles
            // instead of a pinned value.
            el.preferredHeight = -1f;
            el.flexibleHeight = 0f;
            HorizontalLayoutGroup h = row.GetComponent<HorizontalLayoutGroup>();
            h.spacing = 6f;
            h.childForceExpandHeight = false;
            // Tiles own their height; the empty space is at the bottom.
            h.childAlignment = TextAnchor.UpperLeft;
            Transform[] cols = new Transform[n];
            for (int i = 0; i < n; i++)
            {
                GameObject col = new GameObject("Tile", typeof(RectTransform),
                    typeof(VerticalLayoutGroup), typeof(LayoutElement));
                col.transform.SetParent(row.transform, false);
                VerticalLayoutGroup v = col.GetComponent<VerticalLayoutGroup>();
                v.spacing = 4f;
                v.childControlWidth = true;
                v.childControlHeight = true;
                v.childForceExpandHeight = false;
                v.childForceExpandWidth = true;
                LayoutElement le = col.GetComponent<LayoutElement>();
                le.flexibleWidth = 1f;
                // Zero preferred width and flexible width 1 give every tile an equal share of the
                // row.
                le.preferredWidth = 0f;
                cols[i] = col.transform;
            }
            return cols;
        }
        /// <summary>
        /// Writes the player's logged entries in reverse of the order EntriesFor returns them, each
        /// with its time, rule and whether it was blocked, plus any detail on a second line. It
        /// then adds a line on the family of the list's final entry. A failure reading the id or
        /// the entries leaves the section empty.
        /// </summary>
        private static void Charges(Player p)
        {
            ulong id;
            try { id = p.SteamID; } catch { return; }
            List<Entry> mine;
            try { mine = Logbook.EntriesFor(id, Plugin.ChargesShown.Value); }
            catch { return; }
            if (mine == null || mine.Count == 0) { Note(_wardenInner, "Nothing on them. The guard has not caught them at anything."); return; }
            for (int i = mine.Count - 1; i >= 0; i--)
            {
                Entry e = mine[i];
                if (e == null) continue;
                // Falls back to the RPC name when the verdict names no rule.
                string rule = string.IsNullOrEmpty(e.Verdict.Rule) ? e.Rpc : e.Verdict.Rule;
                // The time is formatted with the invariant culture, so it reads the same whatever
                // the machine's locale.
                Note(_wardenInner, e.When.ToString("HH:mm", CultureInfo.InvariantCulture) + "  " + rule + (e.Blocked ? "  (blocked)" : "  (allowed)"));
                if (!string.IsNullOrEmpty(e.Verdict.Detail)) Note(_wardenInner, "      " + e.Verdict.Detail);
            }
            Entry last = mine[mine.Count - 1];
            // Only the final element of the returned list is described; if it is null or has no
            // rule, no line is added.
            if (last != null && last.Verdict.Rule != null)
                Note(_wardenInner, "Latest is " + Response.FamilyOf(last.Verdict.Rule).ToString().ToLowerInvariant() + (Response.Trolls(last.Verdict.Rule) ? ", answers back." : ", never answers back."));
        }

        // Each note is a label of its own and wraps onto as many lines as it needs.
        private static void Note(Transform parent, string text)
        {
            TMP_Text t = NativeUI.Label(parent, text, Vector2.zero, 0f);
            if (t == null) return;
            t.color = Theme.Faint;
            Fix(t, 24f, TextAlignmentOptions.Left);
            // Each note counts 28 in its column, a little more than its 24 pinned height.
            Grew(parent, 28f);
        }

        private static void Dial(Transform parent, string label, float value, float min, float max, Action<float> set, string format = "0.0", bool whole = false)
        {
            NativeUI.Slider(parent, label, value, min, max, set, format, whole);
            // A slider takes 66 of its column's height.
            Grew(parent, 66f);
        }

        // Scroll positions are read before a rebuild and clamped back into
        // the new content after it.
        private static float Where(ScrollRect s)
        {
            // Reads the content's vertical anchored position, which is how far the list is
            // scrolled. A null list or content, or a throw, reads as 0.
            try { return s == null || s.content == null ? 0f : s.content.anchoredPosition.y; }
            catch { return 0f; }
        }

        /// <summary>
        /// Puts a saved offset back, clamped between 0 and the content height minus the viewport
        /// height. Example: saved 350, content 500, viewport 300, so max is 200 and the list goes
        /// to 200. Content shorter than the viewport gives a max of 0.
        /// </summary>
        private static void Restore(ScrollRect s, float at)
        {
            try
            {
                if (s == null || s.content == null) return;
                float room = s.viewport != null ? s.viewport.rect.height : 0f;
                float max = Mathf.Max(0f, s.content.rect.height - room);
                Vector2 p = s.content.anchoredPosition;
                p.y = Mathf.Clamp(at, 0f, max);
                s.content.anchoredPosition = p;
            }
            catch { }
        }

        // Every child is unparented first, so the layout forgets it this
        // frame, and then destroyed.
        private static void Clear(Transform t)
        {
            if (t == null) return;
            // Walks backwards, because unparenting a child removes it from the list and would
            // shift the indices still to visit.
            for (int i = t.childCount - 1; i >= 0; i--)
            {
                GameObject c = t.GetChild(i).gameObject;
                c.transform.SetParent(null, false);   // out of the layout NOW
                UnityEngine.Object.Destroy(c);
            }
        }

        // Every console label gets a pinned height, wraps, and takes the
        // given alignment.
        private static void Fix(TMP_Text t, float height, TextAlignmentOptions align)
        {
            if (t == null) return;
            // Sizing is handed the height to pin; wrapping is then turned on so long text breaks
            // onto more lines.
            NativeUI.Sizing(t.gameObject, height);
            t.textWrappingMode = TextWrappingModes.Normal;
            t.alignment = align;
        }

        /// <summary>
        /// Everyone except the local player and null entries. If enumerating throws, the players
        /// gathered so far are returned instead of nothing.
        /// </summary>
        private static List<Player> Others()
        {
            List<Player> list = new List<Player>();
            try { foreach (Player p in PlayerManager.Players) if (p != null && p != Player.LocalPlayer) list.Add(p); } catch { }
            return list;
        }

        /// <summary>
        /// 0 means no selection. Others is searched afresh, so a player who has left resolves to
        /// null, and players whose SteamID read throws are skipped.
        /// </summary>
        private static Player Selected()
        {
            if (_selected == 0) return null;
            foreach (Player p in Others()) { try { if (p.SteamID == _selected) return p; } catch { } }
            return null;
        }
    }
}

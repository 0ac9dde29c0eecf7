using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishwarden
{
    /// <summary>
    /// Measures the Sheet AS BUILT - the rects Unity lays out, including anything
    /// scaled at runtime - and writes the tree and anything wrong to the log.
    ///
    /// This is what stopped the "attribute overlaps name" guesswork: reading the
    /// code was never going to say what the Mastery column was 1473 units wide for,
    /// and every fix so far has been a guess at a chain nobody can see.
    ///
    /// Runs once, while the real sheet is displayed and only to answer
    /// Interface/Audit. Two frames later, because a layout spine is rebuilt on the
    /// frame it is created and what it produces must not be read back as content.
    ///
    /// Reports:
    ///   - every object with its screen rect and what is attached to it
    ///   - two graphics whose rects overlap and neither contains the other
    ///   - an object that hangs outside its parent, and by how much
    ///   - an object with no size at all
    ///   - an object carrying more than one LayoutElement
    /// </summary>
    internal static class NativeAudit
    {
        private static GameObject _pending;
        private static string _tag;

        // A fault repeats for every control of its kind, which buried the first
        // run - the same line dozens of times and nothing new among them. The
        // first handful of each is what matters; the count says how many more.
        private const int FaultLimit = 40;
        // And the dump of every object has a limit of its own now the scope is
        // every hosted sheet and not only the first one opened.
        private const int LineLimit = 800;
        private const int HitLimit = 60;
        private static int _wait;
        private static int _lines;

        /// <summary>
        /// A second Request before the first has run replaces root and tag and restarts the wait;
        /// only the latest sheet is reported.
        /// </summary>
        public static void Request(GameObject root, string tag)
        {
            _pending = root;
            _tag = tag;
            // Two frames on, again: waiting only one read the rects before a
            // layout group had finished sizing the header row and reported a
            // fault that did not exist.
            _wait = 2;
        }

        public static void Tick()
        {
            if (_pending == null) return;
            // Post-decrement: after Request sets 2, the first two Ticks return (2 > 0, then 1 > 0)
            // and the third one measures, leaving _wait at -1 until the next Request.
            if (_wait-- > 0) return;

            // The request is cleared before measuring, so a Report that throws is logged once and
            // not retried every frame.
            var root = _pending; _pending = null;
            // A sheet destroyed during the wait compares equal to null under Unity's object
            // equality and is dropped without a report.
            if (root == null) return;

            try
            {
                // Flushes pending canvas and layout rebuilds so the rects read below are the ones
                // that will draw.
                Canvas.ForceUpdateCanvases();
                Report(root, _tag);
            }
            catch (Exception exc)
            {
                Plugin.Log.LogError("[Audit] could not measure: " + exc);
            }
        }

        /// <summary>
        /// One buffer shared by every ScreenRect call; its corners must be read straight after
        /// GetWorldCorners fills it.
        /// </summary>
        private static readonly Vector3[] _corners = new Vector3[4];

        private static void Report(GameObject root, string tag)
        {
            var faults = new List<string>();

            Plugin.Log.LogInfo("[Audit] ---- " + tag + " ----");
            Plugin.Log.LogInfo("[Audit] screen " + Screen.width + "x" + Screen.height
                + Canvasing(root));
            Plugin.Log.LogInfo("[Audit] name  [screen x,y w,h]  layout  |  components");

            // Static, so it is reset for each report.
            _lines = 0;
            Walk(root.transform, 0, faults);

            if (_lines >= LineLimit)
                Plugin.Log.LogInfo("[Audit] (tree truncated at " + LineLimit
                    + " lines - faults below are still counted in full.)");

            // Appearance and scroll faults are added after the tree walk, so they come last in the
            // list and are the first to fall past FaultLimit.
            Capabilities(root, faults);

            if (faults.Count == 0)
                Plugin.Log.LogInfo("[Audit] no overlaps, no overflow, no zero-sized boxes, and every control can be reached and clicked.");
            else
            {
                Plugin.Log.LogWarning("[Audit] " + faults.Count + " fault(s):");
                for (int i = 0; i < faults.Count && i < FaultLimit; i++)
                    Plugin.Log.LogWarning("[Audit]   " + faults[i]);
                if (faults.Count > FaultLimit)
                    Plugin.Log.LogWarning("[Audit]   ... and " + (faults.Count - FaultLimit)
                        + " more, most of them the same fault on another control.");
            }

            Plugin.Log.LogInfo("[Audit] ---- end " + tag + " ----");
        }

        /// <summary>
        /// Lists what the sheet is actually configured to DO with its content.
        ///
        /// Two things were reported missing without anyone looking: the Mastery
        /// and Specialisations columns are ScrollRect children with no
        /// VerticalScrollbar pointed at them, and on one of those the scrollbar-
        /// width allowance the header rows Pad for is destroyed on the frame the
        /// row is built - so a column whose rows overflow has only a mouse wheel
        /// as its way down. A scrollbar whose Slider target is missing is the
        /// same fault much better hidden.
        ///
        /// Neither of those showed as an overlap, an overflow, or a zero-sized
        /// box in the passes above, because the bars and the rows were all where
        /// they were supposed to be - it is the RELATIONSHIP that was wrong, and
        /// the relationship is what this says out loud every time.
        /// </summary>
        private static void Capabilities(GameObject root, List<string> faults)
        {
            Appearance(root, faults);

            Plugin.Log.LogInfo("[Audit] -- what can actually be used --");

            foreach (var sr in root.GetComponentsInChildren<ScrollRect>(true))
            {
                if (sr == null || sr.content == null || sr.viewport == null) continue;

                float view = sr.viewport.rect.height;
                float rows = sr.content.rect.height;
                // Content taller than the viewport by more than a pixel counts as hidden; a
                // viewport of 400 over content of 1200 leaves 800 to scroll through.
                float hidden = rows - view;
                float parkedAt = sr.verticalNormalizedPosition;

                Plugin.Log.LogInfo("[Audit]   scroll " + Path(sr.transform)
                    + "  viewport " + view.ToString("0")
                    + "  content " + rows.ToString("0")
                    + (hidden > 1f ? "  hidden " + hidden.ToString("0") : "  fits")
                    + "  parked at " + parkedAt.ToString("0.00") + " (1 = top)"
                    + "  bar " + (sr.verticalScrollbar == null ? "MISSING"
                        : sr.verticalScrollbar.gameObject.activeInHierarchy ? "shown" : "hidden")
                    + "  wheel " + (sr.GetComponent<NativeScroll>() != null ? "ours" : "ScrollRect"));

                // A NativeScroll on the ScrollRect's own object counts as a way down, as a
                // scrollbar does.
                if (hidden > 1f && sr.verticalScrollbar == null
                    && sr.GetComponent<NativeScroll>() == null)
                    faults.Add(Path(sr.transform) + ": " + hidden.ToString("0")
                        + "px hidden and neither a scrollbar nor a wheel handler to reach it with.");

                // verticalNormalizedPosition runs from 0 at the bottom to 1 at the top, so below
                // 0.01 with content hidden means the column opened at its bottom.
                if (hidden > 1f && parkedAt < 0.01f)
                    faults.Add(Path(sr.transform) + ": opens at the BOTTOM with "
                        + hidden.ToString("0")
                        + "px above the view - everything in this column is off the top of the screen.");
            }

            // Can the eye actually work the panel? Every selectable must answer a
            // raycast at ITS centre: nothing opaque in front of it, not beyond a
            // clipped edge. Counted rather than named apart from the ones that
            // fail, because on an 800-row list it is the two that fail that show
            // the fault - and a clean screen says nothing worth reading.
            var eventSystem = EventSystem.current;
            if (eventSystem == null)
            {
                faults.Add("no EventSystem - nothing on the sheet can be clicked at all.");
                // Without an EventSystem no raycast can be made, so the control tally and its
                // summary line are skipped.
                return;
            }

            int works = 0, blocked = 0, off = 0, inactive = 0;
            int tested = 0;
            var hits = new List<RaycastResult>();

            foreach (var sel in root.GetComponentsInChildren<Selectable>(true))
            {
                if (sel == null) continue;
                // Controls that are not interactable are counted with the inactive ones and not
                // tested.
                if (!sel.gameObject.activeInHierarchy || !sel.interactable) { inactive++; continue; }

                var rt = sel.transform as RectTransform;
                if (rt == null) { inactive++; continue; }

                var r = ScreenRect(rt);
                // The centre of the control: a rect at 100,50 sized 300x200 is tested at 250,150.
                var p = new Vector2(r.x + r.width * 0.5f, r.y + r.height * 0.5f);

                if (p.x < 0 || p.x > Screen.width || p.y < 0 || p.y > Screen.height) { off++; continue; }

                // Only on the volume that does NOT scroll: a row under a CLIPPED
                // edge is still one its ScrollRect brings into view, and would be
                // counted blocked here for something that is working exactly as built.
                if (Clipped(rt, p)) { off++; continue; }

                // Bound the work spent - every RaycastAll allocates, and scenery
                // behind the sheet can be a long way from unclipped.
                if (tested++ >= HitLimit) continue;

                // hits is reused across controls and must be emptied before each cast.
                hits.Clear();
                var ev = new PointerEventData(eventSystem) { position = p };
                eventSystem.RaycastAll(ev, hits);

                // RaycastAll sorts its results front to back, so the first hit is what a click
                // would reach.
                var top = hits.Count > 0 ? hits[0].gameObject : null;

                // A hit on a child, such as a button's label or icon, still reaches the control.
                if (top != null && (top == sel.gameObject
                    || top.transform.IsChildOf(sel.transform))) { works++; continue; }

                blocked++;
                // Only the first six blocked controls are named; the rest show only in the count.
                if (blocked <= 6)
                    faults.Add(Path(sel.transform) + ": a click at its centre lands on "
                        + (top == null ? "nothing" : Quote(top.name)) + " instead.");
            }

            // Controls beyond the first HitLimit to reach the raycast are skipped without being
            // counted, so the four totals can add up to less than the number of Selectables.
            Plugin.Log.LogInfo("[Audit]   controls: " + works + " clickable, " + blocked
                + " blocked, " + off + " off-screen (scroll to reach), " + inactive + " inactive.");

            // Raised only when every control reached was off-screen: none clickable, none blocked.
            if (off > 0 && works == 0 && blocked == 0)
                faults.Add("every control is off-screen - the sheet is built but "
                    + "none of it can be reached where it is parked.");
        }

        /// <summary>
        /// Whether the front end left its window borrowed on this sheet, and what
        /// is expected of it.
        ///
        /// The backdrop is a maintainer decision and the Tint is ours - reporting
        /// both every time this runs means a re-skin is confirmed by a number, not
        /// by squinting at two games and guessing which one we are in.
        /// </summary>
        private static void Appearance(GameObject root, List<string> faults)
        {
            // An unset config entry or a null value reads as empty, which means the sheet's own
            // look and no borrowed material.
            string wanted = Plugin.Backdrop == null ? "" : (Plugin.Backdrop.Value ?? "");

            var rootImage = root.GetComponent<Image>();
            // Any material other than Unity's default UI material is taken as borrowed and
            // reported by name.
            string borrowed = rootImage != null
                && rootImage.material != null
                && rootImage.material != Graphic.defaultGraphicMaterial
                    ? rootImage.material.name : null;

            // Transform.Find without a slash looks only at direct children, so a Tint nested any
            // deeper reads as missing.
            var tint = root.transform.Find("Tint");
            var tintImage = tint != null ? tint.GetComponent<Image>() : null;

            Plugin.Log.LogInfo("[Audit] appearance: tint "
                + (tintImage != null ? Say(tintImage.color) : "MISSING")
                + "  backdrop " + (string.IsNullOrWhiteSpace(wanted) ? "ours (no material)" : "'" + wanted + "'")
                + "  material " + (borrowed ?? "none")
                + "  root " + (rootImage != null ? Say(rootImage.color) : "none"));

            // A sheet with no Tint is the fault this whole change exists to end -
            // border art alone is not a usable reading surface.
            if (tintImage == null)
                faults.Add("the sheet has no Tint layer - whatever colour it is, it is not the one Theme decides.");
            else if (!Near(tintImage.color, Theme.Glass))
                faults.Add("the sheet's tint is " + Say(tintImage.color) + " but Theme.Glass is "
                    + Say(Theme.Glass) + " - something is painting over the palette.");

            // A configured backdrop that did not resolve should be VISIBLY our own
            // - reporting an empty backdrop here would let the opposite mistake
            // pass unnoticed.
            if (string.IsNullOrWhiteSpace(wanted) && borrowed != null)
                faults.Add("the sheet borrowed '" + borrowed
                    + "' but Interface/Backdrop is empty - nothing should have been borrowed at all.");

            // Alpha up to 0.02 counts as transparent, the same tolerance Near uses.
            if (borrowed == null && rootImage != null && rootImage.color.a > 0.02f)
                faults.Add("the sheet's base is " + Say(rootImage.color)
                    + " with no material - it should be fully transparent and let the Tint do the work.");

            if (!string.IsNullOrWhiteSpace(wanted) && borrowed == null)
                Plugin.Log.LogInfo("[Audit]   (backdrop '" + wanted
                    + "' was asked for and is not in this scene - plain sheet, by design.)");
        }

        /// <summary>
        /// Every channel, alpha included, must be within 0.02: 0.50 against 0.515 passes, 0.50
        /// against 0.53 does not.
        /// </summary>
        private static bool Near(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.02f && Mathf.Abs(a.g - b.g) < 0.02f
                && Mathf.Abs(a.b - b.b) < 0.02f && Mathf.Abs(a.a - b.a) < 0.02f;
        }

        private static string Say(Color c)
        {
            return "rgba(" + c.r.ToString("0.##") + "," + c.g.ToString("0.##") + ","
                + c.b.ToString("0.##") + "," + c.a.ToString("0.##") + ")";
        }

        private static string Canvasing(GameObject root)
        {
            // Looks at the root itself first, then its ancestors; the nearest Canvas is the one
            // described.
            var c = root.GetComponentInParent<Canvas>();
            if (c == null) return "  (no canvas!)";

            string s = "  canvas scale " + c.scaleFactor.ToString("0.###")
                + " order " + c.sortingOrder;

            var scaler = c.GetComponent<CanvasScaler>();
            if (scaler != null)
                s += "  scaler " + scaler.uiScaleMode + " ref " + scaler.referenceResolution.x.ToString("0")
                    + "x" + scaler.referenceResolution.y.ToString("0")
                    + " match " + scaler.matchWidthOrHeight.ToString("0.##");

            return s;
        }

        private static void Walk(Transform t, int depth, List<string> faults)
        {
            // The root is depth 0, so nine levels are logged and checked and anything deeper is
            // neither, though Capabilities still finds its ScrollRects and Selectables.
            if (depth > 8) return;

            var rt = t as RectTransform;
            var indent = new string(' ', depth * 2);
            var r = ScreenRect(rt);

            // The counter keeps rising past LineLimit, so logging stops but Check still runs on
            // every node, and Report can tell that the tree was cut.
            if (_lines++ < LineLimit)
                Plugin.Log.LogInfo("[Audit]   " + indent + t.name
                    + "  [" + r.x.ToString("0") + "," + r.y.ToString("0")
                    + " " + r.width.ToString("0") + "x" + r.height.ToString("0") + "]"
                    + "  " + Layouting(t) + "  |  "
                    + string.Join(", ", t.GetComponents<Component>()
                        .Where(c => c != null).Select(c => c.GetType().Name).ToArray()));

            Check(t, rt, r, faults);

            for (int i = 0; i < t.childCount; i++)
                Walk(t.GetChild(i), depth + 1, faults);
        }

        private static string Layouting(Transform t)
        {
            var parts = new List<string>();

            // A GridLayoutGroup is not a HorizontalOrVerticalLayoutGroup and is not described
            // here, though HasGroup counts it.
            var group = t.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null)
            {
                // This is the line that finds the fault. A column can be correct
                // in every rect below and still not contain its header - a
                // HorizontalLayoutGroup hands its children widths proportional to
                // their flexible widths, and a column with none shares out what
                // ANOTHER column's headers asked for. padding.right was 180; the
                // header text spent it. Reading the rects could not have shown
                // that, because the rects were right.
                parts.Add((group is VerticalLayoutGroup ? "VLG" : "HLG")
                    + " space " + group.spacing.ToString("0.#")
                    + " pad " + group.padding.left + "/" + group.padding.right
                    + "/" + group.padding.top + "/" + group.padding.bottom
                    + " ctrl " + (group.childControlWidth ? "W" : "-") + (group.childControlHeight ? "H" : "-")
                    + " expand " + (group.childForceExpandWidth ? "W" : "-") + (group.childForceExpandHeight ? "H" : "-"));
            }

            // Every LayoutElement is listed, so a duplicate that Check reports shows here with its
            // values.
            foreach (var le in t.GetComponents<LayoutElement>())
                parts.Add("LE min " + le.minWidth.ToString("0.#") + "/" + le.minHeight.ToString("0.#")
                    + " pref " + le.preferredWidth.ToString("0.#") + "/" + le.preferredHeight.ToString("0.#")
                    + " flex " + le.flexibleWidth.ToString("0.##") + "/" + le.flexibleHeight.ToString("0.##")
                    + (le.ignoreLayout ? " IGNORED" : ""));

            var csf = t.GetComponent<ContentSizeFitter>();
            if (csf != null)
                parts.Add("CSF h:" + csf.horizontalFit + " v:" + csf.verticalFit);

            var g = t.GetComponent<Graphic>();
            // TMP_Text is itself a Graphic; text gets its own line below instead.
            if (g != null && !(g is TMP_Text))
            {
                // This is what told two different bugs apart - they share every
                // symptom but not this: one is an opaque colour box (the Skilled
                // search field, a material on the field Image) and the other is
                // TRANSPARENT and only its frame draws.
                bool coloured = g.material != null && g.material != Graphic.defaultGraphicMaterial;
                parts.Add("rgba " + g.color.r.ToString("0.##") + "," + g.color.g.ToString("0.##")
                    + "," + g.color.b.ToString("0.##") + "," + g.color.a.ToString("0.##")
                    + (coloured ? " mat:" + g.material.name : "")
                    + (g.raycastTarget ? "" : " noraycast"));
            }

            var tmp = t.GetComponent<TMP_Text>();
            if (tmp != null)
                parts.Add("TMP font " + tmp.fontSize.ToString("0.#")
                    + (tmp.enableAutoSizing ? " auto " + tmp.fontSizeMin.ToString("0.#") + "-" + tmp.fontSizeMax.ToString("0.#") : "")
                    + " " + tmp.alignment + " wrap:" + tmp.textWrappingMode
                    + " over:" + tmp.overflowMode
                    + " pref " + tmp.preferredWidth.ToString("0") + "x" + tmp.preferredHeight.ToString("0")
                    + " " + Quote(tmp.text));

            return parts.Count == 0 ? "-" : string.Join("  ", parts.ToArray());
        }

        // ---- the checks ----

        private static void Check(Transform t, RectTransform rt, Rect r, List<string> faults)
        {
            var path = Path(t);

            // TMP gives every submesh its own RectTransform - they are SIBLINGS
            // of the text on purpose (see the header comment in NativeSkills.Factory),
            // and they stand to their parent's left and y on their own. Reporting
            // one as a fault is the reader-visible version of exactly what made
            // that design necessary, so they are not checked here.

            var elements = t.GetComponents<LayoutElement>();
            if (elements.Length > 1)
                faults.Add(path + ": " + elements.Length + " LayoutElements on one object - Unity takes the largest, so the value set in code is not necessarily the one in force.");

            // TMP submeshes and objects that ignore layout are left out of the size and overflow
            // checks.
            if (rt != null && !Ignorable(t))
            {
                if (r.width <= 0.5f || r.height <= 0.5f)
                    faults.Add(path + ": no size (" + r.width.ToString("0.#") + "x" + r.height.ToString("0.#") + ").");

                // Only where the PARENT is a layout group is this a fault - a
                // child of a plain RectTransform is positioned by formula on
                // purpose (the Factory's absolute rows) and can legitimately
                // hang past its parent.
                var parent = t.parent as RectTransform;
                if (parent != null && HasGroup(t.parent))
                {
                    var pv = ScreenRect(parent);
                    var escape = Escapes(r, pv);
                    if (escape != null)
                        faults.Add(path + ": hangs outside its parent " + escape + " - this is what gets cut off.");
                }
            }

            // Overlap between SIBLINGS that neither contains the other - a
            // containment is a highlight (the Display radio's extra lived
            // entirely inside its own header cell), and that is not a fault.
            // A Selectable parent is skipped: its target graphics OVERLAP ON
            // PURPOSE - that is how a Button's colour tint is built (a clear
            // background, a normal-colour graphic, and a pressed-colour graphic
            // that sits on top of it), and reporting it makes this pass fire on
            // every button in the game instead of only on real faults.
            if (t.GetComponent<Selectable>() != null) return;

            // Inactive, ignorable and non-rect children take no part in the overlap test.
            var kids = new List<RectTransform>();
            for (int i = 0; i < t.childCount; i++)
            {
                var c = t.GetChild(i) as RectTransform;
                if (c == null || !c.gameObject.activeInHierarchy || Ignorable(c.transform)) continue;
                kids.Add(c);
            }

            for (int i = 0; i < kids.Count; i++)
                for (int j = i + 1; j < kids.Count; j++)
                {
                    var a = ScreenRect(kids[i]);
                    var b = ScreenRect(kids[j]);
                    float ox = Mathf.Min(a.xMax, b.xMax) - Mathf.Max(a.xMin, b.xMin);
                    float oy = Mathf.Min(a.yMax, b.yMax) - Mathf.Max(a.yMin, b.yMin);
                    // Both overlaps must exceed a pixel, so neighbours sharing an edge pass: one
                    // spanning x 0-100 and one spanning 99-200 overlap by only 1 and are skipped.
                    if (ox <= 1f || oy <= 1f) continue;
                    // Containment allows a pixel of slack on every side.
                    if (Inside(a, b) || Inside(b, a)) continue;

                    faults.Add(path + ": " + Quote(kids[i].name) + " and " + Quote(kids[j].name)
                        + " overlap by " + ox.ToString("0") + "x" + oy.ToString("0") + "px.");
                }
        }

        private static bool Inside(Rect inner, Rect outer)
        {
            const float tol = 1f;
            return inner.xMin >= outer.xMin - tol && inner.xMax <= outer.xMax + tol
                && inner.yMin >= outer.yMin - tol && inner.yMax <= outer.yMax + tol;
        }

        /// <summary>What pokes outside <paramref name="p"/>, or null if nothing does.</summary>
        private static string Escapes(Rect r, Rect p)
        {
            var by = new List<string>();
            // Screen y grows upward, so yMin is the bottom edge. Each side allows a pixel of
            // slack; a child ending at x 410 in a parent ending at 400 reports "right by 10".
            if (r.xMin < p.xMin - 1f) by.Add("left by " + (p.xMin - r.xMin).ToString("0"));
            if (r.xMax > p.xMax + 1f) by.Add("right by " + (r.xMax - p.xMax).ToString("0"));
            if (r.yMin < p.yMin - 1f) by.Add("bottom by " + (p.yMin - r.yMin).ToString("0"));
            if (r.yMax > p.yMax + 1f) by.Add("top by " + (r.yMax - p.yMax).ToString("0"));
            return by.Count == 0 ? null : "(" + string.Join(", ", by.ToArray()) + "px)";
        }

        private static bool Ignorable(Transform t)
        {
            if (t == null) return true;

            if (t.GetComponent<TMP_SubMeshUI>() != null) return true;
            // Catches objects named as TMP submeshes even where the component is not found.
            if (t.name.StartsWith("TMP SubMesh")) return true;

            var le = t.GetComponent<LayoutElement>();
            if (le != null && le.ignoreLayout) return true;

            return false;
        }

        /// <summary>
        /// True if any enclosing rect is a clipping rect and <paramref name="point"/>
        /// is outside it - i.e. a ScrollRect will bring the control into view rather
        /// than it being permanently unreachable.
        /// </summary>
        private static bool Clipped(RectTransform rt, Vector2 point)
        {
            // Every masked ancestor is tested, not only the nearest, so a point outside any
            // RectMask2D or Mask on the way up counts as clipped.
            for (var p = rt.parent as RectTransform; p != null; p = p.parent as RectTransform)
            {
                if (p.GetComponent<RectMask2D>() == null && p.GetComponent<Mask>() == null) continue;
                if (!ScreenRect(p).Contains(point)) return true;
            }
            return false;
        }

        /// <summary>
        /// Any LayoutGroup, grid included.
        /// </summary>
        private static bool HasGroup(Transform t)
            => t != null && t.GetComponent<LayoutGroup>() != null;

        /// <summary>
        /// World corners are read as screen pixels, which holds for a Screen Space - Overlay
        /// canvas; every comparison with Screen.width and every raycast point below rests on that.
        /// Only corners 0 and 2 are used, so the result is the true extent only while the rect is
        /// unrotated. Example: corners (100,50) and (400,250) give x 100, y 50, 300x200.
        /// </summary>
        private static Rect ScreenRect(RectTransform rt)
        {
            // A missing RectTransform measures as an empty rect at the origin, which Check never
            // tests for size or overflow.
            if (rt == null) return new Rect(0, 0, 0, 0);
            rt.GetWorldCorners(_corners);
            // corners: 0 = bottom-left, 2 = top-right
            var bl = _corners[0]; var tr = _corners[2];
            return new Rect(bl.x, bl.y, tr.x - bl.x, tr.y - bl.y);
        }

        private static string Path(Transform t)
        {
            var s = t.name;
            var p = t.parent;
            // The object and at most two ancestors, to keep lines short; names repeated across
            // rows can give identical paths.
            for (int i = 0; i < 2 && p != null; i++, p = p.parent)
                s = p.name + "/" + s;
            return s;
        }

        private static string Quote(string s)
        {
            if (string.IsNullOrEmpty(s)) return "\"\"";
            // Line breaks are dropped or escaped so quoted text never splits a log line; past 28
            // characters it is cut and marked with "...".
            s = s.Replace("\r", "").Replace("\n", "\\n");
            if (s.Length > 28) s = s.Substring(0, 28) + "...";
            return "\"" + s + "\"";
        }
    }
}

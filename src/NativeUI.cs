/*
 * Builds overlay controls by cloning parts of the game's own menu (a button, its text, a slider, a
 * text box) and stripping them down, plus panels, groups and scroll lists made from scratch.
 * Prepare finds the button template and the topmost active canvas. The button, label, panel and
 * field builders call Prepare themselves and return null while it fails. Each clone passes through
 * Sterilise, which removes non-UI behaviours, and then Steady, which neutralises animation, scale
 * and canvas groups. Sizing then leaves it with a single LayoutElement so the parent's layout
 * group sizes it. Text written through Say or Label is recorded in one shared dictionary, so
 * HoldLabels can restore it if it is changed later.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace Fishwarden {
    /// <summary>
    /// All state is static, so every screen built here shares the same templates, overlay canvas,
    /// hover handler and pinned labels.
    /// </summary>
    internal static class NativeUI {
        /// <summary>
        /// Default height in layout units for buttons and fields when the caller passes no positive
        /// height.
        /// </summary>
        public const float Row = 40f;
        /// <summary>
        /// Width of the scroll bar; Scroll narrows its content column by the same amount so rows
        /// never sit under the bar.
        /// </summary>
        private const float BarWidth = 12f;

        /// <summary>
        /// A live object in the game's scene, not owned here, so a scene load can destroy it;
        /// Prepare tests it against Unity's null before reusing it.
        /// </summary>
        private static GameObject _buttonTemplate;
        /// <summary>
        /// The canvas chosen when Prepare last succeeded; OwnCanvas copies its scaler and
        /// BorrowPanelSprite searches it.
        /// </summary>
        private static Transform _canvas;
        /// <summary>
        /// Destroy tears down whatever object this holds and clears it.
        /// </summary>
        private static GameObject _root;
        /// <summary>
        /// Cached by SliderTemplate once a slider is found, and kept until Unity destroys that
        /// object.
        /// </summary>
        private static GameObject _sliderTemplate;
        /// <summary>
        /// The private overlay canvas, created lazily by OwnCanvas, kept across scene loads, and
        /// removed only by DropCanvas.
        /// </summary>
        private static GameObject _ours;
        /// <summary>
        /// The copied backdrop material; BorrowBlur makes it at most once and reuses it afterwards.
        /// </summary>
        private static Material _glass;
        /// <summary>
        /// Cached by FieldTemplate in the same way as the slider template.
        /// </summary>
        private static GameObject _fieldTemplate;
        /// <summary>
        /// Maps each pinned text to the string it must show; one entry per text, since later writes
        /// overwrite the earlier one.
        /// </summary>
        private static readonly Dictionary<TMP_Text, string> _pinned = new Dictionary<TMP_Text, string>();

        /// <summary>
        /// Null after a successful Prepare, otherwise a short reason or an exception message for
        /// display.
        /// </summary>
        public static string Problem { get; private set; } = "not looked yet";
        /// <summary>
        /// Set only by a successful Prepare; nothing shown here sets it back to false.
        /// </summary>
        public static bool Available { get; private set; }

        // Finds a menu button to copy and a canvas to measure against; Problem says why not when it fails.
        public static bool Prepare() {
            // The templates are found once, and again after a scene load destroyed them. Until
            // Prepare succeeds, every builder calls it again, and a thrown exception leaves
            // Available false so the next call retries.
            if (Available && _buttonTemplate != null && _canvas != null) return true;
            try {
                // The game's CanvasManager is the starting point; without it the menu is taken as
                // not loaded and nothing else is searched.
                var manager = UnityEngine.Object.FindAnyObjectByType<CanvasManager>();
                if (manager == null) { Problem = "CanvasManager not in the scene yet"; return false; }
                // Harmony's Traverse reads the manager's private button list; if that field is
                // missing or not a List<GameObject>, the cast yields null and PickButton returns
                // null, so the fallback below runs.
                _buttonTemplate = PickButton(Traverse.Create(manager).Field("_allMainMenuButtons").GetValue() as List<GameObject>);
                // Fallback: every Button Unity holds, inactive ones included, but only those in a
                // valid scene, which leaves out prefab assets.
                if (_buttonTemplate == null)
                    _buttonTemplate = PickButton(Resources.FindObjectsOfTypeAll<Button>()
                        .Where(b => b != null && b.gameObject.scene.IsValid())
                        .Select(b => b.gameObject));
                if (_buttonTemplate == null) { Problem = "no menu button to copy"; return false; }
                // A template without a canvas still fails, and Available stays false, so the next
                // call repeats both searches.
                _canvas = ActiveCanvas();
                if (_canvas == null) { Problem = "no active canvas to draw on"; return false; }
                Available = true;
                Problem = null;
                // The text and size are read only for the log line that follows.
                var text = _buttonTemplate.GetComponentInChildren<TMP_Text>(true);
                var shape = _buttonTemplate.transform as RectTransform;
                Plugin.Log.LogInfo("[NativeUI] cloning '" + _buttonTemplate.name + "'"
                    + (shape != null ? " [" + shape.rect.width.ToString("0") + "x" + shape.rect.height.ToString("0") + "]" : "")
                    + (text != null ? " (it reads \"" + text.text + "\")" : "")
                    + " from the game's own menu.");
                // Describe catches its own exceptions, so logging the hierarchy cannot turn a
                // successful Prepare into a failure.
                Describe(_buttonTemplate);
                return true;
            } catch (Exception e) {
                // Any exception ends the attempt with its message as the reason; templates found
                // before it stay in their fields.
                Problem = e.Message;
                return false;
            }
        }

        // The largest plain button among the candidates: one stretched label, no nested buttons or layouts, a sane size.
        private static GameObject PickButton(IEnumerable<GameObject> candidates) {
            if (candidates == null) return null;
            // A candidate that is itself a Button is taken as is; otherwise every Button beneath
            // it is collected, so one container can add several.
            var buttons = new List<GameObject>();
            foreach (var go in candidates) {
                if (go == null) continue;
                if (go.GetComponent<Button>() != null) buttons.Add(go);
                else foreach (var b in go.GetComponentsInChildren<Button>(true))
                        if (b != null) buttons.Add(b.gameObject);
            }
            GameObject best = null;
            float bestArea = -1f;
            int rejected = 0;
            foreach (var go in buttons) {
                var rt = go.transform as RectTransform;
                if (rt == null) { rejected++; continue; }
                var texts = go.GetComponentsInChildren<TMP_Text>(true);
                // A usable button has exactly one text, that text fills its whole rect, it holds
                // no other Button and it has no LayoutGroup anywhere beneath it.
                if (texts.Length != 1 || !Stretched(texts[0].rectTransform)
                    || go.GetComponentsInChildren<Button>(true).Length > 1
                    || go.GetComponentInChildren<LayoutGroup>(true) != null) { rejected++; continue; }
                float w = rt.rect.width, h = rt.rect.height;
                // Bounds in layout units: a 300x50 button passes, while a 30x50 one fails on width
                // and a 300x240 one fails on height.
                if (w < 40f || h < 12f || w > 900f || h > 220f) { rejected++; continue; }
                float area = w * h;
                // Written as a negated comparison so the first survivor beats the starting -1, and
                // a later one replaces the best only when strictly larger; with areas 15000, 20000
                // and 20000 the second is kept.
                if (!(area <= bestArea)) { bestArea = area; best = go; }
            }
            if (rejected > 0)
                Plugin.Log.LogInfo("[NativeUI] " + rejected + " of " + buttons.Count
                    + " candidates were containers, two-label controls, or the wrong shape for a button.");
            return best;
        }

        private static bool Stretched(RectTransform rt) {
            // True when the anchors cover the parent within a 0.01 tolerance, as with (0,0) to
            // (1,1); a null rect counts as not stretched.
            return rt != null && rt.anchorMin.x < 0.01f && rt.anchorMin.y < 0.01f && rt.anchorMax.x > 0.99f && rt.anchorMax.y > 0.99f;
        }

        // Our own overlay canvas above the game's, scaled the way the game's canvas is.
        private static Transform OwnCanvas() {
            if (_ours != null) return _ours.transform;
            // The GraphicRaycaster is what lets clicks reach controls placed on this canvas.
            var go = new GameObject("Fishwarden_Canvas", typeof(Canvas), typeof(CanvasScaler), typeof(GraphicRaycaster));
            // Survives scene changes, so panels on it outlive the scene that Prepare searched.
            UnityEngine.Object.DontDestroyOnLoad(go);
            var canvas = go.GetComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Overlay canvases draw in order of sorting order, so this one sits above game
            // canvases with lower values.
            canvas.sortingOrder = 30000;
            var scaler = go.GetComponent<CanvasScaler>();
            // GetComponentInParent also checks the canvas's own object, where a scaler usually
            // sits.
            var host = _canvas != null ? _canvas.GetComponentInParent<CanvasScaler>() : null;
            if (host != null) {
                scaler.uiScaleMode = host.uiScaleMode;
                scaler.referenceResolution = host.referenceResolution;
                scaler.screenMatchMode = host.screenMatchMode;
                scaler.matchWidthOrHeight = host.matchWidthOrHeight;
                scaler.referencePixelsPerUnit = host.referencePixelsPerUnit;
            } else {
                // With no host scaler it scales against 1920x1080, weighting width and height
                // equally.
                scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
                scaler.referenceResolution = new Vector2(1920f, 1080f);
                scaler.matchWidthOrHeight = 0.5f;
            }
            _ours = go;
            return go.transform;
        }

        // Writes the template's hierarchy to the log, and the slider's once there is one.
        private static void Describe(GameObject go) {
            try {
                Plugin.Log.LogInfo("[NativeUI] template structure: " + go.name);
                Walk(go.transform, 0);
                // Calling SliderTemplate here also fills its cache if a slider already exists.
                var slider = SliderTemplate();
                if (slider == null) {
                    Plugin.Log.LogInfo("[NativeUI] no slider template yet - open the options screen once and reopen the console to see it.");
                } else {
                    Plugin.Log.LogInfo("[NativeUI] slider template: " + slider.name);
                    Walk(slider.transform, 0);
                }
            } catch (Exception e) {
                Plugin.Log.LogError("[NativeUI] could not describe: " + e);
            }
        }

        private static void Walk(Transform t, int depth) {
            // Nodes deeper than eight levels below the template are not printed, which keeps the
            // log bounded.
            if (depth > 8) return;
            var indent = new string(' ', depth * 2);
            var rt = t as RectTransform;
            // Null entries, which Unity returns for missing scripts, are filtered out before their
            // type names are read.
            var components = string.Join(", ", t.GetComponents<Component>().Where(c => c != null).Select(c => c.GetType().Name).ToArray());
            var shape = rt == null ? "-"
                : rt.rect.width.ToString("0") + "x" + rt.rect.height.ToString("0")
                  + " anchors " + rt.anchorMin.x.ToString("0.##") + "," + rt.anchorMin.y.ToString("0.##")
                  + "-" + rt.anchorMax.x.ToString("0.##") + "," + rt.anchorMax.y.ToString("0.##")
                  + " pivot " + rt.pivot.x.ToString("0.##") + "," + rt.pivot.y.ToString("0.##")
                  + " pos " + rt.anchoredPosition.x.ToString("0") + "," + rt.anchoredPosition.y.ToString("0")
                  + " scale " + rt.localScale.x.ToString("0.##");
            var extra = "";
            var group = t.GetComponent<HorizontalOrVerticalLayoutGroup>();
            if (group != null)
                extra += "  " + (group is VerticalLayoutGroup ? "VLG" : "HLG")
                    + " ctrl " + (group.childControlWidth ? "W" : "-") + (group.childControlHeight ? "H" : "-")
                    + " expand " + (group.childForceExpandWidth ? "W" : "-") + (group.childForceExpandHeight ? "H" : "-");
            // Every LayoutElement is listed, because a second one changes how the clone is sized
            // (see Sizing).
            foreach (var le in t.GetComponents<LayoutElement>())
                extra += "  LE pref " + le.preferredWidth.ToString("0.#") + "/" + le.preferredHeight.ToString("0.#")
                    + " min " + le.minWidth.ToString("0.#") + "/" + le.minHeight.ToString("0.#")
                    + " flex " + le.flexibleWidth.ToString("0.##") + "/" + le.flexibleHeight.ToString("0.##")
                    + (le.ignoreLayout ? " IGNORED" : "");
            var fitter = t.GetComponent<ContentSizeFitter>();
            if (fitter != null) extra += "  CSF h:" + fitter.horizontalFit + " v:" + fitter.verticalFit;
            var text = t.GetComponent<TMP_Text>();
            if (text != null)
                extra += "  font " + text.fontSize.ToString("0.#") + (text.enableAutoSizing ? " auto" : "") + " " + text.alignment
                    + " margin " + text.margin.x.ToString("0") + "," + text.margin.y.ToString("0")
                    + "," + text.margin.z.ToString("0") + "," + text.margin.w.ToString("0")
                    + " \"" + (text.text ?? "").Replace("\n", "\\n") + "\"";
            Plugin.Log.LogInfo("[NativeUI]   " + indent + t.name + "  [" + shape + "]  " + components + extra);
            // Children are printed depth first, each indented two spaces more than its parent.
            for (int i = 0; i < t.childCount; i++) Walk(t.GetChild(i), depth + 1);
        }

        // The topmost active screen canvas.
        private static Transform ActiveCanvas() {
            try {
                // Only active, enabled screen-space canvases are considered, and the highest
                // sorting order wins; with none found, or on any exception, the result is null.
                return UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsInactive.Exclude)
                    .Where(c => c != null && c.isActiveAndEnabled && c.gameObject.activeInHierarchy)
                    .Where(c => c.renderMode != RenderMode.WorldSpace)
                    .OrderByDescending(c => c.sortingOrder)
                    .Select(c => c.transform)
                    .FirstOrDefault();
            } catch { return null; }
        }

        // A copy of the game's own menu button, sized to its row.
        public static GameObject Button(Transform parent, string label, System.Action onClick, Vector2 size,
            Vector2 pos, string hint = null) {
            // Null when Prepare fails, so every caller has to cope with a missing button.
            if (!Prepare()) return null;
            // Passing false puts the clone in the parent's local space instead of keeping the
            // template's world position.
            var go = UnityEngine.Object.Instantiate(_buttonTemplate, parent, false);
            go.name = "Gambit_" + label;
            // The template may be inactive in its own menu, so the clone is switched on
            // explicitly.
            go.SetActive(true);
            // Animator derives from Behaviour, not MonoBehaviour, so Sterilise leaves it in place
            // and Steady removes it next.
            Sterilise(go);
            Steady(go);
            var rt = go.GetComponent<RectTransform>();
            if (rt != null) rt.anchoredPosition = pos;
            // Height falls back to Row when size.y is not positive; Vector2(0, 0) gives a 40-unit
            // row whose width the parent layout decides.
            var le = Sizing(go, size.y > 0 ? size.y : Row);
            // The minimum keeps the layout from shrinking the button below its row.
            le.minHeight = le.preferredHeight;
            // Only a positive width is fixed, and the flexible width of 1 set by Sizing still
            // applies.
            if (size.x > 0) le.preferredWidth = size.x;
            // FitInside derives the font ceiling from this height: 40 gives 20.8.
            FitInside(go, le.preferredHeight);
            // Back swaps the template's material for a plain colour, so copied animation materials
            // no longer tint it.
            Back(go, Theme.Row);
            SetLabel(go, label);
            var btn = go.GetComponent<Button>();
            if (btn != null) {
                // Listeners copied with the template are cleared, and the click then runs through
                // Safely, so a throwing handler is logged and not raised into the event system.
                btn.onClick.RemoveAllListeners();
                btn.onClick.AddListener(() => Safely(onClick));
                btn.interactable = true;
            }
            if (!string.IsNullOrEmpty(hint)) Explain(go, hint);
            return go;
        }

        // The text under the pointer goes to OnHover, which the screen wires to its hint line.
        public static void Explain(GameObject go, string hint) {
            if (go == null || string.IsNullOrEmpty(hint)) return;
            try {
                // Each call adds another EventTrigger component to the object.
                var trigger = go.AddComponent<EventTrigger>();
                var entry = new EventTrigger.Entry { eventID = EventTriggerType.PointerEnter };
                // OnHover is read when the pointer enters, not when Explain runs, so a handler
                // assigned later still receives the hint.
                entry.callback.AddListener(_ => { if (OnHover != null) Safely(() => OnHover(hint)); });
                trigger.triggers.Add(entry);
            } catch { }
        }
        /// <summary>
        /// One shared handler for every hinted control; while it is null, hints are simply dropped.
        /// </summary>
        public static Action<string> OnHover;

        // The menu buttons' own components - the game's animation driving the scale is what makes them appear to grow.
        private static void Steady(GameObject go) {
            if (go == null) return;
            // The template may have been captured mid-animation, so its scale and rotation are
            // reset.
            go.transform.localScale = Vector3.one;
            go.transform.localRotation = Quaternion.identity;
            foreach (var anim in go.GetComponentsInChildren<Animator>(true)) {
                // Disabling stops the Animator right away, while Destroy itself only takes effect
                // at the end of the frame.
                anim.enabled = false;
                UnityEngine.Object.Destroy(anim);
            }
            foreach (var sel in go.GetComponentsInChildren<Selectable>(true))
                if (sel.transition == Selectable.Transition.Animation) sel.transition = Selectable.Transition.ColorTint;
            // Children the animation had scaled are reset too, not only the root.
            foreach (var t in go.GetComponentsInChildren<Transform>(true)) t.localScale = Vector3.one;
            // A copied group must not dim or block its members.
            foreach (var cg in go.GetComponentsInChildren<CanvasGroup>(true)) {
                cg.alpha = 1f;
                cg.interactable = true;
                cg.blocksRaycasts = true;
                cg.ignoreParentGroups = false;
            }
        }

        // Filling the band is not the same as fitting it: a point-sized label keeps its size and runs out the box.
        private static void FitInside(GameObject go, float height) {
            if (go == null) return;
            foreach (var t in go.GetComponentsInChildren<TMP_Text>(true)) {
                if (t == null) continue;
                var rt = t.rectTransform;
                rt.pivot = new Vector2(0.5f, 0.5f);
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                // A 10-unit margin on each side, with the full height.
                rt.offsetMin = new Vector2(10f, 0f);
                rt.offsetMax = new Vector2(-10f, 0f);
                rt.localScale = Vector3.one;
                t.alignment = TextAlignmentOptions.Left;
                t.textWrappingMode = TextWrappingModes.NoWrap;
                t.overflowMode = TextOverflowModes.Ellipsis;
                t.enableAutoSizing = true;          // TMP squeezes the text to the frame when the row is narrow
                t.fontSizeMin = 9f;
                // Height times 0.52, clamped to 11 to 34: a 40 row gives 20.8, a 20 row gives 11
                // instead of 10.4, and an 80 row gives 34.
                t.fontSizeMax = Mathf.Clamp(height * 0.52f, 11f, 34f);
            }
            // Direct child images are stretched over the whole button.
            foreach (var img in go.GetComponentsInChildren<Image>(true)) {
                if (img == null || img.gameObject == go) continue;   // leave the background to Back()
                var rt = img.rectTransform;
                // Only direct children are stretched; images nested deeper keep their own layout.
                if (rt.parent != go.transform) continue;
                rt.anchorMin = Vector2.zero;
                rt.anchorMax = Vector2.one;
                rt.offsetMin = Vector2.zero;
                rt.offsetMax = Vector2.zero;
            }
        }

        // Every text in the button gets the label, and keeps it.
        public static void SetLabel(GameObject button, string text) {
            if (button == null) return;
            // Each text under the button gets the same string and is pinned through Say.
            foreach (var t in button.GetComponentsInChildren<TMP_Text>(true)) Say(t, text);
        }

        // The game may repaint a copied label later, so the text is remembered and HoldLabels puts it back.
        public static void Say(TMP_Text t, string text) {
            if (t == null) return;
            t.text = text;
            // Pinning is the difference between Say and a direct assignment to the text.
            _pinned[t] = text;
        }
        public static void HoldLabels() {
            // HoldLabels is written for repeated calls; it only writes a text whose content
            // differs from its pinned string.
            if (_pinned.Count == 0) return;
            List<TMP_Text> gone = null;
            foreach (var kv in _pinned) {
                var t = kv.Key;
                // A destroyed text compares equal to null under Unity's rules; these are collected
                // and removed after the loop, since removing while enumerating the dictionary
                // would throw.
                if (t == null) { (gone = gone ?? new List<TMP_Text>()).Add(t); continue; }
                if (t.text != kv.Value) t.text = kv.Value;
            }
            if (gone != null) foreach (var t in gone) _pinned.Remove(t);
        }
        /// <summary>
        /// Texts keep whatever they show now; they are just no longer restored.
        /// </summary>
        public static void ForgetLabels() { _pinned.Clear(); }

        private static void Sterilise(GameObject go) {
            if (go == null) return;
            // Graphics, selectables, layout, scroll and mask components survive. Every other
            // MonoBehaviour is removed, which includes the game's own scripts and any
            // EventTrigger. TMP texts count as Graphics and TMP input fields as Selectables, so
            // both are kept.
            foreach (var mb in go.GetComponentsInChildren<MonoBehaviour>(true)) {
                if (mb == null) continue;
                if (mb is Graphic || mb is Selectable || mb is LayoutElement || mb is LayoutGroup || mb is ContentSizeFitter
                    || mb is ScrollRect || mb is Mask || mb is RectMask2D) continue;
                // DestroyImmediate removes the behaviour before the clone ever updates; if removal
                // throws, that component stays on the clone.
                try { UnityEngine.Object.DestroyImmediate(mb); } catch { }
            }
        }

        // A copy of the menu button's own text, stripped of its behaviour.
        public static TMP_Text Label(Transform parent, string text, Vector2 pos, float size = 0f) {
            if (!Prepare()) return null;
            // The first text under the template, inactive ones included; only that text object is
            // cloned, not the button around it.
            var source = _buttonTemplate.GetComponentInChildren<TMP_Text>(true);
            if (source == null) return null;
            var go = UnityEngine.Object.Instantiate(source.gameObject, parent, false);
            go.name = "Gambit_Label";
            go.SetActive(true);
            Sterilise(go);
            Steady(go);
            var t = go.GetComponent<TMP_Text>();
            t.text = text;
            // Pinned in the same way as Say.
            _pinned[t] = text;
            var rt = go.GetComponent<RectTransform>();
            // Stretched over the parent with no offsets, then shifted by pos.
            rt.pivot = new Vector2(0.5f, 0.5f);
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            rt.localScale = Vector3.one;
            rt.anchoredPosition = pos;
            // The label does not catch the pointer, so clicks pass through to whatever lies
            // beneath.
            t.raycastTarget = false;
            t.enableAutoSizing = false;
            // A size of 0 or less falls back to 14, with auto-sizing off.
            t.fontSize = size > 0 ? size : 14f;
            t.alignment = TextAlignmentOptions.TopLeft;
            t.textWrappingMode = TextWrappingModes.Normal;
            t.overflowMode = TextOverflowModes.Truncate;
            t.margin = Vector4.zero;
            return t;
        }

        // A window with the game's own backdrop actually visible - the frosted image, seen through.
        public static GameObject Sheet(string name, float widthFrac, float heightFrac) {
            // Panel already returns null when Prepare fails, so that case passes through.
            var sheet = Panel(name, Vector2.zero, Vector2.zero);
            if (sheet == null) return null;
            var rt = sheet.GetComponent<RectTransform>();
            // Fractions are clamped to 0-1 and centred: a width of 0.6 gives anchors 0.2 to 0.8,
            // and a value of 1.5 fills the whole width.
            float hx = Mathf.Clamp01(widthFrac) * 0.5f, hy = Mathf.Clamp01(heightFrac) * 0.5f;
            rt.anchorMin = new Vector2(0.5f - hx, 0.5f - hy);
            rt.anchorMax = new Vector2(0.5f + hx, 0.5f + hy);
            // Zero offsets make the sheet exactly the anchor rectangle.
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return sheet;
        }
        public static GameObject Panel(string name, Vector2 size, Vector2 anchoredPos) {
            if (!Prepare()) return null;
            var go = new GameObject(name, typeof(RectTransform), typeof(UnityEngine.UI.Image));
            var rt = go.GetComponent<RectTransform>();
            // Panels always go on the private overlay canvas, never on the game's.
            rt.SetParent(OwnCanvas(), false);
            rt.sizeDelta = size;
            rt.anchoredPosition = anchoredPos;
            // Making it the last sibling draws the newest panel above earlier ones on the same
            // canvas.
            rt.SetAsLastSibling();
            var back = go.GetComponent<UnityEngine.UI.Image>();
            // Without a sprite, the Image draws a plain rectangle through whatever material it is
            // given.
            back.sprite = null;
            var glass = BorrowBlur();
            back.material = glass;                     // the game's own image, blurred by its own shader
            // With no borrowed material the base is fully transparent, so only the tint and frame
            // show.
            back.color = glass != null ? Theme.GlassBase : new Color(0f, 0f, 0f, 0f);
            var tint = new GameObject("Tint", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            tint.transform.SetParent(go.transform, false);
            Stretch(tint.GetComponent<RectTransform>(), 0f, 0f);
            // ignoreLayout stops a layout group on the panel from treating the tint as one of its
            // rows.
            tint.AddComponent<LayoutElement>().ignoreLayout = true;
            var t = tint.GetComponent<UnityEngine.UI.Image>();
            t.color = Theme.Glass;
            t.raycastTarget = false;
            // Looked up again for every panel; without a bordered sprite the panel has no frame.
            var border = BorrowPanelSprite();
            if (border != null) {
                var frame = new GameObject("Frame", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                frame.transform.SetParent(go.transform, false);
                Stretch(frame.GetComponent<RectTransform>(), 0f, 0f);
                frame.AddComponent<LayoutElement>().ignoreLayout = true;
                var f = frame.GetComponent<UnityEngine.UI.Image>();
                f.sprite = border.sprite;
                f.type = Image.Type.Sliced;
                f.pixelsPerUnitMultiplier = 1f;
                f.color = border.color;
                f.raycastTarget = false;
            }
            return go;
        }

        // The slider is the game's own object, maximum and minimum and all.
        public static Dial Slider(Transform parent, string label, float value, float min, float max,
            Action<float> onChange, string format = "0.0", bool whole = false) {
            // A column with the caption above the bar.
            var root = new GameObject("Dial", typeof(RectTransform), typeof(VerticalLayoutGroup));
            root.transform.SetParent(parent, false);
            var vlg = root.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 1f;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            var caption = Label(root.transform, "", Vector2.zero, 0f);
            // The caption gets a 20-unit row with left-aligned text.
            if (caption != null) { Sizing(caption.gameObject, 20f); caption.alignment = TextAlignmentOptions.Left; }
            var bar = MakeBar(root.transform);
            // Without a bar the Dial has no Bar, so callers must check it before use.
            if (bar == null) return new Dial { Caption = caption, Label = label, Value = value, Format = format };
            // Range and whole-number mode are set before the value so that the slider clamps and
            // rounds the value against them.
            bar.minValue = min;
            bar.maxValue = max;
            bar.wholeNumbers = whole;
            // Setting without notifying keeps onChange from firing for the initial value.
            bar.SetValueWithoutNotify(value);
            var dial = new Dial { Caption = caption, Bar = bar, Label = label, Value = value, Format = format };
            // On each change the Dial stores the value, rewrites the caption, and only then calls
            // onChange through Safely.
            bar.onValueChanged.AddListener(x => { dial.Value = x; dial.Sync(); Safely(() => onChange(x)); });
            dial.Sync();
            return dial;
        }

        // The game's own slider if there is one, otherwise a plain track painted with the game's colours.
        private static Slider MakeBar(Transform parent) {
            var tpl = SliderTemplate();
            if (tpl != null) {
                // The clone comes from the cached slider and goes through the same Sterilise and
                // Steady steps as a button.
                var go = UnityEngine.Object.Instantiate(tpl, parent, false);
                go.name = "Gambit_Bar";
                go.SetActive(true);
                Sterilise(go);
                Steady(go);
                var bar = go.GetComponent<Slider>();
                // Clearing the copied listeners keeps the game's option handlers from running when
                // this bar moves.
                if (bar != null) { bar.onValueChanged.RemoveAllListeners(); bar.interactable = true; }
                // The bar gets a 20-unit row.
                Sizing(go, 20f);
                if (go.GetComponent<UnityEngine.UI.Image>() == null) {   // the handle needs a target to be dragged by
                    var img = go.AddComponent<UnityEngine.UI.Image>();
                    img.color = new Color(0f, 0f, 0f, 0f);
                    img.raycastTarget = true;
                }
                return bar;
            }
            return PlainBar(parent);
        }
        private static Slider PlainBar(Transform parent) {
            // The fallback track has a preferred height of 20, the same as a cloned bar.
            var go = new GameObject("Gambit_Bar", typeof(RectTransform), typeof(Slider), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            go.GetComponent<LayoutElement>().preferredHeight = 20f;
            go.AddComponent<UnityEngine.UI.Image>().color = new Color(1f, 1f, 1f, 0.12f);
            var area = new GameObject("FillArea", typeof(RectTransform));
            area.transform.SetParent(go.transform, false);
            // The fill area is inset 6 units from the top and bottom, so the fill is thinner than
            // the track.
            Stretch(area.GetComponent<RectTransform>(), 0f, 6f);
            var fill = new GameObject("Fill", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            fill.transform.SetParent(area.transform, false);
            fill.GetComponent<UnityEngine.UI.Image>().color = Theme.Accent;
            var handleArea = new GameObject("HandleArea", typeof(RectTransform));
            handleArea.transform.SetParent(go.transform, false);
            Stretch(handleArea.GetComponent<RectTransform>(), 0f, 0f);
            var handle = new GameObject("Handle", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            handle.transform.SetParent(handleArea.transform, false);
            handle.GetComponent<UnityEngine.UI.Image>().color = Theme.Ink;
            // The handle is 14 units wide; the slider sets its height and position from the handle
            // area.
            handle.GetComponent<RectTransform>().sizeDelta = new Vector2(14f, 0f);
            var slider = go.GetComponent<Slider>();
            // The slider resizes the fill rect and moves the handle rect as its value changes.
            slider.fillRect = fill.GetComponent<RectTransform>();
            slider.handleRect = handle.GetComponent<RectTransform>();
            slider.targetGraphic = handle.GetComponent<UnityEngine.UI.Image>();
            slider.direction = UnityEngine.UI.Slider.Direction.LeftToRight;
            return slider;
        }
        private static void Stretch(RectTransform rt, float padX, float padY) {
            // Fills the parent with padding on each side: padY 6 leaves 6 units free at the top
            // and at the bottom.
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = new Vector2(padX, padY);
            rt.offsetMax = new Vector2(-padX, -padY);
        }

        private static GameObject SliderTemplate() {
            // Once found, the slider is reused until Unity destroys it; until then each call
            // searches again.
            if (_sliderTemplate != null) return _sliderTemplate;
            try {
                _sliderTemplate = Resources.FindObjectsOfTypeAll<Slider>()
                    .Where(s => s != null && s.gameObject.scene.IsValid() && s.fillRect != null && s.handleRect != null)
                    .Select(s => s.gameObject).FirstOrDefault();
            } catch { }
            return _sliderTemplate;
        }

        // A group on its own edge, for drawing around a set of controls.
        public static Transform Group(Transform parent, Color edge) {
            var go = new GameObject("Group", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(LayoutElement));
            go.transform.SetParent(parent, false);
            var vlg = go.GetComponent<VerticalLayoutGroup>();
            // RectOffset runs left, right, top, bottom: 10 at the sides, 8 above and 10 below.
            vlg.padding = new RectOffset(10, 10, 8, 10);
            vlg.spacing = 4;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            // The group takes only its preferred height and never stretches into spare vertical
            // space.
            go.GetComponent<LayoutElement>().flexibleHeight = 0;
            var ring = OutlineSprite();
            if (ring != null) {
                var border = new GameObject("Edge", typeof(RectTransform), typeof(UnityEngine.UI.Image));
                border.transform.SetParent(go.transform, false);
                // As the first child it is drawn beneath the controls, and Edge finds it first.
                border.transform.SetAsFirstSibling();
                Stretch(border.GetComponent<RectTransform>(), 0f, 0f);
                border.AddComponent<LayoutElement>().ignoreLayout = true;
                var img = border.GetComponent<UnityEngine.UI.Image>();
                img.sprite = ring;
                // A sprite with border values is drawn sliced so the edge keeps its thickness at
                // any size; one without is drawn stretched.
                img.type = ring.border != Vector4.zero ? Image.Type.Sliced : Image.Type.Simple;
                img.pixelsPerUnitMultiplier = 1f;
                img.color = edge;
                img.raycastTarget = false;
            }
            return go.transform;
        }

        // Recolours the group's outline: the first child image that has a sprite.
        public static void Edge(GameObject go, Color c) {
            if (go == null) return;
            foreach (var img in go.GetComponentsInChildren<UnityEngine.UI.Image>(true)) {
                // The group's own image and sprite-less images are skipped; Group puts its edge
                // first, so that is the image recoloured.
                if (img == null || img.gameObject == go || img.sprite == null) continue;
                img.color = c;
                break;
            }
        }

        // The sprite behind the game's own buttons, which sits on the flat background too.
        private static Sprite OutlineSprite() {
            if (!Prepare()) return null;
            // The first child image with a sprite, skipping the template's own background image.
            foreach (var img in _buttonTemplate.GetComponentsInChildren<UnityEngine.UI.Image>(true)) {
                if (img == null || img.sprite == null || img.gameObject == _buttonTemplate) continue;
                return img.sprite;
            }
            return null;
        }

        public static TMP_Text Header(Transform parent, string text) {
            // A label in the accent colour with a 24-unit row.
            var t = Label(parent, text, Vector2.zero, 0f);
            if (t == null) return null;
            t.color = Theme.Accent;
            t.alignment = TextAlignmentOptions.Left;
            Sizing(t.gameObject, 24f);
            return t;
        }

        // Exactly one LayoutElement, and always switched on: a second one pins a control to its template's own width.
        public static LayoutElement Sizing(GameObject go, float height) {
            if (go == null) return null;
            var existing = go.GetComponents<LayoutElement>();
            // The first existing element is kept and the others are removed at once, so the next
            // layout pass sees only one.
            var le = existing.Length > 0 ? existing[0] : go.AddComponent<LayoutElement>();
            for (int i = 1; i < existing.Length; i++) try { UnityEngine.Object.DestroyImmediate(existing[i]); } catch { }
            // Sizing(go, 20) yields min height 0, preferred height 20, no extra height, and full
            // width from the row.
            le.ignoreLayout = false;
            le.minWidth = -1f;
            le.preferredWidth = -1f;          // -1 leaves the width to the row
            le.flexibleWidth = 1f;
            le.minHeight = 0f;
            le.preferredHeight = height;
            le.flexibleHeight = 0f;
            return le;
        }

        // A plain colour in place of the template's own material.
        public static void Back(GameObject go, Color fill) {
            if (go == null) return;
            var img = go.GetComponent<UnityEngine.UI.Image>();
            if (img == null) return;
            // Only a non-default material is removed; with null, the Image falls back to the
            // default UI material.
            if (img.material != null && img.material != Graphic.defaultGraphicMaterial) img.material = null;
            img.color = fill;
        }

        // Background and name colour for the toggles - selected rows are the game's own accent tone.
        public static void Mark(GameObject go, bool on) {
            if (go == null) return;
            // The background and the first text switch together between the on and off colours.
            Back(go, on ? Theme.RowOn : Theme.Row);
            Paint(go, on ? Theme.Ink : Theme.Muted);
        }
        public static void Paint(GameObject go, Color c) {
            if (go == null) return;
            // Only the first text found is recoloured.
            var t = go.GetComponentInChildren<TMP_Text>(true);
            if (t != null) t.color = c;
        }

        // The game's own frosted backdrop, borrowed and then copied - the copy is what lets a private colour into it,
        // because the screen's own image is actively driven by the game and fights any colour written onto it.
        private static Material BorrowBlur() {
            // Cached only after a match, so a missing backdrop is searched for again on each
            // panel.
            if (_glass != null) return _glass;
            try {
                // Area is in layout units and must exceed 40000 strictly: a 200x200 image is left
                // out, a 300x200 one is kept.
                var backdrops = Resources.FindObjectsOfTypeAll<UnityEngine.UI.Image>()
                    .Where(i => i != null && i.gameObject.scene.IsValid() && i.material != null && i.material != Graphic.defaultGraphicMaterial)
                    .Where(i => Area(i) > 40000f)       // a real piece of the screen, not an icon's material
                    .ToList();
                // Only the backdrop named in the settings is used; nothing else is substituted for it.
                var pin = Plugin.Backdrop != null ? Plugin.Backdrop.Value : null;
                if (string.IsNullOrWhiteSpace(pin)) return null;
                // Case-insensitive substring match on the material name; when several images
                // match, the first one found wins.
                var src = backdrops.FirstOrDefault(
                    i => i.material.name.IndexOf(pin, StringComparison.OrdinalIgnoreCase) >= 0);
                if (src == null) {
                    Plugin.Log.LogInfo("[NativeUI] no backdrop called '" + pin + "' in this scene yet - plain sheet for now, frosted once there is one. NOT substituting a different material.");
                    return null;
                }
                // Constructing a Material from another gives a separate instance, so later writes
                // to it do not touch the source.
                _glass = new Material(src.material);          // ours - not driven by anyone
                _glass.name = src.material.name + " (Gambit copy)";
                Plugin.Log.LogInfo("[NativeUI] the sheet is borrowing '" + src.material.name + "' from '" + src.name + "' (copied, so the game cannot drive it).");
                return _glass;
            } catch { return null; }
        }

        // The smallest bordered panel on the game's canvas that is still a real piece of the screen.
        private static Image BorrowPanelSprite() {
            try {
                // Smallest first among default-material images with a bordered sprite and area
                // over 20000; with no canvas or on any exception the result is null.
                return _canvas.GetComponentsInChildren<Image>(true)
                    .Where(i => i != null && i.sprite != null && (i.material == null || i.material == Graphic.defaultGraphicMaterial))
                    .Where(i => i.sprite.border != Vector4.zero)
                    .Where(i => Area(i) > 20000f)
                    .OrderBy(i => Area(i))
                    .FirstOrDefault();
            } catch { return null; }
        }

        private static float Area(UnityEngine.UI.Image i) {
            // The absolute value keeps an inverted rect from counting as negative.
            var r = i.rectTransform.rect;
            return Mathf.Abs(r.width * r.height);
        }

        private static void Safely(System.Action a) {
            // Hover and value-change handlers also run through here, so their errors share the
            // same log prefix.
            try { a(); } catch (Exception e) { Plugin.Log.LogError("[NativeUI] click failed: " + e); }
        }

        // Whether this scene has an EventSystem for the buttons to hear their clicks through.
        public static bool InputWorks() {
            // Reads the current EventSystem; any exception reads as no input.
            try { return EventSystem.current != null; } catch { return false; }
        }

        // Destroys our own canvas, if one was ever made.
        public static void DropCanvas() {
            if (_ours == null) return;
            // The panels on the canvas go with it, and the next Panel call builds a fresh canvas.
            UnityEngine.Object.Destroy(_ours);
            _ours = null;
        }

        public static void Destroy() {
            if (_root == null) return;
            UnityEngine.Object.Destroy(_root);
            _root = null;
        }

        // The field on a clone is the game's own - the cursor, the selection colour and the behaviour that comes with it.
        public static TMP_InputField Field(Transform parent, string placeholder, string value,
            Action<string> onChange, float height = 0f) {
            if (!Prepare()) return null;
            // Null when the scene has no text box to copy.
            var template = FieldTemplate();
            if (template == null) return null;
            var go = UnityEngine.Object.Instantiate(template, parent, false);
            go.name = "Gambit_Search";
            go.SetActive(true);
            Sterilise(go);
            Steady(go);
            Back(go, Theme.Row);
            Sizing(go, height > 0 ? height : Row);
            var field = go.GetComponent<TMP_InputField>();
            // A template without a TMP_InputField on its root leaves the clone destroyed and
            // returns null.
            if (field == null) { UnityEngine.Object.Destroy(go); return null; }
            // Clearing the copied listeners keeps the game's own handlers off this field.
            field.onValueChanged.RemoveAllListeners();
            field.onEndEdit.RemoveAllListeners();
            field.onSubmit.RemoveAllListeners();
            // At most 32 characters, on a single line.
            field.characterLimit = 32;
            field.lineType = TMP_InputField.LineType.SingleLine;
            field.interactable = true;
            // A null value shows as empty; the text is set before onChange is attached, so the
            // initial value does not trigger it.
            field.text = value ?? "";
            if (field.textComponent != null) {
                field.textComponent.color = Theme.Ink;
                field.textComponent.enableAutoSizing = false;
                field.textComponent.fontSize = 16f;
            }
            // The placeholder may not be a TMP text, in which case it is left unchanged.
            var hint = field.placeholder as TMP_Text;
            if (hint != null) { hint.text = placeholder; hint.color = Theme.Faint; hint.enableAutoSizing = false; hint.fontSize = 16f; }
            field.onValueChanged.AddListener(s => Safely(() => onChange(s)));
            return field;
        }

        // The first text box in the scene, copied whole.
        private static GameObject FieldTemplate() {
            // Cached like the slider: the first input field in a loaded scene that has a text
            // component.
            if (_fieldTemplate != null) return _fieldTemplate;
            try {
                _fieldTemplate = Resources.FindObjectsOfTypeAll<TMP_InputField>()
                    .Where(f => f != null && f.gameObject.scene.IsValid() && f.textComponent != null)
                    .Select(f => f.gameObject).FirstOrDefault();
                if (_fieldTemplate == null) Plugin.Log.LogInfo("[NativeUI] no text box to copy - the spawn list will stay paged.");
                else Plugin.Log.LogInfo("[NativeUI] search boxes are copied from '" + _fieldTemplate.name + "'.");
            } catch { }
            return _fieldTemplate;
        }

        // A scrolling list: a mask with a content column that grows as rows are added, and a clickable scrollbar.
        public static Transform Scroll(Transform parent, float width) {
            // RectMask2D clips the rows to the box, and the transparent image catches drags over
            // empty space.
            var root = new GameObject("Scroll", typeof(RectTransform), typeof(ScrollRect), typeof(RectMask2D), typeof(LayoutElement));
            root.transform.SetParent(parent, false);
            var backdrop = root.AddComponent<UnityEngine.UI.Image>();
            backdrop.color = new Color(0f, 0f, 0f, 0f);
            backdrop.raycastTarget = true;
            var le = root.GetComponent<LayoutElement>();
            // A width of 0 or less makes the list flexible so it fills its row; a positive width
            // fixes it with no stretch.
            le.preferredWidth = width;
            le.flexibleHeight = 1;
            le.flexibleWidth = width <= 0 ? 1 : 0;
            var content = new GameObject("Content", typeof(RectTransform), typeof(VerticalLayoutGroup), typeof(ContentSizeFitter));
            content.transform.SetParent(root.transform, false);
            var crt = content.GetComponent<RectTransform>();
            // Anchored to the top and pivoted there, so the content stretches across and grows
            // downward.
            crt.anchorMin = new Vector2(0, 1);
            crt.anchorMax = new Vector2(1, 1);
            crt.pivot = new Vector2(0.5f, 1);
            crt.anchoredPosition = Vector2.zero;
            crt.sizeDelta = new Vector2(-BarWidth, 0f);
            // The width is 12 less than the box and the centre moves 6 to the left, so the content
            // runs from the left edge to 12 units short of the right.
            crt.anchoredPosition = new Vector2(-6f, 0f);             // room on the right for the scrollbar
            var vlg = content.GetComponent<VerticalLayoutGroup>();
            vlg.spacing = 4f;
            vlg.childControlWidth = true;
            vlg.childControlHeight = true;
            vlg.childForceExpandHeight = false;
            vlg.childForceExpandWidth = true;
            // Preferred-size fitting makes the column as tall as its rows plus spacing, which is
            // what the ScrollRect scrolls.
            content.GetComponent<ContentSizeFitter>().verticalFit = ContentSizeFitter.FitMode.PreferredSize;
            var scroll = root.GetComponent<ScrollRect>();
            scroll.content = crt;
            scroll.viewport = root.GetComponent<RectTransform>();
            scroll.horizontal = false;
            scroll.vertical = true;
            scroll.movementType = ScrollRect.MovementType.Clamped;
            scroll.scrollSensitivity = 0f;                            // the wheel is left to NativeScroll
            scroll.inertia = false;
            // NativeScroll is handed the ScrollRect it drives.
            root.AddComponent<NativeScroll>().Rect = scroll;
            scroll.verticalScrollbar = Bar(root.transform);
            // AutoHide hides the bar whenever the content fits inside the box.
            scroll.verticalScrollbarVisibility = ScrollRect.ScrollbarVisibility.AutoHide;
            return content.transform;
        }

        // The bar along the right edge of the box.
        private static Scrollbar Bar(Transform parent) {
            var go = new GameObject("Bar", typeof(RectTransform), typeof(UnityEngine.UI.Image), typeof(Scrollbar));
            go.transform.SetParent(parent, false);
            var rt = go.GetComponent<RectTransform>();
            // The bar spans the box's full height, flush right, 12 units wide.
            rt.anchorMin = new Vector2(1, 0);
            rt.anchorMax = new Vector2(1, 1);
            rt.pivot = new Vector2(1, 0.5f);
            rt.sizeDelta = new Vector2(BarWidth, 0f);
            rt.anchoredPosition = Vector2.zero;
            go.GetComponent<UnityEngine.UI.Image>().color = new Color(1f, 1f, 1f, 0.07f);
            var area = new GameObject("Area", typeof(RectTransform));
            area.transform.SetParent(go.transform, false);
            // The handle area is inset 6 units from the top and bottom of the bar.
            Stretch(area.GetComponent<RectTransform>(), 0f, 6f);
            var h = new GameObject("Handle", typeof(RectTransform), typeof(UnityEngine.UI.Image));
            h.transform.SetParent(area.transform, false);
            h.GetComponent<UnityEngine.UI.Image>().color = new Color(1f, 1f, 1f, 0.38f);
            var sb = go.GetComponent<Scrollbar>();
            // BottomToTop is the direction a vertical ScrollRect expects.
            sb.direction = Scrollbar.Direction.BottomToTop;
            sb.handleRect = h.GetComponent<RectTransform>();
            sb.targetGraphic = h.GetComponent<UnityEngine.UI.Image>();
            return sb;
        }

        // A row whose appearance says whether it is on - lit in the game's own accent tone, like the screen's active tabs.
        public static GameObject Toggle(Transform parent, string label, bool on, System.Action onClick, float height = 0f) {
            // The label gets a check mark and two spaces when on, five spaces when off; a height
            // of 0 falls back to Row inside Button, and a null button passes through Mark
            // untouched.
            var go = Button(parent, (on ? "✓  " : "     ") + label, onClick, new Vector2(0, height), Vector2.zero);
            Mark(go, on);
            return go;
        }

        // A slider with its caption, which shows the name and the current value.
        internal sealed class Dial {
            public TMP_Text Caption;
            public Slider Bar;
            public float Value;
            public string Format = "0.0";
            public string Label = "";

            public void Sync() {
                // Label, three spaces, then Value in Format: "Speed" with 2.5 and "0.0" reads
                // "Speed   2.5". Writing through Say pins it, and a null caption is skipped.
                Say(Caption, Label + "   " + Value.ToString(Format));
            }
        }
    }
}

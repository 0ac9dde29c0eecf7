// Stand-in glue between the uGUI stand-in and the host program's EngineLoop: clicking uGUI buttons by label and listing the texts shown.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public static class UiHost
    {
        // Called once by the host program at start: sets EngineLoop.UiClick and EngineLoop.UiTexts.
        public static void Install()
        {
            EngineLoop.UiClick = Click;
            EngineLoop.UiTexts = Texts;
        }

        // Clicks every live, active button whose label (a TMP_Text of its own, not one belonging to a
        // button inside it) reads label (runs of spaces as one, compared ordinally). A button that cannot be
        // used (not interactable, or under a CanvasGroup that says so) does not react, as in Unity;
        // a listener's exception is printed and the other buttons still get their click.
        // Returns whether any button matched.
        public static bool Click(string label)
        {
            var want = Words(label);
            bool hit = false;
            var buttons = Object.FindObjectsByType<Button>(FindObjectsInactive.Exclude)
                .Where(b => b != null && b.isActiveAndEnabled && Labels(b).Contains(want))
                .ToList();
            foreach (var b in buttons)
            {
                if (b == null || !b.isActiveAndEnabled) continue;   // an earlier click may have removed it
                hit = true;
                try { b.OnPointerClick(new PointerEventData(EventSystem.current) { position = Centre(b) }); }
                catch (Exception e) { Console.Error.WriteLine("[UI] click on \"" + want + "\" failed: " + e); }
            }
            return hit;
        }

        private static IEnumerable<string> Labels(Button b)
        {
            foreach (var t in b.GetComponentsInChildren<TMP_Text>(false))
                if (t != null && t.isActiveAndEnabled && t.GetComponentInParent<Button>() == b)
                    yield return Words(t.text);
        }

        private static string Words(string s) => string.Join(" ", (s ?? "").Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));

        private static Vector2 Centre(Button b)
        {
            var rt = b.transform as RectTransform;
            if (rt == null) return Vector2.zero;
            var canvas = rt.root.GetComponent<Canvas>();
            if (canvas != null) canvas.FitScreen();
            var r = Graphic.ScreenRect(rt);
            return new Vector2(r.x + r.width * 0.5f, r.y + r.height * 0.5f);
        }

        // The text of every live, active, non-empty TMP_Text, in hierarchy order: roots in the order
        // the scene lists them, then depth first, siblings in order.
        public static IEnumerable<string> Texts()
        {
            var texts = Object.FindObjectsByType<TMP_Text>(FindObjectsInactive.Exclude)
                .Where(t => t != null && t.isActiveAndEnabled && !string.IsNullOrWhiteSpace(t.text))
                .ToList();
            var roots = new List<Transform>();
            foreach (var t in texts)
            {
                var r = t.transform.root;
                if (!roots.Contains(r)) roots.Add(r);
            }
            return texts
                .OrderBy(t => roots.IndexOf(t.transform.root))
                .ThenBy(t => Path(t.transform), Comparer<int[]>.Create(Compare))
                .Select(t => t.text)
                .ToList();
        }

        // Sibling indices from the root down.
        private static int[] Path(Transform t)
        {
            var path = new List<int>();
            for (; t.parent != null; t = t.parent) path.Add(t.GetSiblingIndex());
            path.Reverse();
            return path.ToArray();
        }

        private static int Compare(int[] a, int[] b)
        {
            for (int i = 0; i < a.Length && i < b.Length; i++)
                if (a[i] != b[i]) return a[i].CompareTo(b[i]);
            return a.Length.CompareTo(b.Length);
        }
    }
}

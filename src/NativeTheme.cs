using System.Linq;
using HarmonyLib;
using TMPro;
using UnityEngine;

namespace Fishwarden
{
    // Borrows the game's own font and text weight so the menus match its look instead of Arial.
    // The localization manager's font assets come first; any TMP asset is the fallback; failing
    // that, whatever non-Arial font is loaded. The pause menu, once sampled, takes precedence.
    internal static class NativeLook
    {
        private static bool _looked;
        private static Font _font;

        // Whether the game's menu text is bold, until the menu has been sampled.
        public static bool MenuBold { get; private set; } = true;

        // The game's menu text colour, until the menu has been sampled.
        public static Color MenuText { get; private set; } = Color.white;

        // The game's menu text size, so our menus read like theirs at a glance.
        public static int MenuSize { get; private set; } = 16;

        // Where the chosen font came from, so it can be read off the log.
        public static string Source { get; private set; } = "not looked yet";

        public static Font Font
        {
            get
            {
                Look();
                return _font;
            }
        }

        private static bool _sampled;

        // Reads the escape menu's text for real rather than guessing at it. Its texts are
        // children of a holder, and inactive ones are included.
        public static void SampleMenu()
        {
            if (_sampled) return;
            try
            {
                var pm = Object.FindAnyObjectByType<PauseManager>();
                if (pm == null) return;
                var holder = Traverse.Create(pm).Field("_pauseHolder").GetValue() as GameObject
                             ?? Traverse.Create(pm).Field("_mainScreen").GetValue() as GameObject;
                if (holder == null) return;
                var texts = holder.GetComponentsInChildren<TMP_Text>(true);
                if (texts == null || texts.Length == 0) return;

                // The most common size among them is the game's body text size; the first text
                // of that size is the one sampled.
                var commonSize = texts.Where(t => t != null && t.fontSize > 4f)
                                  .GroupBy(t => Mathf.RoundToInt(t.fontSize))
                                  .OrderByDescending(g => g.Count())
                                  .FirstOrDefault();
                if (commonSize == null) return;
                var best = commonSize.First();

                // Keep the size within a readable range.
                MenuSize = Mathf.Clamp(Mathf.RoundToInt(best.fontSize), 11, 22);
                MenuBold = (best.fontStyle & FontStyles.Bold) != 0;
                var c = best.color;
                // A near-transparent colour, alpha 0.2 or less, keeps the previous colour.
                // Otherwise alpha is forced to 1, so faded menu text still gives solid text.
                if (c.a > 0.2f) MenuText = new Color(c.r, c.g, c.b, 1f);
                // Borrow the exact file the menu already resolved to.
                if (best.font != null && best.font.sourceFontFile != null)
                {
                    // Marking the font as looked stops Look from replacing it, so the pause menu's
                    // font wins whether sampling happens before or after the first Font read.
                    _font = best.font.sourceFontFile;
                    _looked = true;
                    Source = "pause menu";
                }
                // Reached only on success. Every early return or exception leaves sampling unset,
                // so a later call tries again, for instance once the pause menu exists.
                _sampled = true;
                Plugin.Log.LogInfo($"[Theme] matched the escape menu: size {MenuSize}, "
                                   + (MenuBold ? "bold" : "regular") + ", " + ColorUtility.ToHtmlStringRGB(MenuText));
            }
            catch { }
        }

        private static void Look()
        {
            if (_looked) return;
            try
            {
                _font = FromLocalization() ?? FromAnyTmpAsset() ?? FromLoadedFonts();
                // When no source yields a font, nothing is marked, so every Font read repeats the
                // whole search until one turns up.
                if (_font != null)
                {
                    _looked = true;
                    Plugin.Log.LogInfo($"[Theme] using the game's font: {_font.name} ({Source})");
                }
            }
            catch (System.Exception e)
            {
                // After an exception the search is not retried, and Font stays null for the rest
                // of the session.
                _looked = true;
                Source = "failed: " + e.Message;
                Plugin.Log.LogWarning($"[Theme] could not borrow a font, using the default: {e.Message}");
            }
        }

        // The game's localization manager holds the TMP fonts it uses.
        private static Font FromLocalization()
        {
            try
            {
                var lm = Object.FindAnyObjectByType<LocalizationManager>();
                if (lm == null) return null;
                foreach (var name in new[] { "_defaultFontAsset", "_backdropFontAsset" })
                {
                    var t = Traverse.Create(lm).Field(name);
                    if (t == null || !t.FieldExists()) continue;
                    var asset = t.GetValue() as TMP_FontAsset;
                    var f = asset != null ? asset.sourceFontFile : null;
                    if (f != null) { Source = "LocalizationManager." + name; return f; }
                }
            }
            catch { }
            return null;
        }

        private static Font FromAnyTmpAsset()
        {
            try
            {
                foreach (var asset in Resources.FindObjectsOfTypeAll<TMP_FontAsset>())
                {
                    if (asset == null) continue;
                    var f = asset.sourceFontFile;
                    if (f != null) { Source = "TMP asset " + asset.name; return f; }
                }
            }
            catch { }
            return null;
        }

        private static Font FromLoadedFonts()
        {
            try
            {
                var all = Resources.FindObjectsOfTypeAll<Font>()
                    .Where(f => f != null && !string.IsNullOrEmpty(f.name))
                    .Where(f => f.name.IndexOf("Arial", System.StringComparison.OrdinalIgnoreCase) < 0)
                    .ToList();
                if (all.Count > 0) { Source = "loaded font " + all[0].name; return all[0]; }
            }
            catch { }
            return null;
        }
    }

    // Lets the wheel move a menu's scroll list.
    internal sealed class NativeScroll : MonoBehaviour, UnityEngine.EventSystems.IScrollHandler
    {
        public UnityEngine.UI.ScrollRect Rect;

        public void OnScroll(UnityEngine.EventSystems.PointerEventData e)
        {
            if (Rect == null || Rect.content == null) return;
            float delta = e.scrollDelta.y;
            if (Mathf.Abs(delta) < 0.0001f) return;
            // Without a viewport, the whole content height counts as scrollable.
            float viewport = Rect.viewport != null ? Rect.viewport.rect.height : 0f;
            float range = Mathf.Max(0f, Rect.content.rect.height - viewport);
            if (range <= 0f) return;

            float step = Mathf.Max(120f, viewport * 0.25f);
            var pos = Rect.content.anchoredPosition;
            // Content at y 0 is the top and at range is the bottom. Only the sign of the wheel is
            // used, so each notch moves one step. For example, content 1000 high in a 400 viewport
            // gives a range of 600 and a step of max(120, 100) = 120.
            pos.y = Mathf.Clamp(pos.y - Mathf.Sign(delta) * step, 0f, range);
            Rect.content.anchoredPosition = pos;
            // Cancels any inertia so the list stops on the step.
            Rect.velocity = Vector2.zero;
        }
    }
}

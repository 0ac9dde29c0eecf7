/*
 * Holds the panel's fixed colours and spacing, plus the IMGUI drawing helpers that use them. Text
 * colours are rebuilt from NativeLook.MenuText on every read. Status colours start as fallbacks
 * and are swapped for brightened game colours the first time any of them is read. Solid caches
 * one-pixel textures so style backgrounds are not recreated each frame. Helpers that change
 * GUI.color put back the previous value afterwards so later controls keep their tint.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Fishwarden
{
    // One place for every colour and size the panel uses.
    internal static class Theme
    {
        public static readonly Color Panel = new Color(0.055f, 0.090f, 0.130f, 0.97f);
        public static readonly Color Card = new Color(1f, 1f, 1f, 0.045f);
        public static readonly Color Divide = new Color(1f, 1f, 1f, 0.130f);
        public static readonly Color Row = new Color(0.020f, 0.040f, 0.070f, 0.58f);
        public static readonly Color RowOn = new Color(0.020f, 0.040f, 0.070f, 0.80f);

        public static readonly Color Glass = new Color(0.20f, 0.19f, 0.17f, 0.74f);
        public static readonly Color GlassBase = Color.white;
        /// <summary>
        /// Sizes in pixels. Pad also serves as the Pill font size.
        /// </summary>
        public const int Gap = 6, Pad = 12, RowH = 30;

        // Text takes the game's own menu colour.
        public static Color Ink => NativeLook.MenuText;
        /// <summary>
        /// Keeps the menu text's RGB with a fixed alpha, creating a new Color on each read; Faint
        /// uses the same approach at 0.30.
        /// </summary>
        public static Color Muted => new Color(NativeLook.MenuText.r, NativeLook.MenuText.g, NativeLook.MenuText.b, 0.62f);
        public static Color Faint => new Color(NativeLook.MenuText.r, NativeLook.MenuText.g, NativeLook.MenuText.b, 0.30f);

        public static readonly Color EdgeWarden = new Color(0.48f, 0.78f, 0.96f, 0.85f);
        public static readonly Color EdgeTweaks = new Color(0.93f, 0.36f, 0.33f, 0.85f);
        public static readonly Color EdgeLive = new Color(1f, 1f, 1f, 0.95f);
        public static readonly Color EdgeIdle = new Color(1f, 1f, 1f, 0.22f);
        public static readonly Color EdgeGrave = new Color(0.93f, 0.36f, 0.33f, 0.9f);
        public static readonly Color RowArmed = new Color(0.28f, 0.06f, 0.05f, 0.88f);

        // Status hues: these fallbacks are replaced, once, by the game's own red, green, orange
        // and rare colours when they are available.
        private static Color _accent = new Color(0.42f, 0.76f, 0.94f), _good = new Color(0.45f, 0.83f, 0.60f);
        private static Color _warn = new Color(0.95f, 0.74f, 0.36f), _bad = new Color(0.95f, 0.44f, 0.38f);
        private static Color _urgent = new Color(1.0f, 0.83f, 0.28f);
        /// <summary>
        /// Becomes true only after a read of the game colours completes without throwing. If
        /// GameInfo throws, the flag stays false and every later status-colour read tries again.
        /// </summary>
        private static bool _pulled;
        public static Color Accent { get { Pull(); return _accent; } }
        public static Color Good { get { Pull(); return _good; } }
        public static Color Warn { get { Pull(); return _warn; } }
        public static Color Bad { get { Pull(); return _bad; } }
        public static Color Urgent { get { Pull(); return _urgent; } }

        private static void Pull()
        {
            if (_pulled) { return; }
            try
            {
                var red = GameInfo.RedColor; var green = GameInfo.GreenColor; var orange = GameInfo.OrangeColor;
                var rare = GameInfo.RareColor;
                // A game colour with alpha of 0.1 or less counts as unavailable and its fallback
                // is kept. The pull is still marked done, so it is never retried.
                if (red.a > 0.1f) { _bad = Brighten(red); }
                if (green.a > 0.1f) { _good = Brighten(green); }
                // Orange feeds both hues, and Urgent gets a 1.15 brightness multiplier on top, so
                // it reads stronger than Warn.
                if (orange.a > 0.1f) { _warn = Brighten(orange); _urgent = Brighten(orange, 1.15f); }
                if (rare.a > 0.1f) { _accent = Brighten(rare); }
                _pulled = true;
                Plugin.Log.LogInfo("[Theme] using the game's own colours.");
            }
            catch { /* keep the bespoke fallbacks above */ }
        }

        // Lifts brightness to at least 0.78 and desaturates slightly, so the hue reads on the
        // dark panel.
        private static Color Brighten(Color c, float extra = 1f)
        {
            Color.RGBToHSV(c, out var h, out var s, out var v);
            // For example, a value of 0.5 is raised to 0.78, and with extra 1.15 becomes 0.897. A
            // value of 0.95 times 1.15 is clamped to 1. A saturation of 0.8 becomes 0.704.
            v = Mathf.Clamp01(Mathf.Max(v, 0.78f) * extra); s = Mathf.Clamp01(s * 0.88f);
            // Alpha is forced to 1, so the source colour's transparency never carries into status
            // hues.
            var o = Color.HSVToRGB(h, s, v); o.a = 1f; return o;
        }

        // One cached 1x1 texture per colour, for style backgrounds.
        public static Texture2D Solid(Color c)
        {
            // The texture is rebuilt if the cached one has been destroyed. Keys are exact colour
            // values, so each distinct tint gets its own texture, and the cache only grows.
            if (!_solids.TryGetValue(c, out var t) || t == null)
            {
                t = new Texture2D(1, 1) { hideFlags = HideFlags.HideAndDontSave };
                t.SetPixel(0, 0, c); t.Apply();
                _solids[c] = t;
            }
            return t;
        }
        private static readonly Dictionary<Color, Texture2D> _solids = new Dictionary<Color, Texture2D>();

        // A tinted capsule behind a short piece of text.
        public static void Pill(string text, Color tint)
        {
            // The background is the tint at 16% alpha behind text in the full tint.
            var s = new GUIStyle(GUI.skin.label) { fontSize = Pad, alignment = TextAnchor.MiddleCenter, padding = new RectOffset(8, 8, 3, 3),
                normal = { textColor = tint, background = Solid(new Color(tint.r, tint.g, tint.b, 0.16f)) } };
            GUILayout.Label(text, s, GUILayout.Height(20));
        }

        // One style for a screen's title.
        public static void Header(string text)
        {
            GUILayout.Space(Gap);
            // GUI.color is set to Ink for the label and restored afterwards, so the header does
            // not recolour whatever is drawn next.
            var lastColor = GUI.color; GUI.color = Ink;
            GUILayout.Label(text, new GUIStyle(GUI.skin.label)
            { fontSize = NativeLook.MenuSize, fontStyle = FontStyle.Bold,
                normal = { textColor = Ink } });
            GUI.color = lastColor;
        }

        // A stat card: a big number over a caption.
        public static void Stat(string value, string caption, Color tint)
        {
            // A fixed 110-pixel column, so stat cards placed side by side line up.
            GUILayout.BeginVertical(GUILayout.Width(110));
            var c = GUI.color; GUI.color = tint;
            GUILayout.Label(value, new GUIStyle(GUI.skin.label) { fontSize = 22, fontStyle = FontStyle.Bold, normal = { textColor = tint } });
            GUI.color = Faint;
            GUILayout.Label(caption, new GUIStyle(GUI.skin.label) { fontSize = 11, normal = { textColor = Muted } });
            GUI.color = c;
            GUILayout.EndVertical();
        }

        public static void Rule()
        {
            GUILayout.Space(Gap);
            // Claims a one-pixel-high, full-width rect and fills it with Divide, leaving Gap space
            // above and below.
            var r = GUILayoutUtility.GetRect(1, 1, GUILayout.ExpandWidth(true));
            var c = GUI.color; GUI.color = Divide; GUI.DrawTexture(r, Texture2D.whiteTexture); GUI.color = c;
            GUILayout.Space(Gap);
        }

        public static void Line(string text, Color c, int size = 0)
        {
            var last = GUI.color; GUI.color = c;
            // A size of zero or less means the game's menu font size, and boldness follows the
            // game's menu setting.
            GUILayout.Label(text, new GUIStyle(GUI.skin.label) { fontSize = size > 0 ? size : NativeLook.MenuSize, fontStyle = NativeLook.MenuBold ? FontStyle.Bold : FontStyle.Normal, normal = { textColor = c } });
            GUI.color = last;
        }

        /// <summary>
        /// With a threshold of 3, zero strikes gives Good, 1 or 2 gives Warn, and 3 or more gives
        /// Bad.
        /// </summary>
        public static Color ForStrikes(int strikes, int threshold)
            => strikes >= threshold ? Bad : (strikes > 0 ? Warn : Good);
    }
}

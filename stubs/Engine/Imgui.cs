// Stand-in for Unity's IMGUI (GUI, GUILayout, styles, skins): draws nothing, records what each frame shows and takes the host's clicks, for Fish Warden's host program.
using System;
using System.Collections.Generic;
using System.Globalization;

namespace UnityEngine
{
    // The record of one OnGUI pass: every text drawn, in order; buttons "[text]", toggles "[x] text", sliders "<value>", text fields "{text}".
    static class Imgui
    {
        internal static List<string> LastFrame = new List<string>();
        static List<string> _current = new List<string>();
        internal static string PendingClick;
        static bool _clicked;

        internal static void BeginFrame() { _current = new List<string>(); _clicked = false; }
        internal static bool EndFrame() { LastFrame = _current; PendingClick = null; return _clicked; }
        internal static void Text(string s) { if (!string.IsNullOrEmpty(s)) _current.Add(s); }
        internal static bool Pressed(string text)
        {
            // Runs of spaces count as one, as the host reads a padded label off the screen.
            if (PendingClick == null || text == null || _clicked || Words(text) != Words(PendingClick)) return false;
            _clicked = true; return true;
        }
        static string Words(string s) => string.Join(" ", s.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries));
        internal static bool Button(string text) { Text("[" + text + "]"); return Pressed(text); }
        internal static bool Toggle(bool value, string text) { Text((value ? "[x] " : "[ ] ") + text); return Pressed(text) ? !value : value; }
        internal static float Slider(float value) { Text("<" + value.ToString("0.###", CultureInfo.InvariantCulture) + ">"); return value; }
    }

    public enum FontStyle { Normal, Bold, Italic, BoldAndItalic }
    public enum TextAnchor { UpperLeft, UpperCenter, UpperRight, MiddleLeft, MiddleCenter, MiddleRight, LowerLeft, LowerCenter, LowerRight }
    public enum ScaleMode { StretchToFill, ScaleAndCrop, ScaleToFit }

    public class GUIContent
    {
        public string text;
        public GUIContent(string text) { this.text = text; }
    }

    [Serializable]
    public class GUIStyleState
    {
        public Color textColor = new Color(0f, 0f, 0f, 1f);
        public Texture2D background;
    }

    [Serializable]
    public class GUIStyle
    {
        public string name = "";
        public GUIStyleState normal = new GUIStyleState(), hover = new GUIStyleState(), active = new GUIStyleState(), focused = new GUIStyleState(),
            onNormal = new GUIStyleState(), onHover = new GUIStyleState(), onActive = new GUIStyleState(), onFocused = new GUIStyleState();
        public RectOffset border = new RectOffset(), margin = new RectOffset(), padding = new RectOffset(), overflow = new RectOffset();
        public Font font;
        public int fontSize;
        public FontStyle fontStyle;
        public TextAnchor alignment;
        public bool wordWrap, richText = true, stretchWidth = true, stretchHeight;
        public float fixedWidth, fixedHeight;
        public Vector2 contentOffset;

        public GUIStyle() { }
        public GUIStyle(GUIStyle other)
        {
            if (other == null) return;
            name = other.name; font = other.font; fontSize = other.fontSize; fontStyle = other.fontStyle; alignment = other.alignment;
            wordWrap = other.wordWrap; richText = other.richText; stretchWidth = other.stretchWidth; stretchHeight = other.stretchHeight;
            fixedWidth = other.fixedWidth; fixedHeight = other.fixedHeight; contentOffset = other.contentOffset;
            normal = Copy(other.normal); hover = Copy(other.hover); active = Copy(other.active); focused = Copy(other.focused);
            onNormal = Copy(other.onNormal); onHover = Copy(other.onHover); onActive = Copy(other.onActive); onFocused = Copy(other.onFocused);
            border = Copy(other.border); margin = Copy(other.margin); padding = Copy(other.padding); overflow = Copy(other.overflow);
        }
        static GUIStyleState Copy(GUIStyleState s) => new GUIStyleState { textColor = s.textColor, background = s.background };
        static RectOffset Copy(RectOffset r) => new RectOffset(r.left, r.right, r.top, r.bottom);
        // A style named in a string is looked up in the current skin, as Unity does.
        public static implicit operator GUIStyle(string name) => GUI.skin.GetStyle(name);
    }

    public sealed class GUISkin : Object
    {
        public Font font;
        public GUIStyle box = Named("box"), label = Named("label"), button = Named("button"), toggle = Named("toggle"), window = Named("window"),
            textField = Named("textfield"), textArea = Named("textarea"), horizontalSlider = Named("horizontalslider"), horizontalSliderThumb = Named("horizontalsliderthumb"),
            verticalScrollbar = Named("verticalscrollbar"), horizontalScrollbar = Named("horizontalscrollbar"), scrollView = Named("scrollview");
        static GUIStyle Named(string n) => new GUIStyle { name = n };
        IEnumerable<GUIStyle> All => new[] { box, label, button, toggle, window, textField, textArea, horizontalSlider, horizontalSliderThumb, verticalScrollbar, horizontalScrollbar, scrollView };
        public GUIStyle FindStyle(string styleName) { foreach (var s in All) if (string.Equals(s.name, styleName, StringComparison.OrdinalIgnoreCase)) return s; return null; }
        public GUIStyle GetStyle(string styleName) => FindStyle(styleName) ?? new GUIStyle();
        internal override Object CloneAsset()
        {
            var c = (GUISkin)base.CloneAsset();
            c.box = new GUIStyle(box); c.label = new GUIStyle(label); c.button = new GUIStyle(button); c.toggle = new GUIStyle(toggle); c.window = new GUIStyle(window);
            c.textField = new GUIStyle(textField); c.textArea = new GUIStyle(textArea); c.horizontalSlider = new GUIStyle(horizontalSlider);
            c.horizontalSliderThumb = new GUIStyle(horizontalSliderThumb); c.verticalScrollbar = new GUIStyle(verticalScrollbar);
            c.horizontalScrollbar = new GUIStyle(horizontalScrollbar); c.scrollView = new GUIStyle(scrollView);
            return c;
        }
    }

    public sealed class GUILayoutOption
    {
        internal readonly string Kind; internal readonly float Value;
        internal GUILayoutOption(string kind, float value) { Kind = kind; Value = value; }
    }

    public static class GUI
    {
        static GUISkin _default, _skin;
        public static GUISkin skin { get => _skin != null ? _skin : (_default != null ? _default : (_default = new GUISkin { name = "GameSkin" })); set => _skin = value; }
        public static Color color { get; set; } = Color.white;
        public static Color backgroundColor { get; set; } = Color.white;
        public static Color contentColor { get; set; } = Color.white;

        public delegate void WindowFunction(int id);

        public static void Label(Rect position, string text) => Imgui.Text(text);
        public static void Label(Rect position, string text, GUIStyle style) => Imgui.Text(text);
        public static void Label(Rect position, GUIContent content) => Imgui.Text(content?.text);
        public static void Label(Rect position, GUIContent content, GUIStyle style) => Imgui.Text(content?.text);
        public static void DrawTexture(Rect position, Texture image) { }
        public static void DrawTexture(Rect position, Texture image, ScaleMode scaleMode) { }
        // The window's contents are drawn at once; it keeps its rectangle.
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text) { Imgui.Text(text); func(id); return clientRect; }
        public static Rect Window(int id, Rect clientRect, WindowFunction func, string text, GUIStyle style) => Window(id, clientRect, func, text);
        public static Rect Window(int id, Rect clientRect, WindowFunction func, GUIContent content) => Window(id, clientRect, func, content?.text);
        public static void DragWindow() { }
        public static void DragWindow(Rect position) { }
    }

    public static class GUILayout
    {
        public static void Label(string text, params GUILayoutOption[] options) => Imgui.Text(text);
        public static void Label(string text, GUIStyle style, params GUILayoutOption[] options) => Imgui.Text(text);
        public static void Label(GUIContent content, params GUILayoutOption[] options) => Imgui.Text(content?.text);
        public static void Label(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Imgui.Text(content?.text);
        public static bool Button(string text, params GUILayoutOption[] options) => Imgui.Button(text);
        public static bool Button(string text, GUIStyle style, params GUILayoutOption[] options) => Imgui.Button(text);
        public static bool Button(GUIContent content, params GUILayoutOption[] options) => Imgui.Button(content?.text);
        public static bool Button(GUIContent content, GUIStyle style, params GUILayoutOption[] options) => Imgui.Button(content?.text);
        public static bool Toggle(bool value, string text, params GUILayoutOption[] options) => Imgui.Toggle(value, text);
        public static bool Toggle(bool value, string text, GUIStyle style, params GUILayoutOption[] options) => Imgui.Toggle(value, text);
        public static float HorizontalSlider(float value, float leftValue, float rightValue, params GUILayoutOption[] options) => Imgui.Slider(value);
        public static void Space(float pixels) { }
        public static void FlexibleSpace() { }
        public static void BeginHorizontal(params GUILayoutOption[] options) { }
        public static void BeginHorizontal(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndHorizontal() { }
        public static void BeginVertical(params GUILayoutOption[] options) { }
        public static void BeginVertical(GUIStyle style, params GUILayoutOption[] options) { }
        public static void EndVertical() { }
        public static Vector2 BeginScrollView(Vector2 scrollPosition, params GUILayoutOption[] options) => scrollPosition;
        public static Vector2 BeginScrollView(Vector2 scrollPosition, GUIStyle style, params GUILayoutOption[] options) => scrollPosition;
        public static void EndScrollView() { }
        public static GUILayoutOption Width(float width) => new GUILayoutOption("Width", width);
        public static GUILayoutOption Height(float height) => new GUILayoutOption("Height", height);
        public static GUILayoutOption ExpandWidth(bool expand) => new GUILayoutOption("ExpandWidth", expand ? 1 : 0);
        public static GUILayoutOption ExpandHeight(bool expand) => new GUILayoutOption("ExpandHeight", expand ? 1 : 0);
    }

    public static class GUILayoutUtility
    {
        // No layout pass: the rectangle is the requested size (fixed Width/Height options win).
        public static Rect GetRect(float width, float height, params GUILayoutOption[] options)
        {
            foreach (var o in options) { if (o.Kind == "Width") width = o.Value; else if (o.Kind == "Height") height = o.Value; }
            return new Rect(0, 0, width, height);
        }
    }
}

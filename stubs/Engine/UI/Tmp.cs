// Stand-in for TextMesh Pro (TMPro: TMP_Text, TextMeshProUGUI, TMP_InputField, TMP_FontAsset), for running Fish Warden without Unity: text is held, not rendered.
using System;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.UI;

namespace TMPro
{
    [Flags]
    public enum FontStyles { Normal = 0, Bold = 1, Italic = 2, Underline = 4, LowerCase = 8, UpperCase = 16, SmallCaps = 32, Strikethrough = 64 }

    public enum TextAlignmentOptions
    {
        TopLeft = 257, Top = 258, TopRight = 260,
        Left = 513, Center = 514, Right = 516,
        BottomLeft = 1025, Bottom = 1026, BottomRight = 1028
    }

    public enum TextWrappingModes { NoWrap = 0, Normal = 1, PreserveWhitespace = 2, PreserveWhitespaceNoWrap = 3 }

    public enum TextOverflowModes { Overflow = 0, Ellipsis = 1, Masking = 2, Truncate = 3, ScrollRect = 4, Page = 5, Linked = 6 }

    public class TMP_FontAsset : ScriptableObject
    {
        // The font file the asset was made from.
        public Font sourceFontFile { get; set; }
    }

    // The extra meshes TMP adds under a text for fallback glyphs; nothing is added here.
    public class TMP_SubMeshUI : MaskableGraphic { }

    public abstract class TMP_Text : MaskableGraphic
    {
        private string _text = "";

        public string text { get { return _text; } set { _text = value ?? ""; } }
        public TMP_FontAsset font { get; set; }
        public float fontSize { get; set; } = 36f;
        public FontStyles fontStyle { get; set; } = FontStyles.Normal;
        public bool enableAutoSizing { get; set; }
        public float fontSizeMin { get; set; } = 18f;
        public float fontSizeMax { get; set; } = 72f;
        public TextAlignmentOptions alignment { get; set; } = TextAlignmentOptions.TopLeft;
        public TextWrappingModes textWrappingMode { get; set; } = TextWrappingModes.Normal;
        public TextOverflowModes overflowMode { get; set; } = TextOverflowModes.Overflow;
        // Left, top, right, bottom.
        public Vector4 margin { get; set; }

        // Nothing is shaped, so sizes are estimated from a typical glyph: advance 0.55 and line
        // height 1.2 of the font size. Width is the longest line unwrapped, plus the side margins.
        private const float Advance = 0.55f, LineHeight = 1.2f;

        public float preferredWidth
        {
            get
            {
                int longest = 0;
                foreach (var line in _text.Split('\n')) longest = Math.Max(longest, line.Length);
                return longest * fontSize * Advance + margin.x + margin.z;
            }
        }

        // Lines as they would wrap in the rect's width (when wrapping), times the line height, plus the top and bottom margins.
        public float preferredHeight
        {
            get
            {
                var rt = rectTransform;
                float room = (rt != null ? rt.rect.width : 0f) - margin.x - margin.z;
                bool wraps = textWrappingMode == TextWrappingModes.Normal || textWrappingMode == TextWrappingModes.PreserveWhitespace;
                int perLine = wraps && room > 0f ? Math.Max(1, (int)(room / (fontSize * Advance))) : int.MaxValue;
                int lines = 0;
                foreach (var line in _text.Split('\n'))
                    lines += line.Length == 0 ? 1 : (line.Length + perLine - 1) / perLine;
                return lines * fontSize * LineHeight + margin.y + margin.w;
            }
        }
    }

    public class TextMeshProUGUI : TMP_Text { }

    public class TMP_InputField : Selectable
    {
        public enum LineType { SingleLine = 0, MultiLineSubmit = 1, MultiLineNewline = 2 }
        public class OnChangeEvent : UnityEvent<string> { }
        public class SubmitEvent : UnityEvent<string> { }

        private string _text = "";

        public TMP_Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public LineType lineType { get; set; } = LineType.SingleLine;

        public OnChangeEvent onValueChanged
        {
            get { return Owned.Get<OnChangeEvent>(this, "onValueChanged"); }
            set { Owned.Set(this, "onValueChanged", value); }
        }
        public SubmitEvent onEndEdit
        {
            get { return Owned.Get<SubmitEvent>(this, "onEndEdit"); }
            set { Owned.Set(this, "onEndEdit", value); }
        }
        public SubmitEvent onSubmit
        {
            get { return Owned.Get<SubmitEvent>(this, "onSubmit"); }
            set { Owned.Set(this, "onSubmit", value); }
        }

        // Setting it cuts it to the character limit (and to one line on a single-line field), shows it
        // in the text component, shows the placeholder only while empty, and tells onValueChanged
        // when it changed - as Unity's field does.
        public string text
        {
            get { return _text; }
            set
            {
                var v = value ?? "";
                if (lineType == LineType.SingleLine) v = v.Replace("\r", "").Replace("\n", "");
                if (characterLimit > 0 && v.Length > characterLimit) v = v.Substring(0, characterLimit);
                bool changed = v != _text;
                _text = v;
                if (textComponent != null) textComponent.text = v;
                if (placeholder != null) placeholder.enabled = v.Length == 0;
                if (changed) onValueChanged.Invoke(v);
            }
        }
    }
}

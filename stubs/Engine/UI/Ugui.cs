// Stand-in for Unity's uGUI components (UnityEngine.UI, Canvas, CanvasGroup), for running Fish Warden without Unity: they hold their values; nothing draws and nothing lays out.
using System;
using System.Collections.Generic;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace UnityEngine
{
    public enum RenderMode { ScreenSpaceOverlay = 0, ScreenSpaceCamera = 1, WorldSpace = 2 }

    [RequireComponent(typeof(RectTransform))]
    public sealed class Canvas : Behaviour
    {
        public RenderMode renderMode { get; set; } = RenderMode.ScreenSpaceOverlay;
        public int sortingOrder { get; set; }

        private float _scaleFactor = 1f;

        // What the canvas's enabled CanvasScaler works out for the current screen, else the value set.
        public float scaleFactor
        {
            get
            {
                var scaler = GetComponent<CanvasScaler>();
                return scaler != null && scaler.enabled ? scaler.Scale() : _scaleFactor;
            }
            set { _scaleFactor = value; }
        }

        // Unity flushes pending rebuilds here. With no layout engine the one thing to bring up to date
        // is what a screen-space root canvas drives: its own rect covering the screen.
        public static void ForceUpdateCanvases()
        {
            foreach (var c in FindObjectsByType<Canvas>(FindObjectsInactive.Exclude)) if (c != null) c.FitScreen();
        }

        // A root canvas that is not in world space spans the screen as Unity sets it: centred on it,
        // scaled by scaleFactor, sized to the screen in canvas units - so world corners are pixels.
        internal void FitScreen()
        {
            if (renderMode == RenderMode.WorldSpace || !(transform is RectTransform rt) || rt.parent != null) return;
            float s = scaleFactor > 0f ? scaleFactor : 1f;
            rt.anchorMin = rt.anchorMax = rt.pivot = new Vector2(0.5f, 0.5f);
            rt.sizeDelta = new Vector2(Screen.width / s, Screen.height / s);
            rt.localScale = new Vector3(s, s, 1f);
            rt.localPosition = new Vector3(Screen.width * 0.5f, Screen.height * 0.5f, 0f);
        }
    }

    public sealed class CanvasGroup : Behaviour
    {
        public float alpha { get; set; } = 1f;
        public bool interactable { get; set; } = true;
        public bool blocksRaycasts { get; set; } = true;
        public bool ignoreParentGroups { get; set; }

        // Whether the groups over t (t's own included) let it be used / hit, as Unity combines them:
        // any enabled group up the chain that says no, until a group that ignores its parents.
        internal static bool Allows(Transform t, bool raycast)
        {
            for (; t != null; t = t.parent)
            {
                foreach (var g in t.GetComponents<CanvasGroup>())
                {
                    if (g == null || !g.enabled) continue;
                    if (!(raycast ? g.blocksRaycasts : g.interactable)) return false;
                    if (g.ignoreParentGroups) return true;
                }
            }
            return true;
        }
    }
}

namespace UnityEngine.UI
{
    public class Graphic : UIBehaviour
    {
        private static Material _defaultMaterial;

        // Unity's default UI material: what a Graphic draws with when none is set.
        public static Material defaultGraphicMaterial
        {
            get
            {
                if (_defaultMaterial == null) _defaultMaterial = new Material(Shader.Find("UI/Default")) { name = "Default UI Material" };
                return _defaultMaterial;
            }
        }

        private Material _material;

        public Color color { get; set; } = Color.white;
        public bool raycastTarget { get; set; } = true;

        // Reads the default material while none is set; setting null goes back to it.
        public virtual Material material
        {
            get { return _material != null ? _material : defaultGraphicMaterial; }
            set { _material = value; }
        }

        public RectTransform rectTransform => transform as RectTransform ?? GetComponent<RectTransform>();

        // The rect as screen pixels: corners 0 (bottom-left) and 2 (top-right), as on an overlay canvas.
        internal static Rect ScreenRect(RectTransform rt)
        {
            var c = new Vector3[4];
            rt.GetWorldCorners(c);
            return new Rect(c[0].x, c[0].y, c[2].x - c[0].x, c[2].y - c[0].y);
        }
    }

    public class MaskableGraphic : Graphic { }

    public class Image : MaskableGraphic
    {
        public enum Type { Simple = 0, Sliced = 1, Tiled = 2, Filled = 3 }

        public Sprite sprite { get; set; }
        public Type type { get; set; } = Type.Simple;
        public float pixelsPerUnitMultiplier { get; set; } = 1f;
    }

    public class Mask : UIBehaviour { }
    public class RectMask2D : UIBehaviour { }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None = 0, ColorTint = 1, SpriteSwap = 2, Animation = 3 }

        public bool interactable { get; set; } = true;
        public Transition transition { get; set; } = Transition.ColorTint;
        public Graphic targetGraphic { get; set; }

        // Its own flag and every CanvasGroup over it.
        public virtual bool IsInteractable() { return interactable && CanvasGroup.Allows(transform, false); }
    }

    public class Button : Selectable, IPointerClickHandler
    {
        public class ButtonClickedEvent : UnityEvent { }

        public ButtonClickedEvent onClick
        {
            get { return Owned.Get<ButtonClickedEvent>(this, "onClick"); }
            set { Owned.Set(this, "onClick", value); }
        }

        // A click reaches the listeners only while the button is active and can be used.
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!IsActive() || !IsInteractable()) return;
            onClick.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }
        public class SliderEvent : UnityEvent<float> { }

        private float _min, _max = 1f, _value;
        private bool _whole;

        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; } = Direction.LeftToRight;

        public SliderEvent onValueChanged
        {
            get { return Owned.Get<SliderEvent>(this, "onValueChanged"); }
            set { Owned.Set(this, "onValueChanged", value); }
        }

        // Changing the range or whole-number rule re-clamps the value, and says so if it moved (as Unity's does).
        public float minValue { get { return _min; } set { _min = value; Set(_value, true); } }
        public float maxValue { get { return _max; } set { _max = value; Set(_value, true); } }
        public bool wholeNumbers { get { return _whole; } set { _whole = value; Set(_value, true); } }

        public float value { get { return _value; } set { Set(value, true); } }

        public void SetValueWithoutNotify(float input) { Set(input, false); }

        private void Set(float input, bool notify)
        {
            float lo = Math.Min(_min, _max), hi = Math.Max(_min, _max);
            float v = Math.Max(lo, Math.Min(hi, input));
            if (_whole) v = (float)Math.Round(v);
            if (v == _value) return;
            _value = v;
            if (notify) onValueChanged.Invoke(v);
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight = 0, RightToLeft = 1, BottomToTop = 2, TopToBottom = 3 }

        public Direction direction { get; set; } = Direction.LeftToRight;
        public RectTransform handleRect { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted = 0, Elastic = 1, Clamped = 2 }
        public enum ScrollbarVisibility { Permanent = 0, AutoHide = 1, AutoHideAndExpandViewport = 2 }

        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1f;
        public Vector2 velocity { get; set; }
        public Scrollbar verticalScrollbar { get; set; }
        public ScrollbarVisibility verticalScrollbarVisibility { get; set; }

        // 0 with the content's bottom in view, 1 with its top in view, from the rects as placed
        // (Unity's formula). Content no taller than the view reads 1 when it sits above the view's bottom.
        public float verticalNormalizedPosition
        {
            get
            {
                if (content == null) return 0f;
                var view = Graphic.ScreenRect(viewport != null ? viewport : (RectTransform)transform);
                var c = Graphic.ScreenRect(content);
                if (c.height <= view.height) return view.yMin > c.yMin ? 1f : 0f;
                return (view.yMin - c.yMin) / (c.height - view.height);
            }
        }
    }

    public class LayoutElement : UIBehaviour
    {
        // -1 means unset, as in Unity.
        public bool ignoreLayout { get; set; }
        public float minWidth { get; set; } = -1f;
        public float minHeight { get; set; } = -1f;
        public float preferredWidth { get; set; } = -1f;
        public float preferredHeight { get; set; } = -1f;
        public float flexibleWidth { get; set; } = -1f;
        public float flexibleHeight { get; set; } = -1f;
    }

    public abstract class LayoutGroup : UIBehaviour
    {
        public RectOffset padding { get; set; } = new RectOffset();
        public TextAnchor childAlignment { get; set; } = TextAnchor.UpperLeft;
    }

    public abstract class HorizontalOrVerticalLayoutGroup : LayoutGroup
    {
        public float spacing { get; set; }
        public bool childForceExpandWidth { get; set; } = true;
        public bool childForceExpandHeight { get; set; } = true;
        public bool childControlWidth { get; set; } = true;
        public bool childControlHeight { get; set; } = true;
    }

    public class HorizontalLayoutGroup : HorizontalOrVerticalLayoutGroup { }
    public class VerticalLayoutGroup : HorizontalOrVerticalLayoutGroup { }

    public class ContentSizeFitter : UIBehaviour
    {
        public enum FitMode { Unconstrained = 0, MinSize = 1, PreferredSize = 2 }

        public FitMode horizontalFit { get; set; }
        public FitMode verticalFit { get; set; }
    }

    public class CanvasScaler : UIBehaviour
    {
        public enum ScaleMode { ConstantPixelSize = 0, ScaleWithScreenSize = 1, ConstantPhysicalSize = 2 }
        public enum ScreenMatchMode { MatchWidthOrHeight = 0, Expand = 1, Shrink = 2 }

        public ScaleMode uiScaleMode { get; set; } = ScaleMode.ConstantPixelSize;
        public Vector2 referenceResolution { get; set; } = new Vector2(800f, 600f);
        public ScreenMatchMode screenMatchMode { get; set; } = ScreenMatchMode.MatchWidthOrHeight;
        public float matchWidthOrHeight { get; set; }
        public float referencePixelsPerUnit { get; set; } = 100f;

        // The canvas scale for the current screen, worked out as Unity's scaler does (constant pixel size is 1).
        internal float Scale()
        {
            if (uiScaleMode != ScaleMode.ScaleWithScreenSize || referenceResolution.x <= 0f || referenceResolution.y <= 0f) return 1f;
            double w = Screen.width / (double)referenceResolution.x, h = Screen.height / (double)referenceResolution.y;
            switch (screenMatchMode)
            {
                case ScreenMatchMode.Expand: return (float)Math.Min(w, h);
                case ScreenMatchMode.Shrink: return (float)Math.Max(w, h);
                default:
                    double m = Math.Max(0.0, Math.Min(1.0, matchWidthOrHeight));
                    return (float)Math.Pow(2.0, Math.Log(w, 2.0) * (1.0 - m) + Math.Log(h, 2.0) * m);
            }
        }
    }

    // Hits every raycast-target Graphic of its canvas under the pointer, like Unity's: the graphic is
    // active, the point is inside its rect and inside every Mask / RectMask2D over it, and no
    // CanvasGroup over it stops raycasts. Depth is draw order (later siblings draw on top).
    public class GraphicRaycaster : BaseRaycaster
    {
        public override void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList)
        {
            var canvas = GetComponent<Canvas>();
            if (canvas == null || !canvas.isActiveAndEnabled) return;
            canvas.FitScreen();
            int depth = 0;
            Visit(transform, canvas, eventData.position, ref depth, resultAppendList);
        }

        private void Visit(Transform t, Canvas canvas, Vector2 p, ref int depth, List<RaycastResult> hits)
        {
            if (!t.gameObject.activeInHierarchy) return;
            // A nested canvas answers for its own graphics.
            if (t != transform && t.GetComponent<Canvas>() != null) return;
            foreach (var g in t.GetComponents<Graphic>())
            {
                if (g == null || !g.isActiveAndEnabled) continue;
                int d = depth++;
                if (!g.raycastTarget || g.rectTransform == null) continue;
                if (!Graphic.ScreenRect(g.rectTransform).Contains(p)) continue;
                if (Clipped(t, p) || !CanvasGroup.Allows(t, true)) continue;
                hits.Add(new RaycastResult { gameObject = g.gameObject, module = this, depth = d,
                    sortingOrder = canvas.sortingOrder, screenPosition = p });
            }
            for (int i = 0; i < t.childCount; i++) Visit(t.GetChild(i), canvas, p, ref depth, hits);
        }

        private static bool Clipped(Transform t, Vector2 p)
        {
            for (; t != null; t = t.parent)
            {
                var m = t.GetComponent<Mask>();
                var r = t.GetComponent<RectMask2D>();
                if ((m == null || !m.isActiveAndEnabled) && (r == null || !r.isActiveAndEnabled)) continue;
                if (t is RectTransform rt && !Graphic.ScreenRect(rt).Contains(p)) return true;
            }
            return false;
        }
    }
}

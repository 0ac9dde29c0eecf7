// Stand-in for Unity's player loop (MonoBehaviour messages, coroutines, Time, Input, Cursor, Screen, Debug), driven by Fish Warden's host program.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace UnityEngine
{
    // The host program's handle on the engine: it runs frames, presses keys and clicks what is drawn.
    public static class EngineLoop
    {
        internal static readonly List<Coroutine> Coroutines = new List<Coroutine>();

        // uGUI half of Click/Screen, registered by the UI stand-in.
        public static Func<string, bool> UiClick;
        public static Func<IEnumerable<string>> UiTexts;
        public static Func<string, float, bool> UiSlide;
        public static Func<string, int, bool> UiClickNth;

        public static IReadOnlyList<string> Drawn => Imgui.LastFrame;
        public static bool LastClickHit { get; private set; }

        public static List<string> Screen()
        {
            var all = new List<string>(Imgui.LastFrame);
            if (UiTexts != null) all.AddRange(UiTexts());
            return all;
        }

        public static void Press(params KeyCode[] keys) { foreach (var k in keys) { Input.PendingDown.Add(k); Input.PendingTap.Add(k); } }
        public static void Hold(KeyCode key) { if (Input.Held.Add(key)) Input.PendingDown.Add(key); }
        public static void Release(KeyCode key) { if (Input.Held.Remove(key)) Input.PendingUp.Add(key); }

        // Clicks the IMGUI control with this text in the coming frame, and every active uGUI button with it now.
        // nth > 0: only the nth uGUI button with it, in screen order.
        public static bool Click(string label, int nth = 0)
        {
            Imgui.PendingClick = Imgui.Squash(label);
            bool ui = nth > 0 ? UiClickNth != null && UiClickNth(label, nth) : UiClick != null && UiClick(label);
            LastClickHit = ui;
            return ui;
        }

        // Moves, in the coming frame, the first IMGUI slider drawn after a text reading label to value,
        // and now every uGUI slider captioned label.
        public static void Slide(string label, float value)
        {
            Imgui.PendingSlider = Imgui.Squash(label);
            Imgui.PendingValue = value;
            LastClickHit = UiSlide != null && UiSlide(label, value);
        }

        public static void Frame(float dt = 1f / 30f)
        {
            Time.Advance(dt);
            FishNet.Connection.NetworkConnection.Dropped();
            FishNet.Transporting.LocalTransport.Iterate();
            Input.BeginFrame();
            var live = Object.Live.OfType<MonoBehaviour>().Where(b => b.isActiveAndEnabled).ToList();
            foreach (var b in live) if (b.isActiveAndEnabled && !b._started) { b._started = true; if (b.Call("Start") is IEnumerator e) b.StartCoroutine(e); }
            // Unity calls FixedUpdate zero or more times a frame, before Update, paced by
            // Time.fixedDeltaTime. Here each active behaviour gets it exactly once a frame, after
            // Update, whatever dt is.
            foreach (var m in new[] { "Update", "FixedUpdate", "LateUpdate" })
                foreach (var b in live) if (b.isActiveAndEnabled) b.Call(m);
            Imgui.BeginFrame();
            foreach (var b in live) if (b.isActiveAndEnabled) b.Call("OnGUI");
            if (Imgui.EndFrame()) LastClickHit = true;
            // Unity resumes most waiting coroutines after Update and before LateUpdate. Here they
            // resume only after every behaviour has had Update, LateUpdate and OnGUI.
            foreach (var c in Coroutines.ToList())
            {
                if (c.Done) continue;
                if (c.Owner == null || !c.Owner.gameObject.activeInHierarchy) { c.Done = true; continue; }
                if (c.Ready) c.Step();
            }
            Coroutines.RemoveAll(c => c.Done);
            FishNet.Transporting.LocalTransport.Iterate();
            Input.EndFrame();
        }

        // Runs frames until that much game time has passed.
        public static void Run(float seconds, float dt = 1f / 30f)
        {
            float end = Time.time + seconds;
            while (Time.time < end - 1e-4f) Frame(dt);
        }

        static readonly Dictionary<(Type, string), MethodInfo> Methods = new Dictionary<(Type, string), MethodInfo>();
        internal static MethodInfo Find(Type type, string name)
        {
            if (Methods.TryGetValue((type, name), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && m == null; t = t.BaseType)
                m = t.GetMethod(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, Type.EmptyTypes, null);
            return Methods[(type, name)] = m;
        }

        internal static void Report(Exception e, Object context)
        {
            if (e is TargetInvocationException t && t.InnerException != null) e = t.InnerException;
            Console.Error.WriteLine(e + (context != null ? "\n  (in " + context.name + ")" : ""));
        }
    }

    public class MonoBehaviour : Behaviour
    {
        internal bool _awoken, _onEnabled, _started;

        // Sends a Unity message (Awake, Update, OnGUI...) if this behaviour declares it; errors are printed and swallowed, as Unity does.
        internal object Call(string message)
        {
            var m = EngineLoop.Find(GetType(), message);
            if (m == null) return null;
            try { return m.Invoke(this, null); }
            catch (Exception e) { EngineLoop.Report(e, this); return null; }
        }

        public Coroutine StartCoroutine(IEnumerator routine)
        {
            if (routine == null) throw new NullReferenceException("routine is null");
            if (gameObject == null || !gameObject.activeInHierarchy)
            {
                Debug.LogError("Coroutine couldn't be started because the game object '" + name + "' is inactive!");
                return null;
            }
            var c = new Coroutine(this, routine);
            EngineLoop.Coroutines.Add(c);
            c.Step(); // Unity runs a coroutine up to its first yield at once
            return c;
        }
        public void StopCoroutine(Coroutine routine) { if (routine != null) routine.Done = true; }
    }

    public class YieldInstruction { }
    public sealed class WaitForEndOfFrame : YieldInstruction { }
    public sealed class WaitForSeconds : YieldInstruction { internal readonly float Seconds; public WaitForSeconds(float seconds) { Seconds = seconds; } }
    public class WaitForSecondsRealtime : YieldInstruction { public float waitTime { get; set; } public WaitForSecondsRealtime(float time) { waitTime = time; } }

    public sealed class Coroutine : YieldInstruction
    {
        internal readonly MonoBehaviour Owner;
        readonly Stack<IEnumerator> _stack = new Stack<IEnumerator>();
        internal bool Done;
        Coroutine _waitFor; float _until = -1, _untilReal = -1; int _nextFrame; bool _endOfFrame;

        internal Coroutine(MonoBehaviour owner, IEnumerator root) { Owner = owner; _stack.Push(root); }

        internal bool Ready =>
            _waitFor != null ? _waitFor.Done
            : _until >= 0 ? Time.time >= _until
            : _untilReal >= 0 ? Time.realtimeSinceStartup >= _untilReal
            : _endOfFrame || Time.frameCount >= _nextFrame;

        // Runs until the next yield: a nested IEnumerator runs inside this one, to completion, first.
        internal void Step()
        {
            _waitFor = null; _until = _untilReal = -1; _endOfFrame = false;
            while (!Done)
            {
                if (_stack.Count == 0) { Done = true; return; }
                var top = _stack.Peek();
                bool moved;
                try { moved = top.MoveNext(); }
                catch (Exception e) { EngineLoop.Report(e, Owner); Done = true; return; }
                if (!moved) { _stack.Pop(); continue; }
                switch (top.Current)
                {
                    case IEnumerator inner: _stack.Push(inner); continue;
                    case Coroutine c: _waitFor = c; return;
                    case WaitForSeconds w: _until = Time.time + w.Seconds; return;
                    case WaitForSecondsRealtime w: _untilReal = Time.realtimeSinceStartup + w.waitTime; return;
                    case WaitForEndOfFrame _: _endOfFrame = true; return;
                    default: _nextFrame = Time.frameCount + 1; return;
                }
            }
        }
    }

    public static class Time
    {
        public static float time { get; private set; }
        public static float realtimeSinceStartup { get; private set; }
        public static float unscaledTime => realtimeSinceStartup;
        public static float deltaTime { get; private set; }
        public static float unscaledDeltaTime { get; private set; }
        public static float fixedDeltaTime { get; set; } = 0.02f;
        public static int frameCount { get; private set; }
        public static float timeScale { get; set; } = 1f;
        /// <summary>
        /// Unity's realtimeSinceStartup follows the wall clock. Here it grows only by each frame's
        /// dt, so WaitForSecondsRealtime counts simulated frames rather than real time.
        /// </summary>
        internal static void Advance(float dt)
        {
            unscaledDeltaTime = dt; deltaTime = dt * timeScale;
            realtimeSinceStartup += dt; time += deltaTime; frameCount++;
        }
    }

    public enum KeyCode
    {
        None = 0, Backspace = 8, Tab = 9, Return = 13, Escape = 27, Space = 32, Comma = 44, Minus = 45, Period = 46, Slash = 47,
        Alpha0 = 48, Alpha1, Alpha2, Alpha3, Alpha4, Alpha5, Alpha6, Alpha7, Alpha8, Alpha9,
        A = 97, B, C, D, E, F, G, H, I, J, K, L, M, N, O, P, Q, R, S, T, U, V, W, X, Y, Z, Delete = 127,
        UpArrow = 273, DownArrow, RightArrow, LeftArrow, Insert, Home, End, PageUp, PageDown,
        F1 = 282, F2, F3, F4, F5, F6, F7, F8, F9, F10, F11, F12,
        RightShift = 303, LeftShift, RightControl, LeftControl, RightAlt, LeftAlt, Mouse0 = 323, Mouse1, Mouse2
    }

    public static class Input
    {
        internal static readonly HashSet<KeyCode> Held = new HashSet<KeyCode>(), PendingDown = new HashSet<KeyCode>(), PendingUp = new HashSet<KeyCode>(), PendingTap = new HashSet<KeyCode>();
        static HashSet<KeyCode> _down = new HashSet<KeyCode>(), _up = new HashSet<KeyCode>(), _tap = new HashSet<KeyCode>(), _lastTap = new HashSet<KeyCode>();

        public static bool GetKey(KeyCode key) => Held.Contains(key) || _tap.Contains(key);
        public static bool GetKeyDown(KeyCode key) => _down.Contains(key);
        public static bool GetKeyUp(KeyCode key) => _up.Contains(key);
        public static Vector3 mousePosition { get; set; }

        // A pressed key is down and held for one frame, and up the frame after; a held key stays until released.
        internal static void BeginFrame()
        {
            _down = new HashSet<KeyCode>(PendingDown);
            _up = new HashSet<KeyCode>(PendingUp.Concat(_lastTap.Where(k => !Held.Contains(k) && !PendingTap.Contains(k))));
            _tap = new HashSet<KeyCode>(PendingTap);
            PendingDown.Clear(); PendingUp.Clear(); PendingTap.Clear();
        }
        internal static void EndFrame() { _lastTap = _tap; _tap = new HashSet<KeyCode>(); _down.Clear(); _up.Clear(); }
    }

    public enum CursorLockMode { None, Locked, Confined }
    public static class Cursor
    {
        /// <summary>
        /// Unity starts with the cursor unlocked and visible; here it starts locked and hidden.
        /// </summary>
        public static CursorLockMode lockState { get; set; } = CursorLockMode.Locked;
        public static bool visible { get; set; }
    }

    public static class Screen
    {
        /// <summary>
        /// Unity reports the window's actual size; here it is fixed at 1920 by 1080 and never
        /// changes.
        /// </summary>
        public static int width { get; private set; } = 1920;
        public static int height { get; private set; } = 1080;
    }

    public static class Debug
    {
        public static void Log(object message) => Console.WriteLine(message);
        public static void LogWarning(object message) => Console.WriteLine("Warning: " + message);
        public static void LogError(object message) => Console.Error.WriteLine("Error: " + message);
    }
}

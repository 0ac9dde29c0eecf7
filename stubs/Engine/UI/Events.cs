// Stand-in for Unity's UnityEngine.Events (UnityEvent, UnityAction) and UnityEngine.EventSystems, for running Fish Warden without Unity.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    // Run-time listeners, called in the order they were added. A listener's exception reaches the caller.
    public abstract class UnityEventBase
    {
        internal readonly List<Delegate> Calls = new List<Delegate>();

        public void RemoveAllListeners() { Calls.Clear(); }

        // A snapshot, so a listener that adds or removes listeners does not disturb this call.
        internal Delegate[] Snapshot() { return Calls.ToArray(); }
    }

    public class UnityEvent : UnityEventBase
    {
        public void AddListener(UnityAction call) { if (call != null) Calls.Add(call); }
        public void RemoveListener(UnityAction call) { Calls.Remove(call); }
        public void Invoke() { foreach (var d in Snapshot()) ((UnityAction)d)(); }
    }

    public class UnityEvent<T0> : UnityEventBase
    {
        public void AddListener(UnityAction<T0> call) { if (call != null) Calls.Add(call); }
        public void RemoveListener(UnityAction<T0> call) { Calls.Remove(call); }
        public void Invoke(T0 arg0) { foreach (var d in Snapshot()) ((UnityAction<T0>)d)(arg0); }
    }

    // Unity's Instantiate copies serialized listeners only, never run-time ones: a clone starts with
    // its own empty events. Keeping them off the component's fields (keyed by the component itself)
    // means a field-by-field copy of a component cannot make two components share one event.
    internal static class Owned
    {
        private static readonly ConditionalWeakTable<object, Dictionary<string, object>> _all
            = new ConditionalWeakTable<object, Dictionary<string, object>>();

        public static T Get<T>(object owner, string slot) where T : class, new()
        {
            var d = _all.GetOrCreateValue(owner);
            if (!d.TryGetValue(slot, out var v) || v == null) d[slot] = v = new T();
            return (T)v;
        }

        public static void Set(object owner, string slot, object value) { _all.GetOrCreateValue(owner)[slot] = value; }
    }
}

namespace UnityEngine.EventSystems
{
    using UnityEngine.Events;
    using UnityEngine.UI;

    public interface IEventSystemHandler { }
    public interface IPointerEnterHandler : IEventSystemHandler { void OnPointerEnter(PointerEventData eventData); }
    public interface IPointerClickHandler : IEventSystemHandler { void OnPointerClick(PointerEventData eventData); }
    public interface IScrollHandler : IEventSystemHandler { void OnScroll(PointerEventData eventData); }

    public abstract class UIBehaviour : MonoBehaviour
    {
        public virtual bool IsActive() { return isActiveAndEnabled; }
    }

    public class BaseEventData
    {
        public BaseEventData(EventSystem eventSystem) { EventSystem = eventSystem; }
        // The event system that raised it.
        internal EventSystem EventSystem { get; }
    }

    public class PointerEventData : BaseEventData
    {
        public PointerEventData(EventSystem eventSystem) : base(eventSystem) { }
        public Vector2 position { get; set; }
        public Vector2 scrollDelta { get; set; }
    }

    public struct RaycastResult
    {
        public GameObject gameObject;
        public BaseRaycaster module;
        public int index;
        public int depth;
        public int sortingOrder;
        public Vector2 screenPosition;
    }

    public abstract class BaseRaycaster : UIBehaviour
    {
        public abstract void Raycast(PointerEventData eventData, List<RaycastResult> resultAppendList);
    }

    public class EventSystem : UIBehaviour
    {
        private static EventSystem _current;

        // The scene's live, active event system (the one last set, else the first found).
        public static EventSystem current
        {
            get
            {
                if (_current == null || !_current.isActiveAndEnabled)
                    _current = Object.FindAnyObjectByType<EventSystem>();
                return _current != null && _current.isActiveAndEnabled ? _current : null;
            }
            set { _current = value; }
        }

        // Every active raycaster's hits, front to back: higher canvas sorting order first, then
        // what draws later (deeper in draw order) first.
        public void RaycastAll(PointerEventData eventData, List<RaycastResult> raycastResults)
        {
            raycastResults.Clear();
            foreach (var r in Object.FindObjectsByType<BaseRaycaster>(FindObjectsInactive.Exclude))
                if (r != null && r.isActiveAndEnabled) r.Raycast(eventData, raycastResults);
            for (int i = 0; i < raycastResults.Count; i++) { var x = raycastResults[i]; x.index = i; raycastResults[i] = x; }
            raycastResults.Sort((a, b) =>
                a.sortingOrder != b.sortingOrder ? b.sortingOrder.CompareTo(a.sortingOrder)
                : a.depth != b.depth ? b.depth.CompareTo(a.depth)
                : a.index.CompareTo(b.index));
        }
    }

    public enum EventTriggerType { PointerEnter = 0, PointerExit = 1, PointerClick = 4, Scroll = 7 }

    public class EventTrigger : MonoBehaviour, IPointerEnterHandler, IPointerClickHandler, IScrollHandler
    {
        public class TriggerEvent : UnityEvent<BaseEventData> { }

        public class Entry
        {
            public EventTriggerType eventID = EventTriggerType.PointerEnter;
            public TriggerEvent callback = new TriggerEvent();
        }

        public List<Entry> triggers
        {
            get { return Owned.Get<List<Entry>>(this, "triggers"); }
            set { Owned.Set(this, "triggers", value); }
        }

        private void Execute(EventTriggerType id, BaseEventData eventData)
        {
            foreach (var e in triggers.ToArray())
                if (e != null && e.eventID == id && e.callback != null) e.callback.Invoke(eventData);
        }

        public virtual void OnPointerEnter(PointerEventData eventData) { Execute(EventTriggerType.PointerEnter, eventData); }
        public virtual void OnPointerClick(PointerEventData eventData) { Execute(EventTriggerType.PointerClick, eventData); }
        public virtual void OnScroll(PointerEventData eventData) { Execute(EventTriggerType.Scroll, eventData); }
    }
}

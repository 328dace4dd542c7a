// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>
    /// An event sent to an element with <see cref="CallbackEventHandler.SendEvent"/>: callbacks registered with
    /// TrickleDown.TrickleDown on the ancestors run first (root downwards), then the target's own callbacks,
    /// then, for events that bubble, the ancestors' other callbacks (upwards); StopPropagation ends the walk.
    /// </summary>
    public abstract class EventBase
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public bool isPropagationStopped { get; private set; }
        /// <summary>Whether the event goes on to the target's ancestors after the target.</summary>
        public virtual bool bubbles => true;
        public void StopPropagation() { isPropagationStopped = true; }
        internal void ResetPropagation() { isPropagationStopped = false; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        struct Entry
        {
            public Type type; public Delegate callback; public Action<EventBase> invoke; public bool trickleDown;
        }

        readonly List<Entry> callbacks = new List<Entry>();

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) return;
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (var e in callbacks)
                if (e.type == typeof(TEventType) && e.trickleDown == trickle && Equals(e.callback, callback)) return;
            callbacks.Add(new Entry { type = typeof(TEventType), callback = callback, invoke = evt => callback((TEventType)evt), trickleDown = trickle });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            callbacks.RemoveAll(e => e.type == typeof(TEventType) && e.trickleDown == trickle && Equals(e.callback, callback));
        }

        internal bool HasCallbacks(Type type)
        {
            foreach (var e in callbacks) if (e.type == type) return true;
            return false;
        }

        /// <summary>Runs this handler's callbacks for the event: the trickle-down ones, the others, or both (at the target).</summary>
        internal void Invoke(EventBase evt, bool trickleDown, bool bubbleUp)
        {
            var type = evt.GetType();
            evt.currentTarget = this;
            foreach (var e in callbacks.ToArray())
            {
                if (e.type != type || (e.trickleDown ? !trickleDown : !bubbleUp)) continue;
                // As in Unity, an exception in one callback is logged and the others still run.
                try { e.invoke(evt); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }

        internal virtual CallbackEventHandler ParentHandler => null;

        /// <summary>Sends the event to this element (the target) with trickle-down and bubble-up through its ancestors.</summary>
        public void SendEvent(EventBase e)
        {
            if (e == null) return;
            e.target = this;
            e.ResetPropagation();
            var path = new List<CallbackEventHandler>();
            for (var p = ParentHandler; p != null; p = p.ParentHandler) path.Add(p);
            for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, true, false);
            if (!e.isPropagationStopped) Invoke(e, true, true);
            if (e.bubbles)
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, false, true);
            ExecuteDefaultAction(e);
        }

        protected virtual void ExecuteDefaultAction(EventBase evt) { }
    }

    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        /// <summary>0 left, 1 right, 2 middle; -1 when no button changed.</summary>
        public int button { get; set; }
        /// <summary>Pointer position in panel coordinates.</summary>
        public Vector3 position { get; set; }
        public Vector3 localPosition { get; set; }

        public static T GetPooled(Vector2 position, int button = 0)
        {
            var e = new T();
            e.position = new Vector3(position.x, position.y, 0f);
            e.localPosition = e.position;
            e.button = button;
            return e;
        }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    /// <summary>Sent to each element the pointer enters; does not bubble.</summary>
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { public override bool bubbles => false; }
    /// <summary>Sent to each element the pointer leaves; does not bubble.</summary>
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { public override bool bubbles => false; }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; set; }
        public Rect newRect { get; set; }
        public override bool bubbles => false;
        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect) => new GeometryChangedEvent { oldRect = oldRect, newRect = newRect };
    }

    public sealed class FocusEvent : EventBase<FocusEvent> { public override bool bubbles => false; }
    public sealed class BlurEvent : EventBase<BlurEvent> { public override bool bubbles => false; }
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent> { public override bool bubbles => false; }
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent> { public override bool bubbles => false; }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; set; }
        public T newValue { get; set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler) { handler.RegisterCallback(callback); return true; }
            return false;
        }

        public static bool UnregisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is CallbackEventHandler handler) { handler.UnregisterCallback(callback); return true; }
            return false;
        }
    }

    /// <summary>Something that can take keyboard focus (nothing here ever takes it).</summary>
    public abstract class Focusable : CallbackEventHandler
    {
        public bool focusable { get; set; } = false;
    }
}

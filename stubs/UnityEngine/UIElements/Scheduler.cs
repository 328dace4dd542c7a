// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        void Pause();
        void Resume();
    }

    sealed class ElementScheduler : IVisualElementScheduler
    {
        readonly VisualElement owner;
        public ElementScheduler(VisualElement owner) { this.owner = owner; }
        public IVisualElementScheduledItem Execute(Action timerUpdateEvent)
        {
            var item = new ScheduledItem(owner, timerUpdateEvent);
            UIScheduler.Add(item);
            return item;
        }
    }

    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        readonly Action action;
        internal long interval, delay;
        internal long? due;
        internal bool paused, finished;
        public ScheduledItem(VisualElement element, Action action) { this.element = element; this.action = action; }
        public VisualElement element { get; }
        public bool isActive => !paused && !finished;
        public IVisualElementScheduledItem Every(long intervalMs) { interval = Math.Max(0, intervalMs); return this; }
        public IVisualElementScheduledItem StartingIn(long delayMs) { delay = Math.Max(0, delayMs); due = null; return this; }
        public void Pause() { paused = true; }
        public void Resume()
        {
            paused = false;
            if (finished) { finished = false; due = null; UIScheduler.Add(this); }
        }
        internal void Run()
        {
            try { action?.Invoke(); }
            catch (Exception ex) { UIScheduler.Report(ex); }
        }
    }

    /// <summary>
    /// Stand-in addition: the UI's frame tick. <see cref="Tick"/> is hooked into EngineLoop.UiTick as soon as a
    /// panel exists, so the engine calls it at the end of every frame with unscaled milliseconds. Each tick:
    /// (1) runs due scheduled items of elements on an active panel (an item runs once on the first tick after
    /// Execute, or StartingIn ms later; with Every(ms) it repeats every ms; paused items wait); (2) sends
    /// GeometryChangedEvent to elements whose <see cref="VisualElement.layout"/> changed to a non-empty rect; (3) calls
    /// generateVisualContent of shown elements that asked for a repaint, with a painter that draws nothing.
    /// Ticking twice in a frame is harmless: items are due by time, and geometry and repaints only follow changes.
    /// </summary>
    public static class UIScheduler
    {
        static readonly List<ScheduledItem> items = new List<ScheduledItem>();
        static bool hooked;
        static long lastTick = long.MinValue;

        /// <summary>The time of the latest tick, in milliseconds.</summary>
        public static long now => lastTick == long.MinValue ? 0 : lastTick;

        internal static void Hook()
        {
            if (hooked) return;
            hooked = true;
            EngineLoop.UiTick += Tick;
        }

        /// <summary>For tests after EngineLoop.Reset: stops ticking every panel and forgets every scheduled item.</summary>
        public static void Reset()
        {
            foreach (var panel in Panel.activePanels) panel.active = false;
            items.Clear();
            lastTick = long.MinValue;
        }

        internal static void Add(ScheduledItem item) { if (!items.Contains(item)) items.Add(item); }

        internal static void Report(Exception ex)
        {
            EngineLoop.Exceptions.Add(ex);
            Debug.LogException(ex);
        }

        public static void Tick(long nowMs)
        {
            // Time going back (EngineLoop.Reset) restarts every waiting item's wait from now.
            if (nowMs < lastTick) foreach (var item in items) item.due = null;
            lastTick = nowMs;
            foreach (var item in items.ToArray())
            {
                if (item.finished || item.paused || !(item.element.panel is Panel p) || !p.active) continue;
                item.due ??= nowMs + item.delay;
                if (nowMs < item.due) continue;
                if (item.interval > 0) item.due = nowMs + item.interval;
                else { item.finished = true; items.Remove(item); }
                item.Run();
            }
            foreach (var panel in Panel.activePanels) panel.Update();
        }
    }
}

// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        /// <summary>The deepest shown element with pickingMode Position whose worldBound holds the point, or null.</summary>
        VisualElement Pick(Vector2 point);
    }

    /// <summary>
    /// A panel: the root of one UI tree, as big as the screen (panel coordinates are screen pixels with a top-left
    /// origin). UIDocument makes one per document. Only active panels are ticked by <see cref="UIScheduler"/>.
    /// </summary>
    public sealed class Panel : IPanel
    {
        static readonly List<Panel> live = new List<Panel>();
        bool isActive;

        public Panel() : this(true) { }

        internal Panel(bool active)
        {
            UIScheduler.Hook();
            visualTree = new VisualElement { name = "panel-root", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
            this.active = active;
        }

        /// <summary>Every active panel, in the order they became active.</summary>
        public static IReadOnlyList<Panel> activePanels => live.ToArray();

        public VisualElement visualTree { get; }
        public PanelSettings settings { get; internal set; }
        /// <summary>The panel's size: the screen's.</summary>
        public Vector2 size => new Vector2(Screen.width, Screen.height);

        /// <summary>Whether the panel is ticked (scheduled items, geometry events, repaints).</summary>
        public bool active
        {
            get => isActive;
            set
            {
                isActive = value;
                if (value) { if (!live.Contains(this)) live.Add(this); }
                else live.Remove(this);
            }
        }

        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (e.style.display.isSet && e.style.display.value == DisplayStyle.None) return null;
            var children = e.HierarchyChildren;
            for (int i = children.Count - 1; i >= 0; i--)
            {
                var hit = Pick(children[i], point);
                if (hit != null) return hit;
            }
            if (e.pickingMode != PickingMode.Position) return null;
            var r = e.worldBound;
            return r.width > 0f && r.height > 0f && r.Contains(point) ? e : null;
        }

        /// <summary>Detaches everything and stops ticking the panel.</summary>
        public void Dispose()
        {
            active = false;
            visualTree.Clear();
        }

        internal void Update()
        {
            var all = new List<VisualElement>();
            VisualElement.Collect(visualTree, all);
            foreach (var e in all)
            {
                if (e.panel != this) continue;
                // An element the stand-in cannot size (no width or height from its inline style) is treated as not
                // laid out yet, so code keyed to its size keeps its defaults instead of seeing a 0-sized panel.
                var now = e.layout;
                if (now != e.lastLayout && now.width > 0f && now.height > 0f)
                {
                    var old = e.lastLayout;
                    e.lastLayout = now;
                    e.repaintNeeded = true;
                    e.SendEvent(GeometryChangedEvent.GetPooled(old, now));
                }
            }
            foreach (var e in all)
                if (e.panel == this && e.repaintNeeded && e.displayedInHierarchy) e.Repaint();
        }
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Panel coordinates are screen pixels, so a screen position (top-left origin) maps to itself.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) => screenPosition;
    }

    /// <summary>An asset saying how a panel is shown; nothing in it is read.</summary>
    public class PanelSettings : ScriptableObject { }

    /// <summary>A USS asset; kept by elements' styleSheets, never applied.</summary>
    public class StyleSheet : ScriptableObject
    {
        public string text;
    }
}

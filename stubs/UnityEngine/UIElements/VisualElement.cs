// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A node of the UI tree: children, name, classes, inline style and callbacks. There is no layout engine:
    /// <see cref="layout"/> comes from the inline style alone (pixel or percent width/height, left/top/right/bottom;
    /// an element without a width takes its parent's unless absolute; without a height it is 0 unless absolute with
    /// top and bottom set), which is enough for the code's guards and for Pick over explicitly sized elements.
    /// </summary>
    public class VisualElement : Focusable
    {
        readonly List<VisualElement> children = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        readonly InlineStyle inline = new InlineStyle();
        internal readonly List<StyleSheet> sheets = new List<StyleSheet>();
        VisualElement hierarchyParent;
        IPanel attachedPanel;
        ResolvedStyle resolved;
        ElementScheduler scheduler;
        Action<MeshGenerationContext> painter;
        internal Rect lastLayout;
        internal bool repaintNeeded = true;

        public VisualElement() { }

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; } = PickingMode.Position;
        public IStyle style => inline;
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);
        public IPanel panel => attachedPanel;
        /// <summary>The element this one is a child of in the full hierarchy (for a ScrollView's items: its content container).</summary>
        public VisualElement parent => hierarchyParent;
        /// <summary>Where Add, Insert, Children and friends go; the element itself except for containers such as ScrollView.</summary>
        public virtual VisualElement contentContainer => this;
        public Hierarchy hierarchy => new Hierarchy(this);
        public VisualElementStyleSheetSet styleSheets => new VisualElementStyleSheetSet(this);
        public IVisualElementScheduler schedule => scheduler ??= new ElementScheduler(this);

        /// <summary>Drawing callback; the stand-in calls it with a painter that draws nothing, on the UI tick after a repaint is asked.</summary>
        public Action<MeshGenerationContext> generateVisualContent
        {
            get => painter;
            set { painter = value; repaintNeeded = true; }
        }

        public void MarkDirtyRepaint() { repaintNeeded = true; }

        // ---- enabled state ----
        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (hierarchyParent == null || hierarchyParent.enabledInHierarchy);
        public void SetEnabled(bool value) { enabledSelf = value; }

        /// <summary>
        /// Stand-in addition for the panel's repaint: false when this element or any ancestor has style.display
        /// set to DisplayStyle.None, so it would not be shown.
        /// </summary>
        public bool displayedInHierarchy
        {
            get
            {
                for (var e = this; e != null; e = e.hierarchyParent)
                    if (e.inline.display.isSet && e.inline.display.value == DisplayStyle.None) return false;
                return true;
            }
        }

        // ---- classes ----
        public void AddToClassList(string className)
        {
            if (!string.IsNullOrEmpty(className) && !classes.Contains(className)) classes.Add(className);
        }
        public void RemoveFromClassList(string className) { classes.Remove(className); }
        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className); else RemoveFromClassList(className);
        }
        public bool ClassListContains(string cls) => classes.Contains(cls);

        // ---- children (through contentContainer) ----
        public int childCount => contentContainer == this ? children.Count : contentContainer.childCount;
        public VisualElement ElementAt(int index) => contentContainer == this ? children[index] : contentContainer.ElementAt(index);
        public int IndexOf(VisualElement element) => contentContainer == this ? children.IndexOf(element) : contentContainer.IndexOf(element);
        public IEnumerable<VisualElement> Children() => contentContainer == this ? children.ToArray() : contentContainer.Children();

        public void Add(VisualElement child)
        {
            if (contentContainer == this) HierarchyInsert(children.Count, child); else contentContainer.Add(child);
        }

        public void Insert(int index, VisualElement element)
        {
            if (contentContainer == this) HierarchyInsert(index, element); else contentContainer.Insert(index, element);
        }

        public void Remove(VisualElement element)
        {
            if (contentContainer != this) { contentContainer.Remove(element); return; }
            if (element == null) throw new ArgumentNullException(nameof(element));
            if (element.hierarchyParent != this) throw new ArgumentException("This VisualElement is not my child");
            HierarchyRemove(element);
        }


        public void Clear()
        {
            if (contentContainer != this) { contentContainer.Clear(); return; }
            foreach (var child in children.ToArray()) HierarchyRemove(child);
        }

        public void RemoveFromHierarchy() { hierarchyParent?.HierarchyRemove(this); }

        /// <summary>Moves the element after its siblings, so it is drawn (and picked) above them.</summary>
        public void BringToFront()
        {
            if (hierarchyParent == null) return;
            hierarchyParent.children.Remove(this);
            hierarchyParent.children.Add(this);
        }

        public bool Contains(VisualElement child)
        {
            for (var e = child; e != null; e = e.hierarchyParent) if (e == this) return true;
            return false;
        }

        internal List<VisualElement> HierarchyChildren => children;

        internal void HierarchyInsert(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child == this || child.Contains(this)) throw new ArgumentException("Cannot add an element to itself or its descendants");
            if (child.hierarchyParent == this)
            {
                int old = children.IndexOf(child);
                children.RemoveAt(old);
                if (old < index) index--;
                children.Insert(Math.Clamp(index, 0, children.Count), child);
                return;
            }
            if (index < 0 || index > children.Count) throw new ArgumentOutOfRangeException(nameof(index));
            child.hierarchyParent?.HierarchyRemove(child);
            children.Insert(index, child);
            child.hierarchyParent = this;
            if (child.attachedPanel != attachedPanel) child.SetPanel(attachedPanel);
        }

        internal void HierarchyRemove(VisualElement child)
        {
            if (!children.Remove(child)) return;
            child.hierarchyParent = null;
            if (child.attachedPanel != null) child.SetPanel(null);
        }

        /// <summary>Attaches or detaches the whole subtree; DetachFromPanelEvent goes to each element while it is still attached.</summary>
        internal void SetPanel(IPanel newPanel)
        {
            var subtree = new List<VisualElement>();
            Collect(this, subtree);
            foreach (var e in subtree)
                if (e.attachedPanel != null && e.attachedPanel != newPanel) e.SendEvent(DetachFromPanelEvent.GetPooled());
            foreach (var e in subtree)
            {
                e.attachedPanel = newPanel;
                e.repaintNeeded = true;
            }
            if (newPanel != null)
                foreach (var e in subtree) e.SendEvent(AttachToPanelEvent.GetPooled());
        }

        internal static void Collect(VisualElement root, List<VisualElement> into)
        {
            into.Add(root);
            foreach (var c in root.children) Collect(c, into);
        }

        internal override CallbackEventHandler ParentHandler => hierarchyParent;

        // ---- geometry (no layout engine) ----
        /// <summary>Position relative to the parent and size, from the inline style (see the class summary).</summary>
        public Rect layout
        {
            get
            {
                float pw, ph;
                if (hierarchyParent != null) { var p = hierarchyParent.layout; pw = p.width; ph = p.height; }
                else if (attachedPanel is Panel root && root.visualTree == this) return new Rect(0f, 0f, root.size.x, root.size.y);
                else { pw = 0f; ph = 0f; }
                bool absolute = inline.position.isSet && inline.position.value == Position.Absolute;
                float l = Px(inline.left, pw), r = Px(inline.right, pw), t = Px(inline.top, ph), b = Px(inline.bottom, ph);
                float w = inline.width.isSet ? inline.width.value.Resolve(pw)
                    : absolute ? (inline.left.isSet && inline.right.isSet ? pw - l - r : 0f) : pw;
                float h = inline.height.isSet ? inline.height.value.Resolve(ph)
                    : absolute && inline.top.isSet && inline.bottom.isSet ? ph - t - b : 0f;
                float x = inline.left.isSet ? l : inline.right.isSet && absolute ? pw - r - w : 0f;
                float y = inline.top.isSet ? t : inline.bottom.isSet && absolute ? ph - b - h : 0f;
                x += Px(inline.marginLeft, pw);
                return new Rect(x, y, Math.Max(0f, w), Math.Max(0f, h));
            }
        }

        static float Px(StyleLength length, float whole) => length.isSet ? length.value.Resolve(whole) : 0f;

        /// <summary>The layout rect in panel coordinates (top-left origin); scale and rotate are ignored.</summary>
        public Rect worldBound
        {
            get
            {
                var own = layout;
                if (hierarchyParent == null) return own;
                var p = hierarchyParent.worldBound;
                return new Rect(p.x + own.x, p.y + own.y, own.width, own.height);
            }
        }

        public Rect contentRect { get { var l = layout; return new Rect(0f, 0f, l.width, l.height); } }

        /// <summary>Runs the drawing callback with a painter that records nothing visible.</summary>
        internal void Repaint()
        {
            repaintNeeded = false;
            if (painter == null) return;
            try { painter(new MeshGenerationContext(this)); }
            catch (Exception ex) { UIScheduler.Report(ex); }
        }

        public override string ToString() => GetType().Name + (string.IsNullOrEmpty(name) ? "" : " #" + name);

        /// <summary>The full hierarchy of an element, including a container's own parts (ScrollView's viewport).</summary>
        public readonly struct Hierarchy
        {
            readonly VisualElement owner;
            internal Hierarchy(VisualElement owner) { this.owner = owner; }
            public VisualElement parent => owner.hierarchyParent;
            public int childCount => owner.children.Count;
            public VisualElement this[int index] => owner.children[index];
            public VisualElement ElementAt(int index) => owner.children[index];
            public int IndexOf(VisualElement child) => owner.children.IndexOf(child);
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();
            public void Add(VisualElement child) => owner.HierarchyInsert(owner.children.Count, child);
            public void Insert(int index, VisualElement child) => owner.HierarchyInsert(index, child);
            public void Remove(VisualElement child) => owner.HierarchyRemove(child);
            public void Clear() { foreach (var c in owner.children.ToArray()) owner.HierarchyRemove(c); }
        }
    }

    /// <summary>The style sheets added to an element; kept, never applied (no USS engine). Null is ignored.</summary>
    public readonly struct VisualElementStyleSheetSet
    {
        readonly VisualElement owner;
        internal VisualElementStyleSheetSet(VisualElement owner) { this.owner = owner; }
        public void Add(StyleSheet styleSheet) { if (styleSheet != null && !owner.sheets.Contains(styleSheet)) owner.sheets.Add(styleSheet); }
    }

    public static class VisualElementExtensions
    {
        /// <summary>Makes the element absolute with all four offsets 0, so it covers its parent.</summary>
        public static void StretchToParentSize(this VisualElement element)
        {
            if (element == null) throw new ArgumentNullException(nameof(element));
            element.style.position = Position.Absolute;
            element.style.left = 0f; element.style.top = 0f; element.style.right = 0f; element.style.bottom = 0f;
        }

        public static Vector2 WorldToLocal(this VisualElement element, Vector2 p)
        {
            var origin = element.worldBound;
            return new Vector2(p.x - origin.x, p.y - origin.y);
        }
    }
}

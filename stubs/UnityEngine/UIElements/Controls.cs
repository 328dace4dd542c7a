// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class TextElement : VisualElement
    {
        string shown = string.Empty;
        public virtual string text { get => shown; set => shown = value ?? string.Empty; }
    }

    public class Label : TextElement
    {
        public Label() { }
        public Label(string text) { this.text = text; }
    }

    public class Button : TextElement
    {
        public event Action clicked;

        public Button() : this(null) { }
        public Button(Action clickEvent)
        {
            focusable = true;
            if (clickEvent != null) clicked += clickEvent;
        }

        /// <summary>
        /// Stand-in addition for the host and tests: a player's click. Runs the clicked handlers when the button
        /// is enabled in its hierarchy and returns whether it did (display and panel are the caller's check).
        /// </summary>
        public bool Click()
        {
            if (!enabledInHierarchy) return false;
            var handlers = clicked;
            if (handlers == null) return true;
            foreach (Action handler in handlers.GetInvocationList())
            {
                try { handler(); }
                catch (Exception ex) { UIScheduler.Report(ex); }
            }
            return true;
        }
    }

    public class Image : VisualElement
    {
        public Texture image { get; set; }
        public Sprite sprite { get; set; }
        public ScaleMode scaleMode { get; set; } = ScaleMode.ScaleToFit;
        public Rect uv { get; set; } = new Rect(0f, 0f, 1f, 1f);
    }

    /// <summary>A scrolling container: items go to contentContainer, inside contentViewport. Nothing scrolls.</summary>
    public class ScrollView : VisualElement
    {
        readonly VisualElement content;

        public ScrollView() : this(ScrollViewMode.Vertical) { }
        public ScrollView(ScrollViewMode scrollViewMode)
        {
            mode = scrollViewMode;
            contentViewport = new VisualElement { name = "unity-content-viewport" };
            content = new VisualElement { name = "unity-content-container" };
            hierarchy.Add(contentViewport);
            contentViewport.hierarchy.Add(content);
        }

        public ScrollViewMode mode { get; set; }
        public VisualElement contentViewport { get; }
        public override VisualElement contentContainer => content;
        public Vector2 scrollOffset { get; set; }
        public ScrollerVisibility horizontalScrollerVisibility { get; set; }
        public ScrollerVisibility verticalScrollerVisibility { get; set; }
    }

    /// <summary>A labelled field holding a value; setting value sends ChangeEvent when it differs.</summary>
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        TValueType current;

        protected BaseField(string label)
        {
            labelElement = new Label { pickingMode = PickingMode.Ignore };
            hierarchy.Add(labelElement);
            this.label = label;
        }

        /// <summary>The caption before the field; its Label is hidden while it is empty.</summary>
        public string label
        {
            get => labelElement.text.Length == 0 ? null : labelElement.text;
            set
            {
                labelElement.text = value;
                labelElement.style.display = string.IsNullOrEmpty(value) ? DisplayStyle.None : DisplayStyle.Flex;
            }
        }

        public Label labelElement { get; }

        public virtual TValueType value
        {
            get => current;
            set
            {
                if (EqualityComparer<TValueType>.Default.Equals(current, value)) return;
                var previous = current;
                SetValueWithoutNotify(value);
                SendEvent(ChangeEvent<TValueType>.GetPooled(previous, current));
            }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue) { current = newValue; }
    }

    public abstract class BasePopupField<TValueType, TValueChoice> : BaseField<TValueType>
    {
        List<TValueChoice> list = new List<TValueChoice>();

        protected BasePopupField(string label) : base(label) { }

        /// <summary>The entries offered; replacing them leaves the value as it is.</summary>
        public virtual List<TValueChoice> choices
        {
            get => list;
            set => list = value ?? throw new ArgumentNullException(nameof(value));
        }
    }

    public class PopupField<T> : BasePopupField<T, T>
    {
        public PopupField() : this(null) { }
        public PopupField(string label) : base(label) { }
        public PopupField(List<T> choices, int defaultIndex) : this(null, choices, defaultIndex) { }
        public PopupField(string label, List<T> choices, int defaultIndex) : base(label)
        {
            this.choices = choices ?? throw new ArgumentNullException(nameof(choices));
            if (defaultIndex >= 0 && defaultIndex < choices.Count) SetValueWithoutNotify(choices[defaultIndex]);
        }

        /// <summary>The value's position in choices, -1 when it is not among them; setting it selects that entry (with notification).</summary>
        public virtual int index
        {
            get => choices.IndexOf(value);
            set { if (value >= 0 && value < choices.Count) this.value = choices[value]; }
        }
    }

    public class DropdownField : PopupField<string>
    {
        public DropdownField() : this((string)null) { }
        public DropdownField(string label) : base(label) { }
        public DropdownField(List<string> choices, int defaultIndex) : this(null, choices, defaultIndex) { }
        public DropdownField(string label, List<string> choices, int defaultIndex) : base(label, choices, defaultIndex) { }
    }

    /// <summary>What CloneTree returns: a plain container holding the cloned elements.</summary>
    public class TemplateContainer : VisualElement
    {
        public TemplateContainer() { }
        public TemplateContainer(string templateId) { this.templateId = templateId; }
        public string templateId { get; }
    }
}

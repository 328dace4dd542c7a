// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>What a generateVisualContent callback draws with: the element and a painter.</summary>
    public sealed class MeshGenerationContext
    {
        internal MeshGenerationContext(VisualElement element) { visualElement = element; painter2D = new Painter2D(); }
        public VisualElement visualElement { get; }
        public Painter2D painter2D { get; }
    }

    public enum ArcDirection { Clockwise, CounterClockwise }

    /// <summary>A vector painter that draws nothing: it keeps its settings and the path points.</summary>
    public sealed class Painter2D
    {
        readonly List<Vector2> path = new List<Vector2>();
        public Color fillColor { get; set; } = Color.white;
        public Color strokeColor { get; set; } = Color.white;
        public float lineWidth { get; set; } = 1f;

        public void BeginPath() { path.Clear(); }
        public void MoveTo(Vector2 pos) { path.Add(pos); }
        public void LineTo(Vector2 pos) { path.Add(pos); }
        public void Arc(Vector2 center, float radius, Angle startAngle, Angle endAngle, ArcDirection direction = ArcDirection.Clockwise) { path.Add(center); }
        public void ClosePath() { if (path.Count > 0) path.Add(path[0]); }
        public void Fill() { }
        public void Stroke() { }
    }
}

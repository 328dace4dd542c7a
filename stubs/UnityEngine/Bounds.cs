// Stand-in for Unity (UnityEngine): only the members FutureTrain's scripts call; written from those callers.
using System;

namespace UnityEngine
{
    // Axis-aligned box given by its center and its full size.
    public struct Bounds
    {
        public Vector3 center;
        public Vector3 size;

        public Bounds(Vector3 center, Vector3 size)
        {
            this.center = center;
            this.size = size;
        }

        public Vector3 extents => size * 0.5f;
        public Vector3 min => center - extents;
        public Vector3 max => center + extents;

        // Grows the box just enough to contain the point.
        public void Encapsulate(Vector3 point)
        {
            Vector3 low = min;
            Vector3 high = max;
            SetMinMax(
                new Vector3(Math.Min(low.x, point.x), Math.Min(low.y, point.y), Math.Min(low.z, point.z)),
                new Vector3(Math.Max(high.x, point.x), Math.Max(high.y, point.y), Math.Max(high.z, point.z)));
        }

        // Grows the box just enough to contain the other box.
        public void Encapsulate(Bounds bounds)
        {
            Encapsulate(bounds.min);
            Encapsulate(bounds.max);
        }

        private void SetMinMax(Vector3 low, Vector3 high)
        {
            size = high - low;
            center = low + size * 0.5f;
        }

        public override string ToString() => $"Center: {center}, Extents: {extents}";
    }
}

// Stand-in for Unity (UnityEngine): 2D colliders and the point query FutureTrain's scripts use.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Collider : Component { }

    public class Collider2D : Behaviour
    {
        public Vector2 offset { get; set; }
        public virtual Bounds bounds => new Bounds(transform.TransformPoint(offset), Vector3.zero);
    }

    public sealed class BoxCollider2D : Collider2D
    {
        public Vector2 size { get; set; } = Vector2.one;
        public override Bounds bounds
        {
            get
            {
                var s = transform.lossyScale;
                return new Bounds(transform.TransformPoint(offset), new Vector3(Mathf.Abs(size.x * s.x), Mathf.Abs(size.y * s.y), 0));
            }
        }
    }

    public static class Physics2D
    {
        public static void SyncTransforms() { }
        /// <summary>Every enabled collider of a running object whose bounds hold the point.</summary>
        public static Collider2D[] OverlapPointAll(Vector2 point)
        {
            var hits = new List<Collider2D>();
            foreach (var collider in Object.FindObjectsByType<Collider2D>(FindObjectsSortMode.None))
            {
                // Unity tests real shapes; this tests bounds only, which ignore a box's rotation
                // and are a single point for a plain Collider2D.
                var b = collider.bounds;
                if (point.x >= b.min.x && point.x <= b.max.x && point.y >= b.min.y && point.y <= b.max.y) hits.Add(collider);
            }
            return hits.ToArray();
        }
    }
}

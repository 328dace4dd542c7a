/*
 * Builds an S-shaped cubic Bézier between two 2D points and samples it into a fixed polyline with
 * running lengths. The constructor fills both arrays once, and At reads them to place something by
 * the distance travelled along the curve.
 */
using UnityEngine;

namespace FutureTrain
{
    public sealed class RouteRailPath
    {
        private const int Samples = 80;
        private readonly Vector2[] points = new Vector2[Samples + 1];
        private readonly float[] distances = new float[Samples + 1];

        public RouteRailPath(Vector2 from, Vector2 to)
        {
            // The control points are offset by 45% of the horizontal gap, so the curve leaves and
            // arrives horizontally; from (0,0) to (10,0) gives controls (4.5,0) and (5.5,0).
            Vector2 bend = Vector2.right * (to.x - from.x) * .45f;
            Vector2 firstControl = from + bend, secondControl = to - bend;
            for (int i = 0; i <= Samples; i++)
            {
                float t = i / (float)Samples, u = 1 - t;
                points[i] = u * u * u * from + 3 * u * u * t * firstControl + 3 * u * t * t * secondControl + t * t * t * to;
                if (i > 0) distances[i] = distances[i - 1] + Vector2.Distance(points[i - 1], points[i]);
            }
        }

        public float Length => distances[Samples];

        public Vector2 At(float distance, out Vector2 tangent)
        {
            // The scan stops at the first sample whose running length reaches the distance. A
            // negative distance stays in the first segment and extrapolates backwards, and one
            // past Length extends the last segment.
            int k = 1;
            if (distance >= Length) k = Samples;
            else while (k < Samples && distances[k] < distance) k++;
            tangent = (points[k] - points[k - 1]).normalized;
            // A zero-length segment normalizes to zero, so the tangent falls back to pointing
            // right.
            if (tangent.sqrMagnitude < .1f) tangent = Vector2.right;
            return points[k - 1] + tangent * (distance - distances[k - 1]);
        }
    }
}

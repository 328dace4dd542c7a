/*
 * Draws route map art with Painter2D: node icons, a double track with sleepers along a
 * RouteRailPath, and a three-car train placed on that path. Every shape goes through Ink, which
 * maps (a,b) pairs in a local frame into painter coordinates, so one set of numbers can be drawn
 * at any position, scale or rotation. Icon uses an axis-aligned frame, while Train turns each
 * car's frame to the tangent that At returns.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    /// <summary>Dependency-free procedural drawing of the route map icons, rails and train.</summary>
    public static partial class RouteMapArtwork
    {
        private static readonly Color Dark = new Color(.035f,.09f,.12f), Light = new Color(.76f,.88f,.91f), Cyan = new Color(.32f,.83f,.9f), Gold = new Color(1f,.72f,.33f), Red = new Color(.98f,.39f,.32f), Green = new Color(.38f,.86f,.66f);

        private sealed partial class Ink
        {
            /// <summary>
            /// x and y are the local axes: x is the direction times scale, and y is the same vector
            /// turned a quarter turn, so both have the same length and shapes keep their
            /// proportions as the frame rotates.
            /// </summary>
            private readonly Painter2D p; private readonly Vector2 origin, x, y;
            public Ink(Painter2D painter, Vector2 center, Vector2 direction, float scale=1)
            { p=painter; origin=center; x=direction*scale; y=new Vector2(-direction.y,direction.x)*scale; }
            /// <summary>
            /// A local point (a,b) lands at origin + a*x + b*y; with direction (1,0) and scale 2,
            /// the point (3,-1) maps to center + (6,-2).
            /// </summary>
            private Vector2 V(float a, float b) => origin + x*a + y*b;
            /// <summary>
            /// Points come as flat (a,b) pairs, so the array needs an even count of at least two
            /// values; the path is closed and filled.
            /// </summary>
            public void Poly(Color color, params float[] points)
            { p.fillColor=color; p.BeginPath(); p.MoveTo(V(points[0],points[1])); for (int i=2;i<points.Length;i+=2) p.LineTo(V(points[i],points[i+1])); p.ClosePath(); p.Fill(); }
            /// <summary>An open polyline through the flat (a,b) pairs, stroked in the colour and width.</summary>
            public void Line(Color color, float width, params float[] points)
            { p.strokeColor=color; p.lineWidth=width; p.BeginPath(); p.MoveTo(V(points[0],points[1])); for (int i=2;i<points.Length;i+=2) p.LineTo(V(points[i],points[i+1])); p.Stroke(); }
            /// <summary>
            /// (a,b) is one corner, and w and h run along the local x and y axes.
            /// </summary>
            public void Box(Color c, float a, float b, float w, float h) => Poly(c,a,b,a+w,b,a+w,b+h,a,b+h);
            /// <summary>
            /// Approximates a circle with a 20-sided filled polygon, one vertex every 18 degrees,
            /// starting at angle zero.
            /// </summary>
            public void Circle(Color c, float a, float b, float radius)
            { var pts = new float[40]; for (int i=0;i<20;i++) { float t=i*Mathf.PI*2/20; pts[i*2]=a+Mathf.Cos(t)*radius; pts[i*2+1]=b+Mathf.Sin(t)*radius; } Poly(c,pts); }
        }

        /// <summary>
        /// Each special kind draws its own figure and returns early; any other kind falls through
        /// to the crossed figure at the end.
        /// </summary>
        public static void Icon(Painter2D painter, RouteNodeKind kind, Vector2 center, float scale)
        {
            Ink ink = new Ink(painter, center, Vector2.right, scale);
            if (kind == RouteNodeKind.Event)
            { ink.Line(Gold,5,-12,-11,-10,-17,0,-21,11,-17,14,-9,10,-2,1,3,1,10); ink.Circle(Gold,1,19,3); return; }
            if (kind == RouteNodeKind.Start)
            { ink.Line(Light,3,-10,20,-10,-18); ink.Poly(Cyan,-8,-18,17,-13,-8,-3); ink.Line(Light,2,-19,21,18,21); return; }
            if (kind == RouteNodeKind.Shop)
            { ink.Box(Light,-17,-4,34,24); ink.Box(Dark,-12,3,24,17); ink.Poly(Green,-21,-4,0,-20,21,-4); ink.Line(Light,2,-21,-4,0,-20,21,-4); ink.Box(Gold,-13,-3,26,5); ink.Box(Green,-8,8,6,9); ink.Box(Light,4,7,7,13); ink.Box(Dark,8,12,2,2); return; }
            if (kind == RouteNodeKind.Salvage)
            { for(int l=0;l<2;l++)for(int c=0;c<2-l;c++){float x=-20+c*21+l*10,y=14-l*16; ink.Poly(Gold,x,y,x+4,y-10,x+15,y-10,x+19,y); ink.Poly(Light,x+4,y-10,x+15,y-10,x+12,y-13,x+7,y-13); ink.Line(Dark,1,x+4,y-1,x+15,y-1);} ink.Line(Light,2,-21,19,21,19); return; }
            if (kind == RouteNodeKind.Boss)
            { ink.Poly(Red,-18,-8,-20,-21,-8,-14,0,-23,8,-14,20,-21,18,-8); ink.Poly(Light,-15,-5,-10,-10,10,-10,15,-5,14,10,8,13,8,20,-8,20,-8,13,-14,10); ink.Poly(Dark,-12,-2,-3,1,-4,7,-11,5); ink.Poly(Dark,12,-2,3,1,4,7,11,5); ink.Poly(Red,0,6,-3,11,3,11); ink.Line(Dark,2,-4,14,-4,20); ink.Line(Dark,2,4,14,4,20); return; }
            // Elite reuses that crossed figure in gold, shifted 5 units along b, and adds a
            // ten-vertex star at the top.
            Color body = kind==RouteNodeKind.Elite?Gold:Light; float lift=kind==RouteNodeKind.Elite?5:0;
            ink.Poly(body,-16,16+lift,-10,10+lift,11,-15+lift,18,-18+lift,15,-11+lift,-10,14+lift);
            ink.Poly(body,16,16+lift,10,10+lift,-11,-15+lift,-18,-18+lift,-15,-11+lift,10,14+lift);
            ink.Line(Cyan,3,-18,8+lift,-8,18+lift); ink.Line(Cyan,3,18,8+lift,8,18+lift);
            if (kind==RouteNodeKind.Elite) ink.Poly(Gold,0,-23,3,-17,10,-16,5,-11,6,-4,0,-7,-6,-4,-5,-11,-10,-16,-3,-17);
        }

        /// <summary>
        /// Sleepers are drawn first with the wider stroke, so the two thinner rails paint over
        /// them.
        /// </summary>
        public static void Rails(Painter2D p, RouteRailPath path, Color rail, Color sleeper)
        {
            p.strokeColor=sleeper; p.lineWidth=3;
            // A sleeper is placed every 9 units from distance 4 and reaches 8 times the tangent's
            // normal on each side. A path of length 100 gets sleepers at 4, 13, …, 94, eleven in
            // all.
            for (float d=4; d<path.Length; d+=9)
            { Vector2 v; Vector2 q=path.At(d,out v), n=new Vector2(-v.y,v.x)*8; p.BeginPath(); p.MoveTo(q-n); p.LineTo(q+n); p.Stroke(); }
            p.strokeColor=rail; p.lineWidth=1.7f;
            foreach (int offset in new[]{-1,1})
            { p.BeginPath(); int steps=Mathf.Max(2,Mathf.CeilToInt(path.Length/3));
              // An offset of 4.5 along the normal on each side puts the rails 9 apart, inside the
              // sleeper ends.
              for (int i=0;i<=steps;i++){ Vector2 u; var q=path.At(path.Length*i/steps,out u); q+=new Vector2(-u.y,u.x)*4.5f*offset; if(i==0)p.MoveTo(q);else p.LineTo(q);}
              p.Stroke(); }
        }

        public static void Train(Painter2D painter, RouteRailPath path, float distance)
        {
            // Cars sit 24 units apart behind distance. The loop starts from the rearmost car
            // (i=2), so the front car (i=0) is painted last and on top.
            for (int i=2;i>=0;i--)
            { Vector2 v; Vector2 q=path.At(distance-i*24,out v); var ink=new Ink(painter,q,v);
              // Each trailing car strokes a coupling from its centre to the centre of the car
              // ahead, before its body, so the body covers that end of the line.
              if (i>0) { Vector2 v2; var prev=path.At(distance-(i-1)*24,out v2); painter.strokeColor=Light; painter.lineWidth=2; painter.BeginPath(); painter.MoveTo(q); painter.LineTo(prev); painter.Stroke(); }
              ink.Box(new Color(0,0,0,.4f),-13,-10,27,22); ink.Box(Dark,-9,-10,6,20); ink.Box(Dark,5,-10,6,20);
              // The front car gets a pointed nose reaching +15 along the tangent; the other cars
              // get a plain boxed body.
              if (i==0) { ink.Poly(Light,-12,-9,8,-9,15,-5,15,5,8,9,-12,9); ink.Poly(Cyan,-11,-7,7,-7,12,-4,12,4,7,7,-11,7); ink.Box(Dark,2,-5,5,10); ink.Box(Light,3,-4,2,8); ink.Box(new Color(.1f,.38f,.46f),-9,-5,9,10); for(int w=0;w<3;w++) ink.Line(Light,1,-7+w*2,-3,-7+w*2,3); ink.Box(Gold,11,-6,3,3); ink.Box(Gold,11,3,3,3); }
              else { ink.Box(Light,-10,-8,20,16); ink.Box(new Color(.19f,.39f,.44f),-9,-7,18,14); ink.Box(new Color(.32f,.53f,.57f),-7,-5,14,10); ink.Line(Light,1,-4,-7,-4,7); ink.Line(Light,1,4,-7,4,7); ink.Box(Gold,-1,-2,2,4); }
            }
        }
    }
}

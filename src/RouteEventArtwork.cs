/*
 * Draws artwork for a route event. If the event plan carries an illustration, it is shown as the
 * element's background image; otherwise a vector scene is painted through Painter2D whenever the
 * element regenerates its content. SetEvent stores the plan and requests a repaint, which leads to
 * Draw. Draw paints a shared backdrop of skyline, ground and rails, then a scene chosen by the
 * event kind. Five kinds get their own scenes; every other kind shows a train beside the small
 * emblem from the static Symbol method, which can also be called on its own with any painter.
 */
using UnityEngine;
using UnityEngine.UIElements;
namespace FutureTrain
{
 public sealed class RouteEventArtwork:VisualElement
 {
  /// <summary>
  /// Event shown by Draw; null until SetEvent is called, and Draw paints nothing while it is null.
  /// </summary>
  RouteEventPlan data;
  /// <summary>
  /// Paints a small emblem for an event kind. Shapes are given as flat x,y pairs in a local frame
  /// about 54 units across around the origin, and each point becomes center plus offset times
  /// scale, so with scale 2 the point (10,-5) lands 20 right of and 10 above center. Kinds without
  /// a case fall back to the route map's battle icon.
  /// </summary>
  public static void Symbol(Painter2D p,RouteEventKind kind,Vector2 center,float scale)
  {
   var light=new Color(.68f,.87f,.88f);var gold=new Color(1,.72f,.35f);var cyan=new Color(.30f,.85f,.86f);var dark=new Color(.06f,.16f,.20f);
   // Poly reads pts as consecutive x,y pairs and fills the closed outline; Box expands a rectangle
   // into its four corners the same way.
   Vector2 V(float x,float y)=>center+new Vector2(x,y)*scale;void Poly(Color color,params float[] pts){p.fillColor=color;p.BeginPath();p.MoveTo(V(pts[0],pts[1]));for(int i=2;i<pts.Length;i+=2)p.LineTo(V(pts[i],pts[i+1]));p.ClosePath();p.Fill();}
   void Box(Color color,float x,float y,float w,float h)=>Poly(color,x,y,x+w,y,x+w,y+h,x,y+h);
   // Stroke width grows with scale, so lines keep their proportion to the filled shapes.
   void Line(Color color,params float[] pts){p.strokeColor=color;p.lineWidth=2*scale;p.BeginPath();p.MoveTo(V(pts[0],pts[1]));for(int i=2;i<pts.Length;i+=2)p.LineTo(V(pts[i],pts[i+1]));p.Stroke();}
   // Draws a small standing figure: the head starts 7 units above y, the body spans y+1 to y+13,
   // and the legs end at y+22.
   void Head(float x,float y){Box(light,x-3,y-7,6,6);Box(cyan,x-5,y+1,10,12);Line(light,x-3,y+13,x-3,y+22);Line(light,x+3,y+13,x+3,y+22);}
   void Coin(float x,float y){Poly(gold,x-6,y-3,x-3,y-6,x+3,y-6,x+6,y-3,x+6,y+3,x+3,y+6,x-3,y+6,x-6,y+3);Line(dark,x,y-3,x,y+3);}
   void Gun(){Poly(light,-18,9,-14,4,10,-19,17,-17,19,-10,-6,11);Box(cyan,-16,12,25,6);Line(gold,-17,22,-8,18,3,22);}
   var red=new Color(.96f,.45f,.30f);
   // Shapes are painted in order, so later ones cover earlier ones; for example, the dark box in
   // DetachedWagon sits inside the light one and leaves a 3-unit frame.
   switch(kind){case RouteEventKind.AbandonedTrain: case RouteEventKind.Smugglers:Gun();Coin(17,13);break;
    case RouteEventKind.WeaponBuyer:Gun();Line(gold,-21,-18,-8,-18,-13,-23);Coin(18,17);break;
    case RouteEventKind.DetachedWagon:Box(light,-22,-13,44,28);Box(dark,-19,-10,38,21);Box(cyan,-15,-6,10,9);Line(light,-1,-8,-1,8);Line(light,8,-8,8,8);Box(gold,-16,17,8,6);Box(gold,9,17,8,6);break;
    case RouteEventKind.DistressSignal: case RouteEventKind.RefugeeCaravan:Head(-11,-3);Head(11,-3);Line(gold,-22,-19,0,-26,22,-19);break;
    case RouteEventKind.WanderingSpecialist:Head(-9,-1);Poly(gold,14,-22,17,-15,25,-14,19,-9,21,-1,14,-5,7,-1,9,-9,3,-14,11,-15);break;
    case RouteEventKind.MedicalStation:Box(cyan,-21,-15,42,35);Box(light,-6,-23,12,36);Box(light,-18,-11,36,12);Box(dark,-16,16,32,3);break;
    case RouteEventKind.TrainingSimulator:Box(light,-23,-20,46,32);Box(dark,-20,-17,40,26);Line(cyan,-15,4,-5,-1,2,2,14,-10);Box(gold,-10,15,20,5);Line(light,0,12,0,16);break;
    // Three pins per side, at -10, 0 and 10, twelve in all, drawn outward from the chip's edges.
    case RouteEventKind.SyntheticArchive:Box(light,-16,-16,32,32);Box(dark,-12,-12,24,24);for(int i=-10;i<=10;i+=10){Line(cyan,i,-17,i,-25);Line(cyan,i,17,i,25);Line(cyan,-17,i,-25,i);Line(cyan,17,i,25,i);}Line(gold,-5,7,1,-7,6,7);break;
    case RouteEventKind.FerroxTrial:Poly(gold,-18,-13,-8,-21,4,-20,16,-11,11,0,18,14,9,24,-9,24,-18,12,-11,0);Line(dark,-7,-12,-2,-6,6,-12);Box(cyan,-8,8,16,7);break;
    case RouteEventKind.BurningWarehouse:Poly(red,-20,22,-24,3,-10,-9,-8,4,5,-25,10,-8,21,3,23,18,11,26);Poly(gold,-9,21,-10,8,-1,-1,1,10,9,6,12,20,4,25);break;
    case RouteEventKind.Minefield:Poly(gold,0,-25,27,23,-27,23);Poly(dark,0,-17,20,19,-20,19);Box(red,-2,-8,4,15);Box(red,-2,11,4,4);break;
    case RouteEventKind.RadioTower:Line(light,-14,24,0,-20,14,24);Line(cyan,-9,9,9,9);Line(cyan,-12,20,12,20);Line(gold,-11,-17,-19,-9,-19,1);Line(gold,11,-17,19,-9,19,1);Line(cyan,0,-24,0,-15);break;
    case RouteEventKind.SupplyDepot:Box(light,-23,-10,46,32);Box(dark,-20,-7,40,26);Line(cyan,-11,-7,-11,19);Line(cyan,11,-7,11,19);Line(red,-3,12,2,4,-3,-4,4,-12,0,-22);break;
    case RouteEventKind.Deserter:Head(-13,-2);Line(light,7,23,7,-22);Poly(gold,8,-22,27,-17,8,-8);Line(cyan,-24,24,22,24);break;
    case RouteEventKind.ArmorPlates:Poly(cyan,-24,5,-8,-5,24,6,8,21);Poly(light,-24,-4,-8,-14,24,-3,8,12);Poly(gold,-24,-13,-8,-23,24,-12,8,3);break;
    case RouteEventKind.DamagedBridge:Line(light,-25,8,-8,8,0,17,9,7,25,7);Line(gold,-18,-15,-2,-2,10,-19);Line(cyan,-19,10,-19,24);Line(cyan,18,9,18,24);break;
    case RouteEventKind.Workshop:Line(light,-20,21,15,-14);Poly(gold,9,-13,9,-22,17,-25,14,-17,21,-12,27,-18,26,-7,18,-5);break;
    default:RouteMapArtwork.Icon(p,RouteNodeKind.Battle,center,scale);break;}
  }
  /// <summary>
  /// Ignoring picking lets pointer events reach elements beneath. Draw runs each time UI Toolkit
  /// regenerates this element's visual content.
  /// </summary>
  public RouteEventArtwork(){pickingMode=PickingMode.Ignore;generateVisualContent+=Draw;}
  /// <summary>
  /// A Unity object converts to false when it is null, so a plan without an illustration clears the
  /// background. MarkDirtyRepaint makes Draw run again with the new plan.
  /// </summary>
  public void SetEvent(RouteEventPlan value){data=value;style.backgroundImage=value.Illustration?new StyleBackground(value.Illustration):new StyleBackground(StyleKeyword.None);MarkDirtyRepaint();}
  void Draw(MeshGenerationContext context)
  {
   // With an illustration, the background image is the artwork, so nothing is painted over it; a
   // zero width would also make every scale factor zero.
   if(data==null||data.Illustration||contentRect.width<=0)return;var p=context.painter2D;
   // Scenes are authored in an 800 by 240 space and stretched separately on each axis; a 400 by
   // 240 rect gives sx 0.5 and sy 1.
   float sx=contentRect.width/800f,sy=contentRect.height/240f;
   var sky=new Color(.055f,.13f,.18f);var dim=new Color(.12f,.24f,.29f);var steel=new Color(.28f,.46f,.50f);var light=new Color(.64f,.83f,.83f);var amber=new Color(1,.72f,.36f);var cyan=new Color(.30f,.86f,.86f);
   Vector2 V(float x,float y)=>new(x*sx,y*sy);
   void Poly(Color color,params float[] pts){p.fillColor=color;p.BeginPath();p.MoveTo(V(pts[0],pts[1]));for(int i=2;i<pts.Length;i+=2)p.LineTo(V(pts[i],pts[i+1]));p.ClosePath();p.Fill();}
   // Line widths use the smaller scale factor so a stretched axis never thickens strokes; in the
   // 400 by 240 example, a width of 3 draws 1.5 wide.
   void Line(Color color,float width,params float[] pts){p.strokeColor=color;p.lineWidth=width*Mathf.Min(sx,sy);p.BeginPath();p.MoveTo(V(pts[0],pts[1]));for(int i=2;i<pts.Length;i+=2)p.LineTo(V(pts[i],pts[i+1]));p.Stroke();}
   void Box(Color color,float x,float y,float w,float h)=>Poly(color,x,y,x+w,y,x+w,y+h,x,y+h);
   Box(sky,0,0,800,240);Poly(dim,0,138,80,87,160,125,255,57,350,129,470,80,580,132,710,75,800,119,800,240,0,240);
   // Eight dark towers stand every 110 units, and i%3 staggers their tops by 0, 17 or 34 units.
   for(int i=0;i<8;i++){float x=35+i*110;Box(sky,x,70+(i%3)*17,38,110);Box(dim,x+8,45+(i%3)*17,8,70);}
   // The ground strip runs from y 196 down. Forty sleepers 22 units apart span 880 units, past the
   // right edge.
   Box(new Color(.035f,.075f,.095f),0,196,800,44);for(int i=0;i<40;i++)Line(steel,3,i*22,203,i*22+12,220);
   Line(light,2,0,203,800,203);Line(steel,2,0,218,800,218);
   // Draws one 126-unit wagon starting at x; engine adds a sloped nose reaching x+154 with an
   // amber lamp. Wheel boxes come first so the body and underframe cover their tops.
   void Train(float x,bool engine=false){Box(sky,x+4,183,28,20);Box(sky,x+92,183,28,20);Box(light,x,118,126,65);Box(dim,x+3,121,120,58);Box(steel,x-4,179,136,9);Box(cyan,x+12,130,26,20);Box(sky,x+16,134,18,12);for(int i=0;i<4;i++)Line(steel,2,x+50+i*16,124,x+50+i*16,175);if(engine){Poly(steel,x+126,120,x+154,147,x+154,183,x+126,183);Box(amber,x+144,157,7,9);}Line(light,2,x+17,189,x+28,189);Line(light,2,x+99,189,x+110,189);}
   switch(data.Kind){
    case RouteEventKind.AbandonedTrain:
     Train(150);Train(292);Train(434,true);Line(amber,3,202,121,228,145,210,177);RouteMapArtwork.Icon(p,RouteNodeKind.Salvage,V(660,142),Mathf.Min(sx,sy)*1.3f);break;
    case RouteEventKind.DistressSignal:
     Train(150,true);Line(light,4,510,195,510,66);Poly(amber,510,67,548,81,510,95);
     for(int i=0;i<3;i++){float fx=575+i*39;Box(cyan,fx,155,13,26);Box(light,fx+2,142,9,10);Line(light,3,fx+3,180,fx,199);Line(light,3,fx+10,180,fx+14,199);}
     Line(cyan,3,480,84,468,103,468,124);Line(cyan,2,460,74,446,99,446,131);break;
    case RouteEventKind.DamagedBridge:
     // The sky box paints over the ground and rails between x 290 and 530, opening the gap that
     // the broken deck lines lead into.
     Box(sky,290,196,240,44);Line(light,6,95,188,312,188,345,201);Line(light,6,440,202,480,188,704,188);
     for(int i=0;i<3;i++)Line(steel,5,130+i*200,190,160+i*200,238);Line(amber,4,320,140,347,165,375,151,402,176,428,156,451,178);
     Train(104);break;
    case RouteEventKind.Ambush:
     // Symbol has no case for Ambush, so it gets its own scene here with two engines and an elite
     // icon.
     Train(130,true);Train(472,true);RouteMapArtwork.Icon(p,RouteNodeKind.Elite,V(410,90),Mathf.Min(sx,sy)*1.4f);
     Line(amber,4,359,183,398,143,438,183);Line(amber,4,360,145,438,184);break;
    case RouteEventKind.Workshop:
     Box(steel,130,64,540,132);Box(sky,146,80,508,116);Poly(light,112,64,400,26,688,64);Train(225);Train(368);
     Line(amber,5,591,83,591,151,569,166,550,149);Box(cyan,177,91,38,8);Box(cyan,382,60,38,8);break;
    default:
     // Every other kind shows an engine on the left, a spare rail, and the kind's emblem at 2.6
     // times the smaller scale.
     Train(165,true);Line(steel,3,435,191,710,191);Symbol(p,data.Kind,V(570,122),Mathf.Min(sx,sy)*2.6f);break;}
   // Short corner ticks are drawn after the scene so they sit on top of it.
   Line(new Color(.2f,.4f,.46f),1,16,16,78,16);Line(new Color(.2f,.4f,.46f),1,722,16,784,16);
  }
 }
}

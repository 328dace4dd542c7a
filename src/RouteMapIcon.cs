/*
 * Draws a route-node icon of the given kind, centred in the element and scaled by its smaller side
 * over 48, so a 96×60 element draws at 1.25.
 */
namespace FutureTrain
{
    using UnityEngine; using UnityEngine.UIElements;
    public sealed class RouteMapIcon:VisualElement
    {
        public RouteMapIcon(RouteNodeKind kind)
        {
            pickingMode=PickingMode.Ignore;
            generateVisualContent+=ctx=>{if(contentRect.width>0&&contentRect.height>0)RouteMapArtwork.Icon(ctx.painter2D,kind,contentRect.center,Mathf.Min(contentRect.width,contentRect.height)/48f);};
        }
    }
}

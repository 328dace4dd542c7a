/*
 * A UI element that takes no pointer input and draws the artwork symbol for one route event kind,
 * centred in its content box.
 */
using UnityEngine;
using UnityEngine.UIElements;

namespace FutureTrain
{
    public sealed class RouteEventGlyph : VisualElement
    {
        public RouteEventGlyph(RouteEventKind kind)
        {
            pickingMode = PickingMode.Ignore;
            generateVisualContent += context =>
            {
                // The scale is the shorter side over 56, so a 112 by 84 box draws at 1.5.
                if (contentRect.width <= 0) return;
                RouteEventArtwork.Symbol(context.painter2D, kind, contentRect.center,
                    Mathf.Min(contentRect.width, contentRect.height) / 56f);
            };
        }
    }
}

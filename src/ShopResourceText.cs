/*
 * Rebuilds a UI text element's children from a string, splitting it at each
 * number-plus-resource-word match. Text with no match stays as the element's own text. Otherwise
 * that text is emptied and replaced by alternating labels and icons, and the resource word itself
 * is not shown.
 */
using System.Text.RegularExpressions;
using UnityEngine.UIElements;

namespace FutureTrain
{
    // Replaces resource amounts in a shop text with the amount followed by a resource icon;
    // the full text is kept as the tooltip.
    internal static class ShopResourceText
    {
        private static readonly Regex Amount = new Regex(@"(?<value>\d+) (?<resource>металла|угля)");

        internal static void Set(TextElement element, string text)
        {
            var matches = Amount.Matches(text);
            // Clearing first lets Set run again on the same element without stacking the previous
            // children.
            element.Clear();
            element.EnableInClassList("shop-resource-text", matches.Count > 0);
            element.text = matches.Count == 0 ? text : string.Empty;
            element.tooltip = matches.Count == 0 ? string.Empty : text;
            if (matches.Count == 0) return;
            void AddText(string part)
            {
                if (part.Length == 0) return;
                // Pieces ignore picking, so hovering reaches the parent and shows its tooltip.
                element.Add(new Label(part) { pickingMode = PickingMode.Ignore });
            }
            int start = 0;
            foreach (Match match in matches)
            {
                // Each label joins the text since the previous match with the digits, so "Costs 3
                // <word>" becomes a "Costs 3" label followed by an icon.
                AddText(text[start..match.Index] + match.Groups["value"].Value);

                bool coal = match.Groups["resource"].Value == "угля";
                // Coal gets a plain element drawn by the map's coal routine, and the other word
                // gets a salvage route icon.
                VisualElement icon = coal ? new VisualElement { pickingMode = PickingMode.Ignore } : new RouteMapIcon(RouteNodeKind.Salvage);
                if (coal) icon.generateVisualContent += RouteMapView.DrawCoal;
                icon.AddToClassList("shop-resource-icon");
                element.Add(icon);

                start = match.Index + match.Length;
            }
            // Holds the text after the last match, which is skipped when empty.
            AddText(text[start..]);
        }
    }
}

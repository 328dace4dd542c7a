// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Xml.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A UXML document as a template. Elements are chosen by tag local name (any prefix): VisualElement, Label,
    /// Button, Image, ScrollView, DropdownField, TextElement, TemplateContainer; other tags become VisualElement,
    /// and Style / Template tags are skipped. Attributes read: name, class, text, tooltip, picking-mode, focusable,
    /// enabled, style (inline: display, position, width, height, left, top, right, bottom, margin-left,
    /// margin-bottom, opacity, white-space, background-color), and for DropdownField label, choices (comma
    /// separated), index and value; for ScrollView mode and the two scroller visibilities.
    /// </summary>
    public class VisualTreeAsset : ScriptableObject
    {
        sealed class Node
        {
            public string tag;
            public readonly Dictionary<string, string> attributes = new Dictionary<string, string>();
            public readonly List<Node> children = new List<Node>();
        }

        readonly List<Node> roots = new List<Node>();

        /// <summary>Reads a UXML file.</summary>
        public static VisualTreeAsset Load(string path)
        {
            var asset = FromText(File.ReadAllText(path));
            asset.name = Path.GetFileNameWithoutExtension(path);
            return asset;
        }

        /// <summary>Parses UXML text; throws System.Xml.XmlException when it is not well-formed XML.</summary>
        public static VisualTreeAsset FromText(string xml)
        {
            var asset = CreateInstance<VisualTreeAsset>();
            var doc = XDocument.Parse(xml);
            var top = doc.Root;
            if (top == null) return asset;
            if (top.Name.LocalName == "UXML") { foreach (var child in top.Elements()) Read(child, asset.roots); }
            else Read(top, asset.roots);
            return asset;
        }

        static void Read(XElement x, List<Node> into)
        {
            string tag = x.Name.LocalName;
            // Unity applies a Style tag's sheet to the element that holds it and lets Template
            // declarations be instantiated through Instance tags. This stub drops both, so an
            // Instance tag falls to the default case in Build and becomes a plain VisualElement
            // with only its own attributes and children.
            if (tag == "Style" || tag == "Template") return;
            var node = new Node { tag = tag };
            foreach (var a in x.Attributes())
                if (!a.IsNamespaceDeclaration) node.attributes[a.Name.LocalName] = a.Value;
            foreach (var child in x.Elements()) Read(child, node.children);
            into.Add(node);
        }

        /// <summary>A new container holding fresh copies of the document's elements.</summary>
        public TemplateContainer CloneTree()
        {
            var container = new TemplateContainer(name);
            CloneTree(container);
            return container;
        }

        /// <summary>Adds fresh copies of the document's top-level elements to target.</summary>
        public void CloneTree(VisualElement target)
        {
            if (target == null) throw new ArgumentNullException(nameof(target));
            foreach (var node in roots) target.Add(Build(node));
        }

        static VisualElement Build(Node node)
        {
            VisualElement e = node.tag switch
            {
                "Label" => new Label(),
                "Button" => new Button(),
                "Image" => new Image(),
                "ScrollView" => new ScrollView(Enum<ScrollViewMode>(node, "mode", ScrollViewMode.Vertical)),
                "DropdownField" => new DropdownField(),
                "TextElement" => new TextElement(),
                "TemplateContainer" => new TemplateContainer(),
                _ => new VisualElement(),
            };
            var a = node.attributes;
            if (a.TryGetValue("name", out var name)) e.name = name;
            if (a.TryGetValue("class", out var cls))
                foreach (var c in cls.Split(new[] { ' ', '\t', '\n', '\r' }, StringSplitOptions.RemoveEmptyEntries)) e.AddToClassList(c);
            if (a.TryGetValue("tooltip", out var tip)) e.tooltip = tip;
            if (a.ContainsKey("picking-mode")) e.pickingMode = Enum(node, "picking-mode", PickingMode.Position);
            if (a.TryGetValue("focusable", out var focus)) e.focusable = Bool(focus);
            if (a.TryGetValue("enabled", out var enabled)) e.SetEnabled(Bool(enabled));
            if (a.TryGetValue("text", out var text) && e is TextElement t) t.text = text;
            if (e is DropdownField d)
            {
                if (a.TryGetValue("label", out var label)) d.label = label;
                if (a.TryGetValue("choices", out var choices))
                    d.choices = new List<string>(Array.ConvertAll(choices.Split(','), s => s.Trim()));
                if (a.TryGetValue("index", out var index) && int.TryParse(index, out int i) && i >= 0 && i < d.choices.Count) d.SetValueWithoutNotify(d.choices[i]);
                if (a.TryGetValue("value", out var value)) d.SetValueWithoutNotify(value);
            }
            if (e is ScrollView sv)
            {
                sv.horizontalScrollerVisibility = Enum(node, "horizontal-scroller-visibility", ScrollerVisibility.Auto);
                sv.verticalScrollerVisibility = Enum(node, "vertical-scroller-visibility", ScrollerVisibility.Auto);
            }
            if (a.TryGetValue("style", out var style)) ApplyInlineStyle(e.style, style);
            foreach (var child in node.children) e.Add(Build(child));
            return e;
        }

        static bool Bool(string s) => s.Trim().Equals("true", StringComparison.OrdinalIgnoreCase);

        static T Enum<T>(Node node, string attribute, T fallback) where T : struct
        {
            if (!node.attributes.TryGetValue(attribute, out var s)) return fallback;
            return System.Enum.TryParse(s.Replace("-", ""), true, out T v) ? v : fallback;
        }

        /// <summary>Applies USS-like declarations such as "display: none; width: 10px; opacity: 0.5"; unknown ones are skipped.</summary>
        public static void ApplyInlineStyle(IStyle style, string declarations)
        {
            foreach (var declaration in declarations.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0) continue;
                string key = declaration.Substring(0, colon).Trim().ToLowerInvariant();
                string v = declaration.Substring(colon + 1).Trim().ToLowerInvariant();
                // Unity's inline style accepts every USS property. Here only the keys below take
                // effect, so others such as margin-right, padding or color are silently dropped.
                switch (key)
                {
                    case "display": style.display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "position": style.position = v == "absolute" ? Position.Absolute : Position.Relative; break;
                    case "white-space": style.whiteSpace = v == "nowrap" ? WhiteSpace.NoWrap : WhiteSpace.Normal; break;
                    case "width": style.width = Len(v); break;
                    case "height": style.height = Len(v); break;
                    case "left": style.left = Len(v); break;
                    case "top": style.top = Len(v); break;
                    case "right": style.right = Len(v); break;
                    case "bottom": style.bottom = Len(v); break;
                    case "margin-left": style.marginLeft = Len(v); break;
                    case "margin-bottom": style.marginBottom = Len(v); break;
                    case "opacity": if (TryFloat(v, out float o)) style.opacity = o; break;
                    case "background-color": if (TryColor(v, out var c)) style.backgroundColor = c; break;
                }
            }
        }

        static StyleLength Len(string v)
        {
            if (v == "auto") return StyleKeyword.Auto;
            if (v == "none") return StyleKeyword.None;
            if (v == "initial") return StyleKeyword.Initial;
            if (v.EndsWith("%") && TryFloat(v.TrimEnd('%'), out float p)) return Length.Percent(p);
            if (v.EndsWith("px")) v = v.Substring(0, v.Length - 2);
            return TryFloat(v, out float px) ? new StyleLength(px) : new StyleLength(StyleKeyword.Undefined);
        }

        static bool TryFloat(string s, out float f) =>
            float.TryParse(s.Trim(), NumberStyles.Float, CultureInfo.InvariantCulture, out f);

        static bool TryColor(string v, out Color color)
        {
            color = default;
            if (v.StartsWith("#"))
            {
                string h = v.Substring(1);
                if (h.Length == 3 || h.Length == 4) h = string.Concat(Array.ConvertAll(h.ToCharArray(), ch => new string(ch, 2)));
                if ((h.Length != 6 && h.Length != 8) || !uint.TryParse(h, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out uint n)) return false;
                if (h.Length == 6) n = (n << 8) | 0xFF;
                color = new Color((n >> 24 & 0xFF) / 255f, (n >> 16 & 0xFF) / 255f, (n >> 8 & 0xFF) / 255f, (n & 0xFF) / 255f);
                return true;
            }
            int open = v.IndexOf('('), close = v.LastIndexOf(')');
            if ((v.StartsWith("rgb(") || v.StartsWith("rgba(")) && open > 0 && close > open)
            {
                var parts = v.Substring(open + 1, close - open - 1).Split(',');
                if (parts.Length < 3) return false;
                var f = new float[4] { 0, 0, 0, 1 };
                for (int i = 0; i < parts.Length && i < 4; i++) if (!TryFloat(parts[i], out f[i])) return false;
                color = new Color(f[0] / 255f, f[1] / 255f, f[2] / 255f, f[3]);
                return true;
            }
            // USS also accepts color keywords such as red or transparent. This stub knows only the
            // hex, rgb() and rgba() forms and returns false for anything else, so a
            // background-color given as a keyword is skipped.
            return false;
        }
    }
}

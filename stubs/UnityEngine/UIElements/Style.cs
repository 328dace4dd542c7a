// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements): only the members FutureTrain's scripts call; written from those callers.
using System;

namespace UnityEngine.UIElements
{
    public enum DisplayStyle { Flex, None }
    public enum Position { Relative, Absolute }
    public enum WhiteSpace { Normal, NoWrap }
    public enum PickingMode { Position, Ignore }
    public enum ScrollViewMode { Vertical, Horizontal, VerticalAndHorizontal }
    public enum ScrollerVisibility { Auto, AlwaysVisible, Hidden }
    public enum TrickleDown { NoTrickleDown, TrickleDown }
    /// <summary>Undefined means "not set inline"; None, Auto and Initial are the values a style may name.</summary>
    public enum StyleKeyword { Undefined, Null, Auto, None, Initial }
    public enum LengthUnit { Pixel, Percent }

    public struct Length : IEquatable<Length>
    {
        public float value;
        public LengthUnit unit;
        public Length(float value) { this.value = value; unit = LengthUnit.Pixel; }
        public Length(float value, LengthUnit unit) { this.value = value; this.unit = unit; }
        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
        /// <summary>The length in pixels, with percentages taken of <paramref name="whole"/>.</summary>
        public float Resolve(float whole) => unit == LengthUnit.Percent ? whole * value / 100f : value;
        public bool Equals(Length other) => value == other.value && unit == other.unit;
        public override bool Equals(object obj) => obj is Length other && Equals(other);
        public override int GetHashCode() => HashCode.Combine(value, unit);
        public static bool operator ==(Length a, Length b) => a.Equals(b);
        public static bool operator !=(Length a, Length b) => !a.Equals(b);
        public override string ToString() => unit == LengthUnit.Percent ? value + "%" : value + "px";
    }

    public struct Angle
    {
        float degrees;
        public Angle(float degrees) { this.degrees = degrees; }
        public static Angle Degrees(float value) => new Angle(value);
        public float value => degrees;
    }

    public struct Rotate
    {
        public Angle angle;
        public Rotate(Angle angle) { this.angle = angle; }
    }

    public struct Scale
    {
        public Vector3 value;
        public Scale(Vector3 scale) { value = scale; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
    }

    /// <summary>A texture or sprite shown as an element's background.</summary>
    public struct Background
    {
        public Texture2D texture;
        public Sprite sprite;
    }

    public struct StyleLength
    {
        public Length value;
        public StyleKeyword keyword;
        internal bool hasValue;
        public StyleLength(Length value) { this.value = value; keyword = StyleKeyword.Undefined; hasValue = true; }
        public StyleLength(float value) : this(new Length(value)) { }
        public StyleLength(StyleKeyword keyword) { value = default; this.keyword = keyword; hasValue = false; }
        /// <summary>True when a length (not a keyword) was set.</summary>
        public bool isSet => keyword == StyleKeyword.Undefined && hasValue;
        public static implicit operator StyleLength(Length value) => new StyleLength(value);
        public static implicit operator StyleLength(float value) => new StyleLength(value);
        public static implicit operator StyleLength(StyleKeyword keyword) => new StyleLength(keyword);
        public override string ToString() => isSet ? value.ToString() : keyword.ToString();
    }

    public struct StyleFloat
    {
        public float value;
        public StyleKeyword keyword;
        internal bool hasValue;
        public StyleFloat(float value) { this.value = value; keyword = StyleKeyword.Undefined; hasValue = true; }
        public StyleFloat(StyleKeyword keyword) { value = 0f; this.keyword = keyword; hasValue = false; }
        public bool isSet => keyword == StyleKeyword.Undefined && hasValue;
        public static implicit operator StyleFloat(float value) => new StyleFloat(value);
        public static implicit operator StyleFloat(StyleKeyword keyword) => new StyleFloat(keyword);
    }

    public struct StyleColor
    {
        public Color value;
        public StyleKeyword keyword;
        internal bool hasValue;
        public StyleColor(Color value) { this.value = value; keyword = StyleKeyword.Undefined; hasValue = true; }
        public StyleColor(StyleKeyword keyword) { value = default; this.keyword = keyword; hasValue = false; }
        public bool isSet => keyword == StyleKeyword.Undefined && hasValue;
        public static implicit operator StyleColor(Color value) => new StyleColor(value);
        public static implicit operator StyleColor(StyleKeyword keyword) => new StyleColor(keyword);
    }

    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value;
        public StyleKeyword keyword;
        internal bool hasValue;
        public StyleEnum(T value) { this.value = value; keyword = StyleKeyword.Undefined; hasValue = true; }
        public StyleEnum(StyleKeyword keyword) { value = default; this.keyword = keyword; hasValue = false; }
        public bool isSet => keyword == StyleKeyword.Undefined && hasValue;
        public static implicit operator StyleEnum<T>(T value) => new StyleEnum<T>(value);
        public static implicit operator StyleEnum<T>(StyleKeyword keyword) => new StyleEnum<T>(keyword);
        public override string ToString() => isSet ? value.ToString() : keyword.ToString();
    }

    public struct StyleBackground
    {
        public Background value;
        public StyleKeyword keyword;
        public StyleBackground(Texture2D texture) { value = new Background { texture = texture }; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Sprite sprite) { value = new Background { sprite = sprite }; keyword = StyleKeyword.Undefined; }
        public StyleBackground(Background background) { value = background; keyword = StyleKeyword.Undefined; }
        public StyleBackground(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleBackground(StyleKeyword keyword) => new StyleBackground(keyword);
    }

    public struct StyleRotate
    {
        public Rotate value;
        public StyleKeyword keyword;
        public StyleRotate(Rotate rotate) { value = rotate; keyword = StyleKeyword.Undefined; }
        public StyleRotate(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleRotate(Rotate rotate) => new StyleRotate(rotate);
        public static implicit operator StyleRotate(StyleKeyword keyword) => new StyleRotate(keyword);
    }

    public struct StyleScale
    {
        public Scale value;
        public StyleKeyword keyword;
        public StyleScale(Scale scale) { value = scale; keyword = StyleKeyword.Undefined; }
        public StyleScale(StyleKeyword keyword) { value = default; this.keyword = keyword; }
        public static implicit operator StyleScale(Scale scale) => new StyleScale(scale);
        public static implicit operator StyleScale(StyleKeyword keyword) => new StyleScale(keyword);
    }

    /// <summary>The inline style of an element: the values code or UXML set on it.</summary>
    public interface IStyle
    {
        StyleColor backgroundColor { get; set; }
        StyleBackground backgroundImage { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<WhiteSpace> whiteSpace { get; set; }
        StyleLength width { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength top { get; set; }
        StyleLength right { get; set; }
        StyleLength bottom { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginBottom { get; set; }
        StyleFloat opacity { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
    }

    internal sealed class InlineStyle : IStyle
    {
        public StyleColor backgroundColor { get; set; }
        public StyleBackground backgroundImage { get; set; }
        public StyleEnum<DisplayStyle> display { get; set; }
        public StyleEnum<Position> position { get; set; }
        public StyleEnum<WhiteSpace> whiteSpace { get; set; }
        public StyleLength width { get; set; }
        public StyleLength height { get; set; }
        public StyleLength left { get; set; }
        public StyleLength top { get; set; }
        public StyleLength right { get; set; }
        public StyleLength bottom { get; set; }
        public StyleLength marginLeft { get; set; }
        public StyleLength marginBottom { get; set; }
        public StyleFloat opacity { get; set; }
        public StyleRotate rotate { get; set; }
        public StyleScale scale { get; set; }
    }

    /// <summary>Computed values; with no layout engine the sizes come from VisualElement's simple geometry.</summary>
    public interface IResolvedStyle
    {
        float width { get; }
        float height { get; }
        float left { get; }
        float top { get; }
        float opacity { get; }
        DisplayStyle display { get; }
    }

    /// <summary>
    /// Each value comes only from the element's own layout and inline style. In Unity the resolved
    /// style also takes in USS rules and inherited values, so an element styled only by a style
    /// sheet resolves differently here.
    /// </summary>
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        readonly VisualElement owner;
        public ResolvedStyle(VisualElement owner) { this.owner = owner; }
        public float width => owner.layout.width;
        public float height => owner.layout.height;
        public float left => owner.layout.x;
        public float top => owner.layout.y;
        /// <summary>
        /// An opacity set only in USS gives 1 here, not the sheet's value. A keyword such as
        /// StyleKeyword.Initial also gives 1, because isSet is false whenever a keyword is set.
        /// </summary>
        public float opacity => owner.style.opacity.isSet ? owner.style.opacity.value : 1f;
        /// <summary>
        /// The display is Flex unless None was set inline, so an element hidden only by a USS rule
        /// still resolves to Flex here. Panel.Pick reads the same inline value, so that element can
        /// still be picked.
        /// </summary>
        public DisplayStyle display => owner.style.display.isSet ? owner.style.display.value : DisplayStyle.Flex;
    }
}

// Stand-in for UI Toolkit's style (UnityEngine.UIElements): the style values, an element's inline IStyle,
// the resolved style, and style sheets holding single-class rules (`.name { display: none; }`).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Imitates UI Toolkit's style values, inline style, resolved style and single-class USS rules;
    /// the comments below mark where it behaves otherwise than Unity.
    /// </summary>
    public enum DisplayStyle { Flex, None }
    public enum Visibility { Visible, Hidden }
    public enum Position { Relative, Absolute }
    public enum LengthUnit { Pixel, Percent }

    public struct Length
    {
        public float value { get; set; }
        public LengthUnit unit { get; set; }

        public Length(float value, LengthUnit unit = LengthUnit.Pixel) { this.value = value; this.unit = unit; }

        public static Length Percent(float value) => new Length(value, LengthUnit.Percent);
        public static implicit operator Length(float value) => new Length(value);
    }

    // Degrees.
    public struct Angle
    {
        public float value { get; set; }
        public Angle(float value) { this.value = value; }
        public static implicit operator Angle(float value) => new Angle(value);
    }

    public struct Rotate
    {
        public Angle angle { get; set; }
        public Rotate(Angle angle) { this.angle = angle; }
    }

    public struct Scale
    {
        public Vector3 value { get; set; }
        public Scale(Vector2 scale) { value = new Vector3(scale.x, scale.y, 1f); }
    }

    public struct Translate
    {
        public Length x { get; set; }
        public Length y { get; set; }
        public Translate(Length x, Length y) { this.x = x; this.y = y; }
    }

    public struct Background
    {
        public Texture2D texture { get; set; }
        public Sprite sprite { get; set; }
    }

    /// <summary>
    /// Has no keyword (such as Null or Initial), so equality compares the values only, unlike
    /// Unity's StyleEnum, which compares the keyword too.
    /// </summary>
    public struct StyleEnum<T> where T : struct, IConvertible
    {
        public T value { get; set; }
        public StyleEnum(T v) { value = v; }
        public static implicit operator StyleEnum<T>(T v) => new StyleEnum<T>(v);
        public static bool operator ==(StyleEnum<T> lhs, StyleEnum<T> rhs) => EqualityComparer<T>.Default.Equals(lhs.value, rhs.value);
        public static bool operator !=(StyleEnum<T> lhs, StyleEnum<T> rhs) => !(lhs == rhs);
        public override bool Equals(object obj) => obj is StyleEnum<T> other && this == other;
        public override int GetHashCode() => value.GetHashCode();
    }

    public struct StyleFloat
    {
        public float value { get; set; }
        public StyleFloat(float v) { value = v; }
        public static implicit operator StyleFloat(float v) => new StyleFloat(v);
    }

    public struct StyleLength
    {
        public Length value { get; set; }
        public StyleLength(Length v) { value = v; }
        public StyleLength(float v) { value = v; }
        public static implicit operator StyleLength(Length v) => new StyleLength(v);
        public static implicit operator StyleLength(float v) => new StyleLength(v);
    }

    public struct StyleColor
    {
        public Color value { get; set; }
        public StyleColor(Color v) { value = v; }
    }

    public struct StyleBackground
    {
        public Background value { get; set; }
        public StyleBackground(Texture2D v) { value = new Background { texture = v }; }
        public StyleBackground(Sprite v) { value = new Background { sprite = v }; }
    }

    public struct StyleRotate
    {
        public Rotate value { get; set; }
        public StyleRotate(Rotate v) { value = v; }
        public static implicit operator StyleRotate(Rotate v) => new StyleRotate(v);
    }

    public struct StyleScale
    {
        public Scale value { get; set; }
        public StyleScale(Scale v) { value = v; }
    }

    public struct StyleTranslate
    {
        public Translate value { get; set; }
        public StyleTranslate(Translate v) { value = v; }
        public static implicit operator StyleTranslate(Translate v) => new StyleTranslate(v);
    }

    public interface IStyle
    {
        StyleBackground backgroundImage { get; set; }
        StyleColor backgroundColor { get; set; }
        StyleEnum<DisplayStyle> display { get; set; }
        StyleEnum<Position> position { get; set; }
        StyleEnum<Visibility> visibility { get; set; }
        StyleFloat opacity { get; set; }
        StyleLength borderBottomLeftRadius { get; set; }
        StyleLength borderBottomRightRadius { get; set; }
        StyleLength borderTopLeftRadius { get; set; }
        StyleLength borderTopRightRadius { get; set; }
        StyleLength height { get; set; }
        StyleLength left { get; set; }
        StyleLength marginLeft { get; set; }
        StyleLength marginTop { get; set; }
        StyleLength top { get; set; }
        StyleLength width { get; set; }
        StyleRotate rotate { get; set; }
        StyleScale scale { get; set; }
        StyleTranslate translate { get; set; }
    }

    public interface IResolvedStyle
    {
        DisplayStyle display { get; }
        Visibility visibility { get; }
        float opacity { get; }
        float width { get; }
        float height { get; }
    }

    // The values set on one element (or by one style rule), by property name.
    internal sealed class InlineStyle : IStyle
    {
        internal readonly Dictionary<string, object> values = new Dictionary<string, object>();

        /// <summary>
        /// An unset property gives default(T), a zero value with no keyword, where Unity returns
        /// one whose keyword is Null; for example, an unset display reads as Flex.
        /// </summary>
        private T Get<T>([CallerMemberName] string key = null) => values.TryGetValue(key, out var v) ? (T)v : default;
        private void Set(object v, [CallerMemberName] string key = null) => values[key] = v;

        public StyleBackground backgroundImage { get => Get<StyleBackground>(); set => Set(value); }
        public StyleColor backgroundColor { get => Get<StyleColor>(); set => Set(value); }
        public StyleEnum<DisplayStyle> display { get => Get<StyleEnum<DisplayStyle>>(); set => Set(value); }
        public StyleEnum<Position> position { get => Get<StyleEnum<Position>>(); set => Set(value); }
        public StyleEnum<Visibility> visibility { get => Get<StyleEnum<Visibility>>(); set => Set(value); }
        public StyleFloat opacity { get => Get<StyleFloat>(); set => Set(value); }
        public StyleLength borderBottomLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderBottomRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopLeftRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength borderTopRightRadius { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength height { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength left { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginLeft { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength marginTop { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength top { get => Get<StyleLength>(); set => Set(value); }
        public StyleLength width { get => Get<StyleLength>(); set => Set(value); }
        public StyleRotate rotate { get => Get<StyleRotate>(); set => Set(value); }
        public StyleScale scale { get => Get<StyleScale>(); set => Set(value); }
        public StyleTranslate translate { get => Get<StyleTranslate>(); set => Set(value); }

        // USS declarations ("display: none; width: 50%"); the properties layout and visibility read.
        internal void Declare(string text)
        {
            foreach (var declaration in text.Split(';'))
            {
                int colon = declaration.IndexOf(':');
                if (colon < 0) continue;
                string v = declaration.Substring(colon + 1).Trim();
                switch (declaration.Substring(0, colon).Trim())
                {
                    case "display": display = v == "none" ? DisplayStyle.None : DisplayStyle.Flex; break;
                    case "visibility": visibility = v == "hidden" ? Visibility.Hidden : Visibility.Visible; break;
                    case "opacity": opacity = Number(v); break;
                    case "width": width = LengthOf(v); break;
                    case "height": height = LengthOf(v); break;
                    case "left": left = LengthOf(v); break;
                    case "top": top = LengthOf(v); break;
                }
            }
        }

        private static float Number(string v) => float.Parse(v, CultureInfo.InvariantCulture);

        /// <summary>
        /// Keywords such as auto are not handled: float.Parse throws FormatException on them, while
        /// Unity's USS accepts auto for sizes.
        /// </summary>
        private static Length LengthOf(string v) => v.EndsWith("%")
            ? Length.Percent(Number(v.TrimEnd('%')))
            : new Length(Number(v.EndsWith("px") ? v.Substring(0, v.Length - 2) : v));
    }

    // Read from the element's inline style, else the style sheets' rules, else the default
    // (visibility is inherited). Sizes are the parent's unless set; the root's is the screen once laid out.
    internal sealed class ResolvedStyle : IResolvedStyle
    {
        private readonly VisualElement element;

        internal ResolvedStyle(VisualElement element) { this.element = element; }

        public DisplayStyle display => element.Styled("display", out var v) ? ((StyleEnum<DisplayStyle>)v).value : DisplayStyle.Flex;
        public Visibility visibility => element.Styled("visibility", out var v) ? ((StyleEnum<Visibility>)v).value
            : element.parent != null ? element.parent.resolvedStyle.visibility : Visibility.Visible;
        public float opacity => element.Styled("opacity", out var v) ? ((StyleFloat)v).value : 1f;
        public float width => Extent(element, "width");
        public float height => Extent(element, "height");

        /// <summary>
        /// No flex layout is run: an unset size is the parent's full size, whatever its siblings,
        /// margins or content, and before the first layout it is 0 where Unity gives NaN. With a
        /// laid-out root on a 1920-wide screen, a child at width 50% gets 960 and its unsized child
        /// also 960.
        /// </summary>
        private static float Extent(VisualElement e, string key)
        {
            float outer;
            if (e.parent != null) outer = Extent(e.parent, key);
            else if (e.document != null && e.document.laidOut) outer = key == "width" ? Screen.width : Screen.height;
            else return 0f;
            if (!e.Styled(key, out var v)) return outer;
            var length = ((StyleLength)v).value;
            return length.unit == LengthUnit.Percent ? outer * length.value / 100f : length.value;
        }
    }

    public class StyleSheet : ScriptableObject
    {
        internal readonly List<KeyValuePair<string, InlineStyle>> rules = new List<KeyValuePair<string, InlineStyle>>();

        // Only single-class selectors are read; other rules are left out.
        internal static StyleSheet Parse(string uss)
        {
            var sheet = CreateInstance<StyleSheet>();
            uss = Regex.Replace(uss, @"/\*.*?\*/", "", RegexOptions.Singleline);
            foreach (Match rule in Regex.Matches(uss, @"([^{}]+)\{([^}]*)\}"))
            {
                var declared = new InlineStyle();
                declared.Declare(rule.Groups[2].Value);
                foreach (var selector in rule.Groups[1].Value.Split(','))
                {
                    string s = selector.Trim();
                    if (s.Length > 1 && s[0] == '.' && s.IndexOfAny(" .:#>*".ToCharArray(), 1) < 0)
                        sheet.rules.Add(new KeyValuePair<string, InlineStyle>(s.Substring(1), declared));
                }
            }
            return sheet;
        }
    }
}

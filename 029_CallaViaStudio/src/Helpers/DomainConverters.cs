/*
 * Supplies shared converter instances for bindings that map stored domain values (strings, ints,
 * bools and RGBA bytes) to Avalonia text, layout and color types and back. Each converter falls
 * back to a fixed default when the input has the wrong type, so a bad value yields a default
 * rather than an exception. Stretch conversion goes through the StretchOptions list, whose display
 * texts are refreshed on every culture change signalled by LocalizationManager. The two
 * multi-value converters compose a color from four separate byte values and convert in one
 * direction only.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using Avalonia;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CallaVia.Studio.Helpers;

public static class DomainConverters
{
    public static readonly IValueConverter FontFamily = new FontFamilyConverter();
    public static readonly IValueConverter FontWeight = new FontWeightConverter();
    public static readonly IValueConverter FontStyle = new FontStyleConverter();
    public static readonly IValueConverter TextDecorations = new TextDecorationsConverter();
    public static readonly IValueConverter TextWrapping = new TextWrappingConverter();
    public static readonly IValueConverter Stretch = new StretchConverter();
    /// <summary>
    /// Values 0 to 3 sit at matching indices, and index 2, the Uniform entry, is the fallback the
    /// stretch converter returns for unknown input.
    /// </summary>
    public static readonly IReadOnlyList<LocalizedStretchOption> StretchOptions =
    [
        new(0, "Stretch_None"),
        new(1, "Stretch_Fill"),
        new(2, "Stretch_Uniform"),
        new(3, "Stretch_UniformToFill")
    ];
    public static readonly ColorBrushMultiConverter ColorBrush = new();
    public static readonly IValueConverter ColorHexBrush = new ColorHexBrushConverter();
    public static readonly IValueConverter TextAlignment = new TextAlignmentConverter();
    public static readonly IValueConverter ColorHex = new ColorHexConverter();
    public static readonly IValueConverter BooleanSelectionIndex = new BooleanSelectionIndexConverter();
    /// <summary>
    /// Every TextAlignment member, ordered by underlying value as Enum.GetValues returns them.
    /// </summary>
    public static readonly TextAlignment[] TextAlignmentValues =
        (TextAlignment[])Enum.GetValues(typeof(TextAlignment));
    public static readonly ColorMultiConverter ColorRgba = new();

    /// <summary>
    /// Runs once before the class is first used; from then on each CultureChanged raises
    /// PropertyChanged on every stretch option so bound labels reread their text.
    /// </summary>
    static DomainConverters() => Localization.LocalizationManager.Instance.CultureChanged += OnCultureChanged;

    private static void OnCultureChanged()
    {
        foreach (var option in StretchOptions)
            option.RefreshDisplay();
    }

    private sealed class FontFamilyConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Empty or non-string values give the default family instead of a FontFamily built
            // from an empty name.
            if (value is string s && !string.IsNullOrEmpty(s))
                return new Avalonia.Media.FontFamily(s);
            return Avalonia.Media.FontFamily.Default;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is Avalonia.Media.FontFamily ff)
                return ff.Name;
            // Anything that is not a FontFamily maps back to this fixed name.
            return "Arial";
        }
    }

    private sealed class FontWeightConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // The int is cast straight to the enum, so a stored 700 becomes weight 700, which
            // Avalonia names Bold.
            if (value is int weight)
                return (Avalonia.Media.FontWeight)weight;
            return Avalonia.Media.FontWeight.Normal;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is Avalonia.Media.FontWeight fw)
                return (int)fw;
            // 400 is the numeric value of FontWeight.Normal, matching the forward fallback.
            return 400;
        }
    }

    private sealed class FontStyleConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isItalic)
                return isItalic ? Avalonia.Media.FontStyle.Italic : Avalonia.Media.FontStyle.Normal;
            return Avalonia.Media.FontStyle.Normal;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Only Italic maps back to true; Oblique and Normal both give false.
            if (value is Avalonia.Media.FontStyle fs)
                return fs == Avalonia.Media.FontStyle.Italic;
            return false;
        }
    }

    private sealed class TextDecorationsConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isUnderline && isUnderline)
                return Avalonia.Media.TextDecorations.Underline;
            // Null here means no decorations on the bound text.
            return null;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Any non-empty collection counts as underlined, whatever decorations it holds.
            return value is TextDecorationCollection decorations && decorations.Count > 0;
        }
    }

    private sealed class TextWrappingConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is bool isWrapped && isWrapped)
                return Avalonia.Media.TextWrapping.Wrap;
            return Avalonia.Media.TextWrapping.NoWrap;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // WrapWithOverflow and NoWrap both read back as false.
            if (value is Avalonia.Media.TextWrapping tw)
                return tw == Avalonia.Media.TextWrapping.Wrap;
            return false;
        }
    }

    private sealed class StretchConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is int strokeStretch)
            {
                // Looks the stored int up by Value rather than by index; for example, 3 finds
                // UniformToFill, while 7 matches nothing and falls back to StretchOptions[2],
                // Uniform.
                return StretchOptions.FirstOrDefault(option => option.Value == strokeStretch)
                    ?? StretchOptions[2];
            }
            return StretchOptions[2];
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is LocalizedStretchOption option)
                return option.Value;
            // 2 is the Uniform value, which keeps both directions on the same default.
            return 2;
        }
    }

    private sealed class ColorHexBrushConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Color.TryParse accepts forms such as #RRGGBB, #AARRGGBB and known color names;
            // unparsable text paints white.
            if (value is string s && Avalonia.Media.Color.TryParse(s, out var color))
            {
                return new Avalonia.Media.SolidColorBrush(color);
            }
            return Brushes.White;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is Avalonia.Media.SolidColorBrush brush)
            {
                // Writes eight hex digits in ARGB order; for example, opaque red with A=255,
                // R=255, G=0 and B=0 becomes #FFFF0000, which Color.TryParse reads back to the
                // same color.
                return $"#{brush.Color.A:X2}{brush.Color.R:X2}{brush.Color.G:X2}{brush.Color.B:X2}";
            }
            return "#FFFFFFFF";
        }
    }

    private sealed class ColorHexConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is string hex && Avalonia.Media.Color.TryParse(hex, out var color))
                return color;
            return Avalonia.Media.Colors.White;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is Avalonia.Media.Color c)
                return $"#{c.A:X2}{c.R:X2}{c.G:X2}{c.B:X2}";
            return "#FFFFFFFF";
        }
    }

    private sealed class TextAlignmentConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            // Casts the int as is, so the number must equal the enum's underlying value; for
            // example, 0 gives Left, the same as the fallback.
            if (value is int index)
                return (Avalonia.Media.TextAlignment)index;
            return Avalonia.Media.TextAlignment.Left;
        }

        public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is Avalonia.Media.TextAlignment ta)
                return (int)ta;
            return 0;
        }
    }

    private sealed class BooleanSelectionIndexConverter : IValueConverter
    {
        public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is true ? 1 : 0;

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
            => value is int index and (0 or 1) ? index == 1 : BindingOperations.DoNothing;
    }
}

/// <summary>
/// Pairs a stored stretch value with a resource key, and the text shown comes from that key at read
/// time, so it follows the active language.
/// </summary>
public sealed class LocalizedStretchOption(int value, string resourceKey) : INotifyPropertyChanged
{
    private readonly string _resourceKey = resourceKey;

    public int Value { get; } = value;
    /// <summary>
    /// Looked up on every read, so bound labels change only when they reread it after
    /// RefreshDisplay; a missing key shows the key itself.
    /// </summary>
    public string Display => Localization.LocalizationManager.Instance.Get(_resourceKey);

    /// <summary>
    /// Raises a change for Display only, since Value never changes.
    /// </summary>
    internal void RefreshDisplay() => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Display)));
    public event PropertyChangedEventHandler? PropertyChanged;
}

public sealed class ColorBrushMultiConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        // Expects at least four values ordered red, green, blue, alpha, each already a byte; fewer
        // values or any other type, such as an unset binding, yield white.
        if (values.Count >= 4)
        {
            if (values[0] is byte r && values[1] is byte g && values[2] is byte b && values[3] is byte a)
            {
                // Color's constructor takes alpha first, hence the reordering from the r, g, b, a
                // input order.
                return new Avalonia.Media.SolidColorBrush(new Avalonia.Media.Color(a, r, g, b));
            }
        }
        return Brushes.White;
    }
}

public sealed class ColorMultiConverter : IMultiValueConverter
{
    public object Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count >= 4)
        {
            // Same input rules as ColorBrushMultiConverter, returning the Color itself rather than
            // a brush.
            if (values[0] is byte r && values[1] is byte g && values[2] is byte b && values[3] is byte a)
            {
                return new Avalonia.Media.Color(a, r, g, b);
            }
        }
        return Colors.White;
    }
}

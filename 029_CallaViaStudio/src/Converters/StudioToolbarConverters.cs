using System;
using System.Collections.Generic;
using System.Globalization;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Layout;
using Avalonia.Media;

namespace CallaVia.Studio.Converters;

/// <summary>IsVertical of the studio toolbar to the orientation of its wrapping root.</summary>
public sealed class BoolToOrientationConverter : IValueConverter
{
    public static BoolToOrientationConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? Orientation.Vertical : Orientation.Horizontal;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is Orientation.Vertical;
}

/// <summary>
/// A vertical toolbar gives every group the width of one 80 px button column (plus the group's
/// 3 px margins), so the group's buttons stack; a horizontal one lets groups size to content.
/// </summary>
public sealed class BoolToToolbarGroupWidthConverter : IValueConverter
{
    public static BoolToToolbarGroupWidthConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? 86d : double.NaN;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/// <summary>
/// Swatch size from [item colour, selected colour]: the selected colour's swatch fills most of its
/// 80 px button, the others keep the 52 px of the swatch style.
/// </summary>
public sealed class ToolbarSelectedColorSizeConverter : IMultiValueConverter
{
    internal const double NormalSize = 52, SelectedSize = 68;

    public static ToolbarSelectedColorSizeConverter Instance { get; } = new();

    internal static bool IsSelected(IList<object?> values) =>
        values.Count >= 2 && values[0] is Color item && values[1] is Color selected && item == selected;

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        IsSelected(values) ? SelectedSize : NormalSize;
}

/// <summary>Keeps every swatch round: half of the size the size converter gives it.</summary>
public sealed class ToolbarSelectedColorCornerRadiusConverter : IMultiValueConverter
{
    public static ToolbarSelectedColorCornerRadiusConverter Instance { get; } = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture) =>
        new CornerRadius((ToolbarSelectedColorSizeConverter.IsSelected(values)
            ? ToolbarSelectedColorSizeConverter.SelectedSize
            : ToolbarSelectedColorSizeConverter.NormalSize) / 2);
}

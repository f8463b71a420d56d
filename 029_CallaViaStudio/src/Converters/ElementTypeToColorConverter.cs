/*
 * Gives brushes for an element type's accent colour taken from ElementTypeRegistry. The outer
 * converter uses the colour opaque, and nested AlphaVariant instances reuse ColorFor with a fixed
 * alpha. Non-ElementType input gets Gray from the opaque converter and Transparent from the
 * variants.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Канонический accent-цвет типа элемента.
/// </summary>
public sealed class ElementTypeToColorConverter : IValueConverter
{
    public static readonly ElementTypeToColorConverter Instance = new();
    /// <summary>
    /// Alpha 0x33 is 51 of 255, about 20% opacity, for faint fills.
    /// </summary>
    public static readonly AlphaVariant SubtleInstance = new(0x33);
    /// <summary>
    /// Alpha 0xCC is 204 of 255, about 80% opacity.
    /// </summary>
    public static readonly AlphaVariant BarInstance = new(0xCC);

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ElementType type)
            return Brushes.Gray;
        return new SolidColorBrush(ColorFor(type));
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Single lookup point, so the opaque and translucent brushes always agree on RGB.
    /// </summary>
    public static Color ColorFor(ElementType type)
        => ElementTypeRegistry.Instance.GetAccentColor(type);

    /// <summary>
    /// The primary-constructor byte is captured per instance, so each variant keeps its own fixed
    /// alpha.
    /// </summary>
    public sealed class AlphaVariant(byte alpha) : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            if (value is not ElementType type)
                return Brushes.Transparent;
            var color = ColorFor(type);
            // Only the alpha is replaced; the registry colour's own alpha is discarded.
            return new SolidColorBrush(Color.FromArgb(alpha, color.R, color.G, color.B));
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

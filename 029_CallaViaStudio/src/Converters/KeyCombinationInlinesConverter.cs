/*
 * Builds an InlineCollection from a shortcut string, splitting on " + " and putting a separate Run
 * for each separator. The separators are bound to the SuccessColor resource.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Controls.Documents;
using Avalonia.Markup.Xaml.MarkupExtensions;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Превращает "Ctrl + Shift + F3" в InlineCollection с разделителями " + ",
/// выделенными SuccessColor.
/// </summary>
public sealed class KeyCombinationInlinesConverter : IValueConverter
{
    public static KeyCombinationInlinesConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var result = new InlineCollection();
        var combination = value as string ?? string.Empty;
        // Splits only on the exact " + " sequence, so "Ctrl+F3" stays one part; null or empty
        // input gives a single empty Run.
        var parts = combination.Split(" + ");
        for (int i = 0; i < parts.Length; i++)
        {
            if (i > 0)
            {
                var separator = new Run(" + ");
                // A dynamic resource binding lets the separator colour follow theme changes, e.g.
                // "Ctrl + Shift + F3" gives five runs with the second and fourth tinted.
                separator.Bind(TextElement.ForegroundProperty, new DynamicResourceExtension("SuccessColor"));
                result.Add(separator);
            }
            result.Add(new Run(parts[i]));
        }
        return result;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

/*
 * Converts between FontFamily and its name string for text-editable font bindings; failures land
 * on a default family.
 */
using System;
using System.Globalization;
using Avalonia.Data.Converters;
using Avalonia.Media;

namespace CallaVia.Studio.Converters;

public class FontFamilyConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is FontFamily fontFamily)
            return fontFamily.Name;
        // Non-FontFamily input, including null, shows "Arial".
        return "Arial";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string fontName && !string.IsNullOrEmpty(fontName))
        {
            // Invalid names fall back to FontFamily.Default instead of throwing into the binding.
            try
            {
                return new FontFamily(fontName);
            }
            catch
            {
                return FontFamily.Default;
            }
        }
        return FontFamily.Default;
    }
}

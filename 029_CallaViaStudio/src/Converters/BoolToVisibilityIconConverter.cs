/*
 * Shows the Eye icon for true and EyeOff for anything else; the converter is one-way and throws on
 * ConvertBack.
 */
using Avalonia.Data.Converters;
using Material.Icons;
using System;
using Avalonia.Threading;

namespace CallaVia.Studio.Converters
{
    public sealed class BoolToVisibilityIconConverter : IValueConverter
    {
        public static readonly BoolToVisibilityIconConverter Instance = new();

        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Null and non-bool values also yield EyeOff.
            return value is true ? MaterialIconKind.Eye : MaterialIconKind.EyeOff;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

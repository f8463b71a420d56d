/*
 * Converts a hex colour string to an immutable brush with opacity 1, caching the last parsed
 * string and brush so that a repeated value reuses one brush instance.
 */
using Avalonia.Data.Converters;
using Avalonia.LogicalTree;
using Avalonia.Media;
using Avalonia.Media.Immutable;
using System;

namespace CallaVia.Studio.Converters
{
    public sealed class ColorHexToBrushConverter : IValueConverter
    {
        public static readonly ColorHexToBrushConverter Instance = new();

        private string? _lastHex;
        /// <summary>
        /// Red until the first successful parse, so early or invalid inputs still get a brush.
        /// </summary>
        private ImmutableSolidColorBrush? _lastBrush = new(Colors.Red);

        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is not string hex)
                return _lastBrush;

            if (hex == _lastHex)
                return _lastBrush;

            // On a failed parse the cache is not touched, so the previous brush is returned.
            if (Avalonia.Media.Color.TryParse(hex, out var color))
            {
                _lastHex = hex;

                _lastBrush = new ImmutableSolidColorBrush(color, 1);
            }

            return _lastBrush;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

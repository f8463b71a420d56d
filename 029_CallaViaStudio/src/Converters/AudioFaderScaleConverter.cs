/*
 * Converts a linear gain to a fader position and back through AudioFaderScale, which owns the
 * curve. Invalid input in either direction yields DoNothing, leaving the binding target unchanged.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Converters;

public sealed class AudioFaderScaleConverter : IValueConverter
{
    public static AudioFaderScaleConverter Instance { get; } = new();

    public object Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!TryGetUnitValue(value, out var gain))
            return BindingOperations.DoNothing;
        return AudioFaderScale.LinearGainToPosition(gain);
    }

    public object ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (!TryGetUnitValue(value, out var position))
            return BindingOperations.DoNothing;
        return (float)AudioFaderScale.PositionToLinearGain(position);
    }

    private static bool TryGetUnitValue(object? value, out double result)
    {
        result = value switch
        {
            float single => single,
            double real => real,
            _ => double.NaN,
        };

        // Other types become NaN and fail the finite check, while 1.5 or -0.1 fail the range
        // check, so only the closed 0 to 1 interval converts.
        return double.IsFinite(result) && result is >= 0.0 and <= 1.0;
    }
}

/*
 * Formats a linear float or double level as whole-number decibel text, with a floor shown as "-∞".
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CallaVia.Studio.ViewModels.Audio;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Линеарный пик уровня → dB-строка «-12 dB», «-∞» для тишины.
/// </summary>
public sealed class LinearVolumeToDbConverter : IValueConverter
{
    public static LinearVolumeToDbConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        float linear;
        // Values of any other type, including null, show as empty text.
        if (value is float f) linear = f;
        else if (value is double d) linear = (float)d;
        else return "";

        var db = CallaVia.Studio.Audio.Filters.FilterMeterValue.ToDb(linear);
        // Anything at or below -60 dB is treated as silence.
        if (db <= -60f)
            return "-∞";
        // Rounded with the invariant culture, e.g. -12.6 gives "-13 dB".
        return db.ToString("F0", CultureInfo.InvariantCulture) + " dB";
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => BindingOperations.DoNothing;
}

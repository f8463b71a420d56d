using System.Globalization;
using Avalonia.Data.Converters;

namespace CallaVia.Studio.Controls;

/// <summary>Program audio level (0..1) to the diameter of the pulse circle around the microphone icon: 24 to 44.</summary>
public sealed class AudioLevelToSizeConverter : IValueConverter
{
    private const double MinSize = 24;
    private const double MaxSize = 44;

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        var level = value is double d && double.IsFinite(d) ? Math.Clamp(d, 0, 1) : 0;
        return MinSize + (MaxSize - MinSize) * level;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

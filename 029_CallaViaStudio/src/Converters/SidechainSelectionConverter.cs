using System.Globalization;
using Avalonia.Data.Converters;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Between a compressor's sidechain source id and the source list's selected id: an empty id (the
/// compressor keys on its own signal) selects nothing, and clearing the selection stores an empty
/// id again.
/// </summary>
public sealed class SidechainSelectionConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is string { Length: > 0 } id ? id : null;

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value as string ?? string.Empty;
}

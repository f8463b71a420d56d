using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace CallaVia.Studio.Converters;

/// <summary>
/// True when the bound value equals the converter parameter; converting true back selects the
/// parameter, false leaves the source alone.
/// </summary>
public sealed class EqualityConverter : IValueConverter
{
    public static EqualityConverter Instance { get; } = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        Equals(value, parameter);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is true ? parameter : BindingOperations.DoNothing;
}

using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Сохраняет точный десятичный вид цены, но не подменяет «не задана» нулём.
/// Invalid/empty NumericUpDown-значения возвращают DoNothing и не меняют модель.
/// </summary>
public sealed class DoubleToNullableDecimalConverter : IValueConverter
{
    public static readonly DoubleToNullableDecimalConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // NaN, infinities and values outside the decimal range would throw on the cast, so they
        // return DoNothing and the target keeps its value.
        if (value is not double d || !double.IsFinite(d) ||
            d <= -(double)decimal.MaxValue || d >= (double)decimal.MaxValue)
            return BindingOperations.DoNothing;
        // The double-to-decimal cast keeps the short decimal form, for example 0.1 becomes 0.1m,
        // not a long binary expansion.
        return (decimal)d;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        // A null or empty control value gives DoNothing, so the model never receives zero for an
        // unset price.
        if (value is not decimal d)
            return BindingOperations.DoNothing;
        return (double)d;
    }
}

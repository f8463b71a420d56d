using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using Avalonia.Data.Converters;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Converters;

/// <summary>
/// True when any key binding in the bound collection conflicts with another one.
/// </summary>
public sealed class HasConflictsConverter : IValueConverter
{
    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        value is IEnumerable<KeyBindingItemViewModel> bindings && bindings.Any(binding => binding.HasConflict);

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/*
 * Multi-binding converter that picks the DeviceGroupItem whose Id matches a nullable Guid. The
 * values are the selected id first and the group list second. Incomplete or wrongly typed inputs
 * return DoNothing, so the current selection is kept.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using CallaVia.Studio.ViewModels;

namespace CallaVia.Studio.Converters;

public sealed class DeviceGroupSelectionConverter : IMultiValueConverter
{
    public object? Convert(IList<object?> values, Type targetType,
                           object? parameter, CultureInfo culture)
    {
        // Привязки ещё не получили значения — оставляем выбор без изменений.
        if (values.Count < 2 || values[0] is not (null or Guid) ||
            values[1] is not IEnumerable<LightControlViewModel.DeviceGroupItem> groups)
            return BindingOperations.DoNothing;

        // A null id stays a null Guid? and only matches a group whose Id compares equal to null.
        var id = values[0] is Guid guid ? (Guid?)guid : null;
        foreach (var group in groups)
        {
            if (group.Id == id)
                return group;
        }
        // No match yields null, which clears the selection instead of keeping the old one.
        return null;
    }
}

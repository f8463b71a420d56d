/*
 * Shows an enum value's DescriptionAttribute text, falling back to the member name. The lookup
 * goes through reflection on the field named by ToString. Conversion is one-way.
 */
using Avalonia.Data;
using Avalonia.Data.Converters;
using System;
using System.ComponentModel;
using System.Reflection;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Конвертер для отображения Description атрибутов enum значений.
/// </summary>
public sealed class EnumDescriptionConverter : IValueConverter
{
    public static EnumDescriptionConverter Instance { get; } = new();

    /// <summary>
    /// Private, so Instance is the only way to get this converter.
    /// </summary>
    private EnumDescriptionConverter()
    {
    }

    public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        if (value is not Enum enumValue)
            return value;

        var type = enumValue.GetType();
        // A combined flags value prints as "A, B", which names no member, so it gets the ToString
        // fallback.
        var member = type.GetMember(enumValue.ToString());

        if (member.Length > 0)
        {
            var attr = Attribute.GetCustomAttribute(
                member[0],
                typeof(DescriptionAttribute)) as DescriptionAttribute;

            // An empty description is treated as absent, so the name is shown instead of blank
            // text.
            if (attr != null && !string.IsNullOrEmpty(attr.Description))
                return attr.Description;
        }

        return enumValue.ToString();
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
    {
        // Edits never write back to the enum source.
        return BindingOperations.DoNothing;
    }
}

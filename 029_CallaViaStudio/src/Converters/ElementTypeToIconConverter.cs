/*
 * Maps an element type to a MaterialIconKind value through ElementTypeRegistry, returning the enum
 * value rather than a control. Input that is not an ElementType gets HelpCircleOutline.
 */
using System;
using System.Globalization;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Material.Icons;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Тип элемента → иконка Material.Icons. Делегирует таблицу
/// ElementTypeRegistry.
/// </summary>
public sealed class ElementTypeToIconConverter : IValueConverter
{
    public static readonly ElementTypeToIconConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not ElementType type)
            return MaterialIconKind.HelpCircleOutline;
        return GetIcon(type);
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        throw new NotSupportedException();
    }

    /// <summary>
    /// Static so code can get the same icon without going through a binding.
    /// </summary>
    public static MaterialIconKind GetIcon(ElementType type)
        => ElementTypeRegistry.Instance.GetIcon(type);
}

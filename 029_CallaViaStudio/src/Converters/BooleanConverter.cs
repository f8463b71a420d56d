/*
 * Holds two boolean converters: one inverts a bool in both directions, and the other picks one of
 * two colours named in the binding parameter. Input of the wrong type produces DoNothing from the
 * first and gray from the second.
 */
using System;
using Avalonia.Data.Converters;
using Avalonia.Data;
using Avalonia.Media;

namespace CallaVia.Studio.Converters
{
    /// <summary>
    /// Преобразует bool в обратный bool
    /// </summary>
    public sealed class BooleanNegationConverter : IValueConverter
    {
        public static BooleanNegationConverter Instance { get; } = new();

        /// <summary>
        /// The constructor is private so that bindings go through the shared Instance.
        /// </summary>
        private BooleanNegationConverter() { }

        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b)
                return !b;
            // Non-bool input, including null, leaves the target as it is.
            return BindingOperations.DoNothing;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b)
                return !b;
            return BindingOperations.DoNothing;
        }
    }

    /// <summary>
    /// Преобразует bool в выбранный цвет
    /// Параметр C#: "SecondColor|FirstColor"
    /// </summary>
    public class BooleanToColorConverter : IValueConverter
    {
        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            if (value is bool b && parameter is string s)
            {
                // For the parameter "Green|Red", true parses the first part and false parses the
                // second.
                var colors = s.Split('|');
                // Any other part count, such as a single colour or three, falls through to gray.
                if (colors.Length == 2)
                {
                    var color1 = colors[0];
                    var color2 = colors[1];
                    return Avalonia.Media.Color.Parse(b ? color1 : color2);
                }
            }

            return Colors.Gray;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

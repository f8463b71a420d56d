/*
 * Picks one of two brushes from a boolean binding value; the brushes are fixed at construction,
 * and converting back throws.
 */
using Avalonia.Data.Converters;
using Avalonia.Media;
using System;

namespace CallaVia.Studio.Converters
{
    public sealed class BoolToBrushConverter : IValueConverter
    {
        /// <summary>
        /// Preset for highlighting selected rows: a fixed colour brush when true, transparent
        /// otherwise.
        /// </summary>
        public static readonly BoolToBrushConverter SelectedRowBrush = new(
            new SolidColorBrush(Color.FromArgb(0x33, 0x4F, 0xC3, 0xF7)),
            Brushes.Transparent);

        private readonly IBrush _trueBrush;
        private readonly IBrush _falseBrush;

        public BoolToBrushConverter(IBrush trueBrush, IBrush falseBrush)
        {
            _trueBrush = trueBrush;
            _falseBrush = falseBrush;
        }

        public object? Convert(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            // Only a boxed true selects the first brush; false, null and non-bool values all get
            // the second.
            return value is true ? _trueBrush : _falseBrush;
        }

        public object? ConvertBack(object? value, Type targetType, object? parameter, System.Globalization.CultureInfo culture)
        {
            throw new NotSupportedException();
        }
    }
}

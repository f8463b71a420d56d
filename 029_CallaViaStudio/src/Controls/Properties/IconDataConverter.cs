using System.Buffers.Binary;
using System.Globalization;
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using Avalonia.Platform;

namespace CallaVia.Studio.Controls.Properties;

/// <summary>
/// Turns window or application icon data into a bitmap. The data is a little-endian width and
/// height followed by top-down BGRA pixels; anything else converts to null.
/// </summary>
public sealed class IconDataConverter : IValueConverter
{
    public static readonly IconDataConverter Instance = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is not byte[] { Length: >= 8 } data)
            return null;
        int width = BinaryPrimitives.ReadInt32LittleEndian(data);
        int height = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(4));
        if (width is <= 0 or > 512 || height is <= 0 or > 512 || data.Length != 8 + width * height * 4)
            return null;
        var bitmap = new WriteableBitmap(new PixelSize(width, height), new Vector(96, 96), PixelFormat.Bgra8888, AlphaFormat.Unpremul);
        using var buffer = bitmap.Lock();
        for (var row = 0; row < height; row++)
            Marshal.Copy(data, 8 + row * width * 4, buffer.Address + row * buffer.RowBytes, width * 4);
        return bitmap;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}

/*
 * Loads image files into Bitmaps for binding and keeps each loaded Bitmap in a process-wide cache
 * keyed by path. Missing files, empty paths and load failures all return null.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Конвертер, который напрямую превращает путь к файлу в Bitmap со встроенным 
/// эффективным кэшированием.
/// </summary>
public class PathToImageSourceConverter : IValueConverter
{
    /// <summary>
    /// Keyed by the exact path string and never evicted, so a file changed on disk keeps returning
    /// its first loaded bitmap.
    /// </summary>
    private static readonly Dictionary<string, Bitmap> _cache = new();
    private static readonly Lock _cacheLock = new();

    public object? Convert(object? value, Type targetType, object? parameter, CultureInfo culture)
    {
        if (value is string path && !string.IsNullOrEmpty(path))
        {
            try
            {
                // Missing files return null without a cache entry, so a file created later is
                // picked up.
                if (File.Exists(path))
                {
                    // Loading happens inside the lock, so concurrent calls for the same path never
                    // load it twice.
                    lock (_cacheLock)
                    {
                        if (!_cache.TryGetValue(path, out var bitmap))
                        {
                            bitmap = ImageBitmapLoader.Load(path);
                            _cache[path] = bitmap;
                        }
                        // The same Bitmap instance is shared by every binding to that path.
                        return bitmap;
                    }
                }
            }
            catch (Exception)
            {
                // Игнорируем сбои при загрузке и чтении существующего файла
            }
        }
        // Failed loads are not cached, so the next conversion tries the file again.
        return null;
    }

    public object? ConvertBack(object? value, Type targetType, object? parameter, CultureInfo culture)
        => throw new NotSupportedException();
}

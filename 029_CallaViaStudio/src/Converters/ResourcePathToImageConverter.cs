using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Avalonia.Data;
using Avalonia.Data.Converters;
using Avalonia.Media.Imaging;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.Converters;

/// <summary>
/// Конвертер ResourceReference + ProjectRoot в Bitmap.
/// Использует <see cref="ResourceReference.GetAbsolutePath"/> как единую точку
/// резолва относительных путей — не дублирует логику проекта.
/// </summary>
/// <remarks>
/// Кэш ограничен LRU на 50 изображений.
/// </remarks>
public class ResourcePathToImageConverter : IMultiValueConverter
{
    private const int MaxCacheSize = 50;
    private static readonly Dictionary<string, (Bitmap Bitmap, LinkedListNode<string> LruNode)> _cache = new();
    private static readonly LinkedList<string> _lruOrder = new();
    private static readonly Lock _cacheLock = new();

    public object? Convert(IList<object?> values, Type targetType, object? parameter, CultureInfo culture)
    {
        if (values.Count < 2)
            return null;

        var resource = values[0] as ResourceReference;
        // A missing project root becomes empty, so GetAbsolutePath still gets a string.
        var projectRoot = values[1] as string ?? string.Empty;

        if (resource is null || resource.IsEmpty)
            return null;

        var resolved = resource.GetAbsolutePath(projectRoot);
        if (string.IsNullOrEmpty(resolved))
            return null;

        try
        {
            if (!File.Exists(resolved))
                return null;

            lock (_cacheLock)
            {
                if (_cache.TryGetValue(resolved, out var cachedEntry))
                {
                    // Touch → переместить в LRU-голову.
                    _lruOrder.Remove(cachedEntry.LruNode);
                    // Reusing the existing node moves it to the front without allocating a new
                    // one.
                    _lruOrder.AddFirst(cachedEntry.LruNode);
                    return cachedEntry.Bitmap;
                }

                var bitmap = ImageBitmapLoader.Load(resolved);
                // Cache entries and list nodes are added together, so their counts stay equal and
                // the eviction loop ends.
                var lruNode = _lruOrder.AddFirst(resolved);
                _cache[resolved] = (bitmap, lruNode);

                // Eviction: выкидываем самый старый (хвост LruList).
                // Рассинхронизации нет, потому что в cache пишем вместе с node.
                while (_cache.Count > MaxCacheSize && _lruOrder.Last is not null)
                {
                    var oldestKey = _lruOrder.Last.Value;
                    _lruOrder.RemoveLast();
                    // Evicted bitmaps may still be bound to controls, so they are not disposed here
                    // and are released once nothing references them.
                    _cache.Remove(oldestKey);
                }

                return bitmap;
            }
        }
        catch (Exception)
        {
            // Load or I/O failures show no image rather than breaking the binding.
            return null;
        }
    }

    /// <summary>
    /// Явно очищает кэш миниатюр и освобождает изображения.
    /// </summary>
    public static void ClearCache()
    {
        lock (_cacheLock)
        {
            // Disposes every cached bitmap, including ones still shown; bindings must convert
            // again to get fresh ones.
            foreach (var entry in _cache.Values)
                entry.Bitmap.Dispose();
            _cache.Clear();
            _lruOrder.Clear();
        }
    }
}

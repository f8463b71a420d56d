using System;
using System.Runtime.InteropServices;
using SkiaSharp;

namespace CallaVia.Studio.Camera.Shaders;

/// <summary>
/// The mask bitmap the GPU camera path composites, decoded from an image file.
/// </summary>
public sealed class MaskOverlayData : IDisposable
{
    /// <summary>Unpremultiplied RGBA8888 pixels, stride tightly packed.</summary>
    public required SKImage Image { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }

    /// <summary>
    /// The raw pixels (RGBA8 order, tightly packed).
    /// </summary>
    public byte[] RawRgba { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// Returns null when the file cannot be decoded, has no pixels or cannot be converted; the
    /// caller owns and disposes the result.
    /// </summary>
    public static MaskOverlayData? Load(string path)
    {
        using var source = SKImage.FromEncodedData(path);
        if (source is null)
            return null;

        int width = source.Width, height = source.Height;
        if (width <= 0 || height <= 0)
            return null;

        // The conversion target is fixed at RGBA8888 unpremultiplied, whatever format the file
        // holds, so RawRgba always has four bytes per pixel.
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888, SKAlphaType.Unpremul);
        var buffer = new byte[info.BytesSize];
        // Pinning keeps the GC from moving the array while native code writes through its address.
        var pin = GCHandle.Alloc(buffer, GCHandleType.Pinned);
        try
        {
            if (!source.ReadPixels(info, pin.AddrOfPinnedObject(), info.RowBytes, 0, 0))
                return null;
        }
        finally
        {
            // Unpinned on every path, including the failed read.
            pin.Free();
        }
        // The image gets its own copy, so later writes to RawRgba do not reach Image.
        var decoded = SKImage.FromPixelCopy(info, buffer);
        if (decoded is null)
            return null;

        return new MaskOverlayData { Image = decoded, RawRgba = buffer, Width = width, Height = height };
    }

    public void Dispose()
    {
        Image?.Dispose();
    }
}

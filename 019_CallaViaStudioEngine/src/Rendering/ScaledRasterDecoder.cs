using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// Scale-aware image decoding: choosing a raster target is its job, not
/// the compositor's. Sizes travel in raster pixels, so a covered output
/// dimension is never forced to scale up.
/// </summary>
internal static class ScaledRasterDecoder
{
    internal const float Headroom = 1.25f;

    internal static readonly SKSamplingOptions DownscaleSampling =
        new(SKFilterMode.Linear, SKMipmapMode.Linear);

    internal static (int Width, int Height) RasterSize(int sourceWidth, int sourceHeight, float factor)
    {
        // The negated test also sends NaN, not just factors of 1 or more, to the source size.
        if (sourceWidth <= 0 || sourceHeight <= 0 || !(factor < 1))
            return (sourceWidth, sourceHeight);
        // A factor below 1/max(w,h) still fetches one raster pixel per axis.
        factor = Math.Max(factor, 1f / Math.Max(sourceWidth, sourceHeight));
        return (
            Math.Min(sourceWidth, (int)Math.Ceiling(sourceWidth * factor)),
            Math.Min(sourceHeight, (int)Math.Ceiling(sourceHeight * factor)));
    }

    /// <summary>
    /// Decodes the cheapest raster that still COVERS the requested size: a
    /// native scaled decode when the codec offers a covering one, otherwise a
    /// full-size decode that is then reduced.
    /// </summary>
    internal static SKBitmap? Decode(
        SKCodec codec,
        SKImageInfo info,
        int needWidth,
        int needHeight,
        out bool reduced,
        TransientDecodeBudget? budget = null,
        CancellationToken cancellationToken = default)
    {
        reduced = false;
        cancellationToken.ThrowIfCancellationRequested();
        // A need that covers the source in both axes decodes at full size and takes no budget.
        if (needWidth >= info.Width && needHeight >= info.Height)
            return SKBitmap.Decode(codec, info);

        var native = SmallestNativeScale(codec, info, needWidth, needHeight);
        if (native is { } scale)
        {
            // Native scaled decode is not free, but it never allocates a
            // full-size temporary — so it does not claim one, and therefore
            // never waits on the transient budget.
            var small = SKBitmap.Decode(codec, info.WithSize(scale.Width, scale.Height));
            if (small != null)
            {
                reduced = true;
                // Reduce takes ownership of small and always disposes it.
                return small.Width == needWidth && small.Height == needHeight
                    ? small
                    : Reduce(small, info, needWidth, needHeight);
            }
        }

        // No usable native scale: decode full size, then downscale, bounding
        // the full-size temporary with the caller's transient memory budget.
        using var lease = (budget ?? TransientDecodeBudget.Shared).Acquire(
            (long)info.Width * info.Height * info.BytesPerPixel,
            cancellationToken);
        var full = SKBitmap.Decode(codec, info);
        // A failed full decode returns null with reduced still false.
        if (full == null) return null;
        reduced = true;
        return Reduce(full, info, needWidth, needHeight);
    }

    private static SKBitmap? Reduce(SKBitmap source, SKImageInfo info, int needWidth, int needHeight)
    {
        try
        {
            // Source is disposed on every path, including a failed ScalePixels or a throwing
            // allocation.
            var reduced = new SKBitmap(info.WithSize(needWidth, needHeight));
            if (!source.ScalePixels(reduced, DownscaleSampling))
            {
                reduced.Dispose();
                return null;
            }
            return reduced;
        }
        finally
        {
            source.Dispose();
        }
    }

    private static SKSizeI? SmallestNativeScale(SKCodec codec, SKImageInfo info, int needWidth, int needHeight)
    {
        // A size as wide as the source is not a native scale, so it falls through to the budgeted
        // path.
        bool Covers(SKSizeI size) => size.Width >= needWidth && size.Height >= needHeight && size.Width < info.Width;
        var exact = Math.Max((float)needWidth / info.Width, (float)needHeight / info.Height);
        // Scaling by the larger ratio keeps both axes at or above the need before the codec
        // rounds.
        var scaled = codec.GetScaledDimensions(exact);
        if (Covers(scaled))
            return scaled;
        // The codec may round the exact factor below the need, so a covering
        // size may hide above it: probe the eighths between.
        for (var eighths = Math.Max(1, (int)Math.Ceiling(exact * 8)); eighths < 8; eighths++)
        {
            var candidate = codec.GetScaledDimensions(eighths / 8f);
            if (Covers(candidate)) return candidate;
        }
        return null;
    }

    internal static long BytesOf(SKBitmap? bitmap)
        => bitmap == null ? 0 : (long)bitmap.RowBytes * bitmap.Height;
}

/*
 * Supplies a rasterized PDF page fragment sized to the on-screen pixel footprint, drawn from a
 * shared page raster cache. Prepare works out the pixel size from the destination and the canvas
 * matrix. It releases and reacquires the cache entry when that size changes, on first use, or when
 * an earlier unavailable result can be retried because the cache's availability version moved.
 * TryDraw prepares without waiting and then draws the region if an image is ready. Dispose
 * releases the held entry.
 */
using SkiaSharp;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Rendering;

internal sealed class PdfFragmentImage : IDisposable
{
    private readonly PdfFragmentSource _source;
    private readonly string? _path;
    private PdfPageRasterCache.Entry? _entry;
    private int _width, _height;
    private bool _attempted;
    private long _retryVersion;
    private PdfRasterPriority _priority;

    public PdfFragmentImage(string? path, PdfFragmentSource source)
    {
        _source = source;
        _path = PdfPageRasterCache.NormalizeSourcePath(path);
        _retryVersion = -1;
        _priority = PdfRasterPriority.Visible;
    }

    /// <summary>
    /// Reports the entry's status, or a value derived from the availability version while a retry
    /// is pending, or 0.
    /// </summary>
    internal long Status => _entry?.Status is int status ? status : _retryVersion >= 0 ? PdfPageRasterCache.AvailabilityVersion + 2 : 0;

    internal static (int Width, int Height) PixelSize(PdfFragmentSource source, double elementWidth, double elementHeight, double scaleX, double scaleY)
    {
        // Dividing by the region size gives the pixel size of the whole page.
        double outputWidth = elementWidth / source.Region.Width * scaleX;
        double outputHeight = elementHeight / source.Region.Height * scaleY;
        if (!double.IsFinite(outputWidth) || !double.IsFinite(outputHeight) || outputWidth < 1 || outputHeight < 1) return default;
        // One uniform factor caps the longest side at 8192 and the area at 16,777,216 pixels. For
        // example, 10000×5000 gives factor 0.579 and a size of 5793×2896.
        double availabilityScale = Math.Min(1, Math.Min(8192 / Math.Max(outputWidth, outputHeight), Math.Sqrt(16_777_216.0 / (outputWidth * outputHeight))));
        return (Math.Max(1, (int)Math.Round(outputWidth * availabilityScale)), Math.Max(1, (int)Math.Round(outputHeight * availabilityScale)));
    }

    internal static (int Width, int Height) PixelSize(PdfFragmentSource source, SKRect destination, SKMatrix matrix)
    {
        // Column lengths of the matrix keep rotation or skew from shrinking the computed scale.
        double scaleX = Math.Sqrt((double)matrix.ScaleX * matrix.ScaleX + (double)matrix.SkewY * matrix.SkewY);
        double scaleY = Math.Sqrt((double)matrix.ScaleY * matrix.ScaleY + (double)matrix.SkewX * matrix.SkewX);
        return PixelSize(source, destination.Width, destination.Height, scaleX, scaleY);
    }

    internal void Prepare(SKRect destination, SKMatrix matrix, CancellationToken cancellationToken, bool wait, PdfRasterPriority priority = PdfRasterPriority.Visible)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _priority = priority;
        (int width, int height) = PixelSize(_source, destination, matrix);
        // Reacquires on a size change, on first use, or on a pending retry after the availability
        // version changed.
        if (_width != width || _height != height || !_attempted || (_entry is null && _retryVersion >= 0 && _retryVersion != PdfPageRasterCache.AvailabilityVersion))
        {
            // The old entry is released before it is replaced, so it is not held twice.
            _entry?.Release();
            _entry = null;
            _width = width;
            _height = height;
            _attempted = true;
            _retryVersion = -1;
            // When no entry is returned, Acquire's retry version tells whether a later retry is
            // possible. A negative value means it is not.
            _entry = _path is null ? null : PdfPageRasterCache.Acquire(_path, _source.Page, width, height, out _retryVersion, priority);
            if (_entry is null && _retryVersion < 0) DiagnosticsLogger.Warn(nameof(PdfFragmentImage), "Adaptive PDF raster unavailable; retaining the imported PNG.");
        }
        // Promotes on every call, even without reacquiring.
        _entry?.Promote(priority);
        if (wait && _entry is not null)
        {
            // Blocks until rasterization completes. On cancellation it drops the entry and clears
            // _attempted, so the next Prepare acquires again.
            try { _entry.Completion.WaitAsync(cancellationToken).GetAwaiter().GetResult(); }
            catch (OperationCanceledException)
            {
                _entry.Release();
                _entry = null;
                _attempted = false;
                throw;
            }
        }
    }

    internal bool TryDraw(SKCanvas canvas, SKRect destination, SKPaint paint, SKMatrix matrix)
    {
        // Reuses the last priority and never waits, so drawing does not block on rasterization.
        Prepare(destination, matrix, default, false, _priority);
        if (_entry?.Image is not SKImage image) return false;
        float scaleX = (float)(destination.Width / _source.Region.Width);
        float scaleY = (float)(destination.Height / _source.Region.Height);
        // The page is mapped as a unit square scaled so that the region lands exactly on the
        // destination. The clip then hides the rest of the page.
        var target = SKRect.Create(destination.Left - (float)_source.Region.X * scaleX, destination.Top - (float)_source.Region.Y * scaleY, scaleX, scaleY);
        canvas.ClipRect(destination);
        canvas.DrawImage(image, target, new SKSamplingOptions(SKFilterMode.Nearest, SKMipmapMode.None), paint);
        return true;
    }

    public void Dispose()
    {
        _entry?.Release();
        _entry = null;
    }
}

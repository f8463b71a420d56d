/*
 * Turns the Program frame into one output's frame. The constructor fixes the output size, the
 * scale kernel and a single BGRA surface, which is GPU-backed when the backend has a context and
 * raster otherwise. PrepareImage crops, optionally mirrors, scales and filters into that surface,
 * and keeps the result as the channel's current image. TryReadPixels prepares and then copies that
 * image into a caller buffer as BGRA. TryReadNv12 builds on TryReadPixels and converts that BGRA
 * copy on the CPU. Each readback prepares a fresh image, which disposes the previous one, and
 * every entry point first passes CompositorRenderAccess.VerifyAccess.
 */
using SkiaSharp;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// One output's processing of the Program frame: crop and mirror by the transform, its filters,
/// scaling to the output size, then BGRA or NV12 readback. The prepared image belongs to the
/// channel and stays valid until the next prepare or disposal.
/// </summary>
internal sealed class SkiaProgramFrameChannel : IDisposable
{
    private readonly CompositorRenderAccess _renderAccess;
    private readonly GRContext? _context;
    private readonly int _sourceWidth, _sourceHeight, _width, _height;
    private readonly ProgramFrameTransform? _transform;
    private readonly OutputScaleKernel? _kernel;
    private readonly OutputColorPlan _colorPlan;
    private readonly bool _allowLiveGeometry;
    private readonly SKSurface _surface;
    private readonly SKPaint _paint;
    private SkiaFilterChain? _filterChain;
    private SKImage? _prepared;
    private bool _disposed;

    internal SkiaProgramFrameChannel(ICompositorBackend? backend, CompositorRenderAccess renderAccess,
        int sourceWidth, int sourceHeight, int width, int height, ProgramFrameTransform? transform,
        OutputScaleFilter? scaleFilter, SkiaOutputScaleSource? scaleSource, OutputColorPlan? colorPlan,
        bool allowLiveGeometry)
    {
        _renderAccess = renderAccess;
        _renderAccess.VerifyAccess();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // A transform is checked against the full source size here, so a crop that does not fit
        // the source fails at construction rather than on the first frame.
        transform?.ValidateSource(sourceWidth, sourceHeight);
        _context = backend?.GrContext;
        _sourceWidth = sourceWidth;
        _sourceHeight = sourceHeight;
        _width = width;
        _height = height;
        _transform = transform;
        _colorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
        _allowLiveGeometry = allowLiveGeometry;
        if (scaleFilter is { } filter)
        {
            // The kernel is chosen from the size actually scaled, which is the crop when a
            // transform exists. For example, a 960x540 crop shown at 1920x1080 is resolved as a 2x
            // upscale, even if the source itself is 3840x2160.
            var (inW, inH) = transform is null ? (sourceWidth, sourceHeight) : (transform.SourceWidth, transform.SourceHeight);
            var kernel = OutputResolutionPlan.ResolveScaleKernel(inW, inH, width, height, filter);
            // When the resolved kernel equals the enum's default value, it is stored as null, and
            // PrepareImage then falls back to linear sampling.
            _kernel = kernel == default ? null : kernel;
        }
        var info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul);
        // The GPU surface is tried first. If that attempt returns null, or there is no context, a
        // raster surface is created instead, and only when both fail does construction throw.
        _surface = (_context is null ? null : SKSurface.Create(_context, false, info)) ?? SKSurface.Create(info) ??
            throw new NotSupportedException("The compositor cannot allocate the Program channel surface.");
        // Src blending writes the scaled pixels and their alpha as they are, instead of blending
        // them over what the surface held.
        _paint = new SKPaint { BlendMode = SKBlendMode.Src, IsAntialias = false };
    }

    /// <summary>Identity of this channel's CPU conversion, so outputs with equal keys share one.</summary>
    internal ProgramConversionKey GetConversionKey(ProgramFrameTransform? transform, bool nv12) =>
        new(nv12, _width, _height, _kernel, (transform ?? _transform)!);

    /// <summary>
    /// Draws the crop of <paramref name="source"/> that the transform names (the configured one when
    /// null) at the output size, applies its filters, and returns the channel-owned result.
    /// </summary>
    internal SKImage PrepareImage(SKImage source, ProgramFrameTransform? transform = null)
    {
        _renderAccess.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(source);
        transform ??= _transform;
        // A different transform object is accepted only when it matches the configured one. With
        // live geometry, only the output size must match, so the crop may move or change. Without
        // it, the whole geometry must match. When the passed transform is the configured one, or
        // either transform is null, no check is made.
        if (transform is not null && _transform is not null && !ReferenceEquals(transform, _transform) &&
            (_allowLiveGeometry ? !_transform.HasSameOutputSize(transform) : !_transform.HasSameGeometry(transform)))
            throw new ArgumentException("The Program channel geometry is fixed at creation.", nameof(transform));
        var crop = transform is null
            ? SKRect.Create(0, 0, source.Width, source.Height)
            : SKRect.Create(transform.SourceX, transform.SourceY, transform.SourceWidth, transform.SourceHeight);
        var canvas = _surface.Canvas;
        // Save and Restore keep the mirror transform from accumulating across frames. Clear
        // removes the previous frame's pixels first.
        canvas.Save();
        canvas.Clear(SKColors.Transparent);
        if (transform?.FlipHorizontal == true)
        {
            // Translating by the width and then scaling x by -1 maps x to width - x, mirroring the
            // image within the output rectangle.
            canvas.Translate(_width, 0);
            canvas.Scale(-1, 1);
        }
        // Nearest stays nearest. Bicubic and Lanczos both use Mitchell cubic resampling. A null
        // kernel and any other kernel use linear filtering.
        var sampling = _kernel is OutputScaleKernel.Nearest
            ? new SKSamplingOptions(SKFilterMode.Nearest)
            : _kernel is OutputScaleKernel.Bicubic or OutputScaleKernel.Lanczos
                ? new SKSamplingOptions(SKCubicResampler.Mitchell)
                : new SKSamplingOptions(SKFilterMode.Linear);
        canvas.DrawImage(source, crop, SKRect.Create(0, 0, _width, _height), sampling, _paint);
        canvas.Restore();
        // The flush submits the pending draw before the snapshot is taken from the surface.
        _surface.Flush();
        var image = _surface.Snapshot();
        if (transform is { Filters.Count: > 0 } && SkiaFilterChain.HasApplicableFilters(transform.Filters))
        {
            _filterChain ??= new SkiaFilterChain(_context, _renderAccess, _colorPlan);
            var filtered = _filterChain.Render(image, transform.Filters);
            // The filter result replaces the snapshot only when it is a distinct image, and the
            // unused snapshot is disposed. A null result, or the same image returned, keeps the
            // unfiltered frame.
            if (filtered is not null && !ReferenceEquals(filtered, image))
            {
                image.Dispose();
                image = filtered;
            }
        }
        // The old image is released only after the new one exists, so an image returned to a
        // caller stays valid until the next prepare or Dispose.
        _prepared?.Dispose();
        _prepared = image;
        return image;
    }

    /// <summary>
    /// Prepares the frame for an SDR consumer; the channel surface is 8-bit BGRA, so its result is
    /// already SDR.
    /// </summary>
    internal SKImage PrepareSdrImage(SKImage source, ProgramFrameTransform? transform = null) =>
        PrepareImage(source, transform);

    /// <summary>Writes the prepared frame as premultiplied BGRA rows of width * 4 bytes.</summary>
    internal bool TryReadPixels(SKImage source, ProgramFrameTransform? transform, Span<byte> destination)
    {
        // The size check runs before PrepareImage, so an undersized buffer throws without
        // replacing the current prepared image. The checked multiply throws OverflowException on
        // sizes beyond int.
        if (destination.Length < checked(_width * _height * 4))
            throw new ArgumentException("Destination cannot hold the channel BGRA frame.", nameof(destination));
        var image = PrepareImage(source, transform);
        var info = new SKImageInfo(_width, _height, SKColorType.Bgra8888, SKAlphaType.Premul);
        unsafe
        {
            // The row stride is width * 4 bytes, so a 1280-wide output has 5120-byte rows with no
            // padding.
            fixed (byte* pixels = destination)
                return image.ReadPixels(info, (nint)pixels, _width * 4, 0, 0);
        }
    }

    /// <summary>
    /// Writes the prepared frame as NV12: BT.709 limited-range luma rows, then interleaved Cb/Cr
    /// rows of 2x2 averages.
    /// </summary>
    internal bool TryReadNv12(SKImage source, ProgramFrameTransform? transform, Span<byte> destination)
    {
        // Each chroma sample covers a 2x2 block of pixels, so odd dimensions would leave a partial
        // block.
        if (((_width | _height) & 1) != 0)
            throw new InvalidOperationException("NV12 output requires even width and height.");
        // A 1920x1080 frame needs 2,073,600 luma bytes plus 1,036,800 chroma bytes, which is
        // 3,110,400 in all.
        if (destination.Length < checked(_width * _height / 2 * 3))
            throw new ArgumentException("Destination cannot hold the channel NV12 frame.", nameof(destination));
        var bgra = new byte[checked(_width * _height * 4)];
        if (!TryReadPixels(source, transform, bgra)) return false;
        var luma = destination[..(_width * _height)];
        var chroma = destination.Slice(_width * _height, _width * _height / 2);
        for (int y = 0; y < _height; y++)
        for (int x = 0; x < _width; x++)
        {
            int p = (y * _width + x) * 4;
            double r = bgra[p + 2] / 255.0, g = bgra[p + 1] / 255.0, b = bgra[p] / 255.0;
            // Luma is BT.709 luma scaled into the limited range. White gives 0.0627451 + 0.8588235
            // = 0.9215686, which is 235 after ToByte, and black gives 16.
            luma[y * _width + x] = ToByte(0.0627451 + 0.8588235 * (0.2126 * r + 0.7152 * g + 0.0722 * b));
        }
        for (int y = 0; y < _height / 2; y++)
        for (int x = 0; x < _width / 2; x++)
        {
            double r = 0, g = 0, b = 0;
            for (int dy = 0; dy < 2; dy++)
            for (int dx = 0; dx < 2; dx++)
            {
                int p = ((y * 2 + dy) * _width + x * 2 + dx) * 4;
                r += bgra[p + 2]; g += bgra[p + 1]; b += bgra[p];
            }
            // Each sum is divided by four pixels and by 255, which averages the block and converts
            // it to the 0..1 range.
            r /= 4 * 255.0; g /= 4 * 255.0; b /= 4 * 255.0;
            // Each chroma row is width bytes long and holds width/2 Cb,Cr pairs. Block x = 3
            // therefore writes bytes 6 and 7 of its row. Gray input gives 0.5019608, which is 128.
            chroma[y * _width + x * 2] = ToByte(0.5019608 + 0.8784314 * (-0.1146 * r - 0.3854 * g + 0.5 * b));
            chroma[y * _width + x * 2 + 1] = ToByte(0.5019608 + 0.8784314 * (0.5 * r - 0.4542 * g - 0.0458 * b));
        }
        return true;
    }

    /// <summary>
    /// The value is rounded to the nearest step and then clamped, so overshoot lands on 0 or 255
    /// instead of wrapping.
    /// </summary>
    private static byte ToByte(double value) => (byte)Math.Clamp((int)Math.Round(value * 255.0), 0, 255);

    public void Dispose()
    {
        // Repeated calls return after the access check and do nothing more. Disposing the channel
        // also disposes the last prepared image, which invalidates any image a caller still holds.
        _renderAccess.VerifyAccess();
        if (_disposed) return;
        _disposed = true;
        _prepared?.Dispose();
        _filterChain?.Dispose();
        _paint.Dispose();
        _surface.Dispose();
    }
}

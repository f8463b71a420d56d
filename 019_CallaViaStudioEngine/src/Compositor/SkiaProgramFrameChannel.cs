using System.Runtime.InteropServices;
using CallaVia.Studio.Engine.Output;
using SkiaSharp;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// Turns the retained Program image into one output's frame: crops, mirrors and scales it by the
/// transform to the channel size, applies the transform's color correction, and reads the result
/// back as BGRA or packed NV12 (BT.709 limited range, 2x2-averaged chroma).
/// </summary>
internal sealed class SkiaProgramFrameChannel : IDisposable
{
    private readonly GRContext? _context;
    private readonly CompositorRenderAccess _renderAccess;
    private readonly int _sourceWidth;
    private readonly int _sourceHeight;
    private readonly ProgramFrameTransform? _transform;
    private readonly OutputScaleFilter? _scaleFilter;
    private readonly bool _allowLiveGeometry;
    private SKSurface? _surface;
    private byte[] _bgra = [];
    private bool _disposed;

    internal SkiaProgramFrameChannel(ICompositorBackend? backend, CompositorRenderAccess renderAccess,
        int sourceWidth, int sourceHeight, int width, int height, ProgramFrameTransform? transform,
        OutputScaleFilter? scaleFilter, SkiaOutputScaleSource? scaleSource, OutputColorPlan? colorPlan,
        bool allowLiveGeometry)
    {
        ArgumentNullException.ThrowIfNull(renderAccess);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        _renderAccess = renderAccess;
        _context = backend?.GrContext;
        _sourceWidth = sourceWidth;
        _sourceHeight = sourceHeight;
        Width = width;
        Height = height;
        _transform = transform;
        _scaleFilter = scaleFilter;
        _allowLiveGeometry = allowLiveGeometry;
    }

    internal int Width { get; }
    internal int Height { get; }

    internal ProgramConversionKey GetConversionKey(ProgramFrameTransform? transform, bool nv12)
    {
        OutputScaleKernel? kernel = _scaleFilter is { } filter
            ? OutputResolutionPlan.ResolveScaleKernel(_sourceWidth, _sourceHeight, Width, Height, filter)
            : null;
        return new ProgramConversionKey(nv12, Width, Height, kernel, Resolve(transform)!);
    }

    internal SKImage PrepareImage(SKImage source, ProgramFrameTransform? transform = null)
    {
        _renderAccess.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentNullException.ThrowIfNull(source);
        var surface = EnsureSurface();
        var effective = Resolve(transform);
        var canvas = surface.Canvas;
        canvas.Clear(SKColors.Black);
        var sourceRect = effective is null
            ? SKRect.Create(source.Width, source.Height)
            : SKRect.Create(effective.SourceX, effective.SourceY, effective.SourceWidth, effective.SourceHeight);
        using var paint = new SKPaint { IsAntialias = false, BlendMode = SKBlendMode.Src };
        using var colorFilter = effective is null ? null : CreateColorFilter(effective);
        paint.ColorFilter = colorFilter;
        canvas.Save();
        if (effective?.FlipHorizontal == true)
        {
            canvas.Translate(Width, 0);
            canvas.Scale(-1, 1);
        }
        canvas.DrawImage(source, sourceRect, SKRect.Create(Width, Height), Sampling, paint);
        canvas.Restore();
        canvas.Flush();
        return surface.Snapshot();
    }

    /// <summary>The channel renders into an 8-bit sRGB target, so its image is already SDR.</summary>
    internal SKImage PrepareSdrImage(SKImage source, ProgramFrameTransform? transform) =>
        PrepareImage(source, transform);

    internal bool TryReadPixels(SKImage? source, ProgramFrameTransform? transform, Span<byte> destination)
    {
        if (source is null) return false;
        var stride = checked(Width * 4);
        if (destination.Length < checked(stride * Height))
            throw new ArgumentException("Destination cannot hold the channel BGRA frame.", nameof(destination));
        using var image = PrepareImage(source, transform);
        var info = new SKImageInfo(Width, Height, SKColorType.Bgra8888, SKAlphaType.Premul);
        unsafe
        {
            fixed (byte* pixels = destination)
                return _surface!.ReadPixels(info, (nint)pixels, stride, 0, 0);
        }
    }

    internal bool TryReadNv12(SKImage? source, ProgramFrameTransform? transform, Span<byte> destination)
    {
        if (((Width | Height) & 1) != 0)
            throw new InvalidOperationException("NV12 output requires even width and height.");
        if (destination.Length < checked(Width * Height / 2 * 3))
            throw new ArgumentException("Destination cannot hold the channel NV12 frame.", nameof(destination));
        if (_bgra.Length != Width * Height * 4) _bgra = new byte[checked(Width * Height * 4)];
        if (!TryReadPixels(source, transform, _bgra)) return false;
        ConvertBgraToNv12(_bgra, Width, Height, destination);
        return true;
    }

    public void Dispose()
    {
        _renderAccess.VerifyAccess();
        if (_disposed) return;
        _disposed = true;
        _surface?.Dispose();
        _surface = null;
    }

    private ProgramFrameTransform? Resolve(ProgramFrameTransform? transform)
    {
        if (transform is null) return _transform;
        // Without live geometry the channel keeps the size it was built for; only content such as
        // color correction may change per frame.
        if (_transform is not null && !_allowLiveGeometry && !transform.HasSameGeometry(_transform))
            throw new InvalidOperationException("The Program channel geometry is fixed for its lifetime.");
        return transform;
    }

    private SKSamplingOptions Sampling => _scaleFilter switch
    {
        OutputScaleFilter.Bicubic => new SKSamplingOptions(SKCubicResampler.Mitchell),
        OutputScaleFilter.Lanczos => new SKSamplingOptions(SKCubicResampler.CatmullRom),
        _ => new SKSamplingOptions(SKFilterMode.Linear, SKMipmapMode.None),
    };

    private SKSurface EnsureSurface()
    {
        if (_surface is not null) return _surface;
        var info = new SKImageInfo(Width, Height, SKColorType.Rgba8888, SKAlphaType.Premul, SKColorSpace.CreateSrgb());
        _surface = (_context is { IsAbandoned: false } context ? SKSurface.Create(context, false, info) : null)
            ?? SKSurface.Create(info)
            ?? throw new NotSupportedException("The compositor cannot create the Program channel surface.");
        return _surface;
    }

    /// <summary>Brightness, contrast, saturation, hue and white balance as one matrix; gamma as a table.</summary>
    private static SKColorFilter? CreateColorFilter(ProgramFrameTransform transform)
    {
        SKColorFilter? result = null;
        foreach (var filter in transform.Filters)
        {
            if (!filter.Enabled) continue;
            float brightness = filter.GetFloat("brightness"), contrast = filter.GetFloat("contrast", 1f),
                saturation = filter.GetFloat("saturation", 1f), gamma = filter.GetFloat("gamma", 1f),
                hue = filter.GetFloat("hue") * MathF.PI / 180f, temperature = filter.GetFloat("wb_temperature"),
                tint = filter.GetFloat("wb_tint");
            const float lr = 0.2126f, lg = 0.7152f, lb = 0.0722f;
            float cos = MathF.Cos(hue), sin = MathF.Sin(hue);
            // Hue rotation about the luma axis, then saturation toward luma.
            float[] hueMatrix =
            [
                lr + cos * (1 - lr) - sin * lr, lg - cos * lg - sin * lg, lb - cos * lb + sin * (1 - lb),
                lr - cos * lr + sin * 0.143f, lg + cos * (1 - lg) + sin * 0.140f, lb - cos * lb - sin * 0.283f,
                lr - cos * lr - sin * (1 - lr), lg - cos * lg + sin * lg, lb + cos * (1 - lb) + sin * lb,
            ];
            float[] gains = [contrast * (1 + 0.1f * temperature), contrast * (1 + 0.1f * tint), contrast * (1 - 0.1f * temperature)];
            var offset = brightness + 0.5f * (1 - contrast);
            var matrix = new float[20];
            for (var row = 0; row < 3; row++)
            {
                for (var column = 0; column < 3; column++)
                {
                    var saturated = saturation * hueMatrix[row * 3 + column] +
                        (1 - saturation) * (column == 0 ? lr : column == 1 ? lg : lb);
                    matrix[row * 5 + column] = gains[row] * saturated;
                }
                matrix[row * 5 + 4] = offset;
            }
            matrix[18] = 1;
            var step = SKColorFilter.CreateColorMatrix(matrix);
            if (Math.Abs(gamma - 1f) > 1e-6f)
            {
                var table = new byte[256];
                for (var i = 0; i < 256; i++)
                    table[i] = (byte)Math.Clamp(MathF.Round(255f * MathF.Pow(i / 255f, 1f / gamma)), 0, 255);
                using var gammaFilter = SKColorFilter.CreateTable(null, table, table, table);
                var combined = SKColorFilter.CreateCompose(gammaFilter, step);
                step.Dispose();
                step = combined;
            }
            if (result is null) result = step;
            else
            {
                var combined = SKColorFilter.CreateCompose(step, result);
                result.Dispose();
                step.Dispose();
                result = combined;
            }
        }
        return result;
    }

    private static void ConvertBgraToNv12(ReadOnlySpan<byte> bgra, int width, int height, Span<byte> nv12)
    {
        var chroma = nv12[(width * height)..];
        for (var y = 0; y < height; y++)
        {
            for (var x = 0; x < width; x++)
            {
                var p = (y * width + x) * 4;
                nv12[y * width + x] = Luma(bgra[p + 2], bgra[p + 1], bgra[p]);
            }
        }
        for (var y = 0; y < height; y += 2)
        {
            for (var x = 0; x < width; x += 2)
            {
                float r = 0, g = 0, b = 0;
                for (var dy = 0; dy < 2; dy++)
                {
                    for (var dx = 0; dx < 2; dx++)
                    {
                        var p = ((y + dy) * width + x + dx) * 4;
                        b += bgra[p]; g += bgra[p + 1]; r += bgra[p + 2];
                    }
                }
                r /= 4 * 255f; g /= 4 * 255f; b /= 4 * 255f;
                var index = y / 2 * width + x;
                chroma[index] = ToByte(128f / 255f + 0.8784314f * (-0.1146f * r - 0.3854f * g + 0.5f * b));
                chroma[index + 1] = ToByte(128f / 255f + 0.8784314f * (0.5f * r - 0.4542f * g - 0.0458f * b));
            }
        }
    }

    private static byte Luma(byte r, byte g, byte b) =>
        ToByte(0.0627451f + 0.8588235f * (0.2126f * r + 0.7152f * g + 0.0722f * b) / 255f);

    private static byte ToByte(float value) => (byte)Math.Clamp(MathF.Round(value * 255f), 0f, 255f);
}

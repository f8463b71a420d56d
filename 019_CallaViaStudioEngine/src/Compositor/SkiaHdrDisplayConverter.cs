/*
 * Turns a premultiplied linear Rec.709 half-float frame into an 8-bit premultiplied sRGB BGRA
 * frame of the same size. It does this by drawing the frame through a runtime shader that
 * tone-maps highlights above SDR white. The constructor builds one surface, one shader program and
 * one paint, and every conversion reuses them. Render keeps its last snapshot and returns it again
 * while the same source object is passed; RenderSource always redraws and returns a frame source
 * built over the surface. Each entry point first checks render access, and a failed constructor
 * disposes what it built, quarantining the instance if that cleanup throws.
 */
using SkiaSharp;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

internal sealed class SkiaHdrDisplayConverter : IDisposable
{
    /// <summary>
    /// A null context selects a CPU raster surface; otherwise the surface and every conversion use
    /// that GPU context.
    /// </summary>
    private readonly GRContext? _context;
    private readonly CompositorRenderAccess _renderAccess;
    private readonly int _width;
    private readonly int _height;
    private readonly SKColorSpace _linearColorSpace;
    private readonly SKColorSpace _srgbColorSpace;
    private readonly SKSurface _surface;
    private readonly SKImageInfo _info;
    private readonly SkiaRuntimeShaderProgram _program;
    private readonly SKPaint _paint;
    /// <summary>
    /// _source and _frame act as a one-entry memo for Render: the source object last converted and
    /// the snapshot made from it.
    /// </summary>
    private SKImage? _source;
    private SKImage? _frame;
    private bool _disposed;

    internal SkiaHdrDisplayConverter(
        GRContext? context,
        CompositorRenderAccess renderAccess,
        int width,
        int height,
        Hdr10OutputSettings settings)
    {
        ArgumentNullException.ThrowIfNull(renderAccess);
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        settings.ValidateLinearRec709F16Scene();
        _renderAccess = renderAccess;
        _renderAccess.VerifyAccess();
        _context = context;
        _width = width;
        _height = height;
        try
        {
            _linearColorSpace = SKColorSpace.CreateSrgbLinear();
            _srgbColorSpace = SKColorSpace.CreateSrgb();
            _info = new SKImageInfo(width, height, SKColorType.Bgra8888, SKAlphaType.Premul, _srgbColorSpace);
            // The bool passed with a context is Skia's budgeted flag, so the GPU surface is
            // created unbudgeted.
            _surface = context is null
                ? SKSurface.Create(_info)
                : SKSurface.Create(context, false, _info);
            if (_surface is null)
            {
                throw new InvalidOperationException("Cannot allocate the HDR Program SDR display derivative.");
            }

            // The shader unpremultiplies each pixel and scales it so that a scene value of 1.0
            // equals whiteNits. When peakNits exceeds whiteNits, it converts the brightest channel
            // to a PQ code and, above a knee, rolls it off along a Hermite spline so that peakNits
            // lands on whiteNits; the same factor then scales all three channels. Maxima below
            // about 0.61 nits are left unscaled. Example with white 203 and peak 1000: PQ values
            // are about 0.58 and 0.75, so outputPeak is about 0.77 and the knee about 0.66.
            _program = new SkiaRuntimeShaderProgram(
                """
                uniform shader source;
                uniform float whiteNits;
                uniform float peakNits;

                float nitsToPq(float nits) {
                    float p = pow(clamp(nits / 10000.0, 0.0, 1.0), 2610.0 / 16384.0);
                    return pow(((3424.0 / 4096.0) + (2413.0 / 128.0) * p) /
                        (1.0 + (2392.0 / 128.0) * p), 2523.0 / 32.0);
                }

                float pqToNits(float code) {
                    float p = pow(clamp(code, 0.0, 1.0), 32.0 / 2523.0);
                    return 10000.0 * pow(max(p - (3424.0 / 4096.0), 0.0) /
                        ((2413.0 / 128.0) - (2392.0 / 128.0) * p), 16384.0 / 2610.0);
                }

                float targetPq(float maximumPq) {
                    float inputPeak = nitsToPq(peakNits);
                    float normalized = clamp(maximumPq / inputPeak, 0.0, 1.0);
                    float outputPeak = nitsToPq(whiteNits) / inputPeak;
                    float knee = 1.5 * outputPeak - 0.5;
                    float mapped = normalized;
                    if (normalized > knee) {
                        float t = (normalized - knee) / (1.0 - knee);
                        float squared = t * t;
                        float cubed = squared * t;
                        mapped = (2.0 * cubed - 3.0 * squared + 1.0) * knee +
                            (cubed - 2.0 * squared + t) * (1.0 - knee) +
                            (-2.0 * cubed + 3.0 * squared) * outputPeak;
                    }
                    return mapped * inputPeak;
                }

                float linearToSrgb(float value) {
                    value = clamp(value, 0.0, 1.0);
                    return value <= 0.0031308 ? value * 12.92 :
                        1.055 * pow(value, 1.0 / 2.4) - 0.055;
                }

                half4 main(float2 position) {
                    float4 value = source.eval(position);
                    if (value.a <= 0.0) return half4(0);
                    float3 nits = value.rgb * (whiteNits / value.a);
                    float maximum = max(max(nits.r, nits.g), nits.b);
                    float scale = peakNits <= whiteNits || maximum <= 6.10352e-5 * 10000.0 ? 1.0 :
                        pqToNits(targetPq(nitsToPq(maximum))) / max(6.10352e-5 * 10000.0, maximum);
                    float3 normalized = nits * (scale / whiteNits);
                    return half4(float3(linearToSrgb(normalized.r), linearToSrgb(normalized.g),
                        linearToSrgb(normalized.b)) * value.a, value.a);
                }
                """,
                "HDR display");
            // Uniforms are set once, so a converter keeps the white and peak levels it was built
            // with for its whole life.
            _program.SetUniform("whiteNits", settings.SdrWhiteNits);
            _program.SetUniform("peakNits", settings.NominalPeakNits);
            // Draw passes exactly one child handle, so the compiled program must expose a single
            // child named source at index 0.
            if (_program.ChildCount != 1 || _program.ChildIndex("source") != 0)
            {
                throw new InvalidOperationException(
                    "The HDR display shader must sample exactly one source child.");
            }

            // Src blending without antialiasing makes each draw replace every surface pixel
            // instead of blending over the previous frame.
            _paint = new SKPaint { BlendMode = SKBlendMode.Src, IsAntialias = false };
        }
        catch (Exception initializationFailure)
        {
            // Dispose copes with fields that are still null after a partial construction;
            // _renderAccess is assigned before the try, so its access check can run.
            try
            {
                Dispose();
            }
            catch (Exception cleanupFailure)
            {
                // If cleanup also fails, both failures are wrapped, and the instance is passed to
                // CompositorResourceQuarantine.Retain before the wrapper is thrown.
                var quarantined = new CompositorRenderCleanupException(
                    initializationFailure,
                    cleanupFailure);
                CompositorResourceQuarantine.Retain(this, quarantined);
                throw quarantined;
            }

            throw;
        }
    }

    /// <summary>
    /// The memo is keyed on object identity: passing the same SKImage again returns the retained
    /// snapshot without redrawing, so pixels changed behind the same reference are not picked up.
    /// The returned image stays owned by the converter and is disposed on the next redraw, on
    /// Invalidate or on Dispose.
    /// </summary>
    internal SKImage Render(SKImage source)
    {
        Validate(source);
        if (ReferenceEquals(source, _source) && _frame is not null)
        {
            return _frame;
        }

        // Disposes the previous snapshot before the surface is drawn over.
        Invalidate();
        Draw(source);
        _frame = _surface.Snapshot() ??
            throw new InvalidOperationException(
                "Cannot retain the HDR Program SDR display derivative.");
        _source = source;
        return _frame;
    }

    internal SkiaFrameSource RenderSource(SkiaFrameSource source)
    {
        Validate(source);
        // Clears the Render memo, so a later Render of the earlier source redraws instead of
        // returning a frame made before this draw.
        Invalidate();
        Draw(source);
        return SkiaFrameSource.FromSurface(_surface, _context, _info);
    }

    private void Validate(SkiaFrameSource source)
    {
        _renderAccess.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        source.EnsureLive(nameof(source));
        // A GPU converter refuses to run on a released or abandoned context; a raster converter
        // skips this check.
        if (_context is not null &&
            (_context.Handle == 0 || _context.IsAbandoned))
        {
            throw new InvalidOperationException(
                "HDR display conversion requires a live GPU context.");
        }

        // Only same-size premultiplied RgbaF16 in linear sRGB passes; a size mismatch is rejected,
        // never scaled.
        if (source.Width != _width || source.Height != _height ||
            source.ColorType != SKColorType.RgbaF16 ||
            source.AlphaType != SKAlphaType.Premul ||
            source.ColorSpace is not { } colorSpace ||
            !SKColorSpace.Equal(colorSpace, _linearColorSpace))
        {
            throw new ArgumentException(
                "HDR display conversion requires matching premultiplied linear Rec.709 F16 pixels.",
                nameof(source));
        }

        // IsForeignTexture is given this converter's context, so a texture that belongs to a
        // different context is rejected.
        if (source.IsForeignTexture(_context))
        {
            throw new ArgumentException(
                "HDR display conversion cannot borrow a foreign GPU texture.",
                nameof(source));
        }
    }

    private void Draw(SkiaFrameSource source)
    {
        try
        {
            // raw: true builds a raw image shader, which skips Skia's colour-space conversion, so
            // the runtime shader receives the linear values unchanged.
            using (var shader = source.CreateShader(
                raw: true,
                SKSamplingOptions.Default))
            using (var effectShader = _program.CreateShader([shader.Handle]))
            {
                // The paint takes its own reference to the effect shader, so disposing the
                // temporary shaders at the end of this block does not unbind it.
                SkiaNativeShaders.Bind(_paint, effectShader);
            }

            _surface.Canvas.DrawRect(0, 0, _width, _height, _paint);
        }
        finally
        {
            // Clearing the shader in finally stops the paint from holding the source between
            // draws, even when drawing throws.
            _paint.Shader = null;
        }
    }

    internal void Invalidate()
    {
        _renderAccess.VerifyAccess();
        ObjectDisposedException.ThrowIf(_disposed, this);
        _source = null;
        _frame?.Dispose();
        _frame = null;
    }

    public void Dispose()
    {
        _renderAccess.VerifyAccess();
        if (_disposed)
            return;

        // Invalidate has to run before _disposed is set, because it throws once the flag is true.
        Invalidate();
        _paint?.Dispose();
        _program?.Dispose();
        _surface?.Dispose();
        _srgbColorSpace?.Dispose();
        _linearColorSpace?.Dispose();
        _disposed = true;
    }
}

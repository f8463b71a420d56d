/*
 * Renders a GPU source image into two textures supplied by the caller: a full-size luma plane and
 * a half-size interleaved chroma plane. The output is 8-bit NV12, or P010 with HDR10 PQ encoding
 * when Hdr10OutputSettings is given. The constructor checks the geometry, wraps both textures as
 * Skia surfaces and compiles one runtime shader per plane, undoing partial setup if any step
 * fails. Each frame runs Draw, which validates the source and renders both planes. After GPU
 * completion, ReleaseSource clears the bound shader so the next Draw or Dispose can proceed. Every
 * entry point must run on the thread that constructed the instance.
 */
using System;
using System.Linq;
using SkiaSharp;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>Converts a GPU source image into NV12 or HDR10 P010 encoder planes (must be called on the render owner thread).</summary>
internal sealed class SkiaYuvPlaneConverter : IDisposable
{
    private readonly GRContext _context;
    private readonly int _width, _height;
    private readonly SKSurface _ySurface, _uvSurface;
    private readonly SkiaRuntimeShaderProgram _yProgram, _uvProgram;
    private readonly SKPaint _paint;
    private readonly Hdr10OutputSettings? _hdr10Output;
    private readonly SKColorSpace _linearColorSpace;
    private bool _hasBindings, _disposed;
    /// <summary>
    /// The thread that runs the constructor becomes the owner, and EnsureThread checks later calls
    /// against it.
    /// </summary>
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    internal SkiaYuvPlaneConverter(GRContext context, GRBackendTexture yTexture, GRBackendTexture uvTexture, Hdr10OutputSettings? hdr10Output = null)
    {
        ArgumentNullException.ThrowIfNull(context); ArgumentNullException.ThrowIfNull(yTexture); ArgumentNullException.ThrowIfNull(uvTexture); _context = context;
        _hdr10Output = hdr10Output;
        // The context is checked for liveness before MaxTextureSize is read or any surface is
        // created on it.
        EnsureContext();
        hdr10Output?.ValidateLinearRec709F16Scene();
        // For HDR, EnsureAvailable is called on the context before any surface or shader exists,
        // so a failure here leaves nothing for the catch block to dispose.
        if (hdr10Output is not null) SkiaRuntimeShaderPrecision.EnsureAvailable(context);
        _width = yTexture.Width; _height = yTexture.Height;
        // Y must be even in both dimensions, with UV exactly half. For example, Y at 1920x1080
        // requires UV at 960x540, while a width of 1921 fails the (_width | _height) & 1 test.
        if (_width <= 0 || _height <= 0 || ((_width | _height) & 1) != 0 || uvTexture.Width != _width / 2 || uvTexture.Height != _height / 2 || _width > context.MaxTextureSize || _height > context.MaxTextureSize)
            throw new ArgumentException("YUV plane textures require even full-size Y and half-size interleaved UV geometry.");
        try
        {
            var hdr = hdr10Output is not null;
            // In SDR mode this field stays null, which is why rollback and Dispose release it with
            // ?.
            _linearColorSpace = hdr ? SKColorSpace.CreateSrgbLinear() : null!;
            // HDR luma uses Alpha16, a single 16-bit channel stored as alpha, so the HDR luma
            // shader writes its value into the fourth component of half4.
            _ySurface = SKSurface.Create(
                context,
                yTexture,
                GRSurfaceOrigin.TopLeft,
                0,
                hdr ? SKColorType.Alpha16 : SKColorType.R8Unorm
            ) ?? throw new NotSupportedException("The GPU cannot render into the imported encoder luma plane.");
            _uvSurface = SKSurface.Create(
                context,
                uvTexture,
                GRSurfaceOrigin.TopLeft,
                0,
                hdr ? SKColorType.Rg1616 : SKColorType.Rg88
            ) ?? throw new NotSupportedException("The GPU cannot render into the imported encoder chroma plane.");
            // Each NV12 shader floors the fragment coordinate and samples at pixel centres (+0.5).
            // Luma maps y in [0,1] to 0.0627451..0.9215686. Chroma averages the four source pixels
            // of a 2x2 block: UV pixel (3,2) reads source pixels (6..7, 4..5).
            const string Y = "uniform shader source;\n\nfloat nv12Luma(float2 pixel) {\n    float3 rgb = source.eval(pixel + 0.5).rgb;\n    float y = dot(rgb, float3(0.2126, 0.7152, 0.0722));\n    return clamp(0.0627451 + 0.8588235 * y, 0.0, 1.0);\n}\n\nfloat2 nv12Chroma(float2 block) {\n    float2 corner = block * 2.0 + 0.5;\n    float3 rgb = (source.eval(corner).rgb + source.eval(corner + float2(1, 0)).rgb +\n        source.eval(corner + float2(0, 1)).rgb + source.eval(corner + float2(1, 1)).rgb) * 0.25;\n    float cb = dot(rgb, float3(-0.1146, -0.3854, 0.5));\n    float cr = dot(rgb, float3(0.5, -0.4542, -0.0458));\n    return clamp(float2(0.5019608) + 0.8784314 * float2(cb, cr), 0.0, 1.0);\n}\nhalf4 main(float2 coordinate) {\n    float y = nv12Luma(floor(coordinate));\n    return half4(y, 0, 0, 1);\n}",
                U = "uniform shader source;\n\nfloat nv12Luma(float2 pixel) {\n    float3 rgb = source.eval(pixel + 0.5).rgb;\n    float y = dot(rgb, float3(0.2126, 0.7152, 0.0722));\n    return clamp(0.0627451 + 0.8588235 * y, 0.0, 1.0);\n}\n\nfloat2 nv12Chroma(float2 block) {\n    float2 corner = block * 2.0 + 0.5;\n    float3 rgb = (source.eval(corner).rgb + source.eval(corner + float2(1, 0)).rgb +\n        source.eval(corner + float2(0, 1)).rgb + source.eval(corner + float2(1, 1)).rgb) * 0.25;\n    float cb = dot(rgb, float3(-0.1146, -0.3854, 0.5));\n    float cr = dot(rgb, float3(0.5, -0.4542, -0.0458));\n    return clamp(float2(0.5019608) + 0.8784314 * float2(cb, cr), 0.0, 1.0);\n}\nhalf4 main(float2 coordinate) {\n    float2 uv = nv12Chroma(floor(coordinate));\n    return half4(uv.x, uv.y, 0, 1);\n}";
            // The HDR shaders zero any non-finite or out-of-range half-float input, convert linear
            // Rec.709 to Rec.2020 and scale by sdrWhiteNits. When the brightest channel exceeds
            // nominalPeakNits, all three channels are scaled down together, which keeps the hue.
            // The result is PQ-encoded and split into Y, Cb and Cr.
            const string XyzLinear = "uniform shader source;\nuniform float sdrWhiteNits;\nuniform float nominalPeakNits;\n\nfloat cleanF16(float value) {\n    return value >= -65504.0 && value <= 65504.0 ? value : 0.0;\n}\n\nfloat3 loadLinear(float2 pixel) {\n    float3 rgb = source.eval(pixel + 0.5).rgb;\n    return float3(cleanF16(rgb.r), cleanF16(rgb.g), cleanF16(rgb.b));\n}\n\nfloat3 rec709ToRec2020(float3 rgb) {\n    return float3(\n        dot(rgb, float3(0.62740389593469903, 0.32928303837788370, 0.043313065687417225)),\n        dot(rgb, float3(0.069097289358232075, 0.91954039507545871, 0.011362315566309178)),\n        dot(rgb, float3(0.016391438875150280, 0.088013307877225749, 0.89559525324762401)));\n}\n\nfloat nitsToPq(float nits) {\n    float powered = pow(clamp(nits / 10000.0, 0.0, 1.0), 2610.0 / 16384.0);\n    return pow(((3424.0 / 4096.0) + (2413.0 / 128.0) * powered) /\n        (1.0 + (2392.0 / 128.0) * powered), 2523.0 / 32.0);\n}\n\nfloat3 encodeYuv(float3 linearRec709) {\n    float3 nits = max(rec709ToRec2020(linearRec709), float3(0.0)) * sdrWhiteNits;\n    float maximum = max(nits.r, max(nits.g, nits.b));\n    if (maximum > nominalPeakNits) nits *= nominalPeakNits / maximum;\n    float3 encoded = float3(nitsToPq(nits.r), nitsToPq(nits.g), nitsToPq(nits.b));\n    float y = dot(encoded, float3(0.2627, 1.0 - 0.2627 - 0.0593, 0.0593));\n    return float3(y, 0.5 + (encoded.b - y) / (2.0 * (1.0 - 0.0593)),\n        0.5 + (encoded.r - y) / (2.0 * (1.0 - 0.2627)));\n}\n\nfloat storeP010(float normalized, float span) {\n    float code = floor(64.0 + clamp(normalized, 0.0, 1.0) * span + 0.5);\n    return code * (64.0 / 65535.0);\n}\nhalf4 main(float2 coordinate) {\n    float y = storeP010(encodeYuv(loadLinear(floor(coordinate))).x, 876.0);\n    return half4(0, 0, 0, y);\n}",
                UvLinear = "uniform shader source;\nuniform float sdrWhiteNits;\nuniform float nominalPeakNits;\n\nfloat cleanF16(float value) {\n    return value >= -65504.0 && value <= 65504.0 ? value : 0.0;\n}\n\nfloat3 loadLinear(float2 pixel) {\n    float3 rgb = source.eval(pixel + 0.5).rgb;\n    return float3(cleanF16(rgb.r), cleanF16(rgb.g), cleanF16(rgb.b));\n}\n\nfloat3 rec709ToRec2020(float3 rgb) {\n    return float3(\n        dot(rgb, float3(0.62740389593469903, 0.32928303837788370, 0.043313065687417225)),\n        dot(rgb, float3(0.069097289358232075, 0.91954039507545871, 0.011362315566309178)),\n        dot(rgb, float3(0.016391438875150280, 0.088013307877225749, 0.89559525324762401)));\n}\n\nfloat nitsToPq(float nits) {\n    float powered = pow(clamp(nits / 10000.0, 0.0, 1.0), 2610.0 / 16384.0);\n    return pow(((3424.0 / 4096.0) + (2413.0 / 128.0) * powered) /\n        (1.0 + (2392.0 / 128.0) * powered), 2523.0 / 32.0);\n}\n\nfloat3 encodeYuv(float3 linearRec709) {\n    float3 nits = max(rec709ToRec2020(linearRec709), float3(0.0)) * sdrWhiteNits;\n    float maximum = max(nits.r, max(nits.g, nits.b));\n    if (maximum > nominalPeakNits) nits *= nominalPeakNits / maximum;\n    float3 encoded = float3(nitsToPq(nits.r), nitsToPq(nits.g), nitsToPq(nits.b));\n    float y = dot(encoded, float3(0.2627, 1.0 - 0.2627 - 0.0593, 0.0593));\n    return float3(y, 0.5 + (encoded.b - y) / (2.0 * (1.0 - 0.0593)),\n        0.5 + (encoded.r - y) / (2.0 * (1.0 - 0.2627)));\n}\n\nfloat storeP010(float normalized, float span) {\n    float code = floor(64.0 + clamp(normalized, 0.0, 1.0) * span + 0.5);\n    return code * (64.0 / 65535.0);\n}\nhalf4 main(float2 coordinate) {\n    float2 origin = floor(coordinate) * 2.0;\n    float3 average = (loadLinear(origin) + loadLinear(origin + float2(1, 0)) +\n        loadLinear(origin + float2(0, 1)) + loadLinear(origin + float2(1, 1))) * 0.25;\n    float3 yuv = encodeYuv(average);\n    return half4(storeP010(yuv.y, 896.0), storeP010(yuv.z, 896.0), 0, 1);\n}";
            _yProgram = new SkiaRuntimeShaderProgram(hdr ? XyzLinear : Y, "YUV luma");
            _uvProgram = new SkiaRuntimeShaderProgram(hdr ? UvLinear : U, "YUV chroma");
            if (hdr10Output is not null)
            {
                // Uniforms are set only here, so white level and peak stay fixed for the
                // converter's lifetime.
                _yProgram.SetUniform("sdrWhiteNits", hdr10Output!.SdrWhiteNits);
                _uvProgram.SetUniform("sdrWhiteNits", hdr10Output.SdrWhiteNits);
                _yProgram.SetUniform("nominalPeakNits", hdr10Output.NominalPeakNits);
                _uvProgram.SetUniform("nominalPeakNits", hdr10Output.NominalPeakNits);
            }
            // Draw passes exactly one child handle to CreateShader, so each program must declare a
            // single child named source at index 0.
            if (_yProgram.ChildCount != 1 || _yProgram.ChildIndex("source") != 0 ||
                _uvProgram.ChildCount != 1 || _uvProgram.ChildIndex("source") != 0)
                throw new InvalidOperationException("YUV plane shaders must sample exactly one source child.");
            // Src blending with antialiasing off makes each DrawRect overwrite every plane pixel
            // with the shader output, whatever the plane held before.
            _paint = new SKPaint { BlendMode = SKBlendMode.Src, IsAntialias = false };
        }
        catch (Exception setupFailure)
        {
            // If rollback also fails, retain this wrapper in the compositor quarantine
            // and report both failures together.
            try
            {
                // Any field the failed setup never reached is still null, so every release uses ?.
                // and runs in reverse creation order.
                _paint?.Dispose();
                _uvProgram?.Dispose();
                _yProgram?.Dispose();
                _uvSurface?.Dispose();
                _ySurface?.Dispose();
                _linearColorSpace?.Dispose();
            }
            catch (Exception cleanupFailure)
            {
                var completion = new CallaVia.Studio.Core.Media.DmaBufGpuCompletionException(
                    "YUV plane wrapper creation and rollback failed.",
                    new AggregateException(setupFailure, cleanupFailure)
                );
                // The half-constructed wrapper is kept in quarantine instead of being dropped,
                // since some of its native resources may still be live.
                CompositorResourceQuarantine.Retain(this, completion);
                throw completion;
            }
            // When rollback succeeds, the original setup exception is rethrown unchanged.
            throw;
        }
    }
    internal void ValidateSource(SKImage source)
    {
        // The thread is checked first, so a call from the wrong thread fails the same way even
        // after disposal.
        EnsureThread();
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureContext();
        ArgumentNullException.ThrowIfNull(source);
        // A zero handle means the SKImage's native object is already released.
        ObjectDisposedException.ThrowIf(source.Handle == 0, source);
        if (source.Width != _width || source.Height != _height)
            throw new ArgumentException("Source geometry must exactly match the YUV encoder planes.", nameof(source));
        // The source must be a GPU texture valid in this converter's own context, because the
        // plane shaders sample it directly on the GPU.
        if (!source.IsTextureBacked || !source.IsValid(_context))
            throw new ArgumentException("YUV plane conversion requires a texture from its own GPU context.", nameof(source));
        if (_hdr10Output is not null && (source.ColorType != SKColorType.RgbaF16 ||
            source.AlphaType != SKAlphaType.Premul ||
            source.ColorSpace is null || !SKColorSpace.Equal(source.ColorSpace, _linearColorSpace)))
            throw new ArgumentException("HDR10 conversion requires premultiplied linear Rec.709 RGBA16F source pixels.", nameof(source));
        // A second write is refused until ReleaseSource clears the binding from the previous Draw.
        if (_hasBindings)
            throw new InvalidOperationException("The previous YUV write has not completed.");
    }
    internal void Draw(SKImage source)
    {
        ValidateSource(source);
        using var native = SkiaNativeShaders.Image(source, true, SKSamplingOptions.Default);
        // The flag is set before anything is bound, so from this point Dispose refuses to run
        // until ReleaseSource is called.
        _hasBindings = true;
        // Each plane gets its own shader instance bound into the shared paint just before its
        // draw. The luma draw must happen before the chroma shader replaces it.
        using (var shader = _yProgram.CreateShader([native.Handle]))
            Bind(shader);
        _ySurface.Canvas.DrawRect(0f, 0f, _width, _height, _paint);
        using (var shader = _uvProgram.CreateShader([native.Handle]))
            Bind(shader);
        // The chroma rect is half size in both axes, so each chroma pixel's coordinate maps to a
        // 2x2 source block inside the shader.
        _uvSurface.Canvas.DrawRect(0f, 0f, _width / 2f, _height / 2f, _paint);
    }
    /// <summary>
    /// Both binders install the shader into _paint, which is the paint that DrawRect in Draw uses.
    /// </summary>
    private void Bind(in SkiaNativeShader shader)
    {
        // HDR10 output binds through the precision-aware path; ordinary YUV planes
        // use the regular shader binder.
        if (_hdr10Output is not null) SkiaRuntimeShaderPrecision.Bind(_context, _paint, in shader);
        else SkiaNativeShaders.Bind(_paint, in shader);
    }
    /// <summary>
    /// Call this only after the GPU work queued by Draw has completed. It drops the paint's shader
    /// reference and re-enables Draw and Dispose.
    /// </summary>
    internal void ReleaseSource() { EnsureThread(); System.ObjectDisposedException.ThrowIf(_disposed, this); _paint.Shader = null; _hasBindings = false; }
    internal SKSurface GetPlaneSurface(int plane)
    {
        EnsureThread();
        ObjectDisposedException.ThrowIf(_disposed, this);
        // Index 0 returns the luma surface and index 1 the interleaved chroma surface. Any other
        // index throws.
        return plane switch { 0 => _ySurface, 1 => _uvSurface, _ => throw new ArgumentOutOfRangeException(nameof(plane)) };
    }
    private void EnsureContext()
    {
        // A zero handle or an abandoned context means no GPU work can be issued through it.
        if (_context.Handle == 0 || _context.IsAbandoned)
            throw new InvalidOperationException("YUV plane conversion requires a live GPU context.");
    }
    private void EnsureThread()
    {
        if (Environment.CurrentManagedThreadId != _ownerThread)
            throw new InvalidOperationException("YUV plane conversion and cleanup require the render owner thread.");
    }
    public void Dispose()
    {
        EnsureThread();
        // Repeated Dispose calls return early, but only after the owner-thread check.
        if (_disposed) return;
        // Source referencing a live renderer texture must survive native conversion reads.
        if (_hasBindings)
            throw new InvalidOperationException("YUV plane bindings must remain retained until native GPU completion.");
        // Resources are released in reverse order of creation, and the surfaces after the paint
        // and programs that draw into them.
        _paint.Dispose(); _uvProgram.Dispose(); _yProgram.Dispose();
        _uvSurface.Dispose(); _ySurface.Dispose();
        _linearColorSpace?.Dispose();
        // The flag is set only after every release succeeds, so a throw partway through leaves the
        // object not yet marked disposed.
        _disposed = true;
    }
}

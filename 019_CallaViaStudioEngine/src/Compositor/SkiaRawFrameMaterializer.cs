/*
 * Turns video frames whose pixels still belong to a producer into images this object owns, so
 * later phases never read memory the producer has reused. BGRA frames are copied and, when a GPU
 * context exists, uploaded. NV12 and P010 frames are wrapped plane by plane, uploaded when a GPU
 * exists, and drawn through a runtime YUV shader into a surface cached per source id; the snapshot
 * of that surface is returned. HDR10 P010 input goes through a tone-mapping shader, or through a
 * double-precision raster loop when there is no context or the GPU lacks shader precision support.
 * Per-source surfaces, cached colour spaces, raster buffers, the shared paint and the effect
 * children are all mutable state with no locking, and Invalidate or Dispose release them.
 */
using System.Buffers;
using System.Diagnostics;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using SkiaSharp;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.MediaPlayer.Rendering;

namespace CallaVia.Studio.Engine.Compositor;

// Converts borrowed producer planes into owned images during acquisition.
// The result stays valid after the producer recycles its source frame, so
// later render and encode phases see a stable image. Coefficients and offsets
// come from the declared YUV matrix and range metadata.
internal sealed class SkiaRawFrameMaterializer : IDisposable
{
    /// <summary>
    /// Null means every surface is a raster (CPU) surface and no plane or copy is uploaded to a
    /// texture.
    /// </summary>
    private readonly GRContext? _context;
    /// <summary>
    /// IsHdr on this plan picks the HDR destination colour, the linear-output shader mode and the
    /// pixel-count limit in MaterializeBiPlanarPlanes.
    /// </summary>
    private readonly OutputColorPlan _colorPlan;
    /// <summary>
    /// Single-image NV12 effect, compiled eagerly; its children and uniforms live and die with it.
    /// </summary>
    private readonly SKRuntimeEffect _effect;
    private readonly SKRuntimeEffectChildren _children;
    private readonly SKRuntimeEffectUniforms _uniforms;
    /// <summary>
    /// Effect that draws SDR NV12 and P010 from separate Y and UV images; its children are rebound
    /// on every draw and cleared afterwards.
    /// </summary>
    private readonly SKRuntimeEffect _planarEffect;
    private readonly SKRuntimeEffectChildren _planarChildren;
    private readonly SKRuntimeEffectUniforms _planarUniforms;
    /// <summary>
    /// Effect that copies a plane's RGB with alpha forced to 1.
    /// </summary>
    private readonly SKRuntimeEffect _opaqueBgraEffect;
    private readonly SKRuntimeEffectChildren _opaqueBgraChildren;
    private readonly SKRuntimeEffectUniforms _opaqueBgraUniforms;
    /// <summary>
    /// One render target per source id, stored with the size and colour it was created for, so
    /// GetSurface can tell whether it can be reused.
    /// </summary>
    private readonly Dictionary<int, (SKSurface Surface, int Width, int Height,
        VideoColorPrimaries Primaries, VideoTransferCharacteristic Transfer)> _surfaces = new();
    /// <summary>
    /// Colour spaces keyed by primaries and transfer, shared by every source and released only in
    /// Dispose.
    /// </summary>
    private readonly Dictionary<(VideoColorPrimaries Primaries, VideoTransferCharacteristic Transfer),
        SKColorSpace> _colorSpaces = new();
    /// <summary>
    /// Per-source CPU target of the HDR raster path, reused frame after frame while its image info
    /// stays the same.
    /// </summary>
    private readonly Dictionary<int, SKBitmap> _hdrRasterBuffers = new();
    /// <summary>
    /// Src blending makes each draw replace the surface's pixels, so nothing from an earlier frame
    /// of the same source shows through.
    /// </summary>
    private readonly SKPaint _paint = new() { BlendMode = SKBlendMode.Src };
    /// <summary>
    /// Limits the CPU HDR conversion warning to one trace per instance.
    /// </summary>
    private bool _hdrCpuFallbackReported;
    /// <summary>
    /// Pinned scratch buffer for camera frames converted to NV12; it grows when a larger frame
    /// arrives and never shrinks.
    /// </summary>
    private byte[]? _cameraNv12;
    /// <summary>
    /// Reads the plane's RGB and writes alpha 1, so the result is opaque whatever alpha the input
    /// carried.
    /// </summary>
    private const string OpaqueBgraShaderSource = """
uniform shader plane;
half4 main(float2 coord) {
    return half4(plane.eval(coord).rgb, 1);
}
""";
    /// <summary>
    /// Uniform block shared by the YUV shaders. SetNv12Uniforms writes these exact names, so a
    /// rename here must be made there too.
    /// </summary>
    private const string Nv12Uniforms = @"uniform float sourceWidth;
uniform float sourceHeight;
uniform float chromaLeft;
uniform float yOffset;
uniform float yScale;
uniform float uvOffset;
uniform float uvScale;
uniform float rV;
uniform float gU;
uniform float gV;
uniform float bU;";
    /// <summary>
    /// Reads one image that holds the Y rows followed by the UV rows, with U and V in alternating
    /// bytes. sampleChroma clamps the chroma index to the half-size grid, doubles x, adds
    /// sourceHeight to y and adds 0.5 to land on a texel centre. main places chroma relative to the
    /// pixel centre: pixel 0 has centre 0.5, and with centred siting (0.5 - 1) * 0.5 = -0.25,
    /// giving base -1 (clamped to 0) and fraction 0.75.
    /// </summary>
    private const string ShaderSource = Nv12Uniforms + """

uniform shader plane;
float sampleLuma(float2 coord) { return plane.eval(coord).r; }
float2 sampleChroma(float2 index) {
    float2 bounded = clamp(index, float2(0), float2(sourceWidth, sourceHeight) * 0.5 - 1);
    float2 location = float2(bounded.x * 2 + 0.5, sourceHeight + bounded.y + 0.5);
    return float2(plane.eval(location).r, plane.eval(location + float2(1, 0)).r);
}
half4 main(float2 coord) {
    float y = (sampleLuma(coord) - yOffset) * yScale;
    float2 chromaCoord = (coord - float2(chromaLeft > 0.5 ? 0.5 : 1, 1)) * 0.5;
    float2 base = floor(chromaCoord);
    float2 fraction = fract(chromaCoord);
    float2 uv = mix(mix(sampleChroma(base), sampleChroma(base + float2(1, 0)), fraction.x),
                    mix(sampleChroma(base + float2(0, 1)), sampleChroma(base + float2(1, 1)), fraction.x),
                    fraction.y);
    uv = (uv - float2(uvOffset)) * uvScale;
    float3 rgb = float3(y + rV * uv.y, y + gU * uv.x + gV * uv.y, y + bU * uv.x);
    return half4(clamp(rgb, float3(0), float3(1)), 1);
}
""";
    /// <summary>
    /// Y and UV arrive as separate images. For P010 the luma is read from the alpha of an Alpha16
    /// image and chroma from rg of an Rg1616 image. p010Value recovers the 10-bit code: a
    /// normalized 65472/65535 becomes 65472, then 65472 / 64 = 1023, then 1.0. For NV12, r and rg
    /// are used as they are.
    /// </summary>
    private const string PlanarShaderSource = Nv12Uniforms + """

uniform shader yPlane;
uniform shader uvPlane;
uniform float p010;
float p010Value(float value) {
    return floor(floor(value * 65535.0 + 0.5) / 64.0) / 1023.0;
}
float sampleLuma(float2 coord) {
    half4 value = yPlane.eval(coord);
    return p010 > 0.5 ? p010Value(value.a) : float(value.r);
}
float2 sampleChroma(float2 index) {
    float2 bounded = clamp(index, float2(0), float2(sourceWidth, sourceHeight) * 0.5 - 1);
    float2 value = uvPlane.eval(bounded + float2(0.5)).rg;
    return p010 > 0.5 ? float2(p010Value(value.x), p010Value(value.y)) : value;
}
half4 main(float2 coord) {
    float y = (sampleLuma(coord) - yOffset) * yScale;
    float2 chromaCoord = (coord - float2(chromaLeft > 0.5 ? 0.5 : 1, 1)) * 0.5;
    float2 base = floor(chromaCoord);
    float2 fraction = fract(chromaCoord);
    float2 uv = mix(mix(sampleChroma(base), sampleChroma(base + float2(1, 0)), fraction.x),
                    mix(sampleChroma(base + float2(0, 1)), sampleChroma(base + float2(1, 1)), fraction.x),
                    fraction.y);
    uv = (uv - float2(uvOffset)) * uvScale;
    float3 rgb = float3(y + rV * uv.y, y + gU * uv.x + gV * uv.y, y + bU * uv.x);
    return half4(clamp(rgb, float3(0), float3(1)), 1);
}
""";
    /// <summary>
    /// The planar sampling functions without a uniform block or main. HdrShaderSource places them
    /// after Nv12Uniforms, which declares sourceWidth and sourceHeight for them.
    /// </summary>
    private const string PlanarSamplingSource = """

uniform shader yPlane;
uniform shader uvPlane;
uniform float p010;
float p010Value(float value) {
    return floor(floor(value * 65535.0 + 0.5) / 64.0) / 1023.0;
}
float sampleLuma(float2 coord) {
    half4 value = yPlane.eval(coord);
    return p010 > 0.5 ? p010Value(value.a) : float(value.r);
}
float2 sampleChroma(float2 index) {
    float2 bounded = clamp(index, float2(0), float2(sourceWidth, sourceHeight) * 0.5 - 1);
    float2 value = uvPlane.eval(bounded + float2(0.5)).rg;
    return p010 > 0.5 ? float2(p010Value(value.x), p010Value(value.y)) : value;
}
""";
    /// <summary>
    /// A main body matching the one in the SDR shaders: bilinear chroma by siting, offset and
    /// scale, the matrix terms, a clamp to 0..1 and opaque alpha.
    /// </summary>
    private const string Nv12Conversion = """

half4 main(float2 coord) {
    float y = (sampleLuma(coord) - yOffset) * yScale;
    float2 chromaCoord = (coord - float2(chromaLeft > 0.5 ? 0.5 : 1, 1)) * 0.5;
    float2 base = floor(chromaCoord);
    float2 fraction = fract(chromaCoord);
    float2 uv = mix(mix(sampleChroma(base), sampleChroma(base + float2(1, 0)), fraction.x),
                    mix(sampleChroma(base + float2(0, 1)), sampleChroma(base + float2(1, 1)), fraction.x),
                    fraction.y);
    uv = (uv - float2(uvOffset)) * uvScale;
    float3 rgb = float3(y + rV * uv.y, y + gU * uv.x + gV * uv.y, y + bU * uv.x);
    return half4(clamp(rgb, float3(0), float3(1)), 1);
}
""";
    /// <summary>
    /// Created on the first GPU HDR draw; all three stay null until then, which is why Dispose uses
    /// null-conditional calls.
    /// </summary>
    private SKRuntimeEffect? _hdrEffect;
    private SKRuntimeEffectChildren? _hdrChildren;
    private SKRuntimeEffectUniforms? _hdrUniforms;
    /// <summary>
    /// Treats the YUV-to-RGB result as PQ code values and turns them into nits with the ST 2084
    /// curve, whose constants appear here as fractions (2523/32 = 78.84375, 3424/4096 = 0.8359375).
    /// With linearOutput set it returns the toRec709 matrix applied to nits divided by whiteNits,
    /// without clamping. Otherwise it scales the colour by the ratio of the tone-mapped peak to the
    /// channel maximum, clamps to 0..1 and applies a 1/2.4 power. Both the tone map and the
    /// 0.610352-nit floor match the raster path.
    /// </summary>
    private const string HdrShaderSource = Nv12Uniforms + PlanarSamplingSource + """

uniform float linearOutput;
uniform float whiteNits;
uniform float peakNits;
float pqToNits(float code) {
    float p = pow(clamp(code, 0.0, 1.0), 32.0 / 2523.0);
    return 10000.0 * pow(max(p - (3424.0 / 4096.0), 0.0) /
        ((2413.0 / 128.0) - (2392.0 / 128.0) * p), 16384.0 / 2610.0);
}
float nitsToPq(float nits) {
    float p = pow(clamp(nits / 10000.0, 0.0, 1.0), 2610.0 / 16384.0);
    return pow(((3424.0 / 4096.0) + (2413.0 / 128.0) * p) /
        (1.0 + (2392.0 / 128.0) * p), 2523.0 / 32.0);
}
float3 toRec709(float3 value) {
    return float3(dot(value, float3(1.6604910021084345        , -0.58764113878854951, -0.072849863319884883)),
        dot(value, float3(-0.12455047452159074, 1.1328998971259603, -0.0083494226043694768)),
        dot(value, float3(-0.018150763354905303, -0.10057889800800739, 1.1187296613629127)));
}
float targetPq(float value) {
    float inputPeak = nitsToPq(peakNits);
    float normalized = clamp(value / inputPeak, 0.0, 1.0);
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
half4 main(float2 coord) {
    float y = clamp((sampleLuma(coord) - yOffset) * yScale, 0.0, 1.0);
    float2 chromaCoord = (coord - float2(chromaLeft > 0.5 ? 0.5 : 1, 1)) * 0.5;
    float2 base = floor(chromaCoord);
    float2 fraction = fract(chromaCoord);
    float2 uv = mix(mix(sampleChroma(base), sampleChroma(base + float2(1, 0)), fraction.x),
                    mix(sampleChroma(base + float2(0, 1)), sampleChroma(base + float2(1, 1)), fraction.x),
                    fraction.y);
    uv = (uv - float2(uvOffset)) * uvScale;
    float3 pq = float3(y + rV * uv.y, y + gU * uv.x + gV * uv.y, y + bU * uv.x);
    float3 nits = float3(pqToNits(pq.r), pqToNits(pq.g), pqToNits(pq.b));
    if (linearOutput > 0.5)
        return half4(toRec709(nits) / whiteNits, 1);
    float maximum = max(max(nits.r, nits.g), nits.b);
    float scale = peakNits <= whiteNits || maximum <= 6.10352e-5 * 10000.0 ? 1.0 :
        pqToNits(targetPq(nitsToPq(maximum))) / max(6.10352e-5 * 10000.0, maximum);
    float3 normalized = clamp(toRec709(nits * (scale / whiteNits)), float3(0), float3(1));
    return half4(pow(normalized, float3(1.0 / 2.4)), 1);
}
""";

    /// <summary>
    /// Compiles the three SDR effects eagerly so a bad shader fails at construction rather than on
    /// the first frame; the HDR effect is compiled later, on first use.
    /// </summary>
    public SkiaRawFrameMaterializer(GRContext? context,
        OutputColorPlan? colorPlan = null)
    {
        _context = context;
        // A null plan is replaced by OutputColorPlan.Resolve(null), so _colorPlan is never null.
        _colorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
        try
        {
            _effect = SKRuntimeEffect.CreateShader(ShaderSource, out var error)
                ?? throw new InvalidOperationException("NV12 shader compilation failed: " + error);
            _children = new(_effect);
            _uniforms = new(_effect);
            _planarEffect = SKRuntimeEffect.CreateShader(PlanarShaderSource, out var planarError)
                ?? throw new InvalidOperationException("Bi-planar YUV shader compilation failed: " + planarError);
            _planarChildren = new(_planarEffect);
            _planarUniforms = new(_planarEffect);
            _opaqueBgraEffect = SKRuntimeEffect.CreateShader(OpaqueBgraShaderSource, out var opaqueError)
                ?? throw new InvalidOperationException("Opaque BGRA shader compilation failed: " + opaqueError);
            _opaqueBgraChildren = new SKRuntimeEffectChildren(_opaqueBgraEffect);
            _opaqueBgraUniforms = new SKRuntimeEffectUniforms(_opaqueBgraEffect);
        }
        catch
        {
            // Disposes whatever was created before the failure. Fields not reached yet are still
            // null, hence the null-conditional calls. _paint comes from a field initializer and
            // always exists. The bare throw keeps the original exception.
            _opaqueBgraUniforms?.Dispose();
            _opaqueBgraChildren?.Dispose();
            _opaqueBgraEffect?.Dispose();
            _planarUniforms?.Dispose();
            _planarChildren?.Dispose();
            _planarEffect?.Dispose();
            _uniforms?.Dispose();
            _children?.Dispose();
            _effect?.Dispose();
            _paint.Dispose();
            throw;
        }
    }

    /// <summary>
    /// SDR bi-planar input is always accepted. HDR10 P010 is accepted only when the output plan is
    /// HDR or the caller supplies tone-map parameters, because otherwise the HDR shader has no
    /// output level to aim at.
    /// </summary>
    internal bool SupportsInput(VideoSurfaceDescriptor descriptor,
        HdrToneMapParameters toneMapParameters)
        => IsSupportedBiPlanar(descriptor) || (Hdr10P010ColorContract.IsSupported(descriptor)
            && (_colorPlan.IsHdr || toneMapParameters.IsSpecified));

    /// <summary>
    /// Draws a Y plane and a half-size UV plane through the YUV shader into this source's cached
    /// surface and returns a snapshot. HDR10 input is handed to MaterializeHdrPlanes after the same
    /// checks. Planes may be textures or CPU images, and the caller keeps ownership of them.
    /// </summary>
    public SKImage MaterializeBiPlanarPlanes(int sourceId, SKImage yPlane,
        SKImage uvPlane, VideoSurfaceDescriptor descriptor,
        HdrToneMapParameters toneMapParameters = default)
    {
        ArgumentNullException.ThrowIfNull(yPlane);
        ArgumentNullException.ThrowIfNull(uvPlane);
        var width = yPlane.Width;
        var height = yPlane.Height;
        // The descriptor's pixel format decides which plane colour types are expected and how the
        // shader reads samples.
        var p010 = descriptor.PixelFormat == VideoPixelFormat.P010;
        var hdr = Hdr10P010ColorContract.IsSupported(descriptor);
        // Requires even, positive sizes, a UV plane exactly half the Y size and the colour types
        // the shader reads. The pixel limit keeps pixel count times target bytes within int range:
        // int.MaxValue / 4 = 536,870,911 pixels, or int.MaxValue / 8 = 268,435,455 when HDR input
        // meets an HDR plan. A 3840x2160 frame has 8,294,400 pixels and passes.
        if (width <= 0 || height <= 0 || (width & 1) != 0 || (height & 1) != 0
            || (long)width * height > int.MaxValue / (hdr && _colorPlan.IsHdr ? 8 : 4)
            || uvPlane.Width != width / 2 || uvPlane.Height != height / 2
            || yPlane.ColorType != (p010 ? SKColorType.Alpha16 : SKColorType.R8Unorm)
            || uvPlane.ColorType != (p010 ? SKColorType.Rg1616 : SKColorType.Rg88)
            || (p010 && yPlane.AlphaType == SKAlphaType.Opaque)
            || !SupportsInput(descriptor, toneMapParameters))
        {
            throw Failure(sourceId, p010 ? FrameFormat.P010 : FrameFormat.NV12,
                FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor);
        }
        // On a GPU, P010 needs the runtime-shader precision support, and EnsureAvailable is called
        // before any drawing starts.
        if (p010 && _context is not null)
            SkiaRuntimeShaderPrecision.EnsureAvailable(_context);
        // The HDR path chooses its own destination colour and effect, so it branches off before an
        // SDR surface is fetched.
        if (hdr) return MaterializeHdrPlanes(sourceId, yPlane, uvPlane, descriptor, toneMapParameters);
        // The surface is created with the frame's own colour, so the snapshot carries the source
        // colour space.
        var surface = GetSurface(sourceId, width, height, descriptor.Color);
        SetNv12Uniforms(_planarUniforms, width, height, descriptor.Color, p010);
        // p010 is not part of the shared uniform block, so it is set here for this draw.
        _planarUniforms["p010"] = p010 ? 1f : 0f;
        // Raw shaders pass the stored sample values to the effect without colour conversion, which
        // the YUV arithmetic relies on. Clamp tiling keeps edge lookups inside the plane.
        using var yShader = yPlane.ToRawShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        using var uvShader = uvPlane.ToRawShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        // Children are bound by the names declared in PlanarShaderSource.
        _planarChildren["yPlane"] = yShader;
        _planarChildren["uvPlane"] = uvShader;
        try
        {
            // ToShader returns null when the uniforms or children don't fit the effect, and that
            // is turned into an exception.
            using var shader = _planarEffect.ToShader(_planarUniforms, _planarChildren)
                ?? throw new InvalidOperationException("Cannot bind the bi-planar YUV shader.");
            // P010 on a GPU binds through SkiaRuntimeShaderPrecision instead of assigning the
            // shader directly.
            if (p010 && _context is not null) SkiaRuntimeShaderPrecision.Bind(_context, _paint, shader);
            else _paint.Shader = shader;
            surface.Canvas.DrawRect(0, 0, width, height, _paint);
        }
        finally
        {
            // Clears the paint and children so they hold no reference to the shaders that the
            // using declarations dispose when the method returns.
            _paint.Shader = null;
            _planarChildren["yPlane"] = null;
            _planarChildren["uvPlane"] = null;
        }
        // The snapshot is the owned result. Skia copies the surface before the next draw changes
        // it, so a returned image is not changed by later frames drawn into the same cached
        // surface.
        return surface.Snapshot()
            ?? throw Failure(sourceId, p010 ? FrameFormat.P010 : FrameFormat.NV12,
                FrameSourceGpuCapabilityFailure.TextureUploadFailed);
    }

    /// <summary>
    /// Draws an image through the opaque effect, filling width by height with alpha 1. It uses the
    /// shared paint and the opaque children, and resets both afterwards.
    /// </summary>
    private void DrawOpaqueBgra(SKCanvas canvas, SKImage input, int width, int height)
    {
        using var shader = input.ToRawShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        _opaqueBgraChildren["plane"] = shader;
        try
        {
            using var output = _opaqueBgraEffect.ToShader(_opaqueBgraUniforms, _opaqueBgraChildren)
                ?? throw new InvalidOperationException("Cannot bind the opaque BGRA shader.");
            _paint.Shader = output;
            canvas.DrawRect(0, 0, width, height, _paint);
        }
        finally
        {
            _paint.Shader = null;
            _opaqueBgraChildren["plane"] = null;
        }
    }

    /// <summary>
    /// The colour at (x, y) of a borrowed CPU frame, decoded through the same raster path the
    /// preview draws it with.
    /// </summary>
    internal static SKColor SamplePixel(ref FrameData frame, int x, int y)
    {
        // A null context keeps every step on the CPU, and the temporary materializer and its
        // caches are disposed after the one read.
        using var materializer = new SkiaRawFrameMaterializer(null);
        using var image = materializer.Materialize(0, frame);
        // A 1x1 unpremultiplied BGRA read-back returns the colour at (x, y) in the materialized
        // image's pixels.
        var info = new SKImageInfo(1, 1, SKColorType.Bgra8888, SKAlphaType.Unpremul);
        using var pixel = new SKBitmap(info);
        // ReadPixels fails for a point outside the image, and that is reported as an argument
        // error on x.
        if (!image.ReadPixels(info, pixel.GetPixels(), info.RowBytes, x, y))
            throw new ArgumentOutOfRangeException(nameof(x), "The sample point lies outside the frame.");
        return pixel.GetPixel(0, 0);
    }

    /// <summary>
    /// Turns one borrowed CPU frame (BGRA, NV12 or P010) into an image that keeps its pixels after
    /// the producer reuses the buffer: BGRA is copied, the bi-planar formats are drawn through the
    /// YUV shader into this source's surface.
    /// </summary>
    public SKImage Materialize(int sourceId, in FrameData frame)
    {
        // allowHdr lets HDR10 P010 through here; SupportsInput and the HDR path check the rest
        // later.
        Validate(sourceId, frame, allowHdr: true);
        // P010 has its own route because it may need the CPU HDR conversion before any upload.
        if (frame.Format == FrameFormat.P010) return MaterializeCpuP010(sourceId, frame);
        if (frame.Format == FrameFormat.NV12)
        {
            // Describes the two planes of the borrowed buffer. The chroma plane is half size in
            // each direction with U and V interleaved, which Rg88 reads as two channels.
            var luma = new SKImageInfo(frame.Width, frame.Height, SKColorType.R8Unorm, SKAlphaType.Opaque);
            var chroma = new SKImageInfo(frame.Width / 2, frame.Height / 2, SKColorType.Rg88, SKAlphaType.Opaque);
            // FromPixels wraps the borrowed memory without copying, so these images are only valid
            // during this call. Ownership is reached only by drawing them into the cached surface.
            using var yCpu = SKImage.FromPixels(luma, frame.DataPointer, frame.Stride)
                ?? throw Failure(sourceId, frame.Format, FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor);
            // The UV rows start right after Height luma rows and use the same stride; checked
            // makes an overflowing offset throw instead of wrapping.
            using var uvCpu = SKImage.FromPixels(chroma, frame.DataPointer + checked(frame.Stride * frame.Height), frame.Stride)
                ?? throw Failure(sourceId, frame.Format, FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor);
            // With a GPU the planes become textures. Without one the CPU wrappers are drawn
            // directly into a raster surface.
            using var uploadedY = _context is null ? null : yCpu.ToTextureImage(_context, false, true);
            using var uploadedUv = _context is null ? null : uvCpu.ToTextureImage(_context, false, true);
            // An upload that returns null or a non-texture image counts as a failed upload,
            // reported separately from a bad descriptor.
            if (_context is not null && (uploadedY?.IsTextureBacked != true || uploadedUv?.IsTextureBacked != true))
                throw Failure(sourceId, frame.Format, FrameSourceGpuCapabilityFailure.TextureUploadFailed);
            // Uploaded planes are used when they exist, and the CPU wrappers otherwise.
            return MaterializeBiPlanarPlanes(sourceId, uploadedY ?? yCpu, uploadedUv ?? uvCpu,
                frame.SurfaceDescriptor, frame.ToneMapParameters);
        }
        // Validate lets only Opaque, Straight and Premultiplied through for BGRA, so the default
        // arm covers Premultiplied.
        var alpha = frame.SurfaceDescriptor.AlphaMode switch
        {
            VideoAlphaMode.Opaque => SKAlphaType.Opaque,
            VideoAlphaMode.Straight => SKAlphaType.Unpremul,
            _ => SKAlphaType.Premul
        };
        // Validate requires SrgbFull colour for BGRA, so the copy is tagged sRGB.
        var info = new SKImageInfo(frame.Width, frame.Height, SKColorType.Bgra8888, alpha, SKColorSpace.CreateSrgb());
        // FromPixelCopy copies the pixels, so this image is already independent of the producer.
        var copy = SKImage.FromPixelCopy(info, frame.DataPointer, frame.Stride)
            ?? throw Failure(sourceId, frame.Format, FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor);
        // Without a GPU the CPU copy is the result.
        if (_context is null) return copy;
        // The CPU copy is disposed whether or not the upload succeeds; only a texture-backed
        // upload is returned.
        using (copy)
        {
            var uploaded = copy.ToTextureImage(_context, false, true);
            if (uploaded?.IsTextureBacked == true) return uploaded;
            uploaded?.Dispose();
            throw Failure(sourceId, frame.Format, FrameSourceGpuCapabilityFailure.TextureUploadFailed);
        }
    }

    /// <summary>
    /// Wraps the borrowed P010 planes and either converts them on the CPU (HDR10 on a GPU without
    /// the precision support) or uploads them and draws them through MaterializeBiPlanarPlanes.
    /// Every path ends with an image that no longer points into the producer's buffer.
    /// </summary>
    private SKImage MaterializeCpuP010(int sourceId, in FrameData frame)
    {
        // Luma goes into the alpha channel of an Alpha16 image, which the planar shader reads
        // through .a. It is marked Unpremul because MaterializeBiPlanarPlanes refuses an opaque
        // P010 luma image.
        var luma = new SKImageInfo(frame.Width, frame.Height, SKColorType.Alpha16, SKAlphaType.Unpremul);
        var chroma = new SKImageInfo(frame.Width / 2, frame.Height / 2, SKColorType.Rg1616, SKAlphaType.Opaque);
        using var yCpu = SKImage.FromPixels(luma, frame.DataPointer, frame.Stride)
            ?? throw Failure(sourceId, frame.Format, FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor);
        using var uvCpu = SKImage.FromPixels(chroma, frame.DataPointer + checked(frame.Stride * frame.Height), frame.Stride)
            ?? throw Failure(sourceId, frame.Format, FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor);
        // Without the precision support the GPU shader can't meet the HDR10 contract, so the frame
        // is converted on the CPU first. Without a context, MaterializeHdrPlanes reaches the
        // raster path on its own.
        if (_context is not null && Hdr10P010ColorContract.IsSupported(frame.SurfaceDescriptor)
            && !SkiaRuntimeShaderPrecision.IsAvailable(_context))
        {
            // The flag makes the warning trace once per instance, not once per frame.
            if (!_hdrCpuFallbackReported)
            {
                _hdrCpuFallbackReported = true;
                Trace.TraceWarning($"[SkiaRawFrameMaterializer] CPU HDR10 input conversion: {_context.Backend} lacks the runtime-shader precision ABI; converting borrowed CPU P010 before GPU upload.");
            }
            // Keep the precision contract explicit: raster float conversion is
            // correctness-first and used only where the GPU raw-shader ABI cannot
            // satisfy the validated HDR10 contract.
            using var converted = MaterializeHdrRaster(sourceId, yCpu, uvCpu,
                frame.SurfaceDescriptor, frame.ToneMapParameters);
            // The converted image is a CPU copy. It is uploaded, and the copy is disposed by the
            // using declaration either way.
            var textureBacked = converted.ToTextureImage(_context, false, true);
            if (textureBacked?.IsTextureBacked == true) return textureBacked;
            textureBacked?.Dispose();
            throw Failure(sourceId, frame.Format,
                FrameSourceGpuCapabilityFailure.TextureUploadFailed);
        }
        // Nested try/finally blocks dispose each uploaded plane after drawing, even when the
        // second upload or the drawing throws.
        var uploadedY = _context is null ? null : yCpu.ToTextureImage(_context, false, true);
        try
        {
            var uploadedUv = _context is null ? null : uvCpu.ToTextureImage(_context, false, true);
            try
            {
                if (_context is not null
                    && (uploadedY?.IsTextureBacked != true || uploadedUv?.IsTextureBacked != true))
                {
                    throw Failure(sourceId, frame.Format,
                        FrameSourceGpuCapabilityFailure.TextureUploadFailed);
                }
                // The snapshot no longer depends on these planes, so they can be disposed right
                // after this call returns.
                return MaterializeBiPlanarPlanes(sourceId, uploadedY ?? yCpu,
                    uploadedUv ?? uvCpu, frame.SurfaceDescriptor, frame.ToneMapParameters);
            }
            finally { uploadedUv?.Dispose(); }
        }
        finally { uploadedY?.Dispose(); }
    }

    /// <summary>
    /// Reuses the source's surface while width, height, primaries and transfer all match. On any
    /// change the old surface is disposed and replaced. The result belongs to the cache; callers
    /// must not dispose it.
    /// </summary>
    private SKSurface GetSurface(int sourceId, int width, int height,
        VideoColorDescriptor color)
    {
        // A size or colour change means a new surface, because Skia surfaces are fixed in size and
        // colour space.
        if (_surfaces.TryGetValue(sourceId, out var stale))
        {
            if (stale.Width == width && stale.Height == height
                && stale.Primaries == color.Primaries && stale.Transfer == color.Transfer)
                return stale.Surface;
            // The entry is removed before the surface is disposed, so the cache never holds a
            // disposed surface.
            _surfaces.Remove(sourceId);
            stale.Surface.Dispose();
        }
        // A linear transfer needs half-float channels; other transfers are stored as 8-bit BGRA.
        var linear = color.Transfer == VideoTransferCharacteristic.Linear;
        var info = new SKImageInfo(width, height,
            linear ? SKColorType.RgbaF16 : SKColorType.Bgra8888, SKAlphaType.Premul,
            GetColorSpace(color.Primaries, color.Transfer));
        // With a context the surface is GPU-backed and budgeted; without one it is a raster
        // surface.
        var surface = _context is null ? SKSurface.Create(info)
            : SKSurface.Create(_context, true, info);
        if (surface is null)
            throw new InvalidOperationException($"Cannot create owned source surface {width}x{height}.");
        // If adding to the cache fails, the new surface is disposed so it is not lost.
        try { _surfaces.Add(sourceId, (surface, width, height, color.Primaries, color.Transfer)); return surface; }
        catch { surface.Dispose(); throw; }
    }

    /// <summary>
    /// Returns the cached colour space for the pair, creating it on first use. BT.709 with a linear
    /// transfer maps to Skia's linear sRGB; other pairs go through VideoSkiaColorSpace.CreateSdr.
    /// Callers never dispose the result.
    /// </summary>
    private SKColorSpace GetColorSpace(VideoColorPrimaries primaries,
        VideoTransferCharacteristic transfer)
    {
        var key = (primaries, transfer);
        if (_colorSpaces.TryGetValue(key, out var cached)) return cached;
        var created = primaries == VideoColorPrimaries.Bt709
            && transfer == VideoTransferCharacteristic.Linear
            ? SKColorSpace.CreateSrgbLinear()
            : VideoSkiaColorSpace.CreateSdr(primaries, transfer);
        // If adding to the cache fails, the new colour space is disposed before the exception
        // continues.
        try { _colorSpaces.Add(key, created); return created; }
        catch { created.Dispose(); throw; }
    }

    /// <summary>
    /// Fills the shared uniform block from the frame's colour descriptor. Coefficients come from
    /// YuvToRgbCoefficients for 10-bit (P010) or 8-bit samples, and the chroma siting becomes the
    /// chromaLeft flag.
    /// </summary>
    private static void SetNv12Uniforms(SKRuntimeEffectUniforms uniforms,
        int width, int height, VideoColorDescriptor color, bool p010 = false)
    {
        var coefficients = YuvToRgbCoefficients.For(color, p010 ? 10 : 8);
        uniforms["sourceWidth"] = (float)width;
        uniforms["sourceHeight"] = (float)height;
        // Left siting is 1; every other siting is 0 and gets the half-sample shift in the shaders.
        uniforms["chromaLeft"] = color.ChromaLocation == VideoChromaLocation.Left ? 1f : 0f;
        uniforms["yOffset"] = coefficients.YOffset;
        uniforms["yScale"] = coefficients.YScale;
        uniforms["uvOffset"] = coefficients.UvOffset;
        uniforms["uvScale"] = coefficients.UvScale;
        uniforms["rV"] = coefficients.RFromV;
        uniforms["gU"] = coefficients.GFromU;
        uniforms["gV"] = coefficients.GFromV;
        uniforms["bU"] = coefficients.BFromU;
    }

    /// <summary>
    /// Rejects a frame whose pointer, size, stride, span or descriptor can't be read safely before
    /// any plane is wrapped. Failures throw a capability exception with InvalidFrameDescriptor.
    /// </summary>
    internal static void Validate(int sourceId, in FrameData frame,
        bool allowHdr = false)
    {
        var biPlanar = frame.Format is FrameFormat.NV12 or FrameFormat.P010;
        // Bi-planar frames hold Height luma rows plus Height / 2 chroma rows; BGRA frames hold
        // Height rows.
        var rows = biPlanar ? frame.Height + frame.Height / 2L : frame.Height;
        var rowBytes = biPlanar
            ? frame.Width * (frame.Format == FrameFormat.P010 ? 2L : 1L)
            : frame.Width * 4L;
        // The last row needs only its pixel bytes, not a full stride. NV12 at 1920x1080 with
        // stride 1920 has 1620 rows: 1619 * 1920 + 1920 = 3,110,400 bytes.
        var extent = rows > 0 ? (rows - 1L) * frame.Stride + rowBytes : 0L;
        var address = frame.DataPointer.ToInt64();
        var descriptor = frame.SurfaceDescriptor;
        var color = descriptor.Color;
        // Bi-planar frames need a matching descriptor format, a layout that BiPlanarCpuFrameLayout
        // accepts and a supported colour contract. BGRA needs SrgbFull colour and one of three
        // alpha modes.
        var compatible = biPlanar
            ? descriptor.PixelFormat
                == (frame.Format == FrameFormat.P010
                    ? VideoPixelFormat.P010 : VideoPixelFormat.Nv12)
                && BiPlanarCpuFrameLayout.TryGetRequiredBytes(frame.Width, frame.Height,
                    frame.Stride, descriptor, out _)
                && (IsSupportedBiPlanar(descriptor)
                    || (allowHdr && Hdr10P010ColorContract.IsSupported(descriptor)))
            : frame.Format == FrameFormat.BGRA
                && descriptor.PixelFormat == VideoPixelFormat.Bgra
                && color == VideoColorDescriptor.SrgbFull
                && descriptor.AlphaMode is VideoAlphaMode.Straight or VideoAlphaMode.Premultiplied
                    or VideoAlphaMode.Opaque;
        // Also rejects spans that would run past the top of the address space and frames over
        // 536,870,911 pixels.
        if (address <= 0 || frame.Width <= 0 || frame.Height <= 0
            || frame.Stride < rowBytes || rows > int.MaxValue || extent <= 0
            || extent > int.MaxValue || address > IntPtr.MaxValue - extent
            || (long)frame.Width * frame.Height > 536_870_911L
            || !compatible)
        {
            throw Failure(sourceId, frame.Format, FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor);
        }
    }

    /// <summary>
    /// Checks a camera frame before CPU conversion to NV12. The descriptor's format must agree with
    /// the frame, both dimensions must be even, the converter must support the descriptor and the
    /// raw span must fit in the address space.
    /// </summary>
    internal static void ValidateCameraRaw(int sourceId, in FrameData frame)
    {
        var descriptor = frame.SurfaceDescriptor;
        var compatible = descriptor.IsSpecified
            && CpuFrameFormat.TryOf(descriptor.PixelFormat, out var descriptorFormat)
            && descriptorFormat == frame.Format;
        var address = frame.DataPointer.ToInt64();
        if (!compatible || address <= 0 || (frame.Width & 1) != 0 || (frame.Height & 1) != 0
            || !CpuVideoFrameConverter.CanConvertToNv12(descriptor)
            || !CpuVideoFrameLayout.TryGetRequiredBytes(frame.Width, frame.Height, frame.Stride,
                descriptor, out var rawBytes)
            || address > IntPtr.MaxValue - rawBytes)
        {
            throw Failure(sourceId, frame.Format,
                FrameSourceGpuCapabilityFailure.InvalidFrameDescriptor);
        }
    }

    /// <summary>
    /// Converts a validated camera frame into the pinned scratch buffer and returns a frame that
    /// points into it. The result stays valid until the next conversion on this instance overwrites
    /// the buffer.
    /// </summary>
    private unsafe FrameData ConvertCameraRawToNv12(int sourceId, in FrameData frame)
    {
        // Validation runs first, so the layout query below already succeeded once with the same
        // arguments.
        ValidateCameraRaw(sourceId, frame);
        CpuVideoFrameLayout.TryGetRequiredBytes(frame.Width, frame.Height, frame.Stride,
            frame.SurfaceDescriptor, out var rawBytes);
        var nv12Bytes = CpuVideoFrameConverter.Nv12Bytes(frame.Width, frame.Height);
        // The buffer is pinned, so the pointer taken below stays valid while the array is in use.
        // It is reallocated only when the frame needs more bytes.
        if (_cameraNv12 is null || _cameraNv12.Length < nv12Bytes)
            _cameraNv12 = GC.AllocateUninitializedArray<byte>(nv12Bytes, pinned: true);
        CpuVideoFrameConverter.ConvertToNv12(
            new ReadOnlySpan<byte>((void*)frame.DataPointer, rawBytes), frame.Width, frame.Height,
            frame.Stride, frame.SurfaceDescriptor, _cameraNv12);
        // The NV12 result uses stride = width, since the converter writes rows tightly packed.
        return new FrameData(
            (nint)Unsafe.AsPointer(ref MemoryMarshal.GetArrayDataReference(_cameraNv12)),
            frame.Width, frame.Height, frame.Width, FrameFormat.NV12,
            frame.PresentationTimestampNs,
            CpuVideoFrameConverter.Nv12SurfaceOf(frame.SurfaceDescriptor));
    }

    /// <summary>
    /// Only the SDR bi-planar colour contract counts; HDR10 is checked separately through
    /// Hdr10P010ColorContract.
    /// </summary>
    internal static bool IsSupportedBiPlanar(VideoSurfaceDescriptor descriptor)
        => BiPlanarSdrColorContract.IsSupported(descriptor);

    /// <summary>
    /// Maps Opaque and Straight to unpremultiplied and Premultiplied to premultiplied; any other
    /// mode throws.
    /// </summary>
    private static SKAlphaType ResolveAlpha(VideoAlphaMode alpha) => alpha switch
    {
        VideoAlphaMode.Opaque => SKAlphaType.Unpremul,
        VideoAlphaMode.Straight => SKAlphaType.Unpremul,
        VideoAlphaMode.Premultiplied => SKAlphaType.Premul,
        _ => throw new InvalidOperationException("Unvalidated BGRA alpha mode."),
    };

    private static FrameSourceGpuCapabilityException Failure(int sourceId, FrameFormat format,
        FrameSourceGpuCapabilityFailure failure)
        => new(sourceId, format, failure);

    /// <summary>
    /// Counts only the HDR raster bitmap held for the source, and returns 0 when it has none.
    /// </summary>
    public long UnsharedRetainedBytes(int sourceId)
        => _hdrRasterBuffers.TryGetValue(sourceId, out var bitmap) ? bitmap.ByteCount : 0;

    /// <summary>
    /// Drops the source's surface and raster buffer so the next frame builds new ones. Shared
    /// colour spaces stay cached.
    /// </summary>
    public void Invalidate(int sourceId)
    {
        if (_surfaces.Remove(sourceId, out var surface)) surface.Surface.Dispose();
        if (_hdrRasterBuffers.Remove(sourceId, out var bitmap)) bitmap.Dispose();
    }

    /// <summary>
    /// Frees every cached surface, bitmap and colour space, then the paint and every effect. The
    /// HDR effect objects may never have been created.
    /// </summary>
    public void Dispose()
    {
        foreach (var surface in _surfaces.Values) surface.Surface.Dispose();
        _surfaces.Clear();
        foreach (var bitmap in _hdrRasterBuffers.Values) bitmap.Dispose();
        _hdrRasterBuffers.Clear();
        foreach (var colorSpace in _colorSpaces.Values) colorSpace.Dispose();
        _colorSpaces.Clear();
        _cameraNv12 = null;
        _paint.Dispose();
        _children.Dispose();
        _uniforms.Dispose();
        _effect.Dispose();
        _planarChildren.Dispose();
        _planarUniforms.Dispose();
        _planarEffect.Dispose();
        _opaqueBgraChildren.Dispose();
        _opaqueBgraUniforms.Dispose();
        _opaqueBgraEffect.Dispose();
        _hdrChildren?.Dispose();
        _hdrUniforms?.Dispose();
        _hdrEffect?.Dispose();
    }
    /// <summary>
    /// Converts HDR10 P010 planes with the lazily built HDR shader, or with the raster loop when no
    /// context exists. The result is a snapshot of the source's cached surface.
    /// </summary>
    private SKImage MaterializeHdrPlanes(int sourceId, SKImage yPlane, SKImage uvPlane,
        VideoSurfaceDescriptor descriptor, HdrToneMapParameters toneMapParameters)
    {
        if (_context is null)
        {
            return MaterializeHdrRaster(sourceId, yPlane, uvPlane, descriptor,
                toneMapParameters);
        }
        // Compiled on first use and kept for the rest of the instance's life.
        _hdrEffect ??= SKRuntimeEffect.CreateShader(HdrShaderSource, out var error)
            ?? throw new InvalidOperationException("HDR input shader compilation failed: " + error);
        _hdrChildren ??= new(_hdrEffect);
        _hdrUniforms ??= new(_hdrEffect);
        // sdr is true when the output plan is HDR. It selects the plan's scene colour and linear
        // output; otherwise output is tone-mapped, display-encoded sRGB.
        var sdr = _colorPlan.IsHdr;
        var destinationColor = sdr ? _colorPlan.SceneSurface.Color : VideoColorDescriptor.SrgbFull;
        // The destination colour goes into the cache key, so switching between the two modes
        // rebuilds the surface.
        var surface = GetSurface(sourceId, yPlane.Width, yPlane.Height, destinationColor);
        SetNv12Uniforms(_hdrUniforms, yPlane.Width, yPlane.Height, descriptor.Color, p010: true);
        _hdrUniforms["p010"] = 1f;
        // In linear mode, whiteNits and peakNits are both the plan's SDR white, so values are
        // divided by that white. Otherwise whiteNits is the tone-map output peak and peakNits the
        // input peak. When the input peak doesn't exceed the output level, the shader's scale
        // stays 1.
        _hdrUniforms["linearOutput"] = sdr ? 1f : 0f;
        _hdrUniforms["whiteNits"] = sdr ? _colorPlan.Hdr10Output.SdrWhiteNits
            : toneMapParameters.OutputPeakNits;
        _hdrUniforms["peakNits"] = sdr ? _colorPlan.Hdr10Output.SdrWhiteNits
            : toneMapParameters.InputPeakNits;
        // Raw clamped shaders, as in the SDR path, so the shader sees the stored 16-bit codes.
        using var y = yPlane.ToRawShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        using var uv = uvPlane.ToRawShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        _hdrChildren["yPlane"] = y;
        _hdrChildren["uvPlane"] = uv;
        try
        {
            using var shader = _hdrEffect.ToShader(_hdrUniforms, _hdrChildren)
                ?? throw new InvalidOperationException("Cannot bind the HDR input shader.");
            // _context is not null here, so binding always goes through the precision helper.
            SkiaRuntimeShaderPrecision.Bind(_context, _paint, shader);
            surface.Canvas.DrawRect(0, 0, yPlane.Width, yPlane.Height, _paint);
        }
        finally { _paint.Shader = null; _hdrChildren["yPlane"] = null; _hdrChildren["uvPlane"] = null; }
        // The snapshot keeps this frame even after later frames are drawn into the surface.
        return surface.Snapshot()
            ?? throw new InvalidOperationException("Cannot retain the converted HDR input.");
    }

    // Raster fallback for a missing GPU context or precision ABI. Each sample is
    // decoded, tone mapped and re-encoded in double precision.
    private unsafe SKImage MaterializeHdrRaster(int sourceId, SKImage yPlane,
        SKImage uvPlane, VideoSurfaceDescriptor descriptor, HdrToneMapParameters toneMap)
    {
        // Same mode choice as the GPU path: an HDR plan gives half-float linear output in the
        // scene colour; otherwise 8-bit BGRA in sRGB.
        var sdr = _colorPlan.IsHdr;
        var destinationColor = sdr ? _colorPlan.SceneSurface.Color : VideoColorDescriptor.SrgbFull;
        var info = new SKImageInfo(yPlane.Width, yPlane.Height,
            sdr ? SKColorType.RgbaF16 : SKColorType.Bgra8888, SKAlphaType.Premul,
            GetColorSpace(destinationColor.Primaries, destinationColor.Transfer));
        // The bitmap is reused only while its image info is unchanged; otherwise it is disposed
        // and replaced.
        if (_hdrRasterBuffers.TryGetValue(sourceId, out var staleBuffer) && staleBuffer.Info != info)
        {
            _hdrRasterBuffers.Remove(sourceId);
            staleBuffer.Dispose();
            staleBuffer = null;
        }
        if (staleBuffer is null)
        {
            staleBuffer = new SKBitmap(info);
            // A zero pixel address means the allocation failed, and it is reported as out of
            // memory.
            if (staleBuffer.GetPixels() == 0)
            {
                staleBuffer.Dispose();
                throw new OutOfMemoryException(
                    "Cannot allocate the HDR raster input target.");
            }
            try { _hdrRasterBuffers.Add(sourceId, staleBuffer); }
            catch
            {
                staleBuffer.Dispose();
                throw;
            }
        }
        var buffer = staleBuffer;

        // PeekPixels works only on CPU-backed images; both callers pass CPU planes here.
        using var lumaPixels = yPlane.PeekPixels()
            ?? throw new InvalidOperationException("HDR raster input requires CPU luma storage.");
        using var chromaPixels = uvPlane.PeekPixels()
            ?? throw new InvalidOperationException("HDR raster input requires CPU chroma storage.");
        var lumaBase = (byte*)lumaPixels.GetPixels();
        var chromaBase = (byte*)chromaPixels.GetPixels();
        var lumaStride = lumaPixels.RowBytes;
        var chromaStride = chromaPixels.RowBytes;
        // Left siting places chroma on even luma columns; other sitings shift by half a sample.
        var wide = descriptor.Color.ChromaLocation == VideoChromaLocation.Left;
        var outputWhiteNits = sdr ? _colorPlan.Hdr10Output.SdrWhiteNits
            : toneMap.OutputPeakNits;
        // In linear mode no tone curve runs, so the peak codes stay 0 and no division happens.
        var inputPeakCode = sdr ? 0d : EncodePq(toneMap.InputPeakNits);
        var outputPeakCode = sdr ? 0d : EncodePq(outputWhiteNits) / inputPeakCode;
        // Where the roll-off starts on the PQ scale normalized to the input peak. With
        // outputPeakCode 0.75 it is 0.625.
        var rolloffCode = 1.5d * outputPeakCode - 0.5d;
        var destinationBase = (byte*)buffer.GetPixels();
        var destinationStride = buffer.RowBytes;
        for (var y = 0; y < info.Height; y++)
        for (var x = 0; x < info.Width; x++)
        {
            // Turns the 10-bit luma code into 0..1: code 64 gives 0 and code 940 gives 1, with
            // anything outside clamped.
            var y01 = Math.Clamp((ReadP010(lumaBase, lumaStride, x, y) - 64d) / 876d, 0d, 1d);
            // Same chroma positions as the shaders. For centred siting, pixel x = 0 maps to chroma
            // -0.25 and pixel 3 to 1.25.
            var chromaX = (x + (wide ? 0d : -0.5d)) * 0.5d;
            var chromaY = (y - 0.5d) * 0.5d;
            var chromaWidth = info.Width / 2;
            var chromaHeight = info.Height / 2;
            // Chroma codes are centred at 512: 512 gives 0, 960 gives 0.5 and 64 gives -0.5.
            var u = (SampleP010Chroma(chromaBase, chromaStride, chromaWidth, chromaHeight,
                chromaX, chromaY, 0) - 512d) / 896d;
            var v = (SampleP010Chroma(chromaBase, chromaStride, chromaWidth, chromaHeight,
                chromaX, chromaY, 1) - 512d) / 896d;
            // Fixed matrix terms turn Y'CbCr into PQ-coded R, G and B, and DecodePq turns each
            // into absolute nits. The descriptor's coefficients are not consulted here.
            var r = DecodePq(y01 + 1.47460d * v);
            var g = DecodePq(y01 - 0.16455312684365780d * u - 0.57135312684365780d * v);
            var b = DecodePq(y01 + 1.88140d * u);
            var displayScale = 1d / outputWhiteNits;
            // The curve runs only when the input peak exceeds the output level.
            if (!sdr && toneMap.InputPeakNits > outputWhiteNits)
            {
                var maximum = Math.Max(r, Math.Max(g, b));
                var normalized = Math.Clamp(EncodePq(maximum) / inputPeakCode, 0d, 1d);
                // A cubic Hermite curve from the roll-off point up to outputPeakCode. With
                // outputPeakCode 0.75 and roll-off 0.625, normalized 1 gives t = 1 and maps to
                // 0.75, and normalized 0.625 gives t = 0 and stays 0.625. Values below the
                // roll-off pass through unchanged.
                if (normalized > rolloffCode)
                {
                    var t = (normalized - rolloffCode) / (1d - rolloffCode);
                    var squared = t * t;
                    var cubed = squared * t;
                    normalized = (2d * cubed - 3d * squared + 1d)
                        * rolloffCode
                        + (cubed - 2d * squared + t) * (1d - rolloffCode)
                        + (-2d * cubed + 3d * squared) * outputPeakCode;
                }
                // Scales all three channels by the ratio of the mapped peak to the original
                // maximum, which keeps their ratios. The 0.610352-nit floor keeps a near-black
                // maximum from inflating the ratio.
                displayScale *= DecodePq(normalized * inputPeakCode)
                    / Math.Max(0.610352d, maximum);
            }
            // The same 3x3 matrix as toRec709 in the shader, applied to nits, then multiplied by
            // the display scale.
            var linearRed = (1.66049100210843450d * r
                - 0.58764113878854950d * g
                - 0.07284986331988488d * b) * displayScale;
            var linearGreen = (-0.12455047452159074d * r
                + 1.13289989712596030d * g
                - 0.008349422604369477d * b) * displayScale;
            var linearBlue = (-0.018150763354905303d * r
                - 0.10057889800800739d * g
                + 1.11872966136291270d * b) * displayScale;
            var row = destinationBase + y * destinationStride;
            // Linear mode writes unclamped half floats with alpha 1 into an RgbaF16 row.
            if (sdr)
            {
                var surface = (Half*)row + x * 4;
                surface[0] = (Half)linearRed;
                surface[1] = (Half)linearGreen;
                surface[2] = (Half)linearBlue;
                surface[3] = (Half)1f;
                continue;
            }
            // Display mode writes bytes in B, G, R, A order to match the Bgra8888 target.
            var pixel = row + x * 4;
            pixel[0] = DisplayByte(linearBlue);
            pixel[1] = DisplayByte(linearGreen);
            pixel[2] = DisplayByte(linearRed);
            pixel[3] = 255;
        }
        buffer.NotifyPixelsChanged();
        // The pixels are copied out, so the reused bitmap can be overwritten by the next frame
        // without changing this result.
        return SKImage.FromPixelCopy(info, (nint)destinationBase, destinationStride)
            ?? throw new InvalidOperationException("Cannot retain the HDR raster input pixels.");
    }

    /// <summary>
    /// Reads a little-endian 16-bit sample at byte offset component * 2 in row y and keeps its top
    /// 10 bits. Bytes 0x00 and 0xFF give 0xFF00 &gt;&gt; 6 = 1020.
    /// </summary>
    private static unsafe double ReadP010(byte* pixels, int stride, int component, int y)
    {
        var sample = pixels + y * stride + component * 2;
        return (sample[0] | (sample[1] << 8)) >> 6;
    }

    /// <summary>
    /// Bilinear chroma at a fractional position. The indices are clamped to the chroma grid and
    /// doubled because U and V alternate, then component selects U (0) or V (1).
    /// </summary>
    private static unsafe double SampleP010Chroma(byte* pixels, int stride, int width,
        int height, double x, double y, int component)
    {
        var x0 = (int)Math.Floor(x);
        var y0 = (int)Math.Floor(y);
        var left = Math.Clamp(x0, 0, width - 1) * 2 + component;
        var right = Math.Clamp(x0 + 1, 0, width - 1) * 2 + component;
        var top = Math.Clamp(y0, 0, height - 1);
        var bottom = Math.Clamp(y0 + 1, 0, height - 1);
        var fx = x - x0;
        var fy = y - y0;
        return (ReadP010(pixels, stride, left, top) * (1d - fx)
            + ReadP010(pixels, stride, right, top) * fx) * (1d - fy)
            + (ReadP010(pixels, stride, left, bottom) * (1d - fx)
            + ReadP010(pixels, stride, right, bottom) * fx) * fy;
    }

    // SMPTE ST 2084 (PQ) transfer: decoding yields absolute nits and encoding
    // takes absolute nits.
    private static double DecodePq(double code)
    {
        // Converts a 0..1 PQ code to nits. 78.84375 equals 2523/32, and for code 1 the ratio is
        // 0.1640625 / 0.1640625 = 1, giving 10000 nits.
        var power = Math.Pow(Math.Clamp(code, 0d, 1d), 1d / 78.84375d);
        return 10000d * Math.Pow(Math.Max(power - 0.8359375d, 0d)
            / (18.8515625d - 18.6875d * power), 1d / 0.1593017578125d);
    }

    private static double EncodePq(double nits)
    {
        // The inverse of DecodePq: 10000 nits or more encodes to 1 and 0 nits to about 0.
        var power = Math.Pow(Math.Clamp(nits / 10000d, 0d, 1d), 0.1593017578125d);
        return Math.Pow((0.8359375d + 18.8515625d * power)
            / (1d + 18.6875d * power), 78.84375d);
    }

    /// <summary>
    /// Clamps to 0..1, applies a 1/2.4 power and scales to a byte: 1 gives 255 and 0 gives 0.
    /// </summary>
    private static byte DisplayByte(double normalized)
        => (byte)Math.Clamp(Math.Round(Math.Pow(Math.Clamp(normalized, 0d, 1d),
            1d / 2.4d) * 255d), 0d, 255d);

    /// <summary>
    /// Bilinear sample of a 4:2:0 chroma plane at luma pixel (x, y), with the same siting shift as
    /// the shaders. step is the number of samples between neighbouring chroma positions, component
    /// picks the channel inside one, and ReadSample reads 8-bit or 10-bit values.
    /// </summary>
    private static unsafe float Sample420(byte* plane, int stride, int width,
        int height, int x, int y, VideoColorDescriptor color, int component, int step,
        bool p010)
    {
        var u = (x + (color.ChromaLocation == VideoChromaLocation.Left ? 0f : -0.5f)) * .5f;
        var v = (y - .5f) * .5f;
        var x0 = (int)MathF.Floor(u);
        var y0 = (int)MathF.Floor(v);
        var transverseMix = u - x0;
        var verticalMix = v - y0;
        var left = Math.Clamp(x0, 0, width / 2 - 1) * step + component;
        var right = Math.Clamp(x0 + 1, 0, width / 2 - 1) * step + component;
        var top = plane + Math.Clamp(y0, 0, height / 2 - 1) * stride;
        var bottom = plane + Math.Clamp(y0 + 1, 0, height / 2 - 1) * stride;
        return Interpolate(ReadSample(top, left, p010), ReadSample(top, right, p010),
            ReadSample(bottom, left, p010), ReadSample(bottom, right, p010),
            transverseMix, verticalMix);
    }

    /// <summary>
    /// Unpacks one v210 row into luma, U and V arrays and returns the colour at x. Chroma is
    /// interpolated horizontally by siting and decoded as 10-bit.
    /// </summary>
    private static unsafe SKColor SampleV210(byte* row, int width, int x,
        VideoColorDescriptor color)
    {
        var chromaPairs = width / 2;
        var total = width + chromaPairs * 2;
        // Rented arrays can be longer than asked for, so the spans take only width + 2 * (width /
        // 2) values; for width 1920 that is 3840.
        var extent = System.Buffers.ArrayPool<ushort>.Shared.Rent(total);
        try
        {
            var luma = extent.AsSpan(0, width);
            var u = extent.AsSpan(width, chromaPairs);
            var v = extent.AsSpan(width + chromaPairs, chromaPairs);
            V210Layout.UnpackRow(new ReadOnlySpan<byte>((void*)row,
                (int)V210Layout.MinimumRowBytes(width)), width, luma, u, v);
            // The same half-sample siting shift as the 4:2:0 paths, applied along x only.
            var chromaCoordinate = (x + (color.ChromaLocation == VideoChromaLocation.Left ? 0f : -0.5f)) * .5f;
            var low = (int)MathF.Floor(chromaCoordinate);
            var mix = chromaCoordinate - low;
            var lowClamped = Math.Clamp(low, 0, chromaPairs - 1);
            var highClamped = Math.Clamp(low + 1, 0, chromaPairs - 1);
            var sampledU = u[lowClamped] + (u[highClamped] - u[lowClamped]) * mix;
            var sampledV = v[lowClamped] + (v[highClamped] - v[lowClamped]) * mix;
            return DecodeYuv(luma[x], sampledU, sampledV, color, true);
        }
        finally { System.Buffers.ArrayPool<ushort>.Shared.Return(extent); }
    }

    // Two 4:2:2 samples bracket the luma sample with phase
    // matched to its declared chroma siting.
    private static unsafe float Sample422(byte* row, int width, int x,
        VideoColorDescriptor color, int offset)
    {
        // Packed 4:2:2 rows keep each pixel pair in 4 bytes, so a pair index times 4 plus offset
        // selects one byte. Pixel 3 with centred siting maps to 1.25, mixing pairs 1 and 2 at
        // 0.25.
        var dx = (x + (color.ChromaLocation == VideoChromaLocation.Left ? 0f : -0.5f)) * .5f;
        var x0 = (int)MathF.Floor(dx);
        var mix = dx - x0;
        var a = row[Math.Clamp(x0, 0, width / 2 - 1) * 4 + offset];
        var b = row[Math.Clamp(x0 + 1, 0, width / 2 - 1) * 4 + offset];
        return a + (b - a) * mix;
    }

    /// <summary>
    /// Scales codes to 0..1 by 1023 or 255, decodes with the descriptor's coefficients, quantizes
    /// to bytes and converts the result to sRGB.
    /// </summary>
    private static unsafe SKColor DecodeYuv(float luma, float u, float v,
        VideoColorDescriptor color, bool p010)
    {
        var maximum = p010 ? 1023f : 255f;
        var (r, g, b) = YuvToRgbCoefficients.For(color, p010 ? 10 : 8)
            .Decode(luma / maximum, u / maximum, v / maximum);
        var source = stackalloc byte[4];
        source[0] = Quantize(r); source[1] = Quantize(g);
        source[2] = Quantize(b); source[3] = 255;
        return ToSrgb(source, color);
    }

    /// <summary>
    /// Tags a one-pixel buffer with the source colour space and reads it back as sRGB, letting Skia
    /// do the colour conversion. Both colour spaces are created and disposed on every call.
    /// </summary>
    private static unsafe SKColor ToSrgb(byte* sourcePixel, VideoColorDescriptor color)
    {
        using var sourceSpace = VideoSkiaColorSpace.CreateSdr(color.Primaries, color.Transfer);
        using var srgb = SKColorSpace.CreateSrgb();
        using var sourceMap = new SKPixmap(new(1, 1, SKColorType.Rgba8888, SKAlphaType.Opaque,
            sourceSpace), (IntPtr)sourcePixel, 4);
        var converted = stackalloc byte[4];
        if (!sourceMap.ReadPixels(new(1, 1, SKColorType.Rgba8888, SKAlphaType.Opaque, srgb),
            (IntPtr)converted, 4))
            throw new InvalidOperationException("Cannot convert the camera pixel to sRGB.");
        return new(converted[0], converted[1], converted[2], 255);
    }

    /// <summary>
    /// 10-bit samples are little-endian 16-bit words whose top 10 bits hold the value; 8-bit
    /// samples are single bytes.
    /// </summary>
    private static unsafe float ReadSample(byte* row, int component, bool p010)
        => p010 ? (row[component * 2] | (row[component * 2 + 1] << 8)) >> 6 : row[component];

    /// <summary>
    /// Interpolates x first, then y. Corners 0, 10, 20 and 30 at 0.5, 0.5 give top 5, bottom 25,
    /// result 15.
    /// </summary>
    private static float Interpolate(float topLeft, float topRight, float bottomLeft,
        float bottomRight, float x, float y)
    {
        var top = topLeft + (topRight - topLeft) * x;
        var bottom = bottomLeft + (bottomRight - bottomLeft) * x;
        return top + (bottom - top) * y;
    }

    /// <summary>
    /// Scales 0..1 to a byte with clamping; 0.5 gives 127.5, which rounds to 128.
    /// </summary>
    private static byte Quantize(float value)
        => (byte)Math.Clamp(MathF.Round(value * 255), 0, 255);
}

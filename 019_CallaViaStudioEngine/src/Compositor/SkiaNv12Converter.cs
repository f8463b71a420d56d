/*
 * Renders an RGB source through a runtime shader into a single-channel surface that holds a full
 * NV12 frame. The first height rows carry luma and the next height/2 rows carry interleaved Cb/Cr
 * pairs. The constructor validates geometry, tries an R8Unorm GPU surface and otherwise uses
 * Alpha8, then compiles the packing shader. It also allocates a readback buffer padded to a
 * four-byte row stride when the width is not already a multiple of four. Construction and Dispose
 * both verify the render-access object, which ties the instance to its render thread.
 */
using SkiaSharp;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// Converts a backend-produced RGB image to a synchronously readable
/// NV12 layout: BT.709 limited-range Y samples followed by their 2x2
/// average-filtered Cb/Cr samples.
/// </summary>
internal sealed class SkiaNv12Converter : IDisposable
{
    private readonly CompositorRenderAccess _renderAccess;
    private readonly GRContext? _context;
    private readonly int _width;
    private readonly int _height;
    /// <summary>
    /// Luma rows plus half as many chroma rows; 1080 source rows give 1620 packed rows.
    /// </summary>
    private readonly int _packedHeight;
    private readonly int _packedBytes;
    /// <summary>
    /// Width rounded up to a multiple of four, e.g. 1922 becomes 1924; it equals _width when the
    /// width is already aligned.
    /// </summary>
    private readonly int _readbackStride;
    private readonly SKImageInfo _info;
    private readonly SKSurface _surface;
    private readonly SkiaRuntimeShaderProgram _program;
    private readonly SKPaint _paint;
    /// <summary>
    /// Allocated only when _readbackStride differs from _width, so null means packed rows are
    /// already four-byte aligned.
    /// </summary>
    private readonly byte[]? _alignedReadback;
    private bool _disposed;

    internal SkiaNv12Converter(GRContext context, int width, int height, CompositorRenderAccess? renderAccess = null)
        : this(width, height, context ?? throw new ArgumentNullException(nameof(context)), renderAccess) { }

    internal static SkiaNv12Converter CreateRaster(
        int width,
        int height,
        CompositorRenderAccess? renderAccess = null) =>
        new(width, height, null, renderAccess);

    private SkiaNv12Converter(int width, int height, GRContext? context, CompositorRenderAccess? renderAccess)
    {
        _renderAccess = renderAccess ?? CompositorRenderAccess.ForCurrentThread();
        _renderAccess.VerifyAccess();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // OR-ing the two sizes tests both low bits at once; odd sizes are rejected because each
        // chroma sample covers a 2x2 luma block.
        if (((width | height) & 1) != 0)
            throw new ArgumentException("NV12 output requires even width and height.");
        // Computed in long so the 1.5x row count and the width-times-rows byte count are checked
        // before any int arithmetic; 1920x1080 packs to 1920 * 1620 = 3,110,400 bytes.
        long packedRows = height + height / 2L;
        if (packedRows > int.MaxValue || (long)width * packedRows > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(height), "Packed NV12 geometry exceeds the addressable span size.");
        _context = context;
        EnsureContext();
        if (context is not null)
        {
            // The packed frame is one texture, so both its width and its 1.5x height must fit the
            // GPU limit.
            if (width > context.MaxTextureSize || packedRows > context.MaxTextureSize)
                throw new ArgumentOutOfRangeException(nameof(height), "Packed NV12 geometry exceeds the GPU texture limit.");
        }
        _width = width;
        _height = height;
        _packedHeight = (int)packedRows;
        _packedBytes = checked(width * _packedHeight);
        // checked catches overflow of width + 3 before the low two bits are masked off.
        _readbackStride = checked(width + 3) & ~3;
        try
        {
            SKImageInfo info = new(width, _packedHeight, SKColorType.R8Unorm, SKAlphaType.Opaque);
            // R8Unorm is tried only on the GPU; raster construction goes straight to the Alpha8
            // surface.
            SKSurface? surface = context is null ? null :
                SKSurface.Create(context, true, info, 0, GRSurfaceOrigin.TopLeft);
        if (surface is null)
            {
                // Alpha8 keeps only the alpha channel, which is why the shader writes the same
                // value to all four components.
                info = new(width, _packedHeight, SKColorType.Alpha8, SKAlphaType.Premul);
                surface = context is null ? SKSurface.Create(info) :
                    SKSurface.Create(context, true, info, 0, GRSurfaceOrigin.TopLeft);
            }
        if (surface is null)
            throw new NotSupportedException("The compositor cannot render a one-byte packed NV12 target.");
        _info = info;
        _surface = surface;
        // Rejects a surface bound to a context other than the one whose texture limit was checked.
        if (context is not null && _surface.Context?.Handle != context.Handle)
            throw new InvalidOperationException("Packed NV12 output must belong to the requested GPU context.");

        // Each output pixel is evaluated once: rows above sourceHeight give Y = 16/255 + 219/255 *
        // BT.709 luma, i.e. 16..235 of 255. Lower rows map chroma row r to source rows 2r and
        // 2r+1, average that 2x2 block, and store Cb on even x and Cr on odd x around 128/255. For
        // example packed x = 5 reads block 2 and, since 5 - 4 = 1, stores Cr.
        _program = new(
            $$"""
            uniform shader source;

            float nv12Luma(float2 pixel) {
                float3 rgb = source.eval(pixel + 0.5).rgb;
                float y = dot(rgb, float3(0.2126, 0.7152, 0.0722));
                return clamp(0.0627451 + 0.8588235 * y, 0.0, 1.0);
            }

            float2 nv12Chroma(float2 block) {
                float2 corner = block * 2.0 + 0.5;
                float3 rgb = (source.eval(corner).rgb + source.eval(corner + float2(1, 0)).rgb +
                    source.eval(corner + float2(0, 1)).rgb + source.eval(corner + float2(1, 1)).rgb) * 0.25;
                float cb = dot(rgb, float3(-0.1146, -0.3854, 0.5));
                float cr = dot(rgb, float3(0.5, -0.4542, -0.0458));
                return clamp(float2(0.5019608) + 0.8784314 * float2(cb, cr), 0.0, 1.0);
            }
            uniform float sourceHeight;

            half4 main(float2 coordinate) {
                float2 pixel = floor(coordinate);
                float value;
                if (pixel.y < sourceHeight) {
                    value = nv12Luma(pixel);
                } else {
                    float2 chroma = nv12Chroma(float2(floor(pixel.x * 0.5), pixel.y - sourceHeight));
                    value = pixel.x - floor(pixel.x * 0.5) * 2.0 < 1.0 ? chroma.x : chroma.y;
                }
                return half4(value, value, value, value);
            }
            """, "Packed NV12");
        // The shader uses this to split luma rows from chroma rows, so it must equal the unpacked
        // source height.
        _program.SetUniform("sourceHeight", height);
        // Later binding assumes the single child, source, sits in slot 0.
        if (_program.ChildCount != 1 || _program.ChildIndex("source") != 0)
            throw new InvalidOperationException("The packed NV12 shader must sample exactly one source child.");
        // Src blending without antialiasing stores each shader result as is, with no mixing with
        // earlier target contents.
        _paint = new()
        {
            BlendMode = SKBlendMode.Src,
            IsAntialias = false
        };
        if (_readbackStride != width)
            _alignedReadback = new byte[checked(_readbackStride * _packedHeight)];
        }
        catch
        {
            // Null-conditional disposal releases only what was created before the failure, then
            // the original exception is rethrown.
            _paint?.Dispose();
            _program?.Dispose();
            _surface?.Dispose();
            throw;
        }
    }

    private void EnsureContext()
    {
        if (_context is not null)
        {
            if (_context.Handle == 0 || _context.IsAbandoned)
                throw new InvalidOperationException("NV12 conversion requires a live GPU context.");
        }
    }
    private void EnsureThread() => _renderAccess.VerifyAccess();

    /// <summary>
    /// The thread check runs before the disposed flag, so a wrong-thread call throws even after
    /// disposal; the paint's shader is cleared before the paint and program are released.
    /// </summary>
    public void Dispose()
    {
        EnsureThread();
        if (_disposed) return;
        _disposed = true;
        _paint.Shader = null;
        _paint.Dispose();
        _program.Dispose();
        _surface.Dispose();
    }
}

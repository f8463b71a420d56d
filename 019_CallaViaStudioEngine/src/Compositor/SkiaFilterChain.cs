/*
 * Runs a chain of enabled color-correction filters over a frame source or a recorded picture with
 * one runtime shader. Each pass draws into one of two same-sized pooled surfaces. Requests are
 * checked, the previous output is released, and a surface pair comes from a cache bounded by count
 * and byte budget. The input may first be normalized into the chain's color space, then passes
 * alternate between the two surfaces. Uniform data is cached per pass index, and the published
 * snapshot stays owned by the chain until the next render or disposal. A recorded cleanup failure
 * makes later render, extent and Dispose calls rethrow it, and every instance call except the
 * counters checks the render thread.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

internal sealed class SkiaFilterChain : IDisposable
{
    /// <summary>
    /// Caps how many distinct resolutions stay cached; each set holds two surfaces. It is also the
    /// minimum length of the per-pass uniform array.
    /// </summary>
    internal const int MaxIntermediateResolutionSets = 4;
    /// <summary>
    /// SDR budget of 384 MiB, charged at 8 bytes per pixel because a set is two 4-byte Bgra8888
    /// surfaces.
    /// </summary>
    internal const long IntermediatePoolBudgetBytes = 384L * 1024L * 1024L;
    /// <summary>
    /// HDR budget, charged at 16 bytes per pixel: two RgbaF16 surfaces of 8 bytes per pixel each.
    /// </summary>
    internal const long HdrIntermediatePoolBudgetBytes = 768L * 1024L * 1024L;

    /// <summary>
    /// SDR pass: unpremultiply, raise each channel to ccGamma, apply the 3x4 affine matrix, clamp
    /// to 0..1, then re-premultiply. Fully transparent pixels come out as zero.
    /// </summary>
    private const string ShaderSource = """
        uniform shader sourcePlane;
        uniform float ccGamma;
        uniform float4 ccR;
        uniform float4 ccG;
        uniform float4 ccB;

        half4 main(float2 coordinate) {
            float4 color = sourcePlane.eval(coordinate);
            float3 straight = color.a > 0.0 ? color.rgb / color.a : float3(0.0);
            float3 p = float3(pow(straight.r, ccGamma), pow(straight.g, ccGamma), pow(straight.b, ccGamma));
            float3 corrected = float3(
                ccR.x*p.r + ccR.y*p.g + ccR.z*p.b + ccR.w,
                ccG.x*p.r + ccG.y*p.g + ccG.z*p.b + ccG.w,
                ccB.x*p.r + ccB.y*p.g + ccB.z*p.b + ccB.w);
            return half4(clamp(corrected, 0.0, 1.0) * color.a, color.a);
        }
        """;

    /// <summary>
    /// HDR pass: linear input is encoded to sign-preserving sRGB, gamma keeps the sign, and the
    /// matrix result is not clamped so extended-range values survive. The result is then decoded
    /// back to linear and re-premultiplied. Alpha at or below zero returns transparent black.
    /// </summary>
    private const string HdrShaderSource = """
        uniform shader sourcePlane;
        uniform float ccGamma;
        uniform float4 ccR;
        uniform float4 ccG;
        uniform float4 ccB;

        float linearToSignedSrgb(float value) {
            float magnitude = abs(value);
            return sign(value) * (magnitude <= 0.0031308 ? magnitude * 12.92 :
                1.055 * pow(magnitude, 1.0 / 2.4) - 0.055);
        }

        float signedSrgbToLinear(float value) {
            float magnitude = abs(value);
            return sign(value) * (magnitude <= 0.04045 ? magnitude / 12.92 :
                pow((magnitude + 0.055) / 1.055, 2.4));
        }

        half4 main(float2 coordinate) {
            float4 color = sourcePlane.eval(coordinate);
            if (color.a <= 0.0) return half4(0.0);
            float3 straight = color.rgb / color.a;
            float3 encoded = float3(linearToSignedSrgb(straight.r),
                linearToSignedSrgb(straight.g), linearToSignedSrgb(straight.b));
            float3 p = sign(encoded) * pow(abs(encoded), float3(ccGamma));
            float3 corrected = float3(
                ccR.x*p.r + ccR.y*p.g + ccR.z*p.b + ccR.w,
                ccG.x*p.r + ccG.y*p.g + ccG.z*p.b + ccG.w,
                ccB.x*p.r + ccB.y*p.g + ccB.z*p.b + ccB.w);
            return half4(float3(signedSrgbToLinear(corrected.r),
                signedSrgbToLinear(corrected.g), signedSrgbToLinear(corrected.b)) * color.a, color.a);
        }
        """;

    private readonly CompositorRenderAccess _renderAccess;
    private readonly SkiaSharp.GRContext? _context;
    private readonly OutputColorPlan _colorPlan;
    private readonly SkiaSharp.SKColorSpace _colorSpace;
    private readonly SkiaRuntimeShaderProgram _program;
    private readonly SkiaSharp.SKPaint _paint;
    /// <summary>
    /// Resolution cache searched linearly by size; entries are evicted by their LastUsed stamp.
    /// </summary>
    private readonly List<SurfacePair> _pairs = new(MaxIntermediateResolutionSets);
    /// <summary>
    /// Scratch rows reused for every uniform upload so BindCorrection does not allocate arrays.
    /// </summary>
    private readonly float[] _rowR = new float[4];
    private readonly float[] _rowG = new float[4];
    private readonly float[] _rowB = new float[4];
    /// <summary>
    /// Captured uniform data per pass index, so repeated frames with unchanged settings reuse their
    /// data.
    /// </summary>
    private PassUniforms[] _passUniforms = [];
    /// <summary>
    /// Last published snapshot, lent to the caller and disposed by the next render call or by
    /// disposal.
    /// </summary>
    private SkiaSharp.SKImage? _output;
    /// <summary>
    /// First cleanup failure; once set, later render, extent and Dispose calls rethrow it.
    /// </summary>
    private ExceptionDispatchInfo? _cleanupFailure;
    /// <summary>
    /// Monotonic counter stamped on each GetPair call to order the least recently used eviction.
    /// </summary>
    private long _stamp;
    private long _cachedBytes;
    private int _setCreations;
    private int _evictions;
    private long _imageNormalizationPasses;
    private bool _disposed;

    /// <summary>
    /// Access is verified first so construction on the wrong thread fails before touching GPU
    /// state. The color space matches the intermediate surfaces: linear sRGB for HDR, sRGB
    /// otherwise.
    /// </summary>
    internal SkiaFilterChain(SkiaSharp.GRContext? context, CompositorRenderAccess? renderAccess = null,
        OutputColorPlan? colorPlan = null)
    {
        _renderAccess = renderAccess ?? CompositorRenderAccess.ForCurrentThread();
        _renderAccess.VerifyAccess();
        _context = context;
        _colorPlan = colorPlan ?? OutputColorPlan.Resolve(null);
        EnsureContext();
        try
        {
            _colorSpace = _colorPlan.IsHdr
                ? SkiaSharp.SKColorSpace.CreateSrgbLinear()
                : SkiaSharp.SKColorSpace.CreateSrgb();
            _program = new SkiaRuntimeShaderProgram(
                _colorPlan.IsHdr ? HdrShaderSource : ShaderSource,
                "Generic color-correction");
            // ApplyPasses hands the program exactly one child handle, so the shader must declare
            // only sourcePlane at child index 0.
            if (_program.ChildCount != 1 || _program.ChildIndex("sourcePlane") != 0)
            {
                throw new InvalidOperationException(
                    "The color-correction shader must sample exactly one source child.");
            }
            _paint = new SkiaSharp.SKPaint
            {
                BlendMode = SkiaSharp.SKBlendMode.Src,
                IsAntialias = false
            };
        }
        catch (Exception failure)
        {
            // Undoes partial construction; if that rollback also throws, both failures are wrapped
            // and the chain is quarantined.
            try { DisposeResources(); }
            catch (Exception cleanup)
            {
                RememberCleanupFailure(cleanup);
                throw new CompositorBackendInitializationException(this, failure, cleanup);
            }
            throw;
        }
    }

    internal int IntermediateSetCreationCount => _setCreations;
    /// <summary>
    /// Checked because each resolution set creates two textures.
    /// </summary>
    internal int IntermediateTextureCreationCount => checked(_setCreations * 2);
    internal int IntermediateEvictionCount => _evictions;
    internal int CachedIntermediateResolutionCount => _pairs.Count;
    internal long CachedIntermediateBytes => _cachedBytes;
    internal long ImageNormalizationPassCount => _imageNormalizationPasses;

    /// <summary>
    /// Returns false for a null or empty list; returns true as soon as one enabled color_correction
    /// filter is found.
    /// </summary>
    internal static bool HasApplicableFilters(IReadOnlyList<IFilterInstance>? filters)
    {
        if (filters is null) return false;
        for (var i = 0; i < filters.Count; i++)
        {
            if (IsApplicable(filters[i])) return true;
        }
        return false;
    }

    /// <summary>
    /// Returns null when no filter applies; otherwise returns the chain-owned snapshot, valid only
    /// until the next render call.
    /// </summary>
    internal SkiaSharp.SKImage? Render(SkiaSharp.SKImage? source, IReadOnlyList<IFilterInstance> filters)
        => RenderSource((SkiaFrameSource)source, filters) is { } result ? PublishOutput(result) : null;

    internal SkiaFrameSource? RenderSource(SkiaFrameSource source, IReadOnlyList<IFilterInstance> filters)
    {
        EnsureReady();
        source.EnsureLive(nameof(source));
        ArgumentNullException.ThrowIfNull(filters);
        // The previous output is disposed by ReleaseOutput below, and a pool surface could be the
        // very target a pass writes into, so neither may be the input.
        if (source.Refers(_output) || IsPassTarget(source.Surface))
        {
            throw new ArgumentException("A borrowed previous result cannot be reused as the next input.",
                nameof(source));
        }
        // Checks run before ReleaseOutput, so a rejected input leaves the previous output intact.
        if (_colorPlan.IsHdr && HasApplicableFilters(filters))
        {
            // The HDR shader divides by alpha, so it needs premultiplied or opaque pixels.
            if (source.AlphaType is not (SkiaSharp.SKAlphaType.Premul or SkiaSharp.SKAlphaType.Opaque))
            {
                throw new ArgumentException(
                    "HDR filters require premultiplied or opaque input pixels.", nameof(source));
            }
            ValidateIntermediateGeometry(source.Width, source.Height, _colorPlan);
        }
        // Released even when nothing applies, so a stale output from an earlier call does not
        // linger.
        ReleaseOutput();
        if (!HasApplicableFilters(filters)) return null;
        if (_context is not null && source.IsForeignTexture(_context))
            throw new ArgumentException("Source is not valid in the filter's GPU context.", nameof(source));

        var pair = GetPair(source.Width, source.Height);
        // HDR input is normalized unless it is already RgbaF16 in exactly the chain's linear
        // space. SDR input is normalized only when it carries a non-sRGB space; a missing color
        // space is taken as sRGB.
        var needsNormalization = _colorPlan.IsHdr
            ? source.ColorType != SkiaSharp.SKColorType.RgbaF16 ||
              source.ColorSpace is not { } sourceSpace ||
              !SkiaSharp.SKColorSpace.Equal(sourceSpace, _colorSpace)
            : source.ColorSpace is { IsSrgb: false };
        if (needsNormalization)
        {
            // The Src-blend draw converts the input into First. Passes then start at index 1 so
            // the first pass reads First and writes Second.
            if (source.Image is { } sourceImage)
                pair.First.Canvas.DrawImage(sourceImage, 0f, 0f, _paint);
            else
                source.Surface!.Draw(pair.First.Canvas, 0f, 0f, _paint);
            _imageNormalizationPasses = checked(_imageNormalizationPasses + 1L);
            return ApplyPasses(SkiaFrameSource.FromSurface(pair.First, _context, pair.Info), pair, 1, filters);
        }
        // The input is external, so the first pass can write straight into First.
        return ApplyPasses(source, pair, 0, filters);
    }

    /// <summary>
    /// Rounds bounds outward to whole pixels; for example, 0.5,0.5,10.2,4.0 gives 0,0,11,4, an 11x4
    /// extent. It returns false rather than throwing for non-finite or out-of-range bounds, an
    /// empty area, or one that exceeds the pool budget or GPU texture limit.
    /// </summary>
    internal bool TryGetPictureExtent(SkiaSharp.SKRect bounds, out SkiaSharp.SKRectI extent)
    {
        EnsureReady();
        extent = default;
        var left = Math.Floor(bounds.Left);
        var top = Math.Floor(bounds.Top);
        var right = Math.Ceiling(bounds.Right);
        var bottom = Math.Ceiling(bounds.Bottom);
        if (!double.IsFinite(left) || !double.IsFinite(top) ||
            !double.IsFinite(right) || !double.IsFinite(bottom) ||
            left < int.MinValue || top < int.MinValue ||
            right > int.MaxValue || bottom > int.MaxValue) return false;
        var width = right - left;
        var height = bottom - top;
        var intermediateLimit = _colorPlan.IsHdr
            ? HdrIntermediatePoolBudgetBytes
            : IntermediatePoolBudgetBytes;
        // Applies the per-pixel budget GetPair enforces: 402,653,184 / 8 = 50,331,648 pixels for
        // SDR, and 768 MiB / 16 for HDR.
        if (width <= 0d || height <= 0d || width > int.MaxValue || height > int.MaxValue ||
            width * height > intermediateLimit / (_colorPlan.IsHdr ? 16d : 8d) ||
            (_context is not null && (width > _context.MaxTextureSize ||
                height > _context.MaxTextureSize))) return false;
        extent = new SkiaSharp.SKRectI(
            (int)left, (int)top, (int)right, (int)bottom);
        return true;
    }

    /// <summary>
    /// Draws the picture into First with the extent's top-left at the origin, then runs the passes.
    /// It returns null, after releasing the previous output, when no filter applies.
    /// </summary>
    internal SkiaSharp.SKImage? RenderPicture(SkiaSharp.SKPicture picture, SkiaSharp.SKRectI extent,
        IReadOnlyList<IFilterInstance> filters, SkiaSharp.SKMatrix? pictureTransform = null)
    {
        EnsureReady();
        ArgumentNullException.ThrowIfNull(picture);
        ArgumentNullException.ThrowIfNull(filters);
        // A zero native handle means the picture has already been disposed.
        ObjectDisposedException.ThrowIf(picture.Handle == 0, picture);
        ReleaseOutput();
        if (!HasApplicableFilters(filters)) return null;
        // Long arithmetic keeps width from overflowing: Left = int.MinValue with Right =
        // int.MaxValue gives about 4.29e9, which is rejected instead of wrapping.
        var width = (long)extent.Right - extent.Left;
        var height = (long)extent.Bottom - extent.Top;
        if (width <= 0 || height <= 0 || width > int.MaxValue || height > int.MaxValue)
            throw new ArgumentOutOfRangeException(nameof(extent), "Picture extent must have a positive addressable size.");
        var pair = GetPair((int)width, (int)height);
        var canvas = pair.First.Canvas;
        // Pooled surfaces keep earlier pixels, and the picture may not cover the whole extent.
        canvas.Clear(SkiaSharp.SKColors.Transparent);
        // Restoring the count keeps the translation and transform from persisting on the pooled
        // canvas.
        var saved = canvas.Save();
        try
        {
            canvas.Translate(-(float)extent.Left, -(float)extent.Top);
            // Concat after Translate applies the transform in picture space before the extent
            // offset.
            if (pictureTransform is { } transform) canvas.Concat(ref transform);
            canvas.DrawPicture(picture, null);
        }
        finally
        {
            canvas.RestoreToCount(saved);
        }
        return PublishOutput(ApplyPasses(SkiaFrameSource.FromSurface(pair.First, _context, pair.Info),
            pair, 1, filters));
    }

    /// <summary>
    /// Each applicable filter samples the current source as a child shader and draws a full
    /// rectangle into the other surface, which becomes the next source. A normalized input in First
    /// with three filters runs First→Second→First→Second, and the last target is returned.
    /// </summary>
    private SkiaFrameSource ApplyPasses(SkiaFrameSource source, SurfacePair pair, int targetIndex,
        IReadOnlyList<IFilterInstance> filters)
    {
        var pass = 0;
        try
        {
            for (var i = 0; i < filters.Count; i++)
            {
                var filter = filters[i];
                if (!IsApplicable(filter)) continue;
                // The pass number counts only applicable filters and indexes the uniform cache.
                var correction = BindCorrection(filter, pass++);
                var target = targetIndex == 0 ? pair.First : pair.Second;
                try
                {
                    using (var shader = source.CreateShader(_colorPlan.IsHdr, SkiaSharp.SKSamplingOptions.Default))
                    {
                        var childHandle = shader.Handle;
                        using var runtimeShader = _program.CreateShader(correction,
                            new ReadOnlySpan<nint>(in childHandle));
                        SkiaNativeShaders.Bind(_paint, in runtimeShader);
                    }
                    // The paint's Src blend overwrites every target pixel, so the target needs no
                    // clear.
                    target.Canvas.DrawRect(0, 0, pair.Width, pair.Height, _paint);
                }
                finally { ClearBindings(); }
                source = SkiaFrameSource.FromSurface(target, _context, pair.Info);
                targetIndex ^= 1;
            }
            // Fails if the GPU context was lost while the passes were recorded.
            EnsureContext();
            // Reached when the filters' enabled state or descriptors changed after the caller's
            // applicability check.
            if (pass == 0) throw new InvalidOperationException("Applicable filters disappeared during rendering.");
            return source;
        }
        catch
        {
            ClearBindings();
            throw;
        }
    }

    /// <summary>
    /// The result must be a pool surface; its snapshot becomes the output that the next render call
    /// disposes.
    /// </summary>
    private SkiaSharp.SKImage PublishOutput(SkiaFrameSource result)
    {
        _output = Snapshot(result.Surface ?? throw new InvalidOperationException(
            "A filter pass must end on its own target."));
        return _output;
    }

    private bool IsPassTarget(SkiaSharp.SKSurface? surface)
    {
        if (surface is null) return false;
        foreach (var pair in _pairs)
        {
            if (ReferenceEquals(pair.First, surface) || ReferenceEquals(pair.Second, surface))
                return true;
        }
        return false;
    }

    /// <summary>
    /// Reads seven settings, defaulting to neutral values. Unchanged settings for a pass slot
    /// return the cached data; otherwise the settings are validated, converted to a gamma exponent
    /// and a 3x4 matrix, uploaded, and captured.
    /// </summary>
    private SkiaSharp.SKData BindCorrection(IFilterInstance filter, int pass)
    {
        var state = new CorrectionState(
            filter.GetFloat("brightness", 0f),
            filter.GetFloat("contrast", 1f),
            filter.GetFloat("saturation", 1f),
            filter.GetFloat("gamma", 1f),
            filter.GetFloat("hue", 0f),
            filter.GetFloat("wb_temperature", 0f),
            filter.GetFloat("wb_tint", 0f));
        if (pass >= _passUniforms.Length)
            Array.Resize(ref _passUniforms, Math.Max(MaxIntermediateResolutionSets, pass + 1));
        ref var slot = ref _passUniforms[pass];
        // Only validated states are ever stored, so a cache hit skips the checks below.
        if (slot.Data is not null && slot.State == state) return slot.Data;
        if (!float.IsFinite(state.Brightness) || !float.IsFinite(state.Contrast) ||
            !float.IsFinite(state.Saturation) || !float.IsFinite(state.Gamma) ||
            !float.IsFinite(state.Hue) || !float.IsFinite(state.Temperature) ||
            !float.IsFinite(state.Tint))
            throw new ArgumentException("Color-correction settings must be finite.", nameof(filter));
        var color = ObsColorCorrection.FromCallaVia(
            state.Brightness, state.Contrast, state.Saturation, state.Gamma,
            state.Hue, state.Temperature, state.Tint);
        _rowR[0] = color.R0; _rowR[1] = color.R1; _rowR[2] = color.R2; _rowR[3] = color.R3;
        _rowG[0] = color.G0; _rowG[1] = color.G1; _rowG[2] = color.G2; _rowG[3] = color.G3;
        _rowB[0] = color.B0; _rowB[1] = color.B1; _rowB[2] = color.B2; _rowB[3] = color.B3;
        // Finite settings can still convert to an infinite exponent or matrix entry, so the
        // converted values are checked too.
        if (!float.IsFinite(color.GammaExp))
            throw new ArgumentException("Color-correction gamma exceeds the finite shader range.",
                nameof(filter));
        for (var i = 0; i < 4; i++)
        {
            if (!float.IsFinite(_rowR[i]) || !float.IsFinite(_rowG[i]) || !float.IsFinite(_rowB[i]))
                throw new ArgumentException(
                    "Color-correction matrix exceeds the finite shader range.", nameof(filter));
        }
        _program.SetUniform("ccGamma", color.GammaExp);
        _program.SetUniform("ccR", _rowR);
        _program.SetUniform("ccG", _rowG);
        _program.SetUniform("ccB", _rowB);
        // The program's uniform block is shared by all passes, so each pass keeps its own captured
        // copy.
        var data = _program.CaptureUniforms();
        // The old data is disposed only after the new capture succeeded.
        slot.Data?.Dispose();
        slot.Data = data;
        slot.State = state;
        return data;
    }

    /// <summary>
    /// Dividing the budget avoids overflowing width*height*bytes. SDR 1920x1080: 402,653,184 /
    /// 8,640 = 46,603 ≥ 1920, which passes. HDR 7680x4320: 805,306,368 / 69,120 = 11,650 ≥ 7680,
    /// which also passes.
    /// </summary>
    internal static void ValidateIntermediateGeometry(int width, int height,
        OutputColorPlan? colorPlan = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        var hdr = colorPlan?.IsHdr == true;
        var budget = hdr ? HdrIntermediatePoolBudgetBytes : IntermediatePoolBudgetBytes;
        if (width > budget / ((long)height * (hdr ? 16 : 8)))
            throw new ArgumentOutOfRangeException(nameof(width),
                "The surface pair exceeds the intermediate pool budget.");
    }

    private SurfacePair GetPair(int width, int height)
    {
        ValidateIntermediateGeometry(width, height, _colorPlan);
        if (_context is not null &&
            (width > _context.MaxTextureSize || height > _context.MaxTextureSize))
            throw new ArgumentOutOfRangeException(nameof(width),
                "Intermediate geometry exceeds the GPU texture limit.");
        // Each call gets a fresh stamp, so a hit marks its pair as the most recently used.
        var stamp = checked(++_stamp);
        for (var i = 0; i < _pairs.Count; i++)
        {
            var pair = _pairs[i];
            if (pair.Width == width && pair.Height == height)
            {
                pair.LastUsed = stamp;
                return pair;
            }
        }
        var bytes = checked((long)width * height * (_colorPlan.IsHdr ? 16 : 8));
        var budget = _colorPlan.IsHdr ? HdrIntermediatePoolBudgetBytes : IntermediatePoolBudgetBytes;
        // Evicts the oldest pairs until fewer than four remain and the new pair fits. Subtracting
        // from the budget avoids overflow, and validation keeps bytes within the budget, so the
        // loop ends at the latest with an empty cache.
        while (_pairs.Count >= MaxIntermediateResolutionSets || _cachedBytes > budget - bytes)
        {
            var evict = 0;
            for (var i = 1; i < _pairs.Count; i++)
            {
                if (_pairs[i].LastUsed < _pairs[evict].LastUsed) evict = i;
            }
            var victim = _pairs[evict];
            DisposePair(victim);
            _pairs.RemoveAt(evict);
            _cachedBytes -= victim.Bytes;
            _evictions = checked(_evictions + 1);
        }
        SkiaSharp.SKSurface? first = null;
        SkiaSharp.SKSurface? second = null;
        // Computed before allocation but stored only once both surfaces exist, so failed attempts
        // are not counted.
        var createdSets = checked(_setCreations + 1);
        try
        {
            var info = new SkiaSharp.SKImageInfo(
                width, height,
                _colorPlan.IsHdr ? SkiaSharp.SKColorType.RgbaF16 : SkiaSharp.SKColorType.Bgra8888,
                SkiaSharp.SKAlphaType.Premul, _colorSpace);
            first = CreateSurface(info);
            second = CreateSurface(info);
            var pair = new SurfacePair(first, second, info, bytes, stamp);
            _pairs.Add(pair);
            _cachedBytes += bytes;
            _setCreations = createdSets;
            return pair;
        }
        catch (Exception failure)
        {
            // Rolls back partial allocation; surfaces whose disposal throws are handed to
            // quarantine with the failure.
            try
            {
                second?.Dispose();
                first?.Dispose();
            }
            catch (Exception cleanup)
            {
                if (second is not null) CompositorResourceQuarantine.Retain(second, cleanup);
                if (first is not null) CompositorResourceQuarantine.Retain(first, cleanup);
                RememberCleanupFailure(cleanup);
                throw new AggregateException(
                    "Filter surface allocation and rollback failed.", failure, cleanup);
            }
            throw;
        }
    }

    /// <summary>
    /// GPU surfaces are created budgeted, with zero samples and top-left origin. A null result from
    /// Skia becomes an exception.
    /// </summary>
    private SkiaSharp.SKSurface CreateSurface(SkiaSharp.SKImageInfo info)
        => (_context is null
            ? SkiaSharp.SKSurface.Create(info)
            : SkiaSharp.SKSurface.Create(_context, true, info, 0, SkiaSharp.GRSurfaceOrigin.TopLeft))
            ?? throw new InvalidOperationException("Cannot create a source-resolution filter render target.");

    private SkiaSharp.SKImage Snapshot(SkiaSharp.SKSurface surface)
    {
        var image = surface.Snapshot()
            ?? throw new InvalidOperationException("Cannot snapshot a filter render target.");
        // A GPU chain accepts only texture-backed snapshots valid in its own context; a CPU chain
        // accepts any snapshot.
        if (_context is null || (image.IsTextureBacked && image.IsValid(_context))) return image;
        image.Dispose();
        throw new InvalidOperationException("A GPU filter pass did not produce a valid texture-backed image.");
    }

    /// <summary>
    /// Only enabled filters whose descriptor id is color_correction take part.
    /// </summary>
    private static bool IsApplicable(IFilterInstance? filter)
        => filter?.Enabled == true && filter.Descriptor.Id == "color_correction";

    private void ClearBindings()
    {
        // The null check lets constructor rollback run before the paint is assigned.
        if (_paint is not null) _paint.Shader = null;
    }

    private void ReleaseOutput()
    {
        try { _output?.Dispose(); }
        catch (Exception failure)
        {
            RememberCleanupFailure(failure);
            throw;
        }
        // Cleared only after a successful dispose; a failure is recorded, and the chain stops
        // serving renders.
        _output = null;
    }

    private void DisposePair(SurfacePair pair)
    {
        try { pair.Dispose(); }
        catch (Exception failure)
        {
            RememberCleanupFailure(failure);
            throw;
        }
    }

    /// <summary>
    /// The thread check comes first so a wrong-thread caller sees no chain state.
    /// </summary>
    private void EnsureReady()
    {
        EnsureThread();
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_disposed, this);
        EnsureContext();
    }

    private void EnsureContext()
    {
        if (_context is not null &&
            (_context.Handle == 0 || _context.IsAbandoned))
            throw new InvalidOperationException("Filter rendering requires a live GPU context.");
    }

    private void EnsureThread()
    {
        _renderAccess.VerifyAccess();
    }

    private void RememberCleanupFailure(Exception failure)
    {
        // Keeps only the first failure for rethrowing, but every failure quarantines the chain.
        _cleanupFailure ??= ExceptionDispatchInfo.Capture(failure);
        CompositorResourceQuarantine.Retain(this, failure);
    }

    /// <summary>
    /// Repeat calls return quietly unless a cleanup failure was recorded, which is rethrown every
    /// time.
    /// </summary>
    public void Dispose()
    {
        EnsureThread();
        _cleanupFailure?.Throw();
        if (_disposed) return;
        try
        {
            DisposeResources();
        }
        catch (Exception failure)
        {
            RememberCleanupFailure(failure);
            throw;
        }
        _disposed = true;
    }

    /// <summary>
    /// Null-conditional disposal lets constructor rollback run before every field has been
    /// assigned.
    /// </summary>
    private void DisposeResources()
    {
        ClearBindings();
        ReleaseOutput();
        foreach (var pair in _pairs) DisposePair(pair);
        _pairs.Clear();
        _cachedBytes = 0L;
        foreach (var state in _passUniforms) state.Data?.Dispose();
        _passUniforms = [];
        _paint?.Dispose();
        _program?.Dispose();
        _colorSpace?.Dispose();
    }

    /// <summary>
    /// Cache key for a pass's uniforms; record equality compares all seven settings.
    /// </summary>
    private readonly record struct CorrectionState(
        float Brightness,
        float Contrast,
        float Saturation,
        float Gamma,
        float Hue,
        float Temperature,
        float Tint);

    /// <summary>
    /// Two same-sized surfaces forming one resolution set. LastUsed is a mutable field so GetPair
    /// can restamp it in place.
    /// </summary>
    private sealed class SurfacePair(
        SkiaSharp.SKSurface first,
        SkiaSharp.SKSurface second,
        SkiaSharp.SKImageInfo info,
        long bytes,
        long stamp) : IDisposable
    {
        internal SkiaSharp.SKSurface First { get; } = first;
        internal SkiaSharp.SKSurface Second { get; } = second;
        internal SkiaSharp.SKImageInfo Info { get; } = info;
        internal int Width => Info.Width;
        internal int Height => Info.Height;
        internal long Bytes { get; } = bytes;
        internal long LastUsed = stamp;

        public void Dispose()
        {
            Second.Dispose();
            First.Dispose();
        }
    }

    /// <summary>
    /// Mutable struct slot, updated in place through a ref into the array.
    /// </summary>
    private struct PassUniforms
    {
        internal CorrectionState State;
        internal SkiaSharp.SKData? Data;
    }
}

/*
 * Renders a camera frame through two shader passes: a point pass for correction, LUT, flips,
 * rotation and auto-frame, then a spatial pass for denoise, sharpening, keying, mask overlay, AI
 * mask and background. Render validates the request, refreshes the media background, swaps asset
 * leases, sizes both surfaces to the visible extent, draws the point pass, snapshots it and feeds
 * that snapshot into the spatial pass. The returned image is owned here and returned again while
 * the request is unchanged. It is disposed on the next differing render or on Dispose, so callers
 * must not keep it past either.
 */
using SkiaSharp;
using System;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Compositor;

internal sealed class SkiaCameraFilterPipeline : IDisposable
{
    /// <summary>
    /// Null means both surfaces are CPU raster surfaces; otherwise they are GPU render targets on
    /// this context.
    /// </summary>
    private readonly GRContext? _context;
    private readonly CameraFilterCanon _canon;
    private readonly SkiaCameraFilterAssetCache _assets;
    private readonly SKRuntimeShaderBuilder _pointBuilder;
    private readonly SKRuntimeShaderBuilder _spatialBuilder;
    private readonly SKColorSpace _workingColorSpace;
    private readonly SKPaint _paint;
    /// <summary>
    /// Holds the point-pass result, which is snapshotted as the spatial pass's first child.
    /// </summary>
    private SKSurface? _pointSurface;
    private SKSurface? _finalSurface;
    /// <summary>
    /// Snapshot of the final surface, handed to callers and reused on cache hits.
    /// </summary>
    private SKImage? _output;
    /// <summary>
    /// Leases from the shared asset cache. Each is disposed when its asset reference changes or on
    /// Dispose.
    /// </summary>
    private SkiaCameraFilterAssetCache.Lease? _lutLease, _overlayLease, _backgroundLease;
    /// <summary>
    /// The asset instances behind the current leases, compared by reference to decide whether to
    /// re-acquire.
    /// </summary>
    private CubeLutData? _uploadedLut;
    private MaskOverlayData? _uploadedOverlay;
    private CameraBackgroundSnapshot? _uploadedBackground;
    private SkiaCameraBackgroundMedia? _mediaBackground;
    /// <summary>
    /// Current surface extent, also passed to the shaders as their output size.
    /// </summary>
    private int _width, _height;
    /// <summary>
    /// Cache key of the image now in _output.
    /// </summary>
    private RenderState _lastState;
    private CorrectionState _lastCorrection;
    private ObsColorCorrection.Result _correction;
    /// <summary>
    /// Stays false until the first correction is computed, so a default _lastCorrection can never
    /// count as a match.
    /// </summary>
    private bool _hasCorrection;
    private bool _disposed;

    /// <summary>
    /// Counts real draws only; cache hits leave it unchanged.
    /// </summary>
    internal long RenderCount { get; private set; }
    internal long PresentedActivation { get; set; }
    /// <summary>
    /// Incremented each time both surfaces are reallocated.
    /// </summary>
    internal long SurfacePairAllocations { get; private set; }

    internal SkiaCameraFilterPipeline(
        GRContext? context,
        CameraFilterCanon canon,
        SkiaCameraFilterAssetCache assets)
    {
        ArgumentNullException.ThrowIfNull(canon);
        ArgumentNullException.ThrowIfNull(assets);
        // Checks that the context matches the asset cache's, since leased images are drawn on
        // these surfaces.
        assets.ValidateContext(context);
        _context = context;
        _canon = canon;
        _assets = assets;
        // If a later step throws, the fields it would have set are still null.
        // DisposeBuilderBuffers and the ?. calls tolerate that, and cleanup runs in reverse order.
        try
        {
            _paint = new SKPaint { BlendMode = SKBlendMode.Src, IsAntialias = false };
            _workingColorSpace = SKColorSpace.CreateSrgb()
                ?? throw new InvalidOperationException("Cannot create the camera filter working color space.");
            _pointBuilder = new SKRuntimeShaderBuilder(canon.PointEffect);
            _spatialBuilder = new SKRuntimeShaderBuilder(canon.SpatialEffect);
        }
        catch
        {
            DisposeBuilderBuffers(_spatialBuilder);
            DisposeBuilderBuffers(_pointBuilder);
            _workingColorSpace?.Dispose();
            _paint?.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Returns the cached output when every input matches the last render; otherwise it redraws
    /// both passes. The source, AI mask and assets are only borrowed for the call.
    /// </summary>
    internal SKImage Render(
        SKImage source,
        VideoRotation rotation,
        in GpuFilterParams fp,
        CubeLutData? lut,
        MaskOverlayData? overlay,
        CameraBackgroundSnapshot? background,
        SKImage? aiMask,
        VideoRotation aiMaskRotation,
        float maskThreshold,
        float edgeSharpness,
        CudaFramePreparation preparation = CudaFramePreparation.Unsupported,
        SKImage? preparedImage = null,
        Func<IDisposable>? acquirePreparedLifetime = null)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        _assets.ValidateContext(_context);
        ArgumentNullException.ThrowIfNull(source);
        // The long cast keeps the area test from overflowing: 65536 x 65536 wraps to 0 in int but
        // is rejected here.
        if (source.Handle == IntPtr.Zero || source.Width <= 0 || source.Height <= 0 ||
            (long)source.Width * source.Height > 536_870_911L)
            throw new ArgumentException("Camera filter input must be a live, bounded image.", nameof(source));
        if (aiMask != null && (aiMask.Handle == IntPtr.Zero || aiMask.Width <= 0 || aiMask.Height <= 0))
            throw new ArgumentException("AI mask must be a live image.", nameof(aiMask));
        // The media background is updated before the cache test, so its frame version and image
        // take part in the key. Any other background passes null to clear stale media state.
        if (background is Engine.Providers.CameraBackgroundMediaSnapshot mediaBackground)
        {
            _mediaBackground ??= new SkiaCameraBackgroundMedia(_context);
            _mediaBackground.Update(
                mediaBackground,
                preparation,
                preparedImage,
                acquirePreparedLifetime);
        }
        else
        {
            _mediaBackground?.Update(null, CudaFramePreparation.Unsupported);
        }
        // Casting to uint turns negative values into large ones, so one comparison rejects both
        // ends.
        if ((uint)rotation > 3u)
            throw new ArgumentOutOfRangeException(nameof(rotation), rotation, "Camera rotation must be a quarter turn.");
        if ((uint)aiMaskRotation > 3u)
            throw new ArgumentOutOfRangeException(nameof(aiMaskRotation), aiMaskRotation,
                "AI mask rotation must be a quarter turn.");

        // Record struct equality compares each member with its default comparer. A new source
        // image, asset instance, media frame or parameter value therefore forces a redraw.
        var requested = new RenderState(
            source,
            rotation,
            fp,
            lut,
            overlay,
            background,
            _mediaBackground?.FrameVersion ?? 0,
            _mediaBackground?.Image,
            aiMask,
            aiMaskRotation,
            maskThreshold,
            edgeSharpness);
        if (_output != null && requested == _lastState) return _output;
        // Validation runs before ReleaseOutput, so a rejected request leaves the previous output
        // and key intact.
        ValidateParameters(in fp, maskThreshold, edgeSharpness);
        ReleaseOutput();
        // Disabled features pass null, which releases their leases. A background is leased only in
        // Image mode.
        UpdateAssets(fp.LutEnabled ? lut : null, fp.MaskEnabled ? overlay : null,
            background is { Mode: CameraBackgroundMode.Image } ? background : null);
        // Both surfaces take the extent VisibleSize reports for this rotation.
        var visible = VideoRotations.VisibleSize(rotation, source.Width, source.Height);
        EnsureSurfaces(visible.Width, visible.Height);
        UpdateCorrection(in fp);

        // Absent children fall back to inputShader below, so every child slot gets a shader.
        // Separate flags tell the shaders whether the child is real.
        using var inputShader = source.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
        // Raw shaders sample stored texel values without color-space conversion, which suits LUT
        // and mask data.
        using var lutShader = _lutLease?.Image.ToRawShader(
            SKShaderTileMode.Clamp,
            SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKFilterMode.Linear));
        using var overlayShader = _overlayLease?.Image.ToRawShader(
            SKShaderTileMode.Clamp,
            SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKFilterMode.Linear));
        // Prefers the media background's shader over the leased still image.
        using var backgroundShader = _mediaBackground?.CreateStraightShader()
            ?? _backgroundLease?.Image.ToRawShader(
            SKShaderTileMode.Clamp,
            SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKFilterMode.Linear));
        using var aiShader = aiMask?.ToRawShader(
            SKShaderTileMode.Clamp,
            SKShaderTileMode.Clamp,
            new SKSamplingOptions(SKFilterMode.Linear));
        // Both the point and AI uniforms receive the inverse of fp.FlipH.
        bool flipH = !fp.FlipH;
        try
        {
            // Without a LUT, size 2 and a 1x1 tile layout keep the LUT uniforms well formed while
            // the enable flag is false.
            _canon.SetPointUniforms(_pointBuilder, inputShader, lutShader ?? inputShader,
                _width, _height, flipH, fp.FlipV, rotation, fp.HasColorCorrection,
                in _correction, _lutLease != null, fp.LutAmount,
                _uploadedLut?.LutSize ?? 2, _uploadedLut?.TilesX ?? 1,
                _uploadedLut?.TilesY ?? 1);
            _canon.SetAutoFrameUniforms(_pointBuilder, fp);
            using (var pointShader = _pointBuilder.Build()
                ?? throw new InvalidOperationException("Cannot bind the camera point filter."))
            {
                _paint.Shader = pointShader;
                // Src blending with antialiasing off overwrites every pixel, so nothing from the
                // previous frame shows through.
                _pointSurface!.Canvas.DrawRect(0, 0, _width, _height, _paint);
                _paint.Shader = null;
            }
            // Detaches the disposed shaders from the builder so it does not hold them until the
            // next frame.
            _pointBuilder.Children.Reset();
            using var pointImage = _pointSurface.Snapshot()
                ?? throw new InvalidOperationException("Cannot snapshot the camera point filter.");
            using var pointImageShader = pointImage.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp);
            // The chroma key color goes in as two weighted sums of R, G and B, each offset by
            // 0.501961. For example, pure green (0,1,0) gives 0.163389 and 0.103019.
            _canon.SetSpatialUniforms(_spatialBuilder, pointImageShader, inputShader, overlayShader ?? inputShader,
                _width, _height, fp.DenoiseEnabled, fp.DenoiseSigma, fp.DenoiseThreshold, fp.Sharpness,
                fp.ColorKeyEnabled, fp.ColorKeyR, fp.ColorKeyG, fp.ColorKeyB,
                fp.ColorKeySimilarity, fp.ColorKeySmoothness, 1f,
                fp.LumaKeyEnabled, fp.LumaKeyMin, fp.LumaKeyMax, fp.LumaKeyMinSmooth,
                fp.LumaKeyMaxSmooth,
                fp.ChromakeyEnabled, -0.100644f * fp.ChromakeyR - 0.338572f * fp.ChromakeyG + 0.439216f * fp.ChromakeyB + 0.501961f,
                0.439216f * fp.ChromakeyR - 0.398942f * fp.ChromakeyG - 0.040274f * fp.ChromakeyB + 0.501961f,
                fp.ChromakeySimilarity, fp.ChromakeySmoothness, fp.ChromakeySpill, 1f,
                _overlayLease != null, fp.MaskOpacity, fp.MaskX, fp.MaskY, fp.MaskW, fp.MaskH,
                _uploadedOverlay?.Width ?? 1, _uploadedOverlay?.Height ?? 1);
            _canon.SetAutoFrameUniforms(_spatialBuilder, fp);
            // AI masking is enabled only when a mask was supplied and the feature is switched on.
            _canon.SetAiUniforms(_spatialBuilder,
                aiShader ?? inputShader, aiMask != null && fp.AiBackgroundRemovalEnabled,
                aiMask?.Width ?? 1, aiMask?.Height ?? 1, aiMaskRotation, flipH, fp.FlipV,
                rotation, maskThreshold, edgeSharpness);
            // Dimensions come from the media image, then the snapshot, else 1. A media snapshot
            // reports Image mode only when it produced a shader, otherwise Blur. Channels are
            // scaled from 0–255 to 0–1, so ColorR 128 becomes about 0.502 and a missing alpha
            // becomes 1.
            _canon.SetBackgroundUniforms(_spatialBuilder, backgroundShader ?? inputShader,
                _mediaBackground?.Image?.Width ?? background?.Width ?? 1,
                _mediaBackground?.Image?.Height ?? background?.Height ?? 1,
                background is Engine.Providers.CameraBackgroundMediaSnapshot
                    ? backgroundShader != null
                        ? CameraBackgroundMode.Image
                        : CameraBackgroundMode.Blur
                    : background?.Mode ?? CameraBackgroundMode.Blur,
                background?.BlurStrength ?? 0f,
                (background?.ColorR ?? 0) / 255f,
                (background?.ColorG ?? 0) / 255f,
                (background?.ColorB ?? 0) / 255f,
                (background?.ColorA ?? 255) / 255f);
            using (var spatialShader = _spatialBuilder.Build()
                ?? throw new InvalidOperationException("Cannot bind the camera spatial filter."))
            {
                _paint.Shader = spatialShader;
                _finalSurface!.Canvas.DrawRect(0, 0, _width, _height, _paint);
                _paint.Shader = null;
            }
            _spatialBuilder.Children.Reset();
            // _lastState is set only after this succeeds. Because ReleaseOutput already cleared
            // the cache, a throw anywhere above forces a full redraw next time.
            _output = _finalSurface.Snapshot()
                ?? throw new InvalidOperationException("Cannot snapshot the camera filter output.");
            _lastState = requested;
            RenderCount++;
            return _output;
        }
        finally
        {
            // Runs on every path, so neither the paint nor the builders keep shaders that the
            // using blocks have disposed.
            _paint.Shader = null;
            _pointBuilder.Children.Reset();
            _spatialBuilder.Children.Reset();
        }
    }

    /// <summary>
    /// Recomputes the correction only when one of its ten inputs changes; otherwise the stored
    /// result is reused.
    /// </summary>
    private void UpdateCorrection(in GpuFilterParams fp)
    {
        var state = new CorrectionState(
            fp.Brightness, fp.Contrast, fp.Saturation, fp.Gamma, fp.HueShift,
            fp.WbTemperature, fp.WbTint, fp.RedChannelBalance, fp.GreenChannelBalance,
            fp.BlueChannelBalance);
        if (_hasCorrection && state == _lastCorrection) return;
        _correction = fp.HasColorCorrection
            ? ObsColorCorrection.FromCallaVia(
                fp.Brightness, fp.Contrast, fp.Saturation, fp.Gamma, fp.HueShift,
                fp.WbTemperature, fp.WbTint, fp.RedChannelBalance,
                fp.GreenChannelBalance, fp.BlueChannelBalance)
            : ObsColorCorrection.Result.Identity;
        _lastCorrection = state;
        _hasCorrection = true;
    }

    private void EnsureSurfaces(int width, int height)
    {
        // Reuses the pair when both exist and the extent matches.
        if (_pointSurface != null && _finalSurface != null && _width == width && _height == height)
            return;
        // GPU surfaces beyond the device's render-target limit are refused before any allocation.
        if (_context is { } context && (width > context.MaxRenderTargetSize ||
                                       height > context.MaxRenderTargetSize))
            throw new NotSupportedException(
                $"Camera filter extent {width}x{height} exceeds GPU render-target limits.");
        var info = new SKImageInfo(width, height, SKColorType.Rgba8888,
            SKAlphaType.Premul, _workingColorSpace);
        // Both new surfaces are created before the old ones are disposed, so a failed allocation
        // leaves the previous pair and extent in use.
        var point = CreateSurface(info);
        SKSurface? final = null;
        try
        {
            final = CreateSurface(info);
        }
        catch
        {
            point.Dispose();
            throw;
        }
        _pointSurface?.Dispose();
        _finalSurface?.Dispose();
        _pointSurface = point;
        _finalSurface = final;
        _width = width;
        _height = height;
        SurfacePairAllocations++;
    }

    /// <summary>
    /// With a context this creates a budgeted GPU surface; without one, a raster surface. A null
    /// result becomes an exception.
    /// </summary>
    private SKSurface CreateSurface(SKImageInfo info)
    {
        var surface = _context == null
            ? SKSurface.Create(info)
            : SKSurface.Create(_context, true, info);
        return surface ?? throw new InvalidOperationException(
            $"Cannot create camera filter surface {info.Width}x{info.Height}.");
    }

    /// <summary>
    /// Each new lease is acquired before the old one is disposed. A throwing Acquire therefore
    /// leaves that asset's lease and tracked reference unchanged.
    /// </summary>
    private void UpdateAssets(
        CubeLutData? lut,
        MaskOverlayData? overlay,
        CameraBackgroundSnapshot? background)
    {
        if (!ReferenceEquals(lut, _uploadedLut))
        {
            var lease = lut == null ? null : _assets.Acquire(lut);
            _lutLease?.Dispose();
            _lutLease = lease;
            _uploadedLut = lut;
        }
        if (!ReferenceEquals(overlay, _uploadedOverlay))
        {
            var lease = overlay == null ? null : _assets.Acquire(overlay);
            _overlayLease?.Dispose();
            _overlayLease = lease;
            _uploadedOverlay = overlay;
        }
        if (!ReferenceEquals(background, _uploadedBackground))
        {
            var lease = background == null ? null : _assets.Acquire(background);
            _backgroundLease?.Dispose();
            _backgroundLease = lease;
            _uploadedBackground = background;
        }
    }

    private static unsafe void ValidateParameters(
        in GpuFilterParams fp,
        float threshold,
        float edgeSharpness)
    {
        // The 46 fields are copied into a stack buffer so a single loop can reject any NaN or
        // infinity.
        const int count = 46;
        var buffer = stackalloc float[count];
        buffer[0] = fp.Brightness;
        buffer[1] = fp.Contrast;
        buffer[2] = fp.Saturation;
        buffer[3] = fp.Gamma;
        buffer[4] = fp.HueShift;
        buffer[5] = fp.WbTemperature;
        buffer[6] = fp.WbTint;
        buffer[7] = fp.RedChannelBalance;
        buffer[8] = fp.GreenChannelBalance;
        buffer[9] = fp.BlueChannelBalance;
        buffer[10] = fp.ChromakeyR;
        buffer[11] = fp.ChromakeyG;
        buffer[12] = fp.ChromakeyB;
        buffer[13] = fp.ChromakeySimilarity;
        buffer[14] = fp.ChromakeySmoothness;
        buffer[15] = fp.ChromakeySpill;
        buffer[16] = fp.ColorKeyR;
        buffer[17] = fp.ColorKeyG;
        buffer[18] = fp.ColorKeyB;
        buffer[19] = fp.ColorKeySimilarity;
        buffer[20] = fp.ColorKeySmoothness;
        buffer[21] = fp.LumaKeyMin;
        buffer[22] = fp.LumaKeyMax;
        buffer[23] = fp.LumaKeyMinSmooth;
        buffer[24] = fp.LumaKeyMaxSmooth;
        buffer[25] = fp.Sharpness;
        buffer[26] = fp.LutAmount;
        buffer[27] = fp.LutSize;
        buffer[28] = fp.LutTilesX;
        buffer[29] = fp.LutTilesY;
        buffer[30] = fp.MaskOpacity;
        buffer[31] = fp.MaskX;
        buffer[32] = fp.MaskY;
        buffer[33] = fp.MaskW;
        buffer[34] = fp.MaskH;
        buffer[35] = fp.MaskTexW;
        buffer[36] = fp.MaskTexH;
        buffer[37] = fp.DenoiseSigma;
        buffer[38] = fp.DenoiseThreshold;
        buffer[39] = fp.BackgroundR;
        buffer[40] = fp.BackgroundG;
        buffer[41] = fp.BackgroundB;
        buffer[42] = fp.BackgroundA;
        buffer[43] = fp.AutoFrameX;
        buffer[44] = fp.AutoFrameY;
        buffer[45] = fp.AutoFrameScale;
        var values = new ReadOnlySpan<float>(buffer, count);
        for (int i = 0; i < values.Length; i++)
            if (!float.IsFinite(values[i]))
                throw new ArgumentOutOfRangeException(nameof(fp), "Camera filter parameters must be finite.");
        if (fp.DenoiseEnabled && (fp.DenoiseSigma <= 0 || fp.DenoiseThreshold <= 0))
            throw new ArgumentOutOfRangeException(nameof(fp),
                "Enabled denoise requires positive spatial and color variance.");
        // The crop must fit inside the unit square with a small tolerance. X 0.25 with scale 0.75
        // sums to 1.0 and passes; X 0.3 with the same scale sums to 1.05 and throws.
        if (fp.AutoFrameEnabled && (fp.AutoFrameX < 0 || fp.AutoFrameY < 0 || fp.AutoFrameScale <= 0 ||
                                    fp.AutoFrameX + fp.AutoFrameScale > 1.000001f ||
                                    fp.AutoFrameY + fp.AutoFrameScale > 1.000001f))
            throw new ArgumentOutOfRangeException(nameof(fp), "Auto Frame crop must remain inside the upright camera.");
        // The threshold must lie in 0–0.5 and edge sharpness in 0–1, and both must be finite.
        if (!float.IsFinite(threshold) || threshold is < 0 or > .5f) throw new ArgumentOutOfRangeException(nameof(threshold));
        if (!float.IsFinite(edgeSharpness) || edgeSharpness is < 0 or > 1) throw new ArgumentOutOfRangeException(nameof(edgeSharpness));
    }

    /// <summary>
    /// Resetting the key also drops its references to the last source, mask and assets.
    /// </summary>
    private void ReleaseOutput()
    {
        _output?.Dispose();
        _output = null;
        _lastState = default;
    }

    /// <summary>
    /// Tolerates null builders for the constructor's failure path. It frees the children and
    /// uniform buffers but not the builder itself.
    /// </summary>
    private static void DisposeBuilderBuffers(SKRuntimeShaderBuilder builder)
    {
        builder?.Children.Reset();
        builder?.Children.Dispose();
        builder?.Uniforms.Dispose();
    }

    public void Dispose()
    {
        // EnsureThread is called before the disposed check, so it applies to repeated calls too.
        _assets.EnsureThread();
        if (_disposed) return;
        _disposed = true;
        // Resources go in dependency order: shader references first, then the output image, leases
        // and media, then the surfaces, and the paint last.
        _paint.Shader = null;
        DisposeBuilderBuffers(_spatialBuilder);
        DisposeBuilderBuffers(_pointBuilder);
        ReleaseOutput();
        _backgroundLease?.Dispose();
        _mediaBackground?.Dispose();
        _mediaBackground = null;
        _overlayLease?.Dispose();
        _lutLease?.Dispose();
        _finalSurface?.Dispose();
        _pointSurface?.Dispose();
        _workingColorSpace.Dispose();
        _paint.Dispose();
        _finalSurface = _pointSurface = null;
        _lutLease = _overlayLease = _backgroundLease = null;
        _uploadedBackground = null;
        _uploadedOverlay = null;
        _uploadedLut = null;
    }

    /// <summary>
    /// Cache key covering every input that affects the output, including the media background's
    /// frame version and image.
    /// </summary>
    private readonly record struct RenderState(
        SKImage Source,
        VideoRotation Rotation,
        GpuFilterParams Filters,
        CubeLutData? Lut,
        MaskOverlayData? Overlay,
        CameraBackgroundSnapshot? Background,
        long BackgroundFrameVersion,
        SKImage? BackgroundImage,
        SKImage? AiMask,
        VideoRotation AiMaskRotation,
        float Threshold,
        float EdgeSharpness);

    /// <summary>
    /// The ten values ObsColorCorrection.FromCallaVia depends on, used to skip recomputation.
    /// </summary>
    private readonly record struct CorrectionState(
        float Brightness,
        float Contrast,
        float Saturation,
        float Gamma,
        float Hue,
        float Temperature,
        float Tint,
        float RedChannelBalance,
        float GreenChannelBalance,
        float BlueChannelBalance);
}

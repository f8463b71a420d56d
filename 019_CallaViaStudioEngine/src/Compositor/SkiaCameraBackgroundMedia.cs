/*
 * Keeps the current camera-background image for compositing. Update takes a snapshot whose frame
 * source either supplies an image that is already prepared (the native path) or exposes frames
 * read through a preview lease and materialized into an SKImage. Changing the snapshot, or
 * switching paths, runs ResetSource first. The stored frame version lets repeated Update calls
 * skip unchanged frames. CreateStraightShader turns the current image into a shader that
 * un-premultiplies its colour.
 */
using SkiaSharp;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Providers;

namespace CallaVia.Studio.Engine.Compositor;

internal sealed class SkiaCameraBackgroundMedia : IDisposable
{
    private readonly GRContext? _context;
    private CameraBackgroundMediaSnapshot? _snapshot;
    private IDisposable? _sourceLifetime;
    private IDisposable? _cpuDemand;
    private SkiaRawFrameMaterializer? _materializer;
    private SKImage? _image, _preparedImage;
    private bool _native;
    private SKRuntimeEffect? _straightEffect;
    private SKRuntimeEffectChildren? _straightChildren;
    private SKRuntimeEffectUniforms? _straightUniforms;
    /// <summary>
    /// long.MinValue means no frame has been taken; ResetSource restores it.
    /// </summary>
    private long _frameVersion = long.MinValue;

    internal SkiaCameraBackgroundMedia(GRContext? context)
    {
        _context = context;
    }
    /// <summary>
    /// The prepared image belongs to the caller: ResetSource drops the reference but never disposes
    /// it.
    /// </summary>
    internal SKImage? Image => _native ? _preparedImage : _image;
    internal long FrameVersion => _frameVersion;

    internal void Update(
        CameraBackgroundMediaSnapshot? snapshot,
        CudaFramePreparation preparation = CudaFramePreparation.Unsupported,
        SKImage? preparedImage = null,
        Func<IDisposable>? acquirePreparedLifetime = null)
    {
        // An unknown preparation value throws before any state changes.
        bool native = preparation switch
        {
            CudaFramePreparation.Unsupported => false,
            CudaFramePreparation.NativeTexture or CudaFramePreparation.DirectTexture => true,
            _ => throw new ArgumentOutOfRangeException(nameof(preparation))
        };
        // A null snapshot releases the current source, so Image returns null afterwards.
        if (snapshot is null) { if (_snapshot is not null) ResetSource(); return; }
        // Compared by reference, so a new snapshot object with identical content still resets
        // every lease and image.
        if (!ReferenceEquals(_snapshot, snapshot) || _native != native) ResetSource();
        // The native path takes no lifetime lease and no CPU demand. It copies the version
        // directly from the source and replaces the prepared image on every call.
        if (native) { _snapshot = snapshot; _native = true; _preparedImage = preparedImage; _frameVersion = snapshot.FrameSource.FrameVersion; return; }
        // Adopting a source first needs a lifetime, taken from the callback or from the snapshot.
        // If that fails, _snapshot stays null, so the next call tries again.
        if (_snapshot is null)
        {
            if (acquirePreparedLifetime is not null)
            {
                _sourceLifetime = acquirePreparedLifetime();
                if (_sourceLifetime is null) return;
            }
            else if (!snapshot.TryAcquireLifetimeLease(out _sourceLifetime)) return;
            // ObjectDisposedException is treated as the source going away: it resets and returns
            // quietly. Any other failure resets and then rethrows.
            try { if (snapshot.FrameSource is ICpuReadbackDemandProvider provider) _cpuDemand = provider.AcquireCpuReadbackLease(); }
            catch (ObjectDisposedException) { ResetSource(); return; }
            catch { ResetSource(); throw; }
            // Set only after both leases succeed, so a failed partial acquire never looks adopted.
            _snapshot = snapshot;
        }
        // If no preview read is available, the previous image stays in use.
        if (!snapshot.FrameSource.TryAcquirePreviewRead(
            out FrameReadLease lease)) return;
        try
        {
            // Example: the image was made from version 7 and the lease again reports 7, so nothing
            // is rebuilt.
            if (_image is not null && _frameVersion == lease.FrameVersion) return;
            FrameData frame = lease.Frame;
            // The bitmap's pixels are rewrapped as BGRA FrameData with the alpha mode mapped from
            // Skia's alpha type. A bitmap with no colour space passes the sRGB check.
            if (frame.Format == FrameFormat.Bitmap && frame.Bitmap is { } bitmap)
            {
                var bitmapInfo = bitmap.Info;
                if (bitmapInfo.ColorType != SKColorType.Bgra8888 ||
                    bitmapInfo.ColorSpace?.IsSrgb == false)
                    throw new NotSupportedException(
                        "Camera background bitmap must contain BGRA sRGB pixels.");
                VideoAlphaMode alpha = bitmapInfo.AlphaType switch
                {
                    SKAlphaType.Opaque => VideoAlphaMode.Opaque,
                    SKAlphaType.Unpremul => VideoAlphaMode.Straight,
                    SKAlphaType.Premul => VideoAlphaMode.Premultiplied,
                    _ => throw new NotSupportedException(
                        "Camera background bitmap alpha is unspecified.")
                };
                frame = new FrameData(
                    bitmap.GetPixels(),
                    bitmap.Width,
                    bitmap.Height,
                    bitmap.RowBytes,
                    FrameFormat.BGRA,
                    frame.PresentationTimestampNs,
                    VideoSurfaceDescriptor.Create(
                        VideoPixelFormat.Bgra8,
                        VideoColorDescriptor.SrgbFull,
                        alpha));
            }
            // Runs before the old image is disposed, so a frame that fails validation leaves the
            // previous image intact.
            SkiaRawFrameMaterializer.Validate(sourceId: 0, frame);
            _materializer ??= new SkiaRawFrameMaterializer(_context);
            _image?.Dispose();
            // Cleared before Materialize so that, if it throws, the field never points at a
            // disposed image.
            _image = null;
            _image = _materializer.Materialize(sourceId: 0, frame);
            // Recorded only after a successful materialize, so a failed frame is retried on the
            // next call.
            _frameVersion = lease.FrameVersion;
        }
        finally { lease.Dispose(); }
    }

    internal SKShader? CreateStraightShader()
    {
        SKImage? image = Image;
        if (image is null) return null;
        // The cached effect divides rgb by alpha and gives transparent black where alpha is zero.
        // It is compiled once, and a compile error is reported with Skia's message.
        _straightEffect ??= SKRuntimeEffect.CreateShader("uniform shader pixels; half4 main(float2 p) { half4 c = pixels.eval(p); return half4(c.a > 0 ? c.rgb / c.a : half3(0), c.a); }", out string error) ?? throw new InvalidOperationException("Camera background alpha shader failed: " + error);
        _straightChildren ??= new SKRuntimeEffectChildren(_straightEffect);
        _straightUniforms ??= new SKRuntimeEffectUniforms(_straightEffect);
        using SKShader pixels = image.ToShader(SKShaderTileMode.Clamp, SKShaderTileMode.Clamp, new SKSamplingOptions(SKFilterMode.Linear));
        // The child is bound only for the ToShader call and cleared in finally, so the cached
        // children never keep the temporary pixels shader.
        _straightChildren["pixels"] = pixels;
        try { return _straightEffect.ToShader(_straightUniforms, _straightChildren) ?? throw new InvalidOperationException("Cannot bind the camera background alpha shader."); }
        finally { _straightChildren["pixels"] = null; }
    }

    /// <summary>
    /// Releases the leases, then the image. The materializer survives and only has source 0
    /// invalidated, so it can be reused.
    /// </summary>
    private void ResetSource()
    {
        _cpuDemand?.Dispose(); _cpuDemand = null;
        _sourceLifetime?.Dispose(); _sourceLifetime = null;
        _image?.Dispose(); _image = null; _preparedImage = null; _native = false;
        _materializer?.Invalidate(0);
        _snapshot = null; _frameVersion = long.MinValue;
    }

    /// <summary>
    /// Besides resetting the source, frees the cached effect objects and the materializer.
    /// </summary>
    public void Dispose()
    {
        ResetSource();
        _straightChildren?.Dispose(); _straightChildren = null;
        _straightUniforms?.Dispose(); _straightUniforms = null;
        _straightEffect?.Dispose(); _straightEffect = null;
        _materializer?.Dispose(); _materializer = null;
    }
}

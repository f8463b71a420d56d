using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using SkiaSharp;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Compositor;

/// <summary>
/// Skia/OpenGL (or Skia/Ganesh Vulkan) compositor backend.
///
/// The surface is only a render target. Every draw is submitted while OutputExport/RenderPreview
/// owns the render thread, then the completed pixel surface is copied to CPU RAM for the encoder.
/// Display uses the same readback path.
/// </summary>
public abstract class SkiaReadbackCompositorBackend : ICompositorBackend
{
    /// <summary>
    /// Holds the surface state that is not currently active; Swap trades it with the backend's
    /// fields, so the parked pair is the replacement before Apply and the original afterwards.
    /// </summary>
    internal sealed class OutputSurfaceExchange : IDisposable
    {
        private readonly SkiaReadbackCompositorBackend _owner;
        private SKSurface? _otherSurface;
        private SKColorSpace? _otherColorSpace;
        private SKImageInfo _otherInfo;
        private Hdr10OutputSettings? _otherHdr;
        private SkiaHdrDisplayConverter? _otherConverter;
        private byte[]? _otherReadback;
        private bool _applied;
        private bool _disposed;

        internal OutputSurfaceExchange(SkiaReadbackCompositorBackend owner,
            SKSurface surface, SKColorSpace colorSpace, SKImageInfo info, Hdr10OutputSettings? hdr)
        {
            _owner = owner;
            _otherSurface = surface;
            _otherColorSpace = colorSpace;
            _otherInfo = info;
            _otherHdr = hdr;
        }

        /// <summary>
        /// Follows the swap: it always names the surface this exchange prepared, whether that
        /// surface is currently active or parked.
        /// </summary>
        internal SKSurface Surface => _applied ? _owner._surface! : _otherSurface!;

        internal void Apply()
        {
            Verify();
            // Applying twice would swap the original state back in while _applied still claimed
            // the replacement was active.
            if (_applied) throw new InvalidOperationException("The surface exchange is already applied.");
            Swap();
            _applied = true;
        }

        internal void Restore()
        {
            Verify();
            // Restore without a prior Apply is a no-op, so callers can restore unconditionally in
            // a finally block.
            if (!_applied) return;
            Swap();
            _applied = false;
        }

        private void Verify()
        {
            _owner.CheckAccess();
            ObjectDisposedException.ThrowIf(_disposed, this);
            // Once the backend has cleared _surfaceExchange, this object must not swap state into
            // it any more.
            if (!ReferenceEquals(_owner._surfaceExchange, this))
                throw new InvalidOperationException("The surface exchange no longer owns its backend.");
        }

        /// <summary>
        /// Every field that describes the active surface moves together, so the readback scratch
        /// and HDR converter always match the active _info and never another surface's size.
        /// </summary>
        private void Swap()
        {
            (_owner._surface, _otherSurface) = (_otherSurface!, _owner._surface!);
            (_owner._colorSpace, _otherColorSpace) = (_otherColorSpace!, _owner._colorSpace!);
            (_owner._info, _otherInfo) = (_otherInfo, _owner._info);
            (_owner._hdr10Output, _otherHdr) = (_otherHdr, _owner._hdr10Output);
            (_owner._hdrDisplay, _otherConverter) = (_otherConverter, _owner._hdrDisplay);
            (_owner._alignedReadback, _otherReadback) = (_otherReadback, _owner._alignedReadback);
        }

        public void Dispose()
        {
            if (_disposed) return;
            Verify();
            // Uses the cleanup scope rather than BeginFrame, so parked resources can still be
            // released after the GPU context was lost.
            var cleanup = _owner.BeginCleanup();
            Exception? cleanupFailure = null;
            try
            {
                // Queued GPU work may still reference the parked surface; flush and wait before
                // disposing it.
                _owner.FlushContext(_owner._context);
                _owner.WaitForNativeIdle();
                // Disposes whatever is parked: the replacement if Restore ran, the original if the
                // exchange is still applied.
                _otherConverter?.Dispose();
                _otherConverter = null;
                _otherSurface?.Dispose();
                _otherSurface = null;
                _otherColorSpace?.Dispose();
                _otherColorSpace = null;
                _otherReadback = null;
            }
            catch (Exception ex)
            {
                cleanupFailure = ex;
                throw;
            }
            finally
            {
                CompositorResourceQuarantine.CloseRenderScope(cleanup, cleanupFailure,
                    _owner, ref _owner._cleanupFailure);
            }

            // Set only after cleanup succeeded; on failure the exchange still blocks backend
            // disposal and another exchange.
            _owner._surfaceExchange = null;
            _disposed = true;
        }
    }

    // Represents one intentionally allocated surface that becomes active only while the caller owns
    // its complete exchange. The caller must invoke Apply before render work and restore+dispose the
    // exchange. Both restore and disposal must run on the render thread.
    internal OutputSurfaceExchange PrepareOutputSurface(
        int width, int height, OutputColorPlan colorPlan)
    {
        CheckAccess();
        ThrowIfUnavailable();
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        // Only one exchange may exist at a time, and it needs an initialized surface to swap with.
        if (_surfaceExchange is not null || _surface is null)
            throw new InvalidOperationException(
                "An initialized surface without another exchange is required.");
        // Only width is named in the exception, though either dimension may exceed the limit.
        if (width > _context.MaxTextureSize || height > _context.MaxTextureSize)
            throw new ArgumentOutOfRangeException(nameof(width), "Canvas exceeds the GPU texture limit.");

        var scope = BeginFrame();
        Exception? cleanupFailure = null;
        SKColorSpace? cs = null;
        SKSurface? surface = null;
        try
        {
            // HDR composites in linear sRGB with half floats; SDR uses 8-bit BGRA with sRGB
            // encoding.
            cs = colorPlan.IsHdr ? SKColorSpace.CreateSrgbLinear() : SKColorSpace.CreateSrgb();
            var info = new SKImageInfo(width, height,
                colorPlan.IsHdr ? SKColorType.RgbaF16 : SKColorType.Bgra8888,
                SKAlphaType.Premul, cs);
            surface = SKSurface.Create(_context, true, info)
                ?? throw new InvalidOperationException("Cannot allocate the replacement Program surface.");
            // Only the target surface and HDR settings are supplied; the converter and readback
            // scratch start null and are built lazily by TryReadPixels for this geometry.
            var exchange = new OutputSurfaceExchange(this, surface, cs, info, colorPlan.Hdr10Output);
            _surfaceExchange = exchange;
            // Ownership has moved into the exchange; clearing the locals keeps the catch block
            // from disposing them.
            surface = null;
            cs = null;
            return exchange;
        }
        catch (Exception ex)
        {
            cleanupFailure = ex;
            surface?.Dispose();
            cs?.Dispose();
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(scope, cleanupFailure, this, ref _cleanupFailure);
        }
    }

    private OutputSurfaceExchange? _surfaceExchange;

    private readonly GRContext _context;
    private readonly bool _ownsContext;
    private SKSurface? _surface;
    private SKImageInfo _info;
    private SKColorSpace? _colorSpace;
    private bool _disposed;
    private bool _cleanupStarted;
    private ExceptionDispatchInfo? _cleanupFailure;
    private byte[]? _alignedReadback;
    private SkiaHdrDisplayConverter? _hdrDisplay;
    private Hdr10OutputSettings? _hdr10Output;

    /// <summary>
    /// Releases every concrete native backend resource. The base backend performs its SkiaSharp
    /// cleanup first, while the platform scope is still alive, and then invokes this member. An
    /// exception must escape without being swallowed so destructive disposal can be quarantined.
    /// </summary>
    protected abstract void DisposeNative();

    /// <summary>
    /// Receives an explicitly owned configuration through which OpenGL or another API must
    /// construct/wrap SKSurface and its GRContext. Its disposal exits that configuration.
    /// Implementations must not detect a thread/API and silently substitute another context.
    /// </summary>
    protected SkiaReadbackCompositorBackend(GRContext context, bool ownsContext = true,
        CompositorRenderAccess? renderAccess = null)
    {
        RenderAccess = renderAccess ?? CompositorRenderAccess.ForCurrentThread();
        RenderAccess.VerifyAccess();
        _context = context;
        _ownsContext = ownsContext;
    }

    public CompositorRenderAccess RenderAccess { get; }

    public GRContext GrContext
    {
        get
        {
            CheckAccess();
            ThrowIfUnavailable();
            return _context;
        }
    }
    public bool SupportsGpuTextureOutput => false;

    public IDisposable BeginFrame()
    {
        CheckAccess();
        ThrowIfUnavailable();
        if (_context.IsAbandoned)
            throw new InvalidOperationException("The compositor GPU context was lost.");
        return BeginNativeScope();
    }

    public SKSurface CreateOutputSurface(
        int width, int height, OutputColorPlan? colorPlan = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        CheckAccess();
        ThrowIfUnavailable();
        if (_surface is not null)
            throw new InvalidOperationException("A backend owns exactly one output surface.");

        var scope = BeginFrame();
        Exception? failure = null;
        try
        {
            // A null plan means SDR.
            bool hdr = colorPlan?.IsHdr == true;
            _colorSpace = hdr ? SKColorSpace.CreateSrgbLinear() : SKColorSpace.CreateSrgb();
            _info = new SKImageInfo(width, height,
                hdr ? SKColorType.RgbaF16 : SKColorType.Bgra8888,
                SKAlphaType.Premul, _colorSpace);
            // Must be backend-owned: a stack-disposed surface is later handed to a platform
            // interop and becomes dangling memory when the method returns.
            _surface = SKSurface.Create(_context, true, _info)
                ?? throw new InvalidOperationException(
                    $"Cannot allocate a GPU surface of {width}x{height}.");
            // Stored last, so a failed allocation leaves no HDR setting behind.
            _hdr10Output = colorPlan?.Hdr10Output;
            return _surface;
        }
        catch (Exception ex)
        {
            failure = ex;
            throw;
        }
        finally
        {
            // When both creation and scope cleanup fail, both errors are reported; a cleanup
            // failure alone propagates as is.
            try { scope?.Dispose(); }
            catch (Exception cleanupFailure) when (failure is not null)
            {
                throw new AggregateException(
                    "GPU surface creation and its native scope cleanup failed.",
                    failure, cleanupFailure);
            }
        }
    }

    // The cleanup scope is separate from BeginFrame: it stays available after the GPU context
    // was lost, so final native work can still be retired.
    public IDisposable BeginCleanup()
    {
        CheckAccess();
        ThrowIfUnavailable();
        return BeginNativeCleanupScope();
    }

    public bool TryGetGpuTexture(out GpuTextureHandle texture)
    {
        // This backend exposes no GPU texture; consumers must use the readback bridge.
        CheckAccess();
        ThrowIfUnavailable();
        texture = default;
        return false;
    }

    public unsafe bool TryReadPixels(Span<byte> destination, int width, int height, int stride)
    {
        var scope = BeginFrame();
        Exception? failure = null;
        try
        {
            if (_surface is null || width != _info.Width || height != _info.Height)
                throw new ArgumentException("Readback geometry must match the output surface.");
            // Tight BGRA row: for example, width 1920 gives 7680 bytes.
            int tightRowBytes = checked(width * 4);
            if (stride < tightRowBytes ||
                destination.Length < checked((height - 1) * stride + tightRowBytes))
                throw new ArgumentException("Readback destination is smaller than its row layout.");
            // SkiaSharp 3.119.11 forwards stride without converting it to pixels. Read directly
            // into a 4-byte-aligned scratch for irregular strides, then repack below.
            bool directAligned = stride % 4 == 0;
            if (!directAligned && _alignedReadback is null)
                _alignedReadback = new byte[checked(tightRowBytes * height)];
            Span<byte> readTarget = directAligned ? destination : _alignedReadback!;
            // Created lazily on the first HDR readback and kept for later frames.
            if (_hdr10Output is not null && _hdrDisplay is null)
                _hdrDisplay = new SkiaHdrDisplayConverter(_context, RenderAccess, width, height, _hdr10Output);

            using var displaySource = _hdrDisplay is null ? null : _surface.Snapshot()
                ?? throw new InvalidOperationException("Cannot retain the HDR readback source.");
            // The tone-mapped display image replaces the linear F16 surface as the readback
            // source.
            var hdrReadback = displaySource is null ? null : _hdrDisplay!.Render(displaySource);
            using var readbackColorSpace = SKColorSpace.CreateSrgb();
            // Every readback is 8-bit BGRA sRGB, whatever the surface format.
            var readbackInfo = new SKImageInfo(width, height,
                SKColorType.Bgra8888, SKAlphaType.Premul, readbackColorSpace);
            // Export reads a surface after drawing it. Resolve all queued GL/Vulkan commands
            // before any asynchronous encoder can touch its CPU buffer.
            FlushContext(_context);
            fixed (byte* pixels = &MemoryMarshal.GetReference(readTarget))
            {
                // HDR10 pixels come from SkiaHdrDisplayConverter's separately owned surface.
                // This deliberately does not remap the Program's source/composite gamut.
                bool read = hdrReadback?.ReadPixels(readbackInfo,
                    (IntPtr)pixels, directAligned ? stride : tightRowBytes, 0, 0)
                    ?? _surface.ReadPixels(readbackInfo,
                        (IntPtr)pixels, directAligned ? stride : tightRowBytes, 0, 0);
                if (!read) throw new InvalidOperationException("GPU compositor readback failed.");
            }
            if (!directAligned)
            {
                // Repacks tight scratch rows into the caller's stride; bytes between rows are left
                // untouched.
                for (int row = 0; row < height; row++)
                    readTarget.Slice(row * tightRowBytes, tightRowBytes)
                        .CopyTo(destination.Slice(row * stride, tightRowBytes));
            }
            return true;
        }
        catch (Exception ex)
        {
            failure = ex;
            throw;
        }
        finally
        {
            CompositorResourceQuarantine.CloseRenderScope(scope, failure, this, ref _cleanupFailure);
        }
    }

    protected void CheckAccess() => RenderAccess.VerifyAccess();

    /// <summary>
    /// Protects one direct native frame on platforms where SKSurface rendering is only a thin
    /// wrapper over a locked native texture/framebuffer. The default Ganesh implementation does
    /// not need a second native lease.
    /// </summary>
    protected virtual IDisposable? BeginNativeScope() => null;

    /// <summary>
    /// Makes Skia's display-list and Ganesh work visible to the native 3D API before that API's
    /// texture/frame is submitted or read. The explicit render scope and driver lease remain the
    /// synchronization boundary between access sessions.
    /// </summary>
    protected virtual void FlushContext(GRContext context) => context.Flush(true, true);

    /// <summary>
    /// Exposes the exact context to a destructor running before <see cref="DisposeNative"/>. The
    /// caller still provides the driver render scope, so no hidden current context is assumed.
    /// </summary>
    protected GRContext ContextForCleanup
    {
        get
        {
            CheckAccess();
            return _context;
        }
    }

    /// <summary>
    /// Lets the native API settle the work submitted by the preceding flush before resources
    /// are released. Does nothing by default.
    /// </summary>
    protected virtual void WaitForNativeIdle()
    {
    }

    private void ThrowIfUnavailable()
    {
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_cleanupStarted, this);
    }

    /// <summary>
    /// Protects the native flush/wait/surface/context/API cleanup when it can differ from the
    /// cooperative render cleanup above. Cross-platform Skia pays no added cost by default.
    /// </summary>
    protected virtual IDisposable? BeginNativeCleanupScope() => BeginNativeScope();

    protected virtual void ValidateDisposal()
    {
        // Windows-specific resources can reject disposal while the driver still owns their
        // native handles, rather than breaking the interface's normal idempotent-dispose rule.
    }

    public void Dispose()
    {
        CheckAccess();
        // Repeated disposal after success returns; after a failed cleanup it rethrows that
        // failure.
        if (_disposed) return;
        _cleanupFailure?.Throw();
        ObjectDisposedException.ThrowIf(_cleanupStarted, this);
        if (_surfaceExchange is not null)
            throw new InvalidOperationException(
                "The pending output surface exchange must settle before backend disposal.");
        ValidateDisposal();
        // Set before native work, so a partial cleanup makes the backend unusable instead of
        // retryable.
        _cleanupStarted = true;
        try
        {
            var scope = BeginNativeCleanupScope();
            Exception? cleanupFailure = null;
            try
            {
                // SkiaSharp does not flush automatically. Do this before Dispose: the app's separate
                // WebGL driver can destroy the native FBO only once this flush's fence is signaled.
                if (!_context.IsAbandoned) FlushContext(_context);
                WaitForNativeIdle();
                _hdrDisplay?.Dispose();
                _hdrDisplay = null;
                _surface?.Dispose();
                _surface = null;
                _colorSpace?.Dispose();
                _colorSpace = null;
                // A borrowed context belongs to the caller and is left alive.
                if (_ownsContext)
                {
                    if (!_context.IsAbandoned) _context.AbandonContext(true);
                    _context.Dispose();
                }
            }
            catch (Exception ex)
            {
                cleanupFailure = ex;
                throw;
            }
            finally
            {
                try { scope?.Dispose(); }
                catch (Exception scopeFailure) when (cleanupFailure is not null)
                {
                    throw new CompositorRenderCleanupException(cleanupFailure, scopeFailure);
                }
            }

            // Runs after Skia cleanup, while the platform scope has already closed, as the
            // DisposeNative contract requires.
            DisposeNative();
            _alignedReadback = null;
            _disposed = true;
        }
        catch (Exception ex)
        {
            // Later calls rethrow this failure, and the object is retained by the quarantine
            // instead of being collected.
            _cleanupFailure = ExceptionDispatchInfo.Capture(ex);
            CompositorResourceQuarantine.Retain(this, ex);
            throw;
        }
    }
}

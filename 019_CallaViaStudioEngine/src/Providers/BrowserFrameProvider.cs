using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// 浏览器 IBgraGpuFrameProvider 实现。
/// 渲染层通过 OnFrame()（CPU 路径）或 SetGpuFrame()（GPU 路径）喂入帧数据。
/// SceneGraph 渲染线程通过 TryAcquireFrame() / TryAcquireGpuFrame() 取用最新帧。
/// </summary>
public sealed class BrowserFrameProvider : IBgraGpuFrameProvider, IFrameSource, ICpuReadbackDemandProvider,
    IBgraGpuFrameReadLeaseOwner, ILeasedFrameProvider, IFrameLeaseOwner, IDisposable
{
    /// <summary>
    /// Guards the CPU cell: buffer, frame, lease identity and the CPU copy of the route sequence
    /// and status. A CPU read lease keeps it held until release.
    /// </summary>
    private readonly Lock _cpuLock = new();
    /// <summary>
    /// Guards GPU publication and the capture route. A GPU read lease keeps it held until
    /// ReleaseGpuFrameRead, so SetGpuFrame and SetCaptureRoute block while a texture is being read.
    /// </summary>
    private readonly Lock _gpuLock = new();
    private readonly CpuReadbackDemand _cpuReadbackDemand = new();
    /// <summary>
    /// Shared change counter bumped by CPU frames, GPU frames, route changes and clears; a CPU
    /// frame records the value it produced.
    /// </summary>
    private long _frameVersion;
    private int _disposeState;

    private byte[]? _cpuBuffer;
    private FrameData _cpuFrame;
    private long _cpuFrameVersion;
    private long _nextCpuLeaseToken;
    private FrameLeaseIdentity _activeCpuLease;
    private long _cpuCaptureRouteSequence;
    private CaptureRouteStatus _cpuCaptureRouteStatus;

    // --- GPU frame ---
    private volatile nint _gpuTexture;
    private volatile int _gpuWidth;
    private volatile int _gpuHeight;
    private long _gpuTextureEpoch;
    private long _gpuFrameVersion;
    private long _nextGpuLeaseToken;
    private long _activeGpuLeaseToken;
    private CaptureRouteSnapshot _captureRoute;
    private long _captureRouteSequence;
    /// <summary>
    /// Written under the GPU lock and read under the CPU lock, so it is accessed through Volatile.
    /// Any CPU route sequence below it is treated as failed.
    /// </summary>
    private long _lastFailedCaptureRouteSequence;

    private Action? _requestCpuFrame;

    public long FrameVersion => Interlocked.Read(ref _frameVersion);
    public long PresentationTimestampNs => 0;
    public FrameTimingMode TimingMode => FrameTimingMode.AsyncUnbuffered;
    private bool IsDisposed => Volatile.Read(ref _disposeState) != 0;

    /// <summary>当前 GPU 纹理句柄，0 表示无可用 GPU 帧。</summary>
    public nint GpuTexturePointer => _gpuTexture;
    public int GpuWidth => _gpuWidth;
    public int GpuHeight => _gpuHeight;
    public long GpuTextureEpoch => Interlocked.Read(ref _gpuTextureEpoch);

    public CaptureRouteSnapshot CaptureRoute
    {
        get
        {
            using var scope = _gpuLock.EnterScope();
            return _captureRoute;
        }
    }

    /// <summary>Registers CEF activation as the owner of the demand's zero edges.</summary>
    public void SetCpuReadbackLifecycle(Action activate, Action deactivate) =>
        SetCpuReadbackLifecycle(activate, deactivate, requestCpuFrame: null);

    /// <summary>
    /// Registers CEF activation and an optional immediate CPU redraw request.
    /// The caller owns deactivation only for later zero-to-nonzero transitions.
    /// </summary>
    public void SetCpuReadbackLifecycle(Action activate, Action deactivate, Action? requestCpuFrame)
    {
        _cpuReadbackDemand.Configure(activate, deactivate);
        _requestCpuFrame = requestCpuFrame;
    }

    /// <summary>Number of consumers currently requiring the browser CPU fallback.</summary>
    public int ActiveCpuReadbackLeaseCount => _cpuReadbackDemand.ActiveLeaseCount;

    /// <summary>
    /// Starts browser CPU production on the first consumer acquisition.
    /// The immediate request is completed before the lease is returned so a
    /// compositor without a continuous render loop still receives its first
    /// CPU frame; disposal remains safe when the request signals reentrantly.
    /// </summary>
    public IDisposable AcquireCpuReadbackLease()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        var lease = _cpuReadbackDemand.Acquire(out var requestImmediateCpuFrame);
        // Dispose can run while Acquire is in progress; roll back the demand instead of returning
        // a lease on a disposed provider.
        if (IsDisposed)
        {
            lease.Dispose();
            throw new ObjectDisposedException(nameof(BrowserFrameProvider));
        }

        if (requestImmediateCpuFrame)
        {
            try
            {
                _requestCpuFrame?.Invoke();
            }
            catch (Exception requestException)
            {
                // Undo the demand so a failed first redraw does not leave CPU production active.
                // If the rollback also throws, both errors are reported together.
                try { lease.Dispose(); }
                catch (Exception disposeException)
                {
                    throw new AggregateException(
                        "Browser CPU frame refresh and demand rollback failed.",
                        requestException,
                        disposeException);
                }
                throw;
            }
        }

        // The redraw request can dispose the provider reentrantly, so disposal is checked a second
        // time.
        if (IsDisposed)
        {
            lease.Dispose();
            throw new ObjectDisposedException(nameof(BrowserFrameProvider));
        }
        return lease;
    }

    public bool CpuReadbackActive => ActiveCpuReadbackLeaseCount > 0;

    /// <summary>Feeds one renderer-owned CPU frame. The caller keeps ownership for
    /// the complete synchronous copy and never exposes the source pointer afterward.</summary>
    public unsafe void OnFrame(BrowserCpuFrame frame)
    {
        if (IsDisposed || ActiveCpuReadbackLeaseCount == 0 ||
            frame.DataPointer == IntPtr.Zero || frame.Width <= 0 || frame.Height <= 0)
            return;
        // Checked arithmetic turns an oversized frame into OverflowException instead of a wrapped
        // length. Example: width 1920 gives rowBytes 7680.
        var rowBytes = checked(frame.Width * 4);
        if (frame.RowPitch < rowBytes)
            throw new ArgumentOutOfRangeException(nameof(frame), "Browser row pitch must contain a complete pixel row.");
        var packedBytes = checked(rowBytes * frame.Height);
        // The last row may lack pitch padding. Example: 1920x1080 with pitch 8192 gives
        // 1079*8192+7680 = 8847168 readable bytes.
        var sourceBytes = checked((frame.Height - 1) * frame.RowPitch + rowBytes);
        using var scope = _cpuLock.EnterScope();
        // A generation-bound lease contract must fail closed rather than emitting a
        // versionless borrowed frame if shutdown races with an already-running paint.
        if (IsDisposed || ActiveCpuReadbackLeaseCount == 0 || _activeCpuLease.IsValid ||
            _cpuCaptureRouteStatus == CaptureRouteStatus.Failed ||
            _cpuCaptureRouteSequence < Volatile.Read(ref _lastFailedCaptureRouteSequence))
            return;
        // The buffer is reused while it is large enough and is pinned, so the raw pointer stored
        // in _cpuFrame stays valid after the fixed block ends.
        if (_cpuBuffer is null || _cpuBuffer.Length < packedBytes)
            _cpuBuffer = GC.AllocateArray<byte>(packedBytes, pinned: true);
        fixed (byte* output = _cpuBuffer)
        {
            BrowserBgraFramePacker.CopyToBgra(
                new ReadOnlySpan<byte>((void*)frame.DataPointer, sourceBytes),
                frame.Width, frame.Height, frame.RowPitch, frame.SourceIsRgba,
                new Span<byte>(output, packedBytes));
            _cpuFrame = new FrameData((nint)output, frame.Width, frame.Height, rowBytes,
                FrameFormat.BGRA, 0,
                VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied);
        }
        _cpuFrameVersion = Interlocked.Increment(ref _frameVersion);
    }

    /// <summary>渲染层调用此方法直接提交 GPU 帧（OnAcceleratedPaint 零拷贝路径）。</summary>
    public void SetGpuFrame(nint texture, int width, int height)
    {
        if (IsDisposed) return;
        using (_gpuLock.EnterScope())
        {
            var previousTexture = _gpuTexture;
            // Double-checked disposal under the GPU publication lock: a paint callback
            // queued before shutdown must not allocate or publish a provider epoch.
            if (IsDisposed || texture == IntPtr.Zero || width <= 0 || height <= 0 ||
                !_captureRoute.IsSameDeviceGpuFrameEligible)
            {
                // If CEF reports a paint before the renderer has established a
                // compatible route, an older texture must not become visible.
                InvalidateGpuFrameLocked();
            }
            else
            {
                // The first publication starts the epoch at 1, so 0 still means no texture has
                // ever been published.
                if (_gpuTextureEpoch == 0)
                    _gpuTextureEpoch = 1;
                else if (previousTexture != IntPtr.Zero && (_gpuWidth != width || _gpuHeight != height))
                {
                    // A same-pointer resize is still a surface replacement: the
                    // renderer must recreate every dimension-dependent attachment.
                    _gpuTextureEpoch = checked(_gpuTextureEpoch + 1);
                }

                _gpuWidth = width;
                _gpuHeight = height;
                _gpuTexture = texture;
                _gpuFrameVersion = checked(_gpuFrameVersion + 1);
            }
        }
        Interlocked.Increment(ref _frameVersion);
    }

    /// <summary>Publishes a new route generation under the same lock as frame commits.</summary>
    public void SetCaptureRoute(CaptureRouteSnapshot route)
    {
        if (IsDisposed) return;
        CaptureRouteSnapshot cpuRoute;
        long cpuSequence;
        using (_gpuLock.EnterScope())
        {
            if (IsDisposed) return;
            // CEF can report the same transition count through different async
            // callback paths. Equivalent stale reports must not invalidate an
            // epoch already made current by another route callback.
            var sameOrOlderEquivalentTransition = route.TransitionCount > 0
                && _captureRoute.TransitionCount > 0
                && route.TransitionCount <= _captureRoute.TransitionCount;
            if (_captureRoute != route && !sameOrOlderEquivalentTransition)
            {
                var nextSequence = checked(_captureRouteSequence + 1);
                _captureRoute = route;
                _captureRouteSequence = nextSequence;
                if (route.Status == CaptureRouteStatus.Failed)
                    Volatile.Write(ref _lastFailedCaptureRouteSequence, nextSequence);
                // A route transition replaces the backing surface even if CEF
                // reports the same IUnknown pointer; never retain the previous
                // side's epoch/version while the first paint of the new side
                // is in flight.
                if (!route.IsSameDeviceGpuFrameEligible)
                    InvalidateGpuFrameLocked();
                Interlocked.Increment(ref _frameVersion);
            }
            cpuRoute = _captureRoute;
            cpuSequence = _captureRouteSequence;
        }
        ApplyCpuCaptureRoute(cpuRoute, cpuSequence);
    }

    private void ApplyCpuCaptureRoute(CaptureRouteSnapshot route, long sequence)
    {
        using var scope = _cpuLock.EnterScope();
        // GPU publication and CPU pixel delivery may race in CEF's callback lanes.
        // The one LastWriteWins CPU cell accepts only the newest route generation.
        if (IsDisposed || sequence <= _cpuCaptureRouteSequence) return;
        var previousFailedSequence = _cpuCaptureRouteSequence;
        _cpuCaptureRouteSequence = sequence;
        _cpuCaptureRouteStatus = route.Status;
        // Preserve the stale/foreign entries observed after the failed pointer:
        // an arbitrary-width callback that raced during the warning interval must
        // still have its already-prepared buffer rejected on replay.
        var foreignSinceFailure = previousFailedSequence <
            Volatile.Read(ref _lastFailedCaptureRouteSequence);
        if (route.Status == CaptureRouteStatus.Failed || foreignSinceFailure)
            ClearCpuFrameLocked();
        Interlocked.Increment(ref _frameVersion);
    }

    public void ClearGpuFrame()
    {
        using (_gpuLock.EnterScope())
            InvalidateGpuFrameLocked();
    }

    /// <summary>
    /// Withdraws every current browser generation when the controller is inactive
    /// or its source is replaced. No stale epoch/origin can survive this transition.
    /// </summary>
    public void ClearPublishedFrame()
    {
        if (IsDisposed) return;
        using (_cpuLock.EnterScope())
            ClearCpuFrameLocked();
        ClearGpuFrame();
        Interlocked.Increment(ref _frameVersion);
    }

    /// <summary>Acquires the GPU lease and route/resources captured by the same frame version.</summary>
    public bool TryAcquireGpuFrame(out BgraGpuFrameReadLease lease)
    {
        _gpuLock.Enter();
        var texture = _gpuTexture;
        var width = _gpuWidth;
        var height = _gpuHeight;
        var route = _captureRoute;
        if (IsDisposed || _activeGpuLeaseToken != 0 || texture == IntPtr.Zero ||
            width <= 0 || height <= 0 || !route.IsSameDeviceGpuFrameEligible)
        {
            _gpuLock.Exit();
            lease = default;
            return false;
        }
        // Tokens wrap from long.MaxValue back to 1, skipping 0, because 0 marks "no active lease".
        var token = _nextGpuLeaseToken == long.MaxValue ? 1 : _nextGpuLeaseToken + 1;
        _nextGpuLeaseToken = token;
        // The lock is deliberately not released here; the lease keeps _gpuLock held until
        // ReleaseGpuFrameRead runs on this same thread.
        Volatile.Write(ref _activeGpuLeaseToken, token);
        lease = BgraGpuFrameReadLease.Create(
            new BgraGpuFrameRead(texture, width, height, _gpuTextureEpoch,
                _gpuFrameVersion, route),
            this, token);
        return true;
    }

    private void InvalidateGpuFrameLocked()
    {
        // Only a withdrawn live texture advances the epoch, so repeated clears do not bump it
        // again.
        if (_gpuTexture != IntPtr.Zero)
            _gpuTextureEpoch = checked(_gpuTextureEpoch + 1);
        _gpuTexture = IntPtr.Zero;
        _gpuWidth = 0;
        _gpuHeight = 0;
    }

    public void ReleaseGpuFrameRead(long leaseToken)
    {
        // Lock ownership and the token are both checked, so a stale or foreign release cannot exit
        // a lock this thread does not hold.
        if (!_gpuLock.IsHeldByCurrentThread || leaseToken == 0 || leaseToken != Volatile.Read(ref _activeGpuLeaseToken))
            return;
        Volatile.Write(ref _activeGpuLeaseToken, 0);
        _gpuLock.Exit();
    }

    /// <summary>Leases the latest copied BGRA frame for CPU compositing.</summary>
    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        _cpuLock.Enter();
        if (IsDisposed || _cpuCaptureRouteStatus == CaptureRouteStatus.Failed ||
            _cpuCaptureRouteSequence < Volatile.Read(ref _lastFailedCaptureRouteSequence) ||
            _cpuFrame.DataPointer == IntPtr.Zero ||
            _activeCpuLease.IsValid)
        {
            _cpuLock.Exit();
            lease = default;
            return false;
        }
        // CPU tokens do not wrap; exhaustion releases the lock before throwing so the provider
        // does not stay locked.
        if (_nextCpuLeaseToken == long.MaxValue)
        {
            _cpuLock.Exit();
            throw new InvalidOperationException("Browser read lease identity exhausted.");
        }
        _nextCpuLeaseToken++;
        _activeCpuLease = new FrameLeaseIdentity(_nextCpuLeaseToken, 1, 0, _cpuFrameVersion);
        lease = FrameReadLease.CreateOwned(_cpuFrame, _cpuFrameVersion, this, _activeCpuLease);
        return true;
    }

    public void ReleaseFrame(in FrameLeaseIdentity identity)
    {
        if (!_cpuLock.IsHeldByCurrentThread || !identity.IsValid || identity != _activeCpuLease)
            return;
        _activeCpuLease = default;
        // Clears that ran during the lease skipped dropping the buffer because the lease still
        // pointed into it; finish that cleanup now.
        if (IsDisposed || _cpuFrame.DataPointer == IntPtr.Zero) ClearCpuFrameLocked();
        _cpuLock.Exit();
    }

    void IFrameLeaseOwner.ReleaseFrame(in FrameLeaseIdentity identity) => ReleaseFrame(in identity);

    private void ClearCpuFrameLocked()
    {
        _cpuFrame = default;
        // While a lease is outstanding the reader still points into the buffer, so only the frame
        // is withdrawn and the array is kept.
        if (!_activeCpuLease.IsValid)
            _cpuBuffer = null;
    }

    public void Dispose()
    {
        // Only the first Dispose call proceeds; later calls return at once.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0) return;
        try
        {
            // No GPU/CPU resource lock is needed while cancelling the demand.
            _cpuReadbackDemand.Dispose();
        }
        finally
        {
            try
            {
                using (_cpuLock.EnterScope())
                {
                    // A held CPU lease would block this scope on another thread. On the owning
                    // thread, the buffer is released later by ReleaseFrame.
                    if (!_activeCpuLease.IsValid)
                        ClearCpuFrameLocked();
                }
            }
            finally
            {
                // GPU invalidation runs even if the CPU cleanup above faults.
                ClearGpuFrame();
            }
        }
    }
}

using System.Runtime.InteropServices;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.ScreenCapture;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// Stores the newest capture as an immutable CPU frame and/or same-device GPU source.
/// Exactly one CPU read lease may borrow the owned frame at a time; publishing a new
/// frame waits at <see cref="OnFrame(MappedBgraFrame)"/> until that lease is released.
/// </summary>
public sealed class ScreenCaptureFrameProvider : IBgraGpuFrameProvider, IFrameSource, ICpuReadbackDemandProvider,
    IBgraGpuFrameReadLeaseOwner, ILeasedFrameProvider, IFrameLeaseOwner, IIosurfaceFrameSourceProvider, IDisposable
{
    private readonly Lock _cpuLock = new();
    private readonly Lock _gpuLock = new();
    private readonly CpuReadbackDemand _cpuReadbackDemand = new();
    private readonly IIosurfaceFrameSource? _iosurfaceSource;
    private long _frameVersion;
    private int _disposeState;

    private byte[]? _cpuBuffer;
    private FrameData _cpuFrame;
    private long _cpuFrameVersion;
    private long _nextCpuLeaseToken;
    private FrameLeaseIdentity _activeCpuLease;

    private volatile nint _gpuTexture;
    private volatile int _gpuWidth;
    private volatile int _gpuHeight;
    private long _gpuTextureEpoch;
    private long _gpuFrameVersion;
    private long _nextGpuLeaseToken;
    private long _activeGpuLeaseToken;
    private CaptureRouteSnapshot _captureRoute;

    /// <inheritdoc />
    public long FrameVersion => Interlocked.Read(ref _frameVersion);

    /// <inheritdoc />
    public long PresentationTimestampNs => 0;

    /// <inheritdoc />
    public FrameTimingMode TimingMode => FrameTimingMode.AsyncUnbuffered;

    private bool IsDisposed => Volatile.Read(ref _disposeState) != 0;

    /// <summary>Most recent GPU texture, or zero while CPU fallback is needed.</summary>
    public nint GpuTexturePointer => _gpuTexture;

    /// <summary>Most recent GPU texture width.</summary>
    public int GpuWidth => _gpuWidth;

    /// <summary>Most recent GPU texture height.</summary>
    public int GpuHeight => _gpuHeight;

    /// <summary>Current backend-specific epoch; a change requires source-cache release.</summary>
    public long GpuTextureEpoch => Interlocked.Read(ref _gpuTextureEpoch);

    /// <summary>Current capture route snapshot.</summary>
    public CaptureRouteSnapshot CaptureRoute
    {
        get { lock (_gpuLock) { return _captureRoute; } }
    }

    /// <summary>Creates a capture provider with an optional IOSurface source.</summary>
    public ScreenCaptureFrameProvider(IIosurfaceFrameSource? iosurfaceSource = null)
    {
        _iosurfaceSource = iosurfaceSource;
    }

    /// <summary>
    /// Gets the optional macOS same-device IOSurface diagnostics source.
    /// </summary>
    public IIosurfaceFrameSource? IosurfaceFrameSource =>
        IsDisposed ? null : _iosurfaceSource;

    /// <summary>
    /// Binds capture ownership to the first CPU-readback demand lease.
    /// </summary>
    public void SetCpuReadbackLifecycle(Action activate, Action deactivate)
    {
        _cpuReadbackDemand.Configure(activate, deactivate);
    }

    /// <summary>Gets the number of active CPU-readback demand leases.</summary>
    public int ActiveCpuReadbackLeaseCount => _cpuReadbackDemand.ActiveLeaseCount;

    /// <summary>
    /// Acquires one lease that holds the native capture lifecycle alive.
    /// </summary>
    public IDisposable AcquireCpuReadbackLease()
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        var lease = _cpuReadbackDemand.Acquire();
        if (IsDisposed)
        {
            lease.Dispose();
            throw new ObjectDisposedException(nameof(ScreenCaptureFrameProvider));
        }

        return lease;
    }

    /// <summary>Copies a native BGRA capture into the owned CPU frame.</summary>
    public unsafe void OnFrame(MappedBgraFrame frame)
    {
        if (IsDisposed)
        {
            return;
        }

        if (frame.DataPointer == nint.Zero)
        {
            throw new ArgumentException("Capture pixels must be non-null.", nameof(frame));
        }

        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frame.Width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frame.Height);
        // A width of 1920 gives 7680 bytes per BGRA row; checked arithmetic throws on overflow
        // instead of wrapping.
        var rowBytes = checked(frame.Width * 4);
        if (frame.RowPitch < rowBytes)
        {
            throw new ArgumentException("Capture row pitch is shorter than a BGRA row.", nameof(frame));
        }

        // Throws if the last source byte offset overflows, before any row is read.
        _ = checked(((frame.Height - 1) * frame.RowPitch) + rowBytes);
        var visibleBytes = checked(rowBytes * frame.Height);
        if (!frame.SurfaceDescriptor.IsSpecified ||
            frame.SurfaceDescriptor.PixelFormat != VideoPixelFormat.Bgra8888)
        {
            throw new ArgumentException(
                "Capture must declare its BGRA storage, color and alpha.",
                nameof(frame));
        }

        lock (_cpuLock)
        {
            // While a CPU lease is active the frame is dropped rather than overwriting pixels that
            // are being drawn.
            if (IsDisposed || _activeCpuLease.IsValid)
            {
                return;
            }

            // The buffer only grows and is pinned, so the pointer stored in the frame stays valid
            // while the buffer is kept.
            if (_cpuBuffer is null || _cpuBuffer.Length < visibleBytes)
            {
                _cpuBuffer = GC.AllocateArray<byte>(visibleBytes, pinned: true);
            }

            fixed (byte* destinationPointer = _cpuBuffer)
            {
                var source = (byte*)frame.DataPointer;
                // Rows are copied one by one to drop source row padding; the stored frame is
                // tightly packed at rowBytes.
                for (var y = 0; y < frame.Height; y++)
                {
                    Buffer.MemoryCopy(
                        source + (y * frame.RowPitch),
                        destinationPointer + (y * rowBytes),
                        rowBytes,
                        rowBytes);
                }

                _cpuFrame = new FrameData(
                    (nint)destinationPointer,
                    frame.Width,
                    frame.Height,
                    rowBytes,
                    FrameFormat.BGRA,
                    0,
                    frame.SurfaceDescriptor);
            }

            // The CPU frame version comes from the shared counter, so it also advances past any
            // GPU or route changes.
            _cpuFrameVersion = Interlocked.Increment(ref _frameVersion);
        }
    }

    /// <summary>Acquires the stable current CPU frame under the owner read lock.</summary>
    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        // On success the lock stays held until ReleaseFrame exits it on the same thread; only the
        // failure paths exit here.
        _cpuLock.Enter();
        if (IsDisposed || _cpuFrame.DataPointer == nint.Zero || _activeCpuLease.IsValid)
        {
            _cpuLock.Exit();
            lease = default;
            return false;
        }

        // Throws rather than wrapping so a token is never reused while this provider exists.
        if (_nextCpuLeaseToken == long.MaxValue)
        {
            _cpuLock.Exit();
            throw new InvalidOperationException("Capture read lease identity exhausted.");
        }

        _nextCpuLeaseToken++;
        _activeCpuLease = new FrameLeaseIdentity(
            _nextCpuLeaseToken,
            OwnerGeneration: 1,
            ResourceSlot: 0,
            _cpuFrameVersion);
        lease = FrameReadLease.CreateOwned(
            _cpuFrame,
            _cpuFrameVersion,
            owner: this,
            _activeCpuLease);
        return true;
    }

    /// <summary>Releases the stable current CPU frame borrowed by a matching lease.</summary>
    public void ReleaseFrame(in FrameLeaseIdentity identity)
    {
        // A release from another thread, or for an unknown or already released lease, is ignored,
        // and the lock is left as it is.
        if (!_cpuLock.IsHeldByCurrentThread || !identity.IsValid || identity != _activeCpuLease)
        {
            return;
        }

        _activeCpuLease = default;
        // Dispose skipped the clear while this lease was active, so it is done here once the last
        // reader has finished.
        if (IsDisposed)
        {
            ClearCpuFrameLocked();
        }

        _cpuLock.Exit();
    }

    private void ClearCpuFrameLocked()
    {
        _cpuFrame = default;
        _cpuBuffer = null;
    }

    /// <summary>Stores the latest shared GPU texture and advances versions on change.</summary>
    public void SetGpuFrame(nint texture, int width, int height)
    {
        if (IsDisposed)
        {
            return;
        }

        lock (_gpuLock)
        {
            var hadTexture = _gpuTexture != nint.Zero;
            if (IsDisposed ||
                texture == nint.Zero ||
                width <= 0 ||
                height <= 0 ||
                !_captureRoute.IsSameDeviceGpuFrameEligible)
            {
                // Rejected or ineligible input drops the current texture; the version still
                // advances so consumers notice the loss.
                InvalidateGpuFrameLocked();
                Interlocked.Increment(ref _frameVersion);
                return;
            }

            // The first texture moves the epoch off zero; a later size change bumps it so
            // consumers release cached sources.
            if (_gpuTextureEpoch == 0)
            {
                _gpuTextureEpoch = 1;
            }
            else if (hadTexture && (_gpuWidth != width || _gpuHeight != height))
            {
                _gpuTextureEpoch = checked(_gpuTextureEpoch + 1);
            }

            _gpuWidth = width;
            _gpuHeight = height;
            _gpuTexture = texture;
            _gpuFrameVersion = checked(_gpuFrameVersion + 1);
        }

        Interlocked.Increment(ref _frameVersion);
    }

    /// <summary>Updates capture-route eligibility and invalidates ineligible texture source.</summary>
    public void SetCaptureRoute(CaptureRouteSnapshot route)
    {
        if (IsDisposed)
        {
            return;
        }

        lock (_gpuLock)
        {
            // Reacquire after the callback boundary so failed-backend disposal cannot race.
            if (IsDisposed)
            {
                return;
            }

            if (_captureRoute == route)
            {
                return;
            }

            // The native snapshot may be delivered outside this provider's lock. Never let an
            // older route overwrite a newer control-plane route; that would resurrect stale GPU
            // textures and make eligibility depend on delivery scheduling.
            if (route.TransitionCount > 0 &&
                _captureRoute.TransitionCount > 0 &&
                route.TransitionCount <= _captureRoute.TransitionCount)
            {
                return;
            }

            _captureRoute = route;
            if (!route.IsSameDeviceGpuFrameEligible)
            {
                InvalidateGpuFrameLocked();
            }
        }

        Interlocked.Increment(ref _frameVersion);
    }

    /// <summary>Clears shared GPU texture source without releasing the texture owner.</summary>
    public void ClearGpuFrame()
    {
        lock (_gpuLock)
        {
            InvalidateGpuFrameLocked();
        }
    }

    /// <summary>Acquires current GPU texture under provider lock through consumer draw.</summary>
    public bool TryAcquireGpuFrame(out BgraGpuFrameReadLease lease)
    {
        // As with CPU leases, the lock stays held through the consumer draw and is exited only by
        // ReleaseGpuFrameRead.
        _gpuLock.Enter();
        var texture = _gpuTexture;
        var width = _gpuWidth;
        var height = _gpuHeight;
        var route = _captureRoute;
        if (IsDisposed ||
            _activeGpuLeaseToken != 0 ||
            texture == nint.Zero ||
            width <= 0 ||
            height <= 0 ||
            !route.IsSameDeviceGpuFrameEligible)
        {
            _gpuLock.Exit();
            lease = default;
            return false;
        }

        // Token zero means no lease, so wraparound restarts at 1.
        var token = _nextGpuLeaseToken == long.MaxValue
            ? 1
            : _nextGpuLeaseToken + 1;
        _nextGpuLeaseToken = token;
        Volatile.Write(ref _activeGpuLeaseToken, token);
        lease = BgraGpuFrameReadLease.Create(
            new BgraGpuFrameRead(
                texture,
                width,
                height,
                _gpuTextureEpoch,
                _gpuFrameVersion,
                route),
            this,
            token);
        return true;
    }

    private void InvalidateGpuFrameLocked()
    {
        // The epoch changes only when a texture actually existed, so repeated clears do not bump
        // it.
        if (_gpuTexture != nint.Zero)
        {
            _gpuTextureEpoch = checked(_gpuTextureEpoch + 1);
        }

        _gpuTexture = nint.Zero;
        _gpuWidth = 0;
        _gpuHeight = 0;
    }

    /// <summary>Releases the current stable GPU texture read lease.</summary>
    public void ReleaseGpuFrameRead(long leaseToken)
    {
        if (!_gpuLock.IsHeldByCurrentThread ||
            leaseToken == 0 ||
            leaseToken != Volatile.Read(ref _activeGpuLeaseToken))
        {
            return;
        }

        Volatile.Write(ref _activeGpuLeaseToken, 0);
        _gpuLock.Exit();
    }

    /// <summary>Clears provider-owned state and releases held CPU frame resources.</summary>
    public void Dispose()
    {
        // Only the first call continues; later calls return at once.
        if (Interlocked.Exchange(ref _disposeState, 1) != 0)
        {
            return;
        }

        // Active CPU leases finish draw before the native wire/source owner is cleared.
        _cpuReadbackDemand.Dispose();

        lock (_cpuLock)
        {
            // Called after native owner disposal; an active reader already entered this
            // source and will complete, while future acquisition is now inert.
            if (!_activeCpuLease.IsValid)
            {
                ClearCpuFrameLocked();
            }
        }

        // Clears under the GPU lock, so this waits for any GPU read lease still held.
        ClearGpuFrame();
    }
}

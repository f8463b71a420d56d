/*
 * Publishes Model3D frames to consumers through two paths: a shared GPU texture and, when CPU
 * readback is demanded, a packed BGRA copy in memory. A consumer acquires either path with a
 * TryAcquire call. That call keeps the matching lock held by the calling thread until the lease is
 * released, so the published data cannot change under an open read. The lock is reentrant, so the
 * same thread can still re-enter it, and the active-token checks reject a publish, route change or
 * dispose from that thread. A shared version counter goes up on every visible change. The route
 * and demand epochs cause CPU frames made under an earlier route or demand state to be rejected.
 */
using System;
using System.Threading;
using Vortice.Direct3D11;
using CallaVia.Studio.Core;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Engine.Windows.Components;

namespace CallaVia.Studio.Engine.Windows.Model3D;

/// <summary>
/// One complete published GPU image plus its explicit CPU-readback provider. This is never preview-readback backpropagation.
/// A parent offscreen may defer the single acquired read inside one GPU render/readback envelope.
/// </summary>
internal sealed class NativeModel3DFrameProvider
    : IBgraGpuFrameProvider, ICpuReadbackDemandProvider, ILeasedFrameProvider, IFrameLeaseOwner
{
    /// <summary>
    /// Cap on the packed CPU frame size, 256 MiB, so 8192x8192 BGRA exactly fits while any larger
    /// frame is refused.
    /// </summary>
    private const int MaximumCpuFrameBytes = 256 * 1024 * 1024;
    private int _disposed;
    /// <summary>
    /// Taken from a static counter so that lease identities from different providers never collide.
    /// </summary>
    private readonly long _generation = Interlocked.Increment(ref s_generation);
    private static long s_generation;
    /// <summary>
    /// Guards the GPU publication, the route and the GPU read token; it is held across an open GPU
    /// read.
    /// </summary>
    private readonly Lock _gpu = new();
    /// <summary>
    /// Guards the CPU frame, pixel buffer and CPU read identity; it is held across an open CPU
    /// read.
    /// </summary>
    private readonly Lock _cpu = new();
    private readonly CpuReadbackDemand _demand = new();
    /// <summary>
    /// Holds the frame reference behind the texture currently offered to GPU consumers; null when
    /// nothing is published.
    /// </summary>
    private NativeModel3DFrameLease.TextureRead? _publication;
    private CaptureRouteSnapshot _route;
    private long _gpuToken;
    private long _activeGpuToken;
    /// <summary>
    /// Lock-free copy of route eligibility, read by the CPU paths without taking the GPU lock.
    /// </summary>
    private int _gpuEligible;
    private long _nativeVersion;
    /// <summary>
    /// Bumped whenever the published texture's identity changes, so consumers can drop views built
    /// on an old texture.
    /// </summary>
    private long _resourceEpoch;
    private ulong _nativeEpoch;
    private long _cpuToken;
    private FrameLeaseIdentity _activeCpuRead;
    private byte[]? _pixels;
    private FrameData _cpuFrame;
    private long _cpuVersion;
    private long _cpuPublicationVersion;
    private long _gpuPublicationVersion;
    /// <summary>
    /// Shared counter behind FrameVersion; GPU publishes, CPU publishes, route changes and demand
    /// loss all increment it.
    /// </summary>
    private long _version;
    private long _timestamp;
    private long _demandEpoch;
    private long _routeEpoch;
    private long _cpuDemandEpoch;
    private long _cpuRouteEpoch;

    internal NativeModel3DFrameProvider(NativeModel3DModel? model = null)
    {
        Model = model;
        // The demand tracker calls ActivateCpu and DeactivateCpu, which bump the demand epoch as
        // readback interest starts and stops.
        _demand.Configure(ActivateCpu, DeactivateCpu);
    }

    internal NativeModel3DModel? Model { get; }
    /// <summary>
    /// Epoch the readback ring stamps on queued copies, so copies queued before a demand change are
    /// never published.
    /// </summary>
    internal long CpuDemandEpoch => Interlocked.Read(ref _demandEpoch);
    public long FrameVersion => Interlocked.Read(ref _version);
    public long PresentationTimestampNs => Interlocked.Read(ref _timestamp);
    public FrameTimingMode TimingMode => FrameTimingMode.TimedVideo;
    public int ActiveCpuReadbackLeaseCount => _demand.ActiveLeaseCount;

    public CaptureRouteSnapshot CaptureRoute
    {
        get
        {
            using (_gpu.EnterScope())
            {
                return _route;
            }
        }
    }

    public nint GpuTexturePointer
    {
        get
        {
            using (_gpu.EnterScope())
            {
                return _publication?.Texture ?? 0;
            }
        }
    }

    public int GpuWidth
    {
        get
        {
            using (_gpu.EnterScope())
            {
                return _publication?.Width ?? 0;
            }
        }
    }

    public int GpuHeight
    {
        get
        {
            using (_gpu.EnterScope())
            {
                return _publication?.Height ?? 0;
            }
        }
    }

    public long GpuTextureEpoch => Interlocked.Read(ref _resourceEpoch);

    /// <summary>
    /// Publishes only a verified complete DXGI-shared surface.
    /// The provider retains a native reference and never receives the temporary private mapping.
    /// </summary>
    internal void PublishGpuFrame(NativeModel3DFrameLease frame, long timestampNs)
    {
        ArgumentNullException.ThrowIfNull(frame);
        // The new read reference is owned locally until it is stored below; the finally block
        // disposes it if publishing fails.
        var read = frame.AcquireRead();
        NativeModel3DFrameLease.TextureRead? previous = null;
        try
        {
            // Checked casts reject a native version or epoch above long.MaxValue before any state
            // changes.
            var version = checked((long)read.Version);
            _ = checked((long)read.Epoch);
            using (_gpu.EnterScope())
            {
                ObjectDisposedException.ThrowIf(_disposed != 0, this);
                // Only the thread that holds an open GPU read can get here while the token is set,
                // so this blocks a publish nested in that read.
                if (_activeGpuToken != 0)
                {
                    throw new InvalidOperationException(
                        "Cannot publish during this thread's GPU read.");
                }
                if (!_route.IsSameDeviceGpuFrameEligible)
                {
                    throw new InvalidOperationException(
                        "Native Model3D GPU route is not active on the compositor device.");
                }
                // Versions must increase strictly: after version 5, publishing 5 again throws and
                // 6 is accepted.
                if (version <= _nativeVersion)
                {
                    throw new InvalidOperationException(
                        "Native Model3D frame version must increase.");
                }
                // A new native epoch means a different underlying texture, so the resource epoch
                // is bumped.
                if (_nativeEpoch != read.Epoch)
                {
                    Interlocked.Exchange(ref _resourceEpoch, checked(_resourceEpoch + 1));
                }
                _nativeEpoch = read.Epoch;
                _nativeVersion = version;
                previous = _publication;
                _publication = read;
                // Clearing the local reference hands ownership to _publication, so the finally
                // block releases only the replaced publication.
                read = null;
                _gpuPublicationVersion = Interlocked.Increment(ref _version);
                Interlocked.Exchange(ref _timestamp, timestampNs);
            }
        }
        finally
        {
            // The replaced reference is disposed outside the lock, so the native release does not
            // run while GPU readers are blocked.
            read?.Dispose();
            previous?.Dispose();
        }
    }

    public void SetCaptureRoute(CaptureRouteSnapshot route)
    {
        NativeModel3DFrameLease.TextureRead? released = null;
        using (_gpu.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            if (_activeGpuToken != 0)
            {
                throw new InvalidOperationException("Cannot change the route during this thread's GPU read.");
            }
            if (route.Backend != CaptureRouteBackend.NativeModel3D)
            {
                throw new ArgumentException("Native Model3D requires its own typed backend.", nameof(route));
            }
            // Routes with a transition count that is not higher than the current one are stale or
            // repeated and are ignored.
            if (route.TransitionCount <= _route.TransitionCount)
            {
                return;
            }
            _route = route;
            Interlocked.Increment(ref _version);
            var gpuEligible = route.IsSameDeviceGpuFrameEligible;
            if (!gpuEligible)
            {
                // Publish the authority before retiring storage; lock-free selectors may acquire immediately.
                Volatile.Write(ref _gpuEligible, 0);
            }
            // A route change invalidates every CPU frame, because TryAcquireFrame requires the
            // route epoch captured at CPU publish time.
            Interlocked.Increment(ref _routeEpoch);
            Volatile.Write(ref _gpuEligible, gpuEligible ? 1 : 0);

            if (!gpuEligible)
            {
                // An ineligible route retires the published texture and bumps the resource epoch;
                // the reference is released after the lock is left.
                released = _publication;
                _publication = null;
                if (released is not null)
                {
                    Interlocked.Exchange(ref _resourceEpoch, checked(_resourceEpoch + 1));
                }
            }
        }

        released?.Dispose();
    }

    public bool TryAcquireGpuFrame(out BgraGpuFrameReadLease lease)
    {
        // The lock is entered by hand because on success it stays held until ReleaseGpuFrameRead.
        _gpu.Enter();
        if (_disposed != 0
            || _publication is not { } publication
            || _activeGpuToken != 0
            || !_route.IsSameDeviceGpuFrameEligible)
        {
            _gpu.Exit();
            lease = default;
            return false;
        }

        try
        {
            // Each read gets a fresh non-zero token, so a late or repeated release of an older
            // lease cannot end the current read.
            var token = checked(++_gpuToken);
            lease = BgraGpuFrameReadLease.Create(
                new BgraGpuFrameRead(
                    publication.Texture,
                    publication.Width,
                    publication.Height,
                    _resourceEpoch,
                    _gpuPublicationVersion,
                    _route),
                this,
                token);
            _activeGpuToken = token;
            return true;
        }
        catch
        {
            _gpu.Exit();
            throw;
        }
    }

    public void ReleaseGpuFrameRead(long leaseToken)
    {
        // Releases from the wrong thread, with a zero token or with a mismatched token are
        // ignored, so the lock is exited once per successful acquire.
        if (!_gpu.IsHeldByCurrentThread
            || leaseToken == 0
            || leaseToken != _activeGpuToken)
        {
            return;
        }

        _activeGpuToken = 0;
        _gpu.Exit();
    }

    public IDisposable AcquireCpuReadbackLease()
    {
        // Disposal is checked again after acquiring, because Dispose can run between the two
        // checks; the new lease is then returned and the call throws.
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        var lease = _demand.Acquire();
        if (Volatile.Read(ref _disposed) != 0)
        {
            lease.Dispose();
            throw new ObjectDisposedException(nameof(NativeModel3DFrameProvider));
        }
        return lease;
    }

    internal unsafe bool PublishCpuFrame(
        ReadOnlySpan<byte> pixels,
        int width,
        int height,
        int stride,
        bool sourceIsRgba,
        long version,
        long timestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(version);
        // Size checks use checked arithmetic, so an overflowing width times height throws instead
        // of wrapping.
        var rowBytes = checked(width * 4);
        var length = checked(rowBytes * height);
        if (length > MaximumCpuFrameBytes)
        {
            throw new ArgumentOutOfRangeException(nameof(width), "Native Model3D CPU frame exceeds its bounded budget.");
        }
        // The source needs a full stride for every row except the last, which needs only its pixel
        // bytes.
        if (stride < rowBytes || pixels.Length < checked((height - 1) * stride + rowBytes))
        {
            throw new ArgumentException("Native Model3D readback does not contain every pixel row.", nameof(pixels));
        }

        using var scope = _cpu.EnterScope();
        var demandEpoch = Interlocked.Read(ref _demandEpoch);
        var routeEpoch = Interlocked.Read(ref _routeEpoch);
        // Rejected when readback is no longer wanted, when a CPU read is open on this thread, or
        // when the version is not newer under the same epochs; after an epoch change, any version
        // is accepted.
        if (Volatile.Read(ref _disposed) != 0
            || Volatile.Read(ref _gpuEligible) == 0
            || _demand.ActiveLeaseCount == 0
            || _activeCpuRead.IsValid
            || (demandEpoch == _cpuDemandEpoch
                && routeEpoch == _cpuRouteEpoch
                && version <= _cpuVersion))
        {
            return false;
        }

        // The buffer only grows; allocating it pinned keeps the address taken below valid after
        // the fixed block ends.
        if (_pixels is null || _pixels.Length < length)
        {
            _pixels = GC.AllocateArray<byte>(length, pinned: true);
        }
        // Repacks the rows into the buffer at rowBytes stride, swapping channels when the source
        // is RGBA.
        BrowserBgraFramePacker.CopyToBgra(
            pixels, width, height, stride, sourceIsRgba, _pixels);
        fixed (byte* source = _pixels)
        {
            // The frame data points into the pinned buffer with a packed stride, marked as
            // premultiplied sRGB BGRA8.
            _cpuFrame = new FrameData(
                (nint)source,
                width,
                height,
                rowBytes,
                FrameFormat.Bgra8888,
                timestampNs,
                VideoSurfaceDescriptor.SdrBgra8SrgbFullPremultiplied,
                default);
        }
        _cpuVersion = version;
        _cpuDemandEpoch = demandEpoch;
        _cpuRouteEpoch = routeEpoch;
        _cpuPublicationVersion = Interlocked.Increment(ref _version);
        return true;
    }

    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        // Entered by hand: on success the CPU lock stays held until ReleaseFrame, so the pixel
        // buffer cannot be rewritten during the read.
        _cpu.Enter();
        // A frame is offered only if it was produced under the current demand and route epochs and
        // no read is already open.
        if (Volatile.Read(ref _disposed) != 0
            || Volatile.Read(ref _gpuEligible) == 0
            || _demand.ActiveLeaseCount == 0
            || _cpuDemandEpoch != Interlocked.Read(ref _demandEpoch)
            || _cpuRouteEpoch != Interlocked.Read(ref _routeEpoch)
            || _cpuFrame.DataPointer == 0
            || _activeCpuRead.IsValid)
        {
            _cpu.Exit();
            lease = default;
            return false;
        }

        try
        {
            var token = checked(++_cpuToken);
            // Identity combines the per-read token, this provider's generation and the publication
            // version, so ReleaseFrame matches only this lease.
            var identity = new FrameLeaseIdentity(
                token,
                _generation,
                0,
                _cpuPublicationVersion);
            lease = FrameReadLease.CreateOwned(_cpuFrame, _cpuPublicationVersion, this, identity);
            _activeCpuRead = identity;
            return true;
        }
        catch
        {
            _cpu.Exit();
            throw;
        }
    }

    public void ReleaseFrame(in FrameLeaseIdentity identity)
    {
        // As with GPU reads, a foreign, invalid or stale identity is ignored, so the lock is
        // exited exactly once.
        if (!_cpu.IsHeldByCurrentThread
            || !identity.IsValid
            || identity != _activeCpuRead)
        {
            return;
        }
        _activeCpuRead = default;
        // Hardware rendered under this read. Destroy its payload in the same envelope/device generation.
        if (_cpuFrame.DataPointer == 0
            || Volatile.Read(ref _disposed) != 0
            || _demand.ActiveLeaseCount == 0
            || _cpuDemandEpoch != Interlocked.Read(ref _demandEpoch)
            || _cpuRouteEpoch != Interlocked.Read(ref _routeEpoch))
        {
            _cpuFrame = default;
            _pixels = null;
        }
        _cpu.Exit();
    }

    private void ActivateCpu()
    {
        Interlocked.Increment(ref _demandEpoch);
    }

    /// <summary>
    /// Besides invalidating the CPU frame, losing demand bumps the version so consumers notice the
    /// CPU path went away.
    /// </summary>
    private void DeactivateCpu()
    {
        Interlocked.Increment(ref _demandEpoch);
        Interlocked.Increment(ref _version);
    }

    private void ClearCpu()
    {
        // Keeps the pixel buffer when this thread still has an open CPU read, since that lease
        // points into it.
        using (_cpu.EnterScope())
        {
            if (_cpuFrame.DataPointer != 0)
            {
                Interlocked.Increment(ref _version);
            }
            _cpuFrame = default;
            _cpuVersion = 0;
            if (!_activeCpuRead.IsValid)
            {
                _pixels = null;
            }
        }
    }

    public void Dispose()
    {
        NativeModel3DFrameLease.TextureRead? publication;
        // Calling Dispose again returns early; calling it inside this thread's GPU read throws and
        // changes nothing.
        using (var scope = _gpu.EnterScope())
        {
            if (_disposed != 0)
            {
                return;
            }
            if (_activeGpuToken != 0)
            {
                throw new InvalidOperationException(
                    "Cannot dispose during this thread's GPU read.");
            }
            // Disposal and loss of eligibility are published before the publication is detached,
            // so lock-free CPU checks fail from then on.
            Volatile.Write(ref _disposed, 1);
            Volatile.Write(ref _gpuEligible, 0);
            publication = _publication;
            _publication = null;
        }

        // The nested finally blocks run the demand shutdown and the CPU clear even if releasing
        // the publication throws.
        try
        {
            publication?.Dispose();
        }
        finally
        {
            try
            {
                _demand.Dispose();
            }
            finally
            {
                ClearCpu();
            }
        }
    }

    /// <summary>
    /// Explicit interface entry used by frame leases; it forwards to the public ReleaseFrame.
    /// </summary>
    void IFrameLeaseOwner.ReleaseFrame(in FrameLeaseIdentity identity) => ReleaseFrame(in identity);
}

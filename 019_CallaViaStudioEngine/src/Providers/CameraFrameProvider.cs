/*
 * Adapts a camera frame source, fetched through getters that may return a different object on each
 * call, to the engine's frame-provider interfaces. CPU frames go through TryAcquireCore: it enters
 * a read on the source and records it in one of eight slots under _leaseGate. It then returns a
 * FrameReadLease that names this provider as owner, so ReleaseFrame can clear the slot and exit
 * the source read. D3D11 frames skip the slots: their lease exits the read on Dispose, and the
 * source comes from a publication that RebindD3D11Source swaps as one object. Most other members
 * forward to the current source through interface casts, or to the injected getters, with defaults
 * when neither applies.
 */
using System;
using System.Numerics;
using System.Collections.Concurrent;
using System.Text.Json;
using System.Threading;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.Shaders;
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Camera.Backgrounds;

namespace CallaVia.Studio.Engine.Providers;

public sealed class CameraFrameProvider : ILeasedFrameProvider, IFrameSource, IFrameLeaseOwner, IAiMaskSource, IGpuD3D11AiMaskCapabilitySource, ICameraAutoFrameSource,
  IGpuD3D11CameraDenoiseCapabilitySource, IIosurfaceFrameSourceProvider, IDmaBufFrameSourceProvider, ICpuReadbackDemandProvider, IDisposable
{
    /// <summary>
    /// Key and source live in one publication object, so a concurrent rebind yields either the old
    /// pair or the new pair, never a mix.
    /// </summary>
    public string SharedSourceKey => System.Threading.Volatile.Read(ref _d3d11Binding).SharedSourceKey;
    /// <summary>
    /// Caps simultaneous CPU leases; a ninth acquire while eight are held fails at once instead of
    /// waiting.
    /// </summary>
    private const int MaxConcurrentLeases = 8;
    /// <summary>
    /// Covers the race where the source publishes a new frame between reading its version and
    /// entering the read.
    /// </summary>
    private const int LeaseReadAttempts = 3;
    /// <summary>
    /// Shared by all providers, so each instance gets a distinct generation and ReleaseFrame
    /// ignores identities minted by another instance.
    /// </summary>
    private static long s_nextProviderGeneration;
    private static long s_nextFilterActivation;
    private readonly Func<ICameraFrameLeaseSource?> _frameLeaseSourceGetter;
    private readonly Func<long>? _filterConfigurationVersionGetter;
    private readonly Func<long> _stableFrameVersionGetter;
    /// <summary>
    /// Starts at a value unique across providers; ResetFilterReadiness swaps in a fresh one, so a
    /// reader holding the old value sees it differ.
    /// </summary>
    private long _filterActivation = System.Threading.Interlocked.Increment(ref s_nextFilterActivation);
    private readonly Func<GpuFilterParams>? _filterParamsGetter;
    private readonly Func<bool> _isFullRangeGetter;
    private readonly Func<bool> _isBt709Getter;
    private readonly Func<bool>? _isFrameUnavailableGetter;
    private readonly Func<CubeLutData?>? _lutDataGetter;
    private readonly Func<MaskOverlayData?>? _maskDataGetter;
    private readonly ICameraBackgroundSource? _cameraBackgroundSource;
    private readonly Lock _leaseGate = new();
    /// <summary>
    /// A slot whose LeaseToken is 0 is free; tokens come from NextNonZero, so an occupied slot
    /// never looks free.
    /// </summary>
    private readonly CameraLeaseEntry[] _activeLeases = new CameraLeaseEntry[MaxConcurrentLeases];
    private readonly long _providerGeneration = NextNonZero(ref s_nextProviderGeneration);
    private readonly CpuReadbackDemandBinding _cpuDemandBinding = new();
    private long _nextLeaseToken;
    /// <summary>
    /// Replaced whole rather than mutated, so key and source always change together.
    /// </summary>
    private D3D11ProviderBindingPublication _d3d11Binding;

    public long FrameVersion
    {
        get
        {
            // Priority is IOSurface version if positive, else DMA-BUF, else the stable getter;
            // e.g. no IOSurface source (0) and DMA-BUF at 12 gives 12.
            var frameVersion = IosurfaceFrameSource?.IosurfaceFrameVersion ?? 0;
            if (frameVersion <= 0)
                frameVersion = DmaBufFrameSource?.DmaBufFrameVersion ?? 0;
            return frameVersion > 0 ? frameVersion : _stableFrameVersionGetter();
        }
    }

    public long PresentationTimestampNs
    {
        get
        {
            // Same source priority as FrameVersion; a lease is taken only to read the timestamp
            // and is disposed in finally.
            if (IosurfaceFrameSource is { } iosurfaceSource && iosurfaceSource.TryAcquireIosurfaceFrame(out var iosurfaceLease))
            {
                try
                {
                    var iosurfaceFrame = iosurfaceLease.Frame;
                    return iosurfaceFrame.PresentationTimestampNs;
                }
                finally
                {
                    iosurfaceLease.Dispose();
                }
            }
            if (DmaBufFrameSource is { } dmaBufSource && dmaBufSource.TryAcquireDmaBufFrame(out var dmaBufLease))
            {
                try
                {
                    return dmaBufLease.Frame.PresentationTimestampNs;
                }
                finally
                {
                    dmaBufLease.Dispose();
                }
            }
            // The CPU path briefly occupies a slot, and yields 0 when all eight slots are held or
            // no frame is ready.
            if (!TryAcquireFrame(out var lease))
            {
                return 0;
            }
            try
            {
                return lease.Frame.PresentationTimestampNs;
            }
            finally
            {
                lease.Dispose();
            }
        }
    }

    public FrameTimingMode TimingMode => FrameTimingMode.Async;
    public bool IsFrameUnavailable => _isFrameUnavailableGetter?.Invoke() ?? false;

    public bool IsFullRange => _isFullRangeGetter();

    public bool IsBt709 => _isBt709Getter();
    public GpuFilterParams FilterParams => _filterParamsGetter();

    public long FilterConfigurationVersion => _filterConfigurationVersionGetter?.Invoke() ?? 0;

    public long FilterActivation => System.Threading.Volatile.Read(ref _filterActivation);
    /// <summary>
    /// Any filter state keyed to the previous activation value should be treated as stale after
    /// this call.
    /// </summary>
    public void ResetFilterReadiness()
    {
        System.Threading.Volatile.Write(ref _filterActivation, System.Threading.Interlocked.Increment(ref s_nextFilterActivation));
    }
    /// <summary>
    /// Falls back to the full frame when the current source does not offer auto-framing.
    /// </summary>
    public CallaVia.Studio.Camera.Tracking.CameraAutoFrameCrop AutoFrameCrop =>
        (_frameLeaseSourceGetter() as ICameraAutoFrameSource)?.AutoFrameCrop
            ?? CallaVia.Studio.Camera.Tracking.CameraAutoFrameCrop.FullFrame();
    public IGpuD3D11CameraDenoiseProcessor? GpuD3D11CameraDenoiseProcessor =>
        (_frameLeaseSourceGetter() as IGpuD3D11CameraDenoiseCapabilitySource)?.GpuD3D11CameraDenoiseProcessor;
    public CubeLutData? CurrentLutData => _lutDataGetter?.Invoke();
    public MaskOverlayData? CurrentMaskData => _maskDataGetter?.Invoke();
    public bool TryAcquireAiMask(out AiMaskReadLease lease)
    {
        if (_frameLeaseSourceGetter() is IAiMaskSource maskSource)
        {
            return maskSource.TryAcquireAiMask(out lease);
        }
        lease = default;
        return false;
    }
    public bool TryGetCameraBackground(out CameraBackgroundSnapshot? snapshot)
    {
        if (_cameraBackgroundSource is not null)
        {
            return _cameraBackgroundSource.TryGetCameraBackground(out snapshot);
        }
        snapshot = null;
        return false;
    }
    public IGpuD3D11AiMaskProcessor? GpuD3D11AiMaskProcessor =>
        (_frameLeaseSourceGetter() as IGpuD3D11AiMaskCapabilitySource)?.GpuD3D11AiMaskProcessor;
    public CallaVia.Studio.Camera.Abstractions.CameraGpuPathTelemetry? GpuPathTelemetry =>
        ((ICameraPathTelemetrySource?)System.Threading.Volatile.Read(ref _d3d11Binding).Source)?.GpuTelemetry;

    public CameraFrameProvider(
        string sharedSourceKey,
        Func<ICameraFrameLeaseSource?> frameLeaseSourceGetter,
        Func<long> stableFrameVersionGetter,
        Func<GpuFilterParams>? filterParamsGetter,
        Func<bool> isFullRangeGetter,
        Func<bool> isBt709Getter,
        Func<CubeLutData?>? lutDataGetter = null,
        Func<MaskOverlayData?>? maskDataGetter = null,
        ICameraD3D11FrameLeaseSource? d3d11FrameSource = null,
        ICameraBackgroundSource? cameraBackgroundSource = null,
        Func<long>? filterConfigurationVersionGetter = null,
        Func<bool>? isFrameUnavailableGetter = null)
    {
        // Only sharedSourceKey and frameLeaseSourceGetter are checked for null; the other getters
        // are stored as given.
        ArgumentNullException.ThrowIfNull(sharedSourceKey);
        _filterConfigurationVersionGetter = filterConfigurationVersionGetter;
        _isFrameUnavailableGetter = isFrameUnavailableGetter;
        _d3d11Binding = new D3D11ProviderBindingPublication(sharedSourceKey, d3d11FrameSource);
        _frameLeaseSourceGetter = frameLeaseSourceGetter
            ?? throw new ArgumentNullException(nameof(frameLeaseSourceGetter));
        _stableFrameVersionGetter = stableFrameVersionGetter;
        _filterParamsGetter = filterParamsGetter;
        _isFullRangeGetter = isFullRangeGetter;
        _isBt709Getter = isBt709Getter;
        _lutDataGetter = lutDataGetter;
        _maskDataGetter = maskDataGetter;
        _cameraBackgroundSource = cameraBackgroundSource;
    }

    /// <summary>
    /// Bumps the filter activation before publishing the new key and source, so state built for the
    /// old source is marked stale.
    /// </summary>
    public void RebindD3D11Source(string sharedSourceKey, ICameraD3D11FrameLeaseSource? source)
    {
        ArgumentNullException.ThrowIfNull(sharedSourceKey);
        ResetFilterReadiness();
        System.Threading.Volatile.Write(ref _d3d11Binding, new D3D11ProviderBindingPublication(sharedSourceKey, source));
    }

    /// <summary>
    /// No slot is used here; the returned lease owns the source read and exits it itself on
    /// Dispose.
    /// </summary>
    public bool TryAcquireD3D11Frame(
        scoped in CameraD3D11DeviceBinding consumerBinding,
        out CameraD3D11FrameReadLease lease)
    {
        lease = default;
        for (var attempt = 0; attempt < LeaseReadAttempts; attempt++)
        {
            // Re-read on every attempt so key and source come from the same publication.
            var publication = System.Threading.Volatile.Read(ref _d3d11Binding);
            var source = publication.Source;
            var version = source?.D3D11FrameVersion ?? 0;
            if (source is null)
            {
                return false;
            }
            // A version of 0 or less means nothing is published yet; after three such attempts the
            // method returns false.
            if (version <= 0)
            {
                continue;
            }
            if (source.TryEnterD3D11FrameRead(version, in consumerBinding, out var access))
            {
                // The access is accepted only for the version read just before; any other version
                // means a newer frame replaced it.
                if (access.IsValid && access.FrameVersion == version)
                {
                    lease = new CameraD3D11FrameReadLease(
                        access,
                        publication.SharedSourceKey,
                        (access.Owner as ICameraPathTelemetrySource)?.GpuTelemetry);
                    return true;
                }
                // An entered but unusable read is handed back before deciding, so the read is not
                // left open.
                var invalidIdentity = access.Identity;
                if (access.Owner is not null && invalidIdentity.IsValid)
                {
                    access.Owner.ExitD3D11FrameRead(in invalidIdentity);
                }

                // An invalid access ends the attempt; a valid but outdated one loops to retry with
                // the newer version.
                if (!access.IsValid)
                {
                    return false;
                }
            }
        }

        return false;
    }

    /// <summary>
    /// Enters a read of the shared source's current frame and admits it into one of the lease
    /// slots; ReleaseFrame ends the source read when the lease is disposed. A frame replaced
    /// between the version read and the entry is retried, up to LeaseReadAttempts times.
    /// </summary>
    private bool TryAcquireCore(
        out FrameReadLease lease,
        out bool isFullRange,
        out bool isBt709,
        out VideoRotation rotation,
        out CallaVia.Studio.Camera.Abstractions.CameraFrameTiming timing,
        out CallaVia.Studio.Camera.Abstractions.CameraGpuPathTelemetry? telemetry)
    {
        // Defaults come first so every false return leaves the outputs at neutral values.
        lease = default;
        isFullRange = false;
        isBt709 = false;
        rotation = VideoRotation.Rotate0;
        timing = default;
        telemetry = null;
        for (var attempt = 0; attempt < LeaseReadAttempts; attempt++)
        {
            var source = _frameLeaseSourceGetter();
            if (source is null) return false;
            var version = source.FrameVersion;
            if (version <= 0) continue;
            if (!source.TryEnterFrameRead(version, out var access)) continue;
            // Rejects an invalid access, a newer frame, or a pixel format with no CPU mapping;
            // only a valid access with a changed version is retried.
            if (!access.IsValid || access.FrameVersion != version ||
                !CpuFrameFormat.TryOf(access.SurfaceDescriptor.PixelFormat, out var format))
            {
                var enteredIdentity = access.Identity;
                if (access.Owner is not null && enteredIdentity.IsValid) access.Owner.ExitFrameRead(in enteredIdentity);
                if (access.IsValid && access.FrameVersion != version) continue;
                return false;
            }
            int slot;
            long token = 0;
            // Finding and claiming the slot in one locked step keeps two threads from taking the
            // same free slot.
            using (_leaseGate.EnterScope())
            {
                slot = FindFreeAdmissionUnderLock();
                if (slot >= 0)
                {
                    token = NextNonZero(ref _nextLeaseToken);
                    _activeLeases[slot] = new CameraLeaseEntry(token, version, access.Owner, access.Identity);
                }
            }
            if (slot < 0)
            {
                // Every slot is taken, so the read is handed back at once.
                var refusedIdentity = access.Identity;
                access.Owner.ExitFrameRead(in refusedIdentity);
                return false;
            }
            var frame = new FrameData(access.Data, access.Width, access.Height, access.Stride, format,
                access.PresentationTimestampNs, access.SurfaceDescriptor);
            // The identity carries token, provider generation, slot and version, and ReleaseFrame
            // checks each one before freeing anything.
            lease = FrameReadLease.CreateOwned(frame, version, this,
                new FrameLeaseIdentity(token, _providerGeneration, slot, version));
            isFullRange = access.IsFullRange;
            isBt709 = access.IsBt709;
            rotation = access.Rotation;
            timing = access.Timing;
            telemetry = (access.Owner as ICameraPathTelemetrySource)?.GpuTelemetry;
            return true;
        }
        return false;
    }

    public bool TryAcquireFrame(out FrameReadLease lease)
    {
        return TryAcquireCore(out lease, out _, out _, out _, out _, out _);
    }

    public bool TryAcquireCameraFrame(out CameraFrameReadLease lease)
    {
        if (!TryAcquireCore(
            out var frameLease,
            out var isFullRange,
            out var isBt709,
            out var rotation,
            out var timing,
            out var telemetry))
        {
            lease = default;
            return false;
        }
        lease = new CameraFrameReadLease(frameLease, isFullRange, isBt709, rotation, timing, telemetry);
        return true;
    }

    /// <summary>
    /// A stale or repeated release is a no-op. E.g. token 5 in slot 2 is released and the slot
    /// becomes token 0, so a second release with token 5 no longer matches. The source read is
    /// exited after leaving the lock, so the owner's call never runs while _leaseGate is held.
    /// </summary>
    public void ReleaseFrame(in FrameLeaseIdentity identity)
    {
        ICameraFrameLeaseOwner? owner = null;
        CameraFrameLeaseIdentity innerIdentity = default;

        using (_leaseGate.EnterScope())
        {
            // Identities from another provider instance or with an out-of-range slot are ignored.
            if (identity.OwnerGeneration != _providerGeneration
                || identity.ResourceSlot < 0
                || identity.ResourceSlot >= _activeLeases.Length)
            {
                return;
            }
            ref var entry = ref _activeLeases[identity.ResourceSlot];
            if (entry.LeaseToken != identity.LeaseToken
                || entry.ResourceGeneration != identity.ResourceGeneration)
            {
                return;
            }
            owner = entry.Owner;
            innerIdentity = entry.Identity;
            // Resetting to default sets the token to 0, which frees the slot for
            // FindFreeAdmissionUnderLock.
            entry = default;
        }

        owner?.ExitFrameRead(in innerIdentity);
    }

    /// <summary>
    /// Linear scan that returns the lowest free index, or -1 when all slots are held; callers must
    /// hold _leaseGate.
    /// </summary>
    private int FindFreeAdmissionUnderLock()
    {
        for (var index = 0; index < _activeLeases.Length; index++)
        {
            if (_activeLeases[index].LeaseToken == 0)
            {
                return index;
            }
        }
        return -1;
    }

    /// <summary>
    /// Skips 0 when the counter wraps past -1, so results may be negative but are never the value
    /// that marks a free slot.
    /// </summary>
    private static long NextNonZero(ref long value)
    {
        var next = System.Threading.Interlocked.Increment(ref value);
        if (next == 0)
        {
            next = System.Threading.Interlocked.Increment(ref value);
        }
        return next;
    }

    internal ICameraFrameLeaseSource? SharedFrameSourceIdentity => _frameLeaseSourceGetter();
    public IIosurfaceFrameSource? IosurfaceFrameSource =>
        (_frameLeaseSourceGetter() as IIosurfaceFrameSourceProvider)?.IosurfaceFrameSource;

    public int ActiveCpuReadbackLeaseCount => _cpuDemandBinding.ActiveCpuReadbackLeaseCount;

    public IDmaBufFrameSource? DmaBufFrameSource =>
        (_frameLeaseSourceGetter() as IDmaBufFrameSourceProvider)?.DmaBufFrameSource;

    /// <summary>
    /// CPU readback demand is delegated entirely to the binding; Dispose releases only that
    /// binding, not outstanding frame leases.
    /// </summary>
    public IDisposable AcquireCpuReadbackLease() => _cpuDemandBinding.AcquireCpuReadbackLease();

    public void BindCpuReadbackSource(ICpuReadbackDemandProvider? source) => _cpuDemandBinding.Bind(source);

    public void Dispose() => _cpuDemandBinding.Dispose();
    void IFrameLeaseOwner.ReleaseFrame(in CallaVia.Studio.Engine.SceneGraph.FrameLeaseIdentity identity) => ReleaseFrame(in identity);

    private sealed record D3D11ProviderBindingPublication(
        string SharedSourceKey,
        ICameraD3D11FrameLeaseSource? Source);

    private readonly record struct CameraLeaseEntry(
        long LeaseToken,
        long ResourceGeneration,
        ICameraFrameLeaseOwner Owner,
        CameraFrameLeaseIdentity Identity);
}

/// <summary>
/// Wraps a slot-backed FrameReadLease together with colour range, matrix, rotation, timing and
/// telemetry captured at acquire time; Dispose forwards to the inner lease so the slot is freed
/// through the provider.
/// </summary>
public ref struct CameraFrameReadLease
{
    /// <summary>
    /// Not readonly, because Dispose is called on the stored lease itself.
    /// </summary>
    private FrameReadLease _frameLease;

    internal CameraFrameReadLease(
        FrameReadLease frameLease,
        bool isFullRange,
        bool isBt709,
        VideoRotation rotation,
        CallaVia.Studio.Camera.Abstractions.CameraFrameTiming timing = default,
        CallaVia.Studio.Camera.Abstractions.CameraGpuPathTelemetry? telemetry = null)
    {
        _frameLease = frameLease;
        IsFullRange = isFullRange;
        IsBt709 = isBt709;
        Rotation = rotation;
        Timing = timing;
        Telemetry = telemetry;
    }

    public FrameData Frame => _frameLease.Frame;
    public long FrameVersion => _frameLease.FrameVersion;
    internal FrameLeaseIdentity TraceIdentity => _frameLease.Identity;
    public bool IsFullRange { get; }
    public bool IsBt709 { get; }
    public VideoRotation Rotation { get; }
    public CallaVia.Studio.Camera.Abstractions.CameraFrameTiming Timing { get; }
    public CallaVia.Studio.Camera.Abstractions.CameraGpuPathTelemetry? Telemetry { get; }

    public void Dispose() => _frameLease.Dispose();
}

/// <summary>
/// Holds the source access directly. Dispose clears _access before exiting the read, so a second
/// Dispose on the same variable sees a null owner and does nothing.
/// </summary>
public ref struct CameraD3D11FrameReadLease
{
    private CameraD3D11FrameReadAccess _access;
    private readonly string? _sharedSourceKey;

    internal CameraD3D11FrameReadLease(
        CameraD3D11FrameReadAccess access,
        string? sharedSourceKey,
        CallaVia.Studio.Camera.Abstractions.CameraGpuPathTelemetry? telemetry = null)
    {
        _access = access;
        _sharedSourceKey = sharedSourceKey;
        Telemetry = telemetry;
    }

    public CameraD3D11FrameReadAccess Frame => _access;
    public CallaVia.Studio.Camera.Abstractions.CameraGpuPathTelemetry? Telemetry { get; }
    /// <summary>
    /// Empty when the lease was built without a key.
    /// </summary>
    public string SharedSourceKey => _sharedSourceKey ?? string.Empty;

    public void Dispose()
    {
        var identity = _access.Identity;
        var owner = _access.Owner;
        _access = default;
        if (owner is not null && identity.IsValid)
        {
            owner.ExitD3D11FrameRead(in identity);
        }
    }
}

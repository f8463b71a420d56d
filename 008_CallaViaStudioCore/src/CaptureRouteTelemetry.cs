/*
 * Keeps one source's latest capture-route snapshot behind a lock and lets listeners learn of route
 * changes, using the backend, status, transfer, device and fallback enums as its vocabulary.
 * Publish turns the stored snapshot back into an observation and compares it with the incoming
 * one. If they match, nothing changes; otherwise it stores a new snapshot whose transition count
 * is one higher, then raises Changed after the lock is released. Readers take the same lock for
 * each read, and the interface event and snapshot method forward to Changed and Current.
 */
namespace CallaVia.Studio.Core;

public enum CaptureDeviceRelationship
{
    Unknown,
    SameDevice,
    SameAdapterDifferentDevice,
    SeparateDeviceCpuBoundary,
    ConsumerDeviceUnavailable,
    NotApplicable,
    ExactDevice,
    SharedNotVerified,
    SharedAdapterSeparateDevice,
    CefIsolated,
    CrossAdapter,
    Remote,
    Incompatible,
    NotPublished,
    /// <summary>
    /// None shares Unknown's stored value 0, so the two names compare equal and a default value
    /// reads as either.
    /// </summary>
    None = Unknown,
}

public enum CaptureFallbackReason
{
    None,
    SharedGpuDeviceUnavailable,
    WgcUnavailable,
    WgcConstructionFailed,
    DeviceInitializationFailed,
    AcceleratedPaintUnavailable,
    AcceleratedPaintCallbackFailed,
    BrowserInitializationFailed,
    AdapterMismatch,
    CapturePermissionDenied,
    CaptureCancelled,
    CaptureUnavailable,
    NativeCaptureFailed,
    CaptureFailed,
    CaptureFailure,
    Cancelled,
    PermissionDenied,
    Unavailable,
    DeviceCreationFailed,
    DeviceRemoved,
    EngineUnavailable,
    InitializationFailed,
    OsUnsupported,
    RendererProcessDied,
    SharedDeviceUnavailable,
    SharedTextureUnavailable,
    StartFailed,
    TransferFailed,
    WgcCreationFailed,
}

/// <summary>
/// Every source of a capture-route snapshot reports through this safe,
/// bounded vocabulary. It never exposes project, source, native, user,
/// path, credential, camera, frame, or catalog data.
/// </summary>
public enum CaptureRouteBackend
{
    Unknown,
    WindowsGraphicsCapture,
    DxgiDesktopDuplication,
    BitBlt,
    CefAcceleratedPaint,
    CefOnPaint,
    LinuxX11,
    LinuxPipeWire,
    MacScreenCaptureKit,
    /// <summary>
    /// Native macOS AVFoundation camera preview.
    /// </summary>
    MacAvFoundation,
    /// <summary>
    /// Native 3D model route.
    /// </summary>
    NativeModel3D,
    AcceleratedTexture,
    SharedMemoryCpu,
    ChromiumFallback,
    DesktopDuplication,
    CpuBitBlt,
    /// <summary>
    /// None shares Unknown's value 0, so a default backend equals both names.
    /// </summary>
    None = Unknown,
}

public enum CaptureRouteStatus
{
    Unknown,
    Selected,
    Active,
    Failed,
    Waiting,
    Starting,
    Evaluating,
    Verified,
    Fallback,
    AcceleratedCpuVisibleCopy,
}

public enum CaptureTransferKind
{
    Unknown,
    GpuToGpuFullFrame,
    GpuToCpuFullFrame,
    CpuToCpuFullFrame,
    RetainedNativeSurface,
    GpuShared,
    Bgra8Texture,
    CpuCopy,
    CpuMapped,
    CpuReadback,
    CpuVisible,
    CrossAdapterCopy,
    BrowserCpu,
    WicOrSharedMemorySoftwareBitmap,
    /// <summary>
    /// None is an alias of Unknown, value 0, like the other enums here.
    /// </summary>
    None = Unknown,
}

public enum GpuDeviceChangeReason
{
    Initialization,
    DeviceLost,
    Recovery,
    Shutdown,
    InitialPublication,
    HandleRestored,
    InitialTeardown,
    RecoveryFrozen,
}

public interface ICaptureRouteTelemetrySource
{
    event Action<CaptureRouteSnapshot>? CaptureRouteChanged;

    CaptureRouteSnapshot GetCaptureRouteSnapshot();
}

/// <summary>
/// Holds a source's current capture route. Publish ignores an observation equal to the current one;
/// otherwise it advances the transition count and raises Changed outside the lock.
/// </summary>
public sealed class CaptureRouteTelemetry : ICaptureRouteTelemetrySource
{
    private readonly Lock _sync = new();
    private CaptureRouteSnapshot _current;
    /// <summary>
    /// Without this flag, a first observation that matches the initial snapshot's fields would
    /// count as a repeat and never be published.
    /// </summary>
    private bool _published;

    public event Action<CaptureRouteSnapshot>? Changed;

    /// <summary>
    /// Both event names add to and remove from one invocation list, so a handler attached through
    /// the interface also hears Changed.
    /// </summary>
    event Action<CaptureRouteSnapshot>? ICaptureRouteTelemetrySource.CaptureRouteChanged
    {
        add => Changed += value;
        remove => Changed -= value;
    }

    public CaptureRouteSnapshot Current
    {
        // Lock.EnterScope returns a scope whose disposal at the end of the using releases the
        // lock, so the snapshot is read whole.
        get { using (_sync.EnterScope()) return _current; }
    }

    /// <summary>
    /// Each of these properties reads Current separately, so two of them read in turn may come from
    /// different snapshots; read Current once for a consistent view.
    /// </summary>
    public CaptureRouteBackend CurrentBackend => Current.Backend;
    public CaptureRouteStatus CurrentStatus => Current.Status;
    public CaptureFallbackReason CurrentFallbackReason => Current.FallbackReason;

    public CaptureRouteSnapshot GetSnapshot() => Current;

    CaptureRouteSnapshot ICaptureRouteTelemetrySource.GetCaptureRouteSnapshot() => Current;

    public bool Publish(CaptureRouteObservation observation)
    {
        CaptureRouteSnapshot snapshot;
        using (_sync.EnterScope())
        {
            // The comparison goes through ToObservation, so TransitionCount is left out and only
            // route content decides whether this is a repeat.
            if (_published && ToObservation(_current) == observation)
                return false;
            // The count is built from the stored snapshot inside the lock, so concurrent
            // publishers each get a distinct, increasing TransitionCount.
            snapshot = new CaptureRouteSnapshot(
                observation.Backend, observation.Status, observation.Transfer,
                observation.DeviceRelationship, observation.FallbackReason,
                observation.AdapterIdentity, observation.Detail, _current.TransitionCount + 1);
            _current = snapshot;
            _published = true;
        }

        // The event fires after the lock is released, so two concurrent publishes may reach
        // handlers in either order; TransitionCount shows which snapshot is newer.
        Changed?.Invoke(snapshot);
        return true;
    }

    private static CaptureRouteObservation ToObservation(CaptureRouteSnapshot snapshot) =>
        new(snapshot.Backend, snapshot.Status, snapshot.Transfer, snapshot.DeviceRelationship,
            snapshot.FallbackReason, snapshot.AdapterIdentity, snapshot.Detail);
}

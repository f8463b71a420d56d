namespace CallaVia.Studio.Core;

public enum CaptureDeviceRelationship
{
    Unknown,
    SameDevice,
    SameAdapterDifferentDevice,
    /// <summary>
    /// The producer and consumer devices differ, so frames cross a CPU boundary.
    /// </summary>
    SeparateDeviceCpuBoundary,
    ConsumerDeviceUnavailable,
    NotApplicable,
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
}

public enum CaptureRouteStatus
{
    Unknown,
    Selected,
    Active,
    Failed,
}

public enum CaptureTransferKind
{
    Unknown,
    GpuToGpuFullFrame,
    GpuToCpuFullFrame,
    CpuToCpuFullFrame,
    /// <summary>
    /// The route keeps the native surface instead of copying a full frame.
    /// </summary>
    RetainedNativeSurface,
}

public enum GpuDeviceChangeReason
{
    Initialization,
    DeviceLost,
    Recovery,
    Shutdown,
}

public interface ICaptureRouteTelemetrySource
{
    /// <summary>
    /// Raised with the new snapshot; GetCaptureRouteSnapshot returns the current one for pull
    /// callers.
    /// </summary>
    event Action<CaptureRouteSnapshot>? CaptureRouteChanged;

    CaptureRouteSnapshot GetCaptureRouteSnapshot();
}

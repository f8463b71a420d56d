using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Services.CameraSources;

/// <summary>
/// One opened camera device shared by every element, preview and calibration that shows it.
/// Device work runs on the device's own worker; consumers hold references and activity leases.
/// </summary>
internal sealed partial class SharedCameraSource
{
    private readonly object _gate = new();
    private readonly Action<Action> _enqueue;
    private readonly CameraEffectsRuntimeService _effects;
    private readonly CameraCaptureStatusHub? _captureStatus;
    private int _referenceCount;
    private readonly int[] _activityCounts = new int[3];

    internal SharedCameraSource(string deviceId, string friendlyName, CameraEffectsRuntimeService effects,
        Action<Action> enqueue, CameraCaptureStatusHub? captureStatus)
    {
        DeviceId = deviceId ?? throw new ArgumentNullException(nameof(deviceId));
        FriendlyName = friendlyName ?? deviceId;
        _effects = effects;
        _enqueue = enqueue ?? throw new ArgumentNullException(nameof(enqueue));
        _captureStatus = captureStatus;
    }

    public string DeviceId { get; }
    public string FriendlyName { get; }
    internal CameraOpenCatalog OpenCatalog { get; init; } = CameraOpenCatalog.Platform;
}

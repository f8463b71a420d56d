/*
 * Gives camera-opening code one object for listing devices, testing whether a device is exclusive
 * and creating native capture sources. Each public method forwards its arguments to a delegate
 * fixed at construction.
 */
using System.Collections.Generic;
using CallaVia.Studio.Camera;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Camera.FFmpeg;

namespace CallaVia.Studio.Services.CameraSources;

internal sealed class CameraOpenCatalog
{
    /// <summary>
    /// Default instance bound to the FFmpeg device list and the registry's exclusivity and
    /// source-creation functions; the lambdas defer work, so each Devices() call enumerates devices
    /// afresh.
    /// </summary>
    public static CameraOpenCatalog Platform { get; } = new(
        () => FFmpegCameraManager.GetCameraDevices(),
        CameraSourceRegistry.IsExclusiveDevice,
        (device, format, preferred, excluded) => CameraSourceRegistry.CreateSources(device, format, preferred, excluded));

    /// <summary>
    /// Delegates are stored without null checks, so a null one fails only when its forwarding
    /// method is called.
    /// </summary>
    public CameraOpenCatalog(
        System.Func<IReadOnlyList<Device>> devices,
        System.Func<Device, bool> isExclusive,
        System.Func<Device, Format, CameraCaptureBackend, IReadOnlyCollection<CameraCaptureBackend>, IEnumerable<INativeCameraSource>> createSources)
    {
        _devices = devices;
        _isExclusive = isExclusive;
        _createSources = createSources;
    }

    System.Func<IReadOnlyList<Device>> _devices;
    System.Func<Device, bool> _isExclusive;
    System.Func<Device, Format, CameraCaptureBackend, IReadOnlyCollection<CameraCaptureBackend>, IEnumerable<INativeCameraSource>> _createSources;

    public IReadOnlyList<Device> Devices()
    {
        return _devices();
    }

    public bool IsExclusive(Device device)
    {
        return _isExclusive(device);
    }

    public IEnumerable<INativeCameraSource> CreateSources(Device device, Format format, CameraCaptureBackend preferred, IReadOnlyCollection<CameraCaptureBackend> excluded)
    {
        return _createSources(device, format, preferred, excluded);
    }
}

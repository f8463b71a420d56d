/*
 * Setup-side enums for virtual camera quality, content source, device issues and kernel module
 * state, plus a service that inspects the whole setup or one device path asynchronously with
 * cancellation.
 */
namespace CallaVia.Studio.Engine.VirtualCamera;

public enum VirtualCameraQuality
{
    Low,
    Medium,
    High,
    Ultra
}

/// <summary>
/// Default aliases Mirror and Region aliases Crop.
/// </summary>
public enum VCamContentSource
{
    Mirror,
    Crop,
    Default = Mirror,
    Region = Crop
}

public enum VirtualCameraDeviceIssue
{
    None,
    InvalidPath,
    Missing,
    PermissionDenied,
    NotLoopback,
    Busy,
    UnsupportedDriver,
    Unknown
}

public enum VirtualCameraModuleState
{
    Unknown,
    NotInstalled,
    InstalledNotLoaded,
    Loaded,
    UnsupportedVersion,
    KernelMismatch
}

public interface IVirtualCameraSetupService
{
    Task<VirtualCameraSetupReport> InspectAsync(CancellationToken cancellationToken);
    Task<VirtualCameraDeviceOption> InspectDeviceAsync(string devicePath, CancellationToken cancellationToken);
}

namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
///     One present virtual-camera device node with its card name, any issue found with it and a detail message.
/// </summary>
public sealed record VirtualCameraDeviceOption(string DevicePath, string CardName, VirtualCameraDeviceIssue Issue, string Detail)
{
    /// <summary>
    /// Example: card "Cam" at "/dev/video4" shows as "Cam (/dev/video4)"; an empty card name shows
    /// the path alone.
    /// </summary>
    public string DisplayName => string.IsNullOrEmpty(CardName) ? DevicePath : CardName + " (" + DevicePath + ")";
}

/// <summary>
///     Complete, read-only report of the virtual-camera prerequisite state: the running kernel, the module's state
///     (see <see cref="VirtualCameraModuleState" />), the loaded and installed module version strings, the module file,
///     the kernel the module was built against, and every virtual-camera node (see <see cref="VirtualCameraDeviceOption" />).
/// </summary>
public sealed record VirtualCameraSetupReport(
    string KernelRelease,
    VirtualCameraModuleState ModuleState,
    string LoadedVersion,
    string InstalledVersion,
    string ModuleFile,
    string BuiltForKernel,
    IReadOnlyList<VirtualCameraDeviceOption> Devices,
    string Detail);

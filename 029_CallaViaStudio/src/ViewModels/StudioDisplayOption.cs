/*
 * Immutable records describe a display option, a touch-calibration launch request with its grid
 * size and optional background camera, and a selectable calibration camera.
 */
using CallaVia.Studio.Camera;
using CallaVia.Studio.Services;

namespace CallaVia.Studio.ViewModels;
public sealed record StudioDisplayOption(string Id, string DisplayName, int Width, int Height, bool IsPrimary);
public sealed record TouchCalibrationLaunchRequest(
    CallaVia.Studio.Camera.Monitor TargetMonitor, int Columns, int Rows, string? BackgroundCameraDeviceId);
public sealed record CalibrationCameraOption(
    string DeviceId, string DisplayName, bool IsAvailable = true);

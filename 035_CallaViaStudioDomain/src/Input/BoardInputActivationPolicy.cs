/*
 * Board input is active only with a valid calibration transform, an available scene canvas, an
 * assigned board device and a calibration surface.
 */
namespace CallaVia.Studio.Domain.Input;

public static class BoardInputActivationPolicy
{
    /// <summary>
    /// The calibration must also record the assigned device, compared ignoring case, so "Pen-1"
    /// matches "pen-1".
    /// </summary>
    public static bool IsActive(
        string? assignedBoardInputDeviceId,
        CalibrationData? calibration,
        bool isCalibrationTransformValid,
        bool isSceneCanvasAvailable) =>
        // An unknown scene canvas must never authorize board input.
        isCalibrationTransformValid
        && isSceneCanvasAvailable
        && !string.IsNullOrWhiteSpace(assignedBoardInputDeviceId)
        && calibration?.Surface != null
        && string.Equals(calibration.BoardInputDeviceId, assignedBoardInputDeviceId, StringComparison.OrdinalIgnoreCase);
}

namespace CallaVia.Studio.Services;

/// <summary>
/// Outcome of a calibration reset: whether the stored profile was removed (the reset runs only
/// after that), how the device reset ended, and a failure reason to show when it was not removed.
/// </summary>
public sealed record CalibrationResetResult(
    bool ProfileCleared,
    CalibrationSystemResetStatus SystemResetStatus,
    string? FailureReason = null);

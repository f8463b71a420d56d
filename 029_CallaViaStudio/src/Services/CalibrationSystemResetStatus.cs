/*
 * Result of a calibration system reset; NotRequested is the zero default.
 */
namespace CallaVia.Studio.Services;

public enum CalibrationSystemResetStatus
{
    NotRequested,
    Succeeded,
    Failed,
    TimedOut,
    Cancelled,
    TerminationUncertain,
    NotApplicable
}

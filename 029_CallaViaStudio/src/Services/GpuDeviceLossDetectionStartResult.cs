/*
 * Outcomes of starting GPU device loss detection; Started is the zero value.
 */
namespace CallaVia.Studio.Services;

enum GpuDeviceLossDetectionStartResult
{
    Started,
    AlreadyStarted,
    GpuUnavailable,
    NativeEventUnsupported,
    Failed,
    RegistrationFailed,
    Starting
}

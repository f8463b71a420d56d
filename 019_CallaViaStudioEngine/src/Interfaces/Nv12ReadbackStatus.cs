/*
 * Outcome of an NV12 readback attempt. Names after NotInitialized are aliases sharing earlier
 * values, so Success, Complete and Ready compare equal and cannot be told apart.
 */
namespace CallaVia.Studio.Engine.Interfaces;

public enum Nv12ReadbackStatus
{
    NotReady,
    Ready,
    DeviceUnavailable,
    MapFailed,
    Recovered,
    Missed,
    Cold,
    SubmissionInterrupted,
    NotInitialized,
    Pending = NotReady,
    Success = Ready,
    Complete = Ready,
    DeviceLost = DeviceUnavailable,
    Lost = DeviceUnavailable,
    Failed = MapFailed,
    Invalid = MapFailed,
    FaultedFrame = MapFailed
}

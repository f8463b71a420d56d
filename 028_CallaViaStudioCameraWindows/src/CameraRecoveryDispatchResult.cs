/*
 * Four dispatch outcomes numbered zero to three, with Accepted as zero.
 */
namespace CallaVia.Studio.Camera.Windows;

internal enum CameraRecoveryDispatchResult
{
    Accepted = 0,
    AlreadyPending = 1,
    DispatcherUnavailable = 2,
    Rejected = 3,
}

/*
 * Steps of closing a projection, declared from Requested to Closed, then Truncated.
 */
namespace CallaVia.Studio.Controls;

enum ProjectionClosePhase
{
    Requested,
    Closing,
    ClosingReturned,
    NativeReleaseRequested,
    Closed,
    Truncated
}

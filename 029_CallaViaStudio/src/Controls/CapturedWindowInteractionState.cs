/*
 * Interaction states of a captured window; None is the zero, default value.
 */
namespace CallaVia.Studio.Controls;

enum CapturedWindowInteractionState
{
    None,
    ActiveMouseFallback,
    Unavailable,
    TargetLost,
    BlockedByUipi,
    ReleaseFailed
}

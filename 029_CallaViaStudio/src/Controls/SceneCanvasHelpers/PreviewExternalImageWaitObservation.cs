/*
 * What one check of an external image wait found, measured against its deadline and generation.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum PreviewExternalImageWaitObservation
{
    PendingWithinBudget,
    DeadlineExceeded,
    DeadlineStillActive,
    Completed,
    CompletedAfterDeadline,
    AlreadyCompleted,
    StaleGeneration
}

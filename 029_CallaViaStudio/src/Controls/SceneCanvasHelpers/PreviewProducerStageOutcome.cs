/*
 * Outcome of a preview producer stage: success, wait timeout or failure.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum PreviewProducerStageOutcome
{
    Succeeded,
    WaitTimeout,
    Failed
}

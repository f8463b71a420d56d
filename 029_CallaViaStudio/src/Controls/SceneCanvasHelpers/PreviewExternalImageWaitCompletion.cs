/*
 * How the wait for an external preview image ended, with Pending before it ends.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum PreviewExternalImageWaitCompletion
{
    Pending,
    Succeeded,
    Faulted,
    Canceled
}

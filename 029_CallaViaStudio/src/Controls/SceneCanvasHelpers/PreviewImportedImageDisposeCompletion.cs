/*
 * How disposing an imported preview image ended: succeeded, faulted or canceled.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum PreviewImportedImageDisposeCompletion
{
    Succeeded,
    Faulted,
    Canceled
}

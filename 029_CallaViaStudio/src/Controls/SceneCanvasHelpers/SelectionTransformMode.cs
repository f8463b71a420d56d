/*
 * Selection transform modes: Pending, the zero default, then Scale and Rotate.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum SelectionTransformMode
{
    Pending,
    Scale,
    Rotate
}

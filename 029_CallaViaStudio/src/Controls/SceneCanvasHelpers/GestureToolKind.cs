/*
 * Sorts tools for gesture handling into selection, interact or other.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum GestureToolKind
{
    Other,
    Selection,
    Interact
}

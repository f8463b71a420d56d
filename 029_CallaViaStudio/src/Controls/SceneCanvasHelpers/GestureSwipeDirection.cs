/*
 * Horizontal swipe directions, with None as the zero default.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum GestureSwipeDirection
{
    None,
    Left,
    Right
}

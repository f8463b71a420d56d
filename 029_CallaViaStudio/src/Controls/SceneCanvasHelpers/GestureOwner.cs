/*
 * Which handler owns a gesture; None is the zero default.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum GestureOwner
{
    None,
    SelectionPinch,
    InteractivePinch,
    SwipeTracking,
    Consume
}

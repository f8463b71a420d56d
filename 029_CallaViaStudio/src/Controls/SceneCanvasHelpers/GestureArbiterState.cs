/*
 * States of the gesture arbiter; Idle is the zero default.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum GestureArbiterState
{
    Idle,
    Tracking,
    Draining,
    Completed,
    Cancelled
}

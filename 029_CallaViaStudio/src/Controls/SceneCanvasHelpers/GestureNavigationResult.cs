/*
 * Result of gesture navigation: none, previous slide or next slide.
 */
namespace CallaVia.Studio.Controls.SceneCanvasHelpers;

enum GestureNavigationResult
{
    None,
    PreviousSlide,
    NextSlide
}

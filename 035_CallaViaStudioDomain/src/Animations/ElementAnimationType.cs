/*
 * Numbers the animations a slide element can play.
 */
namespace CallaVia.Studio.Domain.Animations;

public enum ElementAnimationType
{
    None = 0,
    FadeIn = 1,
    SlideFromBottom = 2,
    SlideFromLeft = 3,
    SlideFromRight = 4,
    ScaleIn = 5,
    /// <summary>
    /// The aliases share their targets' values, so they compare equal.
    /// </summary>
    Scale = ScaleIn,
    SlideInFromBottom = SlideFromBottom,
    SlideInFromLeft = SlideFromLeft,
}

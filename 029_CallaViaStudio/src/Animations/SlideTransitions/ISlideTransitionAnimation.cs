using System.Threading.Tasks;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Animations.SlideTransitions;

/// <summary>
/// Interface for slide transition animations between presentation slides.
/// </summary>
public interface ISlideTransitionAnimation
{
    /// <summary>
    /// Executes the transition animation.
    /// </summary>
    /// <param name="context">The transition context containing old and new visuals.</param>
    /// <param name="direction">Navigation direction (Next, Previous, First, Last).</param>
    /// <param name="duration">Animation duration in milliseconds.</param>
    Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration = 300);
}

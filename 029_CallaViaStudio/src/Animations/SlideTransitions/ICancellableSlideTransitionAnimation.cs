using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Animations.SlideTransitions;

/// <summary>
/// Extends <see cref="ISlideTransitionAnimation"/> with support for cancellation.
/// </summary>
public interface ICancellableSlideTransitionAnimation : ISlideTransitionAnimation
{
    /// <summary>
    /// Executes the transition with explicit cancellation support.
    /// </summary>
    /// <param name="context">Old/new visuals, dimensions, and parent window.</param>
    /// <param name="direction">Navigation direction (Next, Previous, First, Last).</param>
    /// <param name="duration">Animation duration in milliseconds.</param>
    /// <param name="cancellationToken">
    /// Token that aborts the transition mid-flight.
    /// </param>
    Task ExecuteAsync(
        SlideTransitionContext context,
        NavigationDirection direction,
        int duration,
        CancellationToken cancellationToken);
}

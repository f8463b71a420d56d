/*
 * Defines an asynchronous animation that runs against any slide element.
 */
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Interfaces;

namespace CallaVia.Studio.Domain.Animations;

public interface IElementAnimation
{
    /// <summary>
    /// The token lets callers stop a running animation.
    /// </summary>
    Task ExecuteAsync(ISlideElement element, int duration = 300, CancellationToken cancellationToken = default);
}

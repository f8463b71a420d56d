/*
 * Shows a ControlElement or StrokeElement immediately at full opacity. It ignores duration and
 * cancellation and returns an already completed task.
 */
using System.Threading;
using System.Threading.Tasks;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;

namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// 无动画 - 直接显示元素
/// </summary>
public class NoAnimation : IElementAnimation
{
    public Task ExecuteAsync(ISlideElement element, int duration = 0, CancellationToken cancellationToken = default)
    {
        if (element is ControlElement controlElement)
        {
            controlElement.Opacity = 1;
            controlElement.IsVisible = true;
        }
        else if (element is StrokeElement strokeElement)
        {
            strokeElement.Opacity = 1;
            strokeElement.IsVisible = true;
        }
        
        // No awaiting is involved, so callers resume synchronously.
        return Task.CompletedTask;
    }
}

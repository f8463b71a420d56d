/*
 * Slides a ControlElement up from below its parent Canvas to its current Canvas.Top, keeping
 * Canvas.Left fixed. It eases with a cubic ease-out driven by a DispatcherTimer. A StrokeElement
 * is not moved: it is shown if it has a geometry path, followed by a short pause. Cancellation
 * snaps the element to its target and surfaces as a cancelled task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;

namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// 从底部滑入动画
/// </summary>
public class SlideFromBottomAnimation : IElementAnimation
{
    /// <summary>
    /// Other element types complete immediately without changes.
    /// </summary>
    public async Task ExecuteAsync(ISlideElement element, int duration = 300, CancellationToken cancellationToken = default)
    {
        if (element is ControlElement controlElement)
        {
            await AnimateControlElement(controlElement, duration, cancellationToken);
        }
        else if (element is StrokeElement strokeElement)
        {
            await AnimateStrokeElement(strokeElement, duration, cancellationToken);
        }
    }

    private async Task AnimateControlElement(ControlElement element, int duration, CancellationToken cancellationToken)
    {
        // 获取决定后的最终X位置（由SlideAnimationController预先设置）
        var finalX = Canvas.GetLeft(element);
        // The target position is read before anything is moved. The element's current Top is where
        // the slide ends.
        var finalY = Canvas.GetTop(element);

        // 计算容器高度并设置起始位置（在可视区域下方）
        var parentCanvas = element.Parent as Canvas;
        // Uses the parent Canvas Height, or 720 when the parent is not a Canvas.
        var containerHeight = parentCanvas?.Height ?? 720;

        // 设置起始位置（Y在下方，X保持最终位置）
        Canvas.SetLeft(element, finalX);
        // Starts 50 units below the container's bottom edge. With a height of 720, the slide
        // begins at Top 770.
        Canvas.SetTop(element, containerHeight + 50); // 保持目标X，从下方滑入

        // 使元素可见
        element.IsVisible = true;

        // 执行滑动动画到最终位置
        await AnimateTopPosition(element, containerHeight + 50, finalY, duration, cancellationToken);
    }

    /// <summary>
    /// The element's position is not changed here. Visibility depends on GetGeometryPath returning
    /// a non-null path.
    /// </summary>
    private async Task AnimateStrokeElement(StrokeElement element, int duration, CancellationToken cancellationToken)
    {
        // 计算容器高度并设置起始位置（在可视区域下方）
        var parentCanvas = element.Parent as Canvas;
        var containerHeight = parentCanvas?.Height ?? 720;

        // 设置起始位置
        var path = element.GetGeometryPath();
        if (path != null)
        {
            element.Opacity = 1;
            element.IsVisible = true;
        }

        // Throws TaskCanceledException if the token is cancelled, which propagates to the caller.
        await Task.Delay(50, cancellationToken);
    }

    private Task AnimateTopPosition(Control element, double from, double to, int duration, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource<bool>();
        // Unlike the fade and scale animations, the floor here is 1 frame. 300 ms gives 18 frames
        // and an interval of Max(1, 300/18) = 16 ms. 0 ms gives 1 frame at 1 ms.
        var frames = Math.Max(1, duration / 16); // ~60fps
        var frameInterval = Math.Max(1, duration / frames);
        var frame = 0;

        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(frameInterval)
        };

        timer.Tick += (s, e) =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                timer.Stop();
                Canvas.SetTop(element, to);
                // There is no token registration, so cancellation is seen only at the next tick.
                // The element is snapped to the target and awaiting callers get
                // TaskCanceledException.
                tcs.TrySetCanceled(cancellationToken);
                return;
            }

            frame++;
            // Clamped to 1 so the eased value stays within the from-to range.
            var progress = Math.Min((double)frame / frames, 1.0);
            
            // 使用easeOutCubic缓动函数
            var easedProgress = EaseOutCubic(progress);
            
            // 计算当前位置
            var currentY = from + (to - from) * easedProgress;
            
            // 设置位置
            Canvas.SetTop(element, currentY);

            if (frame >= frames)
            {
                timer.Stop();
                Canvas.SetTop(element, to);
                tcs.TrySetResult(true);
            }
        };

        timer.Start();
        return tcs.Task;
    }

    /// <summary>
    /// EaseOutCubic缓动函数
    /// </summary>
    private static double EaseOutCubic(double t)
    {
        // Cubic ease-out. Halfway through, t = 0.5 gives 0.875, so sliding from 770 to 100 places
        // Top at 770 − 670 × 0.875 = 183.75.
        return 1 - Math.Pow(1 - t, 3);
    }
}

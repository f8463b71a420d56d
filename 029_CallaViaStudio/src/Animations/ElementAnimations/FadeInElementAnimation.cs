/*
 * Fades a single slide element from transparent to opaque. It drives frame steps from a
 * DispatcherTimer and completes a TaskCompletionSource on the last frame or on cancellation. Only
 * ControlElement and StrokeElement are animated. Any other element type returns at once with its
 * state untouched. On cancellation the element is always left fully opaque, never half-faded.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;

namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// 淡入动画（单个元素）
/// </summary>
public class FadeInElementAnimation : IElementAnimation
{
    /// <summary>
    /// Returns a completed task without side effects when the element is neither a ControlElement
    /// nor a StrokeElement.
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
        // 设置初始状态（完全透明）
        element.Opacity = 0;
        // Visibility is switched on only after opacity is zero. This keeps a previously hidden
        // element from flashing at full opacity before the first tick.
        element.IsVisible = true;
        
        // 执行动画
        await AnimateOpacity(element, 0, 1, duration, cancellationToken);
    }
    
    private async Task AnimateStrokeElement(StrokeElement element, int duration, CancellationToken cancellationToken)
    {
        // 对于自由绘制元素，设置为完全透明
        element.Opacity = 0;
        element.IsVisible = true;
        
        // 执行动画
        await AnimateOpacity(element, 0, 1, duration, cancellationToken);
    }
    
    private async Task AnimateOpacity(Avalonia.Visual element, double fromOpacity, double toOpacity, int duration, CancellationToken cancellationToken)
    {
        // Every exit path (last frame, cancel callback, cancel seen in a tick) completes this
        // source, and the awaiting caller resumes from it.
        var tcs = new TaskCompletionSource();
        // Integer arithmetic with a floor of 30 frames. For 300 ms, 300/16 = 18 is raised to 30
        // frames, giving a 300/30 = 10 ms interval. For 1000 ms it is 62 frames at 16 ms.
        // Durations below 30 ms give a 0 ms interval.
        var frames = Math.Max(30, duration / 16); // 大约60fps
        var frameInterval = duration / frames;
        var frame = 0;
        
        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(frameInterval)
        };
        
        // 注册取消时停止
        if (cancellationToken.IsCancellationRequested)
        {
            // If cancellation was already requested, the timer is never started and the final
            // opacity is applied directly.
            element.Opacity = toOpacity;
            return;
        }
        
        // The registration is disposed when the method returns, so the callback cannot touch the
        // element after the animation has finished. TrySetResult tolerates the tick having already
        // completed the task.
        using var registration = cancellationToken.Register(() =>
        {
            try { timer.Stop(); } catch { }
            element.Opacity = toOpacity;
            tcs.TrySetResult();
        });
        
        timer.Tick += (s, e) =>
        {
            // Re-checks the token on the timer thread path as well, in case the tick runs before
            // the registered callback.
            if (cancellationToken.IsCancellationRequested)
            {
                try { timer.Stop(); } catch { }
                element.Opacity = toOpacity;
                tcs.TrySetResult();
                return;
            }
            
            frame++;
            // Clamped so that a late extra tick cannot push opacity past the target.
            var progress = Math.Min((double)frame / frames, 1.0);
            
            // 使用easeInOutQuad缓动
            var easedProgress = EaseInOutQuad(progress);
            
            // 计算当前透明度
            var currentOpacity = fromOpacity + (toOpacity - fromOpacity) * easedProgress;
            
            // 应用透明度
            element.Opacity = currentOpacity;
            
            // The exact target is set on the last frame so that rounding in the eased value leaves
            // no residue.
            if (frame >= frames)
            {
                timer.Stop();
                element.Opacity = toOpacity;
                tcs.SetResult();
            }
        };
        
        timer.Start();
        await tcs.Task;
    }
    
    /// <summary>
    /// EaseInOutQuad缓动函数
    /// </summary>
    private static double EaseInOutQuad(double t)
    {
        // Symmetric quadratic ease. t = 0.25 gives 0.125, t = 0.5 gives 0.5, and t = 0.75 gives -1
        // + 2.5 × 0.75 = 0.875.
        return t < 0.5 ? 2 * t * t : -1 + (4 - 2 * t) * t;
    }
}

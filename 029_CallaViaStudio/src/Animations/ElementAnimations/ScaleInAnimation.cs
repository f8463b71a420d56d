/*
 * Grows a ControlElement or StrokeElement from zero scale to full size about its centre, with a
 * slight overshoot. A DispatcherTimer updates a shared ScaleTransform each frame. The local
 * DisposeAnim is the single completion path for the last frame and both cancellation routes. It
 * restores scale 1, removes the transform and completes the awaited task.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;

namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// 缩放显示动画
/// </summary>
public class ScaleInAnimation : IElementAnimation
{
    public async Task ExecuteAsync(ISlideElement element, int duration = 300, CancellationToken cancellationToken = default)
    {
        if (element is ControlElement controlElement)
        {
            await AnimateElement(controlElement, duration, cancellationToken);
        }
        else if (element is StrokeElement strokeElement)
        {
            await AnimateElement(strokeElement, duration, cancellationToken);
        }
    }

    private async Task AnimateElement(Visual element, int duration, CancellationToken cancellationToken)
    {
        // 设置起始状态
        element.Opacity = 1;
        element.IsVisible = true;
        // The origin at the relative centre (0.5, 0.5) makes the element grow outward from its
        // middle, not from its top-left corner.
        element.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        // Starting at scale 0 means the element is invisible in size even though opacity is
        // already 1.
        var scaleTransform = new ScaleTransform(0, 0);
        element.RenderTransform = scaleTransform;

        var tcs = new TaskCompletionSource();
        // Same timing as the fade: 300 ms gives 30 frames at 10 ms each.
        var frames = Math.Max(30, duration / 16);
        var frameInterval = duration / frames;
        var frame = 0;

        var timer = new DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(frameInterval)
        };

        // 取消时直接结束
        if (cancellationToken.IsCancellationRequested)
        {
            // DisposeAnim may be called before its declaration because it is a local function.
            // When the token is already cancelled, the element appears at full size without any
            // frames.
            DisposeAnim();
            return;
        }

        using var registration = cancellationToken.Register(() => DisposeAnim());

        // TrySetResult makes repeated calls harmless, for example a cancel callback arriving after
        // the final frame.
        void DisposeAnim()
        {
            try { timer.Stop(); } catch { }
            // 取消时直接显示最终结果
            scaleTransform.ScaleX = 1;
            scaleTransform.ScaleY = 1;
            // Clearing the transform leaves no ScaleTransform on the element after the animation,
            // including any set by earlier code.
            element.RenderTransform = null;
            tcs.TrySetResult();
        }

        timer.Tick += (s, e) =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                DisposeAnim();
                return;
            }

            frame++;
            var progress = Math.Min((double)frame / frames, 1.0);
            
            // 使用easeOutBack缓动函数
            var scale = EaseOutBack(progress);
            
            // 应用缩放
            scaleTransform.ScaleX = scale;
            scaleTransform.ScaleY = scale;

            if (frame >= frames)
            {
                DisposeAnim();
            }
        };

        timer.Start();
        await tcs.Task;
    }

    /// <summary>
    /// EaseOutBack缓动函数（带回弹效果）
    /// </summary>
    private static double EaseOutBack(double t)
    {
        // EaseOutBack with overshoot constant 1.70158. t = 0 gives 0 and t = 1 gives 1. At t = 0.8
        // it is 1 − 0.0216 + 0.0681 ≈ 1.046, so the element briefly exceeds full size before
        // settling.
        return 1 + 2.70158 * Math.Pow(t - 1, 3) + 1.70158 * Math.Pow(t - 1, 2);
    }
}

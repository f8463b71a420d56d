/*
 * Reveals a slide element by starting it transparent and shifted down, then raising it to its
 * resting place while its opacity rises, driven by a dispatcher timer on an ease-out-back curve.
 * Both element kinds share one frame loop, and a single cleanup routine snaps the final state and
 * completes the returned task whether the run ends normally or is cancelled.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Domain.Animations;
using CallaVia.Studio.Domain.Interfaces;
using CallaVia.Studio.Interfaces;

namespace CallaVia.Studio.Animations.ElementAnimations;

/// <summary>
/// Animation that slides an element in from the bottom with an ease-out-back spring and fades it in.
/// </summary>
public class SlideFromBottomAnimation : IElementAnimation
{
    /// <summary>
    /// Elements that are neither a ControlElement nor a StrokeElement are left unchanged, and the
    /// task completes at once.
    /// </summary>
    public async Task ExecuteAsync(ISlideElement element, int duration = 300, CancellationToken cancellationToken = default)
    {
        // Handle ControlElement
        if (element is ControlElement controlElement)
        {
            await AnimateControlElement(controlElement, duration, cancellationToken);
        }
        // Handle StrokeElement
        else if (element is StrokeElement strokeElement)
        {
            await AnimateStrokeElement(strokeElement, duration, cancellationToken);
        }
    }

    private async Task AnimateControlElement(ControlElement element, int duration, CancellationToken cancellationToken)
    {
        // Initial state: invisible and shifted down
        element.Opacity = 0;
        element.IsVisible = true;
        element.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

        // This 50-pixel offset matches the 50 used in the frame loop, so the first tick continues
        // smoothly from this position.
        var transform = new TranslateTransform(0, 50);
        element.RenderTransform = transform;

        await AnimateTransformAndOpacity(element, transform, duration, cancellationToken);
    }

    private async Task AnimateStrokeElement(StrokeElement element, int duration, CancellationToken cancellationToken)
    {
        // Initial state: invisible and shifted down
        element.Opacity = 0;
        element.IsVisible = true;
        element.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

        var transform = new TranslateTransform(0, 30);
        element.RenderTransform = transform;

        await AnimateTransformAndOpacity(element, transform, duration, cancellationToken);
    }

    private async Task AnimateTransformAndOpacity(Visual element, TranslateTransform transform, int duration, CancellationToken cancellationToken)
    {
        var tcs = new TaskCompletionSource();
        // At least 30 frames are used. For example, 300 ms gives 300/16 = 18 frames, which is
        // raised to 30.
        var frames = Math.Max(30, duration / 16);
        // Integer division gives the timer period. For example, 300/30 = 10 ms, and 960 ms gives
        // 60 frames of 16 ms.
        var frameInterval = duration / frames;
        var frame = 0;

        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(frameInterval) };

        // Cleanup function to ensure final state is applied
        void Cleanup()
        {
            try { timer.Stop(); } catch { }
            transform.Y = 0;
            element.Opacity = 1;
            element.RenderTransform = null; // Clear transform after animation
            // TrySetResult is used because cleanup can run both from the cancellation registration
            // and from a tick, and a second completion must not throw.
            tcs.TrySetResult();
        }

        // Handle cancellation
        if (cancellationToken.IsCancellationRequested)
        {
            Cleanup();
            return;
        }

        // Disposing the registration when the method returns stops a later cancellation from
        // running cleanup again on a finished animation.
        using var reg = cancellationToken.Register(Cleanup);

        timer.Tick += (s, e) =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                Cleanup();
                return;
            }

            frame++;
            var progress = Math.Min((double)frame / frames, 1.0);

            // EaseOutBack for a nice "pop up" feel
            var easedProgress = EaseOutBack(progress);

            // Eased progress goes above 1 near the end, so Y becomes briefly negative and the
            // element pops up before it settles. For example, at t = 0.8 the eased value is about
            // 1.046, which gives Y ≈ -2.3.
            transform.Y = 50 * (1 - easedProgress);
            element.Opacity = easedProgress;

            if (frame >= frames) // Ensure exact termination
            {
                Cleanup();
            }
        };

        timer.Start();
        // The task completes only through Cleanup, either on the last frame or on cancellation.
        await tcs.Task;
    }

    /// <summary>
    /// This curve maps 0 to 0 and 1 to 1. The c1 term causes the overshoot.
    /// </summary>
    private static double EaseOutBack(double t)
    {
        const double c1 = 1.70158;
        const double c3 = c1 + 1;
        return 1 + c3 * Math.Pow(t - 1, 3) + c1 * Math.Pow(t - 1, 2);
    }
}

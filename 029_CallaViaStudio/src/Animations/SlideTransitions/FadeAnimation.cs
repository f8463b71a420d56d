/*
 * Cross-fades two slide views: the outgoing view's opacity falls from 1 to 0 as the current view's
 * rises from 0 to 1, one step per DispatcherTimer tick. The method awaits a TaskCompletionSource
 * that the tick handler completes on the last frame or cancels when the token is set, and Finalize
 * leaves both views at their end state in either case.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Animations.SlideTransitions;

/// <summary>
/// Анимация перехода со слайда на слайд, которая изменяет прозрачность текущего и целевого слайдов.
/// </summary>
public class FadeAnimation : ICancellableSlideTransitionAnimation
{
    /// <summary>
    /// Выполняет анимацию перехода слайда с эффектом затухания/проявления.
    /// </summary>
    /// <param name="direction">Направление для навигации</param>
    /// <param name="duration">Длительность анимации</param>
    public async Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration = 300)
    {
        await ExecuteAsync(context, direction, duration, CancellationToken.None);
    }

    public async Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration,
        CancellationToken cancellationToken)
    {
        // Forward means the context's current slide is already the destination, so the view being
        // left is PreviousSlideView; going back it is NextSlideView.
        var fromView = direction == NavigationDirection.Forward
            ? context?.PreviousSlideView
            : context?.NextSlideView;
        var toView = context?.CurrentSlideView;
        if (fromView == null || toView == null) return;
        fromView.IsVisible = true;
        toView.IsVisible = true;

        Canvas.SetLeft(fromView, 0);
        Canvas.SetLeft(toView, 0);

        fromView.Opacity = 1;
        toView.Opacity = 0;

        // At least 30 frames: 300 ms gives 300/16 = 18, raised to 30, at 10 ms each; duration 0
        // still runs 30 one-millisecond frames.
        int frames = Math.Max(30, duration / 16);
        int frameTime = Math.Max(1, duration / frames);
        int frame = 0;

        TaskCompletionSource<bool> tcs = new TaskCompletionSource<bool>();
        var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(frameTime) };

        timer.Tick += (s, e) =>
        {
            if (cancellationToken.IsCancellationRequested)
            {
                timer.Stop();
                Finalize(fromView, toView);
                tcs.TrySetCanceled(cancellationToken);
                return;
            }

            frame++;
            // t = frame/frames is eased; frame 6 of 30 gives t = 0.2 and progress 0.08, frame 15
            // gives exactly 0.5, and the two opacities always sum to 1.
            double progress = EaseInOutQuad(Math.Min((double)frame / frames, 1));

            fromView.Opacity = 1 - progress;
            toView.Opacity = progress;

            if (frame >= frames)
            {
                timer.Stop();
                Finalize(fromView, toView);
                tcs.TrySetResult(true);
            }
        };

        timer.Start();
        try
        {
            await tcs.Task;
        }
        catch (OperationCanceledException)
        {
            // The tick handler has already stopped the timer and finalized; repeating it sets the
            // same fixed values before rethrowing.
            timer.Stop();
            Finalize(fromView, toView);
            throw;
        }
    }

    private static double EaseInOutQuad(double t)
    {
        return t < 0.5 ? 2 * t * t : -1 + (4 - 2 * t) * t;
    }

    private static void Finalize(UserControl current, UserControl target)
    {
        current.RenderTransform = null;
        target.RenderTransform = null;
        Canvas.SetLeft(current, 0);
        Canvas.SetLeft(target, 0);

        current.Opacity = 0;
        target.Opacity = 1;

        current.IsVisible = false;
        target.IsVisible = true;
    }
}

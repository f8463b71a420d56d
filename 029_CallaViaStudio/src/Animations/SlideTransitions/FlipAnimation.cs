/*
 * Imitates a horizontal flip by squeezing views along X with ScaleTransform: over the first half
 * of the frames the outgoing view narrows to nearly zero width, then it is hidden and the current
 * view widens back toward full size. A DispatcherTimer drives the frames and completes or cancels
 * a TaskCompletionSource that the method awaits, and Finalize clears transforms and shows only the
 * current view.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Animations.SlideTransitions;

/// <summary>
/// Анимация перехода со слайда на слайд, которая переворачивает текущий слайд.
/// </summary>
public class FlipAnimation : ICancellableSlideTransitionAnimation
{
    /// <summary>
    /// Выполняет анимацию перехода слайда с эффектом переворота.
    /// </summary>
    /// <param name="direction">Направление для навигации</param>
    /// <param name="duration">Длительность анимации</param>
    public async Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration = 500)
    {
        await ExecuteAsync(context, direction, duration, CancellationToken.None);
    }

    public async Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration,
        CancellationToken cancellationToken)
    {
        var fromView = direction == NavigationDirection.Forward
            ? context?.PreviousSlideView
            : context?.NextSlideView;
        var toView = context?.CurrentSlideView;
        if (fromView == null || toView == null) return;
        fromView.IsVisible = true;
        // The destination stays hidden until the midpoint; its opacity is forced to 1 because
        // FadeAnimation leaves the slide it fades out at opacity 0.
        toView.IsVisible = false;
        toView.Opacity = 1;

        Canvas.SetLeft(fromView, 0);
        Canvas.SetLeft(toView, 0);

        // A centre origin makes the X scale shrink toward the middle of the view rather than its
        // left edge.
        fromView.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
        toView.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

        int frames = Math.Max(30, duration / 16);
        int frameTime = Math.Max(1, duration / frames);
        // With duration 500, frames = max(30, 31) = 31, frameTime = 16 ms and halfFrames = 15;
        // frames is at least 30, so halfFrames is never zero.
        int halfFrames = frames / 2;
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

            if (frame <= halfFrames)
            {
                // Scale is the cosine of an angle going from 0 to 90 degrees, clamped at 0.01 near
                // the end: frame 5 of 15 gives 30 degrees and a scale of about 0.87.
                double angle = ((double)frame / halfFrames) * 90;
                double scale = Math.Cos(angle * Math.PI / 180);

                fromView.RenderTransform = new ScaleTransform(Math.Max(0.01, scale), 1);

                if (frame == halfFrames)
                {
                    fromView.IsVisible = false;
                    toView.IsVisible = true;
                }
            }
            else
            {
                // The angle now runs back from 90 toward 0, so the current view's scale grows from
                // about 0 toward 1.
                double angle = 90 - ((double)(frame - halfFrames) / halfFrames) * 90;
                double scale = Math.Cos(angle * Math.PI / 180);

                toView.RenderTransform = new ScaleTransform(Math.Max(0.01, scale), 1);
            }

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
            timer.Stop();
            Finalize(fromView, toView);
            throw;
        }
    }

    private static void Finalize(UserControl fromView, UserControl toView)
    {
        fromView.RenderTransform = null;
        toView.RenderTransform = null;

        Canvas.SetLeft(fromView, 0);
        Canvas.SetLeft(toView, 0);

        fromView.IsVisible = false;
        toView.IsVisible = true;
        toView.Opacity = 1;
    }
}

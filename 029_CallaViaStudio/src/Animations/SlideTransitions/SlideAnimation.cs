/*
 * Slides the outgoing and current views horizontally by one container width using
 * TranslateTransform: forward moves both leftward with the current view entering from the right,
 * backward moves them rightward with it entering from the left. Each direction has its own method
 * that resolves the width, places the views, then runs a DispatcherTimer whose ticks update the
 * offsets and complete or cancel the awaited TaskCompletionSource. The finalize helpers reset
 * transforms and Canvas.Left and leave only the current view visible.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Animations.SlideTransitions
{
    /// <summary>
    /// Анимация перехода со слайда на слайд, которая сдвигает слайды в зависимости от направления перехода.
    /// </summary>
    public class SlideAnimation : ICancellableSlideTransitionAnimation
    {
        /// <summary>
        /// Выполняет анимацию перехода между слайдами.
        /// </summary>
        /// <param name="context">Контекст анимации перехода</param>
        /// <param name="direction">Направление для навигации</param>
        /// <param name="duration">Длительность анимации</param>
        public async Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration = 300)
        {
            await ExecuteAsync(context, direction, duration, CancellationToken.None);
        }

        public async Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration,
            CancellationToken cancellationToken)
        {
            // Any direction other than Forward takes the backward path.
            if (direction == NavigationDirection.Forward)
            {
                await AnimateToNext(context, duration, cancellationToken);
            }
            else
            {
                await AnimateToPrevious(context, duration, cancellationToken);
            }
        }

        private async Task AnimateToNext(SlideTransitionContext context, int duration,
            CancellationToken cancellationToken)
        {
            // The context's current slide is already the destination, so the view that leaves on a
            // forward move is PreviousSlideView.
            var oldCurrentView = context?.PreviousSlideView;
            var newCurrentView = context?.CurrentSlideView;
            // Width comes from the container's bounds; when that is zero or negative it falls back
            // to the container's bounds if there is a container, else the incoming view's bounds,
            // else 0.
            double width = context?.ContainerWidth ?? 0;
            if (width <= 0)
            {
                width = context?.Container?.Bounds.Width ??
                        newCurrentView?.Bounds.Width ?? 0;
            }
            if (newCurrentView == null) return;
            newCurrentView.Opacity = 1;
            // Without an outgoing view or a usable width there is nothing to slide, so the views
            // are snapped to their final state and the task completes without a timer.
            if (oldCurrentView == null || width <= 0)
            {
                if (oldCurrentView != null)
                {
                    oldCurrentView.RenderTransform = null;
                    Canvas.SetLeft(oldCurrentView, 0);
                    oldCurrentView.IsVisible = false;
                }

                newCurrentView.IsVisible = true;
                newCurrentView.RenderTransform = null;
                Canvas.SetLeft(newCurrentView, 0);
                return;
            }

            // Canvas.Left is reset to 0 so all movement comes from RenderTransform offsets
            // measured from the same origin.
            Canvas.SetLeft(oldCurrentView, 0);
            Canvas.SetLeft(newCurrentView, 0);

            oldCurrentView.RenderTransform = new TranslateTransform(0, 0);
            // The current view starts one full width to the right of the outgoing view.
            newCurrentView.RenderTransform = new TranslateTransform(width, 0);

            oldCurrentView.IsVisible = true;
            newCurrentView.IsVisible = true;

            // Same frame rule as the other transitions: 300 ms gives 30 frames of 10 ms.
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
                    FinalizeNextTransition(oldCurrentView, newCurrentView, width);
                    tcs.TrySetCanceled(cancellationToken);
                    return;
                }

                frame++;
                // progress is the eased fraction times width; with width 800, frame 15 of 30 gives
                // 400, so the old view is at -400 and the new at 400, and on the last frame they
                // reach -800 and 0.
                double progress = EaseInOutQuad(Math.Min((double)frame / frames, 1)) * width;

                oldCurrentView.RenderTransform =
                    new TranslateTransform(-progress, 0);
                newCurrentView.RenderTransform =
                    new TranslateTransform(width - progress, 0);

                if (frame >= frames)
                {
                    timer.Stop();
                    FinalizeNextTransition(oldCurrentView, newCurrentView, width);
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
                // The tick handler has already finalized on cancellation; this repeats the same
                // fixed reset before rethrowing to the caller.
                timer.Stop();
                FinalizeNextTransition(oldCurrentView, newCurrentView, width);
                throw;
            }
        }


        private async Task AnimateToPrevious(SlideTransitionContext context, int duration, CancellationToken cancellationToken)
        {
            // Going back, the view being left is NextSlideView and the current view enters from
            // the left.
            var oldCurrentView = context?.NextSlideView;
            var newCurrentView = context?.CurrentSlideView;
            double width = context?.ContainerWidth ?? 0;
            if (width <= 0)
            {
                width = context?.Container?.Bounds.Width ??
                        newCurrentView?.Bounds.Width ?? 0;
            }
            if (newCurrentView == null) return;
            newCurrentView.Opacity = 1;
            if (oldCurrentView == null || width <= 0)
            {
                if (oldCurrentView != null)
                {
                    oldCurrentView.RenderTransform = null;
                    Canvas.SetLeft(oldCurrentView, 0);
                    oldCurrentView.IsVisible = false;
                }

                newCurrentView.IsVisible = true;
                newCurrentView.RenderTransform = null;
                Canvas.SetLeft(newCurrentView, 0);
                return;
            }

            Canvas.SetLeft(oldCurrentView, 0);
            Canvas.SetLeft(newCurrentView, 0);

            oldCurrentView.RenderTransform = new TranslateTransform(0, 0);
            // Starts one width to the left, the mirror of the forward case.
            newCurrentView.RenderTransform = new TranslateTransform(-width, 0);

            oldCurrentView.IsVisible = true;
            newCurrentView.IsVisible = true;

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
                    FinalizePreviousTransition(oldCurrentView, newCurrentView, width);
                    tcs.TrySetCanceled(cancellationToken);
                    return;
                }
                frame++;
                double progress = EaseInOutQuad(Math.Min((double)frame / frames, 1)) * width;

                // Offsets mirror the forward case: at width 800 and progress 400 the old view is
                // at +400 and the new at -400, ending at +800 and 0.
                oldCurrentView.RenderTransform = new TranslateTransform(progress, 0);
                newCurrentView.RenderTransform = new TranslateTransform(-width + progress, 0);

                if (frame >= frames)
                {
                    timer.Stop();
                    FinalizePreviousTransition(oldCurrentView, newCurrentView, width);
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
                FinalizePreviousTransition(oldCurrentView, newCurrentView, width);
                throw;
            }
        }


        private static double EaseInOutQuad(double t)
        {
            // Quadratic ease-in-out written in a second form: t = 0.25 gives 0.125, t = 0.75 gives
            // 1 - 0.25/2 = 0.875, and t = 0 and 1 map to 0 and 1.
            return t < 0.5 ? 2 * t * t : 1 - Math.Pow(-2 * t + 2, 2) / 2;
        }
        /// <summary>
        /// Leaves the old view hidden at rest and the new one visible with no transform, whether
        /// the slide finished or was cancelled.
        /// </summary>
        private static void FinalizeNextTransition(UserControl oldView, UserControl newView, double width)
        {
            oldView.RenderTransform = null;
            newView.RenderTransform = null;

            Canvas.SetLeft(oldView, 0);
            Canvas.SetLeft(newView, 0);

            oldView.IsVisible = false;
            newView.IsVisible = true;
        }
        private static void FinalizePreviousTransition(UserControl oldView, UserControl newView, double width)
        {
            oldView.RenderTransform = null;
            newView.RenderTransform = null;

            Canvas.SetLeft(oldView, 0);
            Canvas.SetLeft(newView, 0);

            oldView.IsVisible = false;
            newView.IsVisible = true;
        }
    }
}

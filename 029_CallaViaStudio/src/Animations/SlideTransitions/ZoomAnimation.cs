/*
 * Cross-fades between two slide views with a zoom. The outgoing view grows from 1.0 to 1.2 and
 * fades out, while the incoming view grows from 0.8 to 1.0 and fades in. The views come from a
 * SlideTransitionContext and are chosen by navigation direction. A DispatcherTimer steps an eased
 * progress value, and Finalize applies the end state on completion and on cancellation. The
 * non-cancellable overload forwards with CancellationToken.None.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Threading;
using CallaVia.Studio.Domain.Presentation;

namespace CallaVia.Studio.Animations.SlideTransitions
{
    /// <summary>
    /// 拉进拉出切换效果 - 增强版
    /// </summary>
    public class ZoomAnimation : ICancellableSlideTransitionAnimation
    {
        /// <summary>
        /// Without a token, the animation always runs to its last frame.
        /// </summary>
        public async Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration = 400)
        {
            await ExecuteAsync(context, direction, duration, CancellationToken.None);
        }

        public async Task ExecuteAsync(SlideTransitionContext context, NavigationDirection direction, int duration, CancellationToken cancellationToken)
        {
            // Going forward, the outgoing view is PreviousSlideView; otherwise it is
            // NextSlideView. The incoming view is always CurrentSlideView.
            var fromView = direction == NavigationDirection.Forward ? context?.PreviousSlideView : context?.NextSlideView;
            var toView = context?.CurrentSlideView;

            // A null context or either missing view makes the transition a no-op.
            if (fromView == null || toView == null)
                return;

            fromView.IsVisible = true;
            toView.IsVisible = true;
            Canvas.SetLeft(fromView, 0);
            Canvas.SetLeft(toView, 0);

            var centerX = context.ContainerWidth / 2;
            var centerY = context.ContainerHeight / 2;

            fromView.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);
            toView.RenderTransformOrigin = new RelativePoint(0.5, 0.5, RelativeUnit.Relative);

            fromView.RenderTransform = new ScaleTransform(1.0, 1.0);
            // The incoming view starts at 80% size and fully transparent, so it is not seen before
            // the first tick.
            toView.RenderTransform = new ScaleTransform(0.8, 0.8);
            toView.Opacity = 0;

            // 400 ms gives 400/16 = 25, raised to 30 frames at 400/30 = 13 ms each.
            var frames = Math.Max(30, duration / 16);
            var frameInterval = Math.Max(1, duration / frames);
            var frame = 0;

            var tcs = new TaskCompletionSource<bool>();
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(frameInterval) };

            timer.Tick += (s, e) =>
            {
                if (cancellationToken.IsCancellationRequested)
                {
                    timer.Stop();
                    // The end state is applied before the task is cancelled, so both views are in
                    // their final layout when the exception reaches the caller.
                    Finalize(fromView, toView);
                    tcs.TrySetCanceled(cancellationToken);
                    return;
                }

                frame++;
                var progress = Math.Min((double)frame / frames, 1.0);
                var t = EaseInOutCubic(progress);

                // At t = 0.5 the outgoing view is at scale 1.1 and the incoming at 0.9, both at
                // opacity 0.5.
                var scaleOut = 1.0 + 0.2 * t;
                fromView.RenderTransform = new ScaleTransform(scaleOut, scaleOut);
                fromView.Opacity = 1 - t;

                var scaleIn = 0.8 + 0.2 * t;
                toView.RenderTransform = new ScaleTransform(scaleIn, scaleIn);
                toView.Opacity = t;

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

        private static double EaseInOutCubic(double t)
        {
            // Cubic ease-in-out. t = 0.25 gives 0.0625 and t = 0.75 gives 1 − 0.5³/2 = 0.9375.
            return t < 0.5 ? 4 * t * t * t : 1 - Math.Pow(-2 * t + 2, 3) / 2;
        }

        /// <summary>
        /// Leaves the outgoing view hidden and transparent, and the incoming view visible and
        /// opaque. Both have their transforms removed and Left reset to 0.
        /// </summary>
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
}

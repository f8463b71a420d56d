/*
 * Draws a small loading indicator: a faint full circle with a brighter arc that turns once per
 * second around the control's centre. Each Render draws one frame and asks the top level for
 * another animation frame, which invalidates the visual again, so the control keeps redrawing
 * while it stays effectively visible. A flag keeps at most one frame request pending.
 */
using System;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Immutable;

namespace CallaVia.Studio.Controls.Layout
{
    public sealed class SlideLoadingSpinner : Control
    {
        private static readonly IPen TrackPen = new ImmutablePen(
            new ImmutableSolidColorBrush(Color.FromArgb(64, 255, 255, 255)),
            2.5);

        private static readonly IPen ArcPen = new ImmutablePen(
            new ImmutableSolidColorBrush(Color.FromArgb(208, 255, 255, 255)),
            2.5,
            lineCap: PenLineCap.Round);

        private bool _frameRequested;

        public SlideLoadingSpinner()
        {
            IsHitTestVisible = false;
        }

        protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change)
        {
            base.OnPropertyChanged(change);
            // Restarts the redraw loop on becoming visible, because the loop ends when a frame
            // arrives while the control is hidden.
            if (change.Property == IsVisibleProperty && IsVisible)
                InvalidateVisual();
        }

        public override void Render(DrawingContext context)
        {
            var bounds = Bounds;
            // The radius is 20% of the smaller side, capped at 12; for 40×100 bounds it is 8.
            // Below 4 (smaller side under 20) nothing is drawn and no next frame is requested.
            var size = Math.Min(12d, Math.Min(bounds.Width, bounds.Height) * 0.2);
            if (size < 4)
                return;

            var center = new Point(bounds.Width / 2, bounds.Height / 2);
            // Maps milliseconds within the current second to 0..2π, so 250 ms gives π/2 and the
            // arc completes one turn per second.
            var phase = Environment.TickCount64 % 1_000 / 1_000d * Math.PI * 2;
            context.DrawEllipse(null, TrackPen, center, size, size);

            var geometry = new StreamGeometry();
            using (var geometryContext = geometry.Open())
            {
                geometryContext.BeginFigure(
                    new Point(center.X + size * Math.Cos(phase), center.Y + size * Math.Sin(phase)),
                    false);
                // The arc runs clockwise from the phase angle to 0.6π further on.
                geometryContext.ArcTo(
                    new Point(center.X + size * Math.Cos(phase + Math.PI * 0.6), center.Y + size * Math.Sin(phase + Math.PI * 0.6)),
                    new Size(size, size),
                    0,
                    false,
                    SweepDirection.Clockwise);
                geometryContext.EndFigure(false);
            }

            context.DrawGeometry(null, ArcPen, geometry);
            RequestNextFrame();
        }

        private void RequestNextFrame()
        {
            // Skips the request while one is pending, while hidden, or when the control has no top
            // level.
            if (_frameRequested || !IsEffectivelyVisible ||
                TopLevel.GetTopLevel(this) is not { } topLevel) return;
            _frameRequested = true;
            topLevel.RequestAnimationFrame(_ =>
            {
                _frameRequested = false;
                if (IsEffectivelyVisible) InvalidateVisual();
            });
        }
    }
}

/*
 * Draws a peak-level meter for the audio mixer, reading left and right peak and peak-hold decibel
 * values from whichever channel or mixer view model is the DataContext. One static dispatcher
 * timer is created when the first meter joins the visual tree and stopped when the last one
 * leaves; every 33 ms it invalidates each registered meter so Render runs again. Each Render
 * copies the current levels and the theme palette into a MeterDrawOperation, which draws with
 * SkiaSharp through Avalonia's Skia API lease. Levels map linearly from -60 dB to 0 dB along the
 * bar: dim zone tracks are drawn first, full-color segments up to the peak go over them, and a
 * one-pixel hold line is drawn last.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Layout;
using Avalonia.Media;
using Avalonia.Rendering.SceneGraph;
using Avalonia.Skia;
using Avalonia.VisualTree;
using SkiaSharp;
using System;
using System.Collections.Generic;
using System.Threading;
using CallaVia.Studio.ViewModels.Audio;
using Avalonia.Threading;

namespace CallaVia.Studio.Controls.Audio
{
    public sealed partial class AudioMeterControl : Control
    {
        // ~30 Hz shared dispatcher timer across all live AudioMeterControl instances
        // (one per channel fader in the mixer). Per-instance DispatcherTimers would
        // cost ~30 wakeups/sec each — unnecessary when every instance wants the same frame.
        private static readonly List<WeakReference<AudioMeterControl>> s_instances = new();
        /// <summary>
        /// Null whenever no meter is registered, so the first attach creates the timer and the last
        /// detach tears it down.
        /// </summary>
        private static DispatcherTimer? s_renderTimer;
        /// <summary>
        /// Guards both s_instances and s_renderTimer across attach, detach and tick.
        /// </summary>
        private static readonly Lock s_lock = new();

        /// <summary>
        /// Defaults to Vertical, which selects the narrow, tall branch of MeasureOverride.
        /// </summary>
        public static readonly StyledProperty<Orientation> OrientationProperty =
            AvaloniaProperty.Register<AudioMeterControl, Orientation>(nameof(Orientation), Orientation.Vertical);

        /// <summary>
        /// Defaults to false, which gives the 20 px vertical width instead of 48 px.
        /// </summary>
        public static readonly StyledProperty<bool> ShowScaleProperty =
            AvaloniaProperty.Register<AudioMeterControl, bool>(nameof(ShowScale));

        public Orientation Orientation
        {
            get => GetValue(OrientationProperty);
            set => SetValue(OrientationProperty, value);
        }

        public bool ShowScale
        {
            get => GetValue(ShowScaleProperty);
            set => SetValue(ShowScaleProperty, value);
        }

        /// <summary>
        /// Registering both properties here means any change to them triggers a new measure pass
        /// and a repaint for every instance.
        /// </summary>
        static AudioMeterControl()
        {
            AffectsMeasure<AudioMeterControl>(OrientationProperty);
            AffectsRender<AudioMeterControl>(OrientationProperty);
            AffectsMeasure<AudioMeterControl>(ShowScaleProperty);
            AffectsRender<AudioMeterControl>(ShowScaleProperty);
        }

        public AudioMeterControl()
        {
        }

        protected override void OnAttachedToVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnAttachedToVisualTree(e);
            lock (s_lock)
            {
                // Each attach adds one weak entry, so the static list never keeps a detached meter
                // alive by itself.
                s_instances.Add(new WeakReference<AudioMeterControl>(this));
                if (s_renderTimer == null)
                {
                    // Render priority runs the tick alongside layout and render work; 33 ms gives
                    // about 30 frames a second.
                    s_renderTimer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, OnRenderTick);
                    s_renderTimer.Start();
                }
            }
        }

        protected override void OnDetachedFromVisualTree(VisualTreeAttachmentEventArgs e)
        {
            base.OnDetachedFromVisualTree(e);
            lock (s_lock)
            {
                // Removes this meter together with any entries whose targets have already been
                // collected, so the count check below sees only live meters.
                s_instances.RemoveAll(wr => !wr.TryGetTarget(out var t) || t == this);
                if (s_instances.Count == 0 && s_renderTimer != null)
                {
                    s_renderTimer.Stop();
                    s_renderTimer = null;
                }
            }
        }

        private static void OnRenderTick(object? sender, EventArgs e)
        {
            lock (s_lock)
            {
                // Iterates backwards so that RemoveAt on a dead entry does not shift an entry that
                // has not been visited yet.
                for (var i = s_instances.Count - 1; i >= 0; i--)
                {
                    if (s_instances[i].TryGetTarget(out var instance))
                        instance.InvalidateVisual();
                    else
                        s_instances.RemoveAt(i);
                }
            }
        }

        protected override Size MeasureOverride(Size availableSize)
        {
            // Horizontal meters fill the available width, or take 120 px when it is unbounded, and
            // are at most 14 px tall.
            if (Orientation == Orientation.Horizontal)
            {
                var width = double.IsFinite(availableSize.Width) ? availableSize.Width : 120;
                var height = double.IsFinite(availableSize.Height) ? Math.Min(availableSize.Height, 14) : 14;
                return new Size(width, height);
            }
            else
            {
                // Vertical meters are narrow and fill the height. For example, availableSize
                // (Infinity, 200) with ShowScale gives (48, 200), and without it gives (20, 200).
                var scaleWidth = ShowScale ? 48 : 20;
                var width = double.IsFinite(availableSize.Width) ? Math.Min(availableSize.Width, scaleWidth) : scaleWidth;
                var height = double.IsFinite(availableSize.Height) ? availableSize.Height : 60;
                return new Size(width, height);
            }
        }

        public override void Render(DrawingContext context)
        {
            var bounds = new Rect(Bounds.Size);   // Rendering-space rect: origin (0,0), size = our size.
            // A zero-sized control draws nothing, which also avoids zero or negative rectangles in
            // the Skia code.
            if (bounds.Width <= 0 || bounds.Height <= 0)
            {
                return;
            }

            // -60 dB is the bottom of the scale: with no matching DataContext, the bars are empty
            // and the hold line is suppressed, because -60 is not above -59.5.
            float peakL = -60, peakR = -60, holdL = -60, holdR = -60;

            if (DataContext is AudioChannelViewModel channel)
            {
                peakL = channel.DisplayPeakLDb;
                peakR = channel.DisplayPeakRDb;
                holdL = channel.PeakHoldLDb;
                holdR = channel.PeakHoldRDb;
            }
            else if (DataContext is AudioMixerViewModel mixer)
            {
                peakL = mixer.MasterPeakLDb;
                peakR = mixer.MasterPeakRDb;
                holdL = mixer.MasterPeakHoldLDb;
                holdR = mixer.MasterPeakHoldRDb;
            }

            var palette = ResolvePalette();

            // The values are copied into the operation at this point, so drawing later uses this
            // frame's snapshot and does not read the view model again.
            context.Custom(new MeterDrawOperation(
                bounds, peakL, peakR, holdL, holdR, Orientation == Orientation.Horizontal,
                ShowScale, palette));
        }

        // Themed zones: "low" zone uses SuccessColor, "middle" uses WarningColor, "high"/clip
        // uses DestructiveColor.
        // Theme values are RGB; each zone gets a dim 18% alpha twin for the unlit segments.
        // Hold line is ForegroundLeadColor and scale text is MutedColor.
        private MeterPalette ResolvePalette()
        {
            var low = ResolveThemeColor("SuccessColor", new SKColor(0x34, 0xD3, 0x99));
            var middle = ResolveThemeColor("WarningColor", new SKColor(0xFB, 0xBF, 0x24));
            var high = ResolveThemeColor("DestructiveColor", new SKColor(0xF8, 0x71, 0x71));
            var scale = ResolveThemeColor("MutedColor", new SKColor(0x9A, 0x9A, 0x9A));
            var hold = ResolveThemeColor("ForegroundLeadColor", SKColors.White);
            return new MeterPalette(low, middle, high,
                low.WithAlpha(46), middle.WithAlpha(46), high.WithAlpha(46),
                scale, hold);
        }

        /// <summary>
        /// The resolved Avalonia Color keeps its alpha channel; any resource under the key that is
        /// not a Color also falls back.
        /// </summary>
        private static SKColor ResolveThemeColor(string key, SKColor fallback)
        {
            // Prefer the app-global theme; falls back to a hardcoded SKColor when the
            // resource isn't present (e.g., control instantiated outside a themed host).
            if (Avalonia.Application.Current is { } app &&
                app.TryFindResource(key, out var value) &&
                value is Color color)
            {
                return new SKColor(color.R, color.G, color.B, color.A);
            }
            return fallback;
        }

        private readonly record struct MeterPalette(
            SKColor Low, SKColor Middle, SKColor High,
            SKColor LowDim, SKColor MiddleDim, SKColor HighDim,
            SKColor Scale, SKColor Hold);

        private sealed partial class MeterDrawOperation : ICustomDrawOperation
        {
            /// <summary>
            /// As fractions of the -60..0 dB scale, 0.6667 is about -20 dB (-60 + 60 × 0.6667) and
            /// 0.9 is -6 dB, so these mark where the middle and high zones begin.
            /// </summary>
            private const float YellowStart = 0.6667f;
            private const float RedStart = 0.9f;

            /// <summary>
            /// Immutable per-frame state; a new operation is built for every Render call.
            /// </summary>
            private readonly Rect _bounds;
            private readonly float _peakL, _peakR, _holdL, _holdR;
            private readonly bool _horizontal, _showScale;
            private readonly MeterPalette _palette;

            public MeterDrawOperation(
                Rect bounds, float peakL, float peakR, float holdL, float holdR,
                bool horizontal, bool showScale, MeterPalette palette)
            {
                _bounds = bounds;
                _peakL = peakL; _peakR = peakR;
                _holdL = holdL; _holdR = holdR;
                _horizontal = horizontal;
                _showScale = showScale;
                _palette = palette;
            }

            public Rect Bounds => _bounds;
            /// <summary>
            /// The drawing takes no pointer hits of its own.
            /// </summary>
            public bool HitTest(Point p) => false;
            /// <summary>
            /// Because this never reports equality with another operation, no two frames'
            /// operations are treated as the same drawing.
            /// </summary>
            public bool Equals(ICustomDrawOperation? other) => false;
            /// <summary>
            /// Holds only value fields, so there is nothing to release.
            /// </summary>
            public void Dispose() { }

            public void Render(ImmediateDrawingContext context)
            {
                var lease = context.TryGetFeature<ISkiaSharpApiLeaseFeature>();
                // Without the Skia lease feature, for example on a non-Skia backend, the meter
                // silently draws nothing.
                if (lease == null) return;
                using var apiLease = lease.Lease();
                var canvas = apiLease.SkCanvas;

                using var solidPaint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Fill };
                using var holdPaint = new SKPaint { IsAntialias = false, Style = SKPaintStyle.Stroke, StrokeWidth = 1, Color = _palette.Hold };
                using var textPaint = new SKPaint { IsAntialias = true, Style = SKPaintStyle.Fill, Color = _palette.Scale };
                // An 8-point default typeface at horizontal scale 1 with no skew, used for the
                // scale labels.
                using var font = new SKFont(SKTypeface.Default, 8, 1, 0);

                // Save and Restore wrap the drawing in try/finally so that any transform or clip
                // DrawMeter applies cannot leak into later drawing, even if it throws.
                canvas.Save();
                try
                {
                    DrawMeter(canvas, solidPaint, holdPaint, textPaint, font);
                }
                finally
                {
                    canvas.Restore();
                }
            }

            private void DrawBar(SKCanvas canvas, SKPaint paint, SKPaint holdPaint,
                float x, float y, float w, float h, float peakDb, float holdDb, bool horizontal)
            {
                float peakFrac = LevelToFraction(peakDb);

                // Paint the full bar from three dim zone segments first (so the unlit portion
                // of each zone — the "empty" track — is visible), then redraw the portion up
                // to the current peak using the full-strength zone color.
                DrawZoneSegment(canvas, paint, x, y, w, h, 0f, YellowStart, _palette.LowDim, horizontal);
                // The zones touch end to end: 0 to 0.6667, 0.6667 to 0.9 and 0.9 to 1, so the dim
                // track covers the whole bar with no gaps.
                DrawZoneSegment(canvas, paint, x, y, w, h, YellowStart, RedStart, _palette.MiddleDim, horizontal);
                DrawZoneSegment(canvas, paint, x, y, w, h, RedStart, 1f, _palette.HighDim, horizontal);

                // Example: peakDb -12 gives 0.8, so the low zone is lit across its full length,
                // the middle zone is lit from 0.6667 to 0.8, and the high zone is skipped because
                // its lit end, 0.8, is not past its start, 0.9.
                DrawLitZone(canvas, paint, x, y, w, h, peakFrac, 0f, YellowStart, _palette.Low, horizontal);
                DrawLitZone(canvas, paint, x, y, w, h, peakFrac, YellowStart, RedStart, _palette.Middle, horizontal);
                DrawLitZone(canvas, paint, x, y, w, h, peakFrac, RedStart, 1f, _palette.High, horizontal);

                // The threshold keeps a hold value resting at the floor from drawing a line along
                // the bottom or left edge.
                if (holdDb > -59.5f)
                {
                    var holdFrac = LevelToFraction(holdDb);
                    if (horizontal)
                    {
                        var lineX = x + w * holdFrac;
                        canvas.DrawLine(lineX, y, lineX, y + h, holdPaint);
                    }
                    else
                    {
                        // Vertical bars fill from the bottom, and screen y grows downward, hence 1
                        // - frac. With y 0, h 100 and holdFrac 0.8, the line lands at y 20.
                        var lineY = y + h * (1 - holdFrac);
                        canvas.DrawLine(x, lineY, x + w, lineY, holdPaint);
                    }
                }
            }

            private static float LevelToFraction(float db)
            {
                // Clamps so out-of-range levels never draw past either end of the bar; -12 dB maps
                // to 48 / 60 = 0.8.
                if (db <= -60f) return 0f;
                if (db >= 0f) return 1f;
                return (db - (-60f)) / 60f;
            }

            private static void DrawZoneSegment(SKCanvas canvas, SKPaint paint,
                float x, float y, float w, float h,
                float fromFrac, float toFrac, SKColor color, bool horizontal)
            {
                // The paint is shared with the other zone calls, so each call sets its own color
                // before drawing.
                paint.Color = color;
                if (horizontal)
                {
                    var sx = x + w * fromFrac;
                    var ex = x + w * toFrac;
                    canvas.DrawRect(sx, y, ex - sx, h, paint);
                }
                else
                {
                    // Flips the fractions into top-down screen space: toFrac gives the higher,
                    // smaller-y edge.
                    var sy = y + h * (1 - toFrac);   // top edge of the segment
                    var ey = y + h * (1 - fromFrac); // bottom edge
                    canvas.DrawRect(x, sy, w, ey - sy, paint);
                }
            }

            private static void DrawLitZone(SKCanvas canvas, SKPaint paint,
                float x, float y, float w, float h,
                float peakFraction, float zoneFrom, float zoneTo, SKColor color, bool horizontal)
            {
                // The lit span is the part of this zone below the peak; if the peak has not
                // reached the zone, litEnd is at or below litStart and nothing is drawn.
                var litEnd = MathF.Min(peakFraction, zoneTo);
                var litStart = MathF.Max(0f, zoneFrom);
                if (litEnd <= litStart) return;

                paint.Color = color;
                if (horizontal)
                {
                    var x0 = x + w * litStart;
                    var x1 = x + w * litEnd;
                    canvas.DrawRect(x0, y, x1 - x0, h, paint);
                }
                else
                {
                    // Same flip as DrawZoneSegment: litEnd becomes the top edge and litStart the
                    // bottom edge, so the fill grows upward from the zone's start.
                    var y0 = y + h * (1 - litEnd);
                    var y1 = y + h * (1 - litStart);
                    canvas.DrawRect(x, y0, w, y1 - y0, paint);
                }
            }
        }
    }
}

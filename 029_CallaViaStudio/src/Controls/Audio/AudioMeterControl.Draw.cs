using SkiaSharp;

namespace CallaVia.Studio.Controls.Audio
{
    public sealed partial class AudioMeterControl
    {
        private sealed partial class MeterDrawOperation
        {
            private const float ScaleSpace = 16f;
            private static readonly int[] ScaleMarksDb = [0, -6, -12, -20, -30, -40, -60];

            /// <summary>
            /// Left and right bars share the meter's cross axis with a one-pixel gap; with the scale
            /// shown, its dB labels take a strip along the far edge.
            /// </summary>
            private void DrawMeter(SKCanvas canvas, SKPaint solidPaint, SKPaint holdPaint, SKPaint textPaint, SKFont font)
            {
                float x = (float)_bounds.X, y = (float)_bounds.Y, w = (float)_bounds.Width, h = (float)_bounds.Height;
                if (w <= 0 || h <= 0) return;
                var scale = _showScale ? Math.Min(ScaleSpace, (_horizontal ? h : w) / 2) : 0f;
                if (_horizontal)
                {
                    var barH = Math.Max(0, (h - scale - 1) / 2);
                    DrawBar(canvas, solidPaint, holdPaint, x, y, w, barH, _peakL, _holdL, true);
                    DrawBar(canvas, solidPaint, holdPaint, x, y + barH + 1, w, barH, _peakR, _holdR, true);
                    if (scale > 0)
                        foreach (var db in ScaleMarksDb)
                            canvas.DrawText(db.ToString(), x + w * LevelToFraction(db), y + h - 2, SKTextAlign.Center, font, textPaint);
                }
                else
                {
                    var barW = Math.Max(0, (w - scale - 1) / 2);
                    DrawBar(canvas, solidPaint, holdPaint, x, y, barW, h, _peakL, _holdL, false);
                    DrawBar(canvas, solidPaint, holdPaint, x + barW + 1, y, barW, h, _peakR, _holdR, false);
                    if (scale > 0)
                        foreach (var db in ScaleMarksDb)
                            canvas.DrawText(db.ToString(), x + w - 1, y + h * (1 - LevelToFraction(db)) + 3, SKTextAlign.Right, font, textPaint);
                }
            }
        }
    }
}

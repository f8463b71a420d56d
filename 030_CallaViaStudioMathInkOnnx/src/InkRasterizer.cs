/*
 * Turns a handwritten ink document into the 3×384×384 float input the formula recognizer feeds its
 * encoder. A first pass validates every stroke and eraser contour and finds the bounding box of
 * the stroke points. A second pass draws the strokes in black on white with SkiaSharp, each stroke
 * clipped by its own eraser contours. The bitmap is then copied into a planar R, G, B array scaled
 * to [-1, 1].
 */
using SkiaSharp;
using CallaVia.Studio.Domain.MathInk;

namespace CallaVia.Studio.MathInk.Onnx;

public static class InkRasterizer
{
    /// <summary>
    /// Side length in pixels of both the bitmap and the output tensor; the recognizer also pins the
    /// encoder's height and width dimensions to this value.
    /// </summary>
    public const int ImageSize = 384;
    /// <summary>
    /// One shared budget for the whole document: stroke points and eraser contour points both count
    /// toward it through ValidatePoint.
    /// </summary>
    public const int MaxPoints = 20_000;
    /// <summary>
    /// Limits the eraser contours summed over all strokes, and is also reused below as the upper
    /// bound on the number of strokes.
    /// </summary>
    public const int MaxEraseContours = 256;

    public static unsafe float[] Prepare(MathInkDocument document)
    {
        ArgumentNullException.ThrowIfNull(document);
        ArgumentNullException.ThrowIfNull(document.Strokes);
        // The stroke count must be from 1 to MaxEraseContours, so an empty document is rejected
        // before any drawing happens.
        if (document.Strokes.Count is < 1 or > MaxEraseContours)
            throw new ArgumentException("Нужно от 1 до 256 штрихов.", nameof(document));

        // The box starts inverted so the first point sets all four edges; eraser contour points
        // are validated but never widen it.
        double left = double.PositiveInfinity;
        double top = double.PositiveInfinity;
        double right = double.NegativeInfinity;
        double bottom = double.NegativeInfinity;
        int points = 0;
        int contours = 0;
        double maxWidth = 0;
        foreach (MathInkStroke stroke in document.Strokes)
        {
            // A stroke needs at least one point and a finite width in (0, 100]; a null stroke
            // fails here too.
            if (stroke?.Points is not { Count: > 0 } || !double.IsFinite(stroke.Width)
                || stroke.Width is <= 0 or > 100)
                throw new ArgumentException("Некорректный штрих.", nameof(document));
            maxWidth = Math.Max(maxWidth, stroke.Width);
            foreach (MathInkPoint point in stroke.Points)
            {
                ValidatePoint(point, ref points, nameof(document));
                left = Math.Min(left, point.X);
                right = Math.Max(right, point.X);
                top = Math.Min(top, point.Y);
                bottom = Math.Max(bottom, point.Y);
            }
            foreach (IReadOnlyList<MathInkPoint> contour in stroke.EraseContours)
            {
                // contours counts across all strokes, so the 257th contour in the document fails
                // even when it is spread over many strokes.
                if (++contours > MaxEraseContours || contour.Count < 3)
                    throw new ArgumentException("Некорректный контур ластика или слишком много контуров.", nameof(document));
                MathInkPoint first = contour[0];
                MathInkPoint previous = contour[^1];
                double signedArea = 0;
                foreach (MathInkPoint point in contour)
                {
                    ValidatePoint(point, ref points, nameof(document));
                    // Shoelace sum taken relative to the first vertex, with previous starting at
                    // the last vertex, gives twice the signed area. For (0,0),(1,0),(0,1) only the
                    // last step adds 1·1−0·0 = 1; a collinear contour sums to 0 and is rejected
                    // below.
                    signedArea += (previous.X - first.X) * (point.Y - first.Y)
                        - (point.X - first.X) * (previous.Y - first.Y);
                    previous = point;
                }
                if (!double.IsFinite(signedArea) || signedArea == 0)
                    throw new ArgumentException("Контур ластика должен иметь ненулевую площадь.", nameof(document));
            }
        }

        // The padding keeps round caps at the box edges inside the image. Example: x from 100 to
        // 300, y from 50 to 100, widest stroke 3 → pad 8, source size 216 × 66.
        double pad = Math.Max(8, maxWidth * 2);
        double sourceWidth = Math.Max(1, right - left) + pad * 2;
        double sourceHeight = Math.Max(1, bottom - top) + pad * 2;
        using var surface = new SKBitmap(ImageSize, ImageSize, SKColorType.Bgra8888, SKAlphaType.Opaque);
        using (var canvas = new SKCanvas(surface))
        {
            canvas.Clear(SKColors.White);
            // The two axes are scaled independently, so the aspect ratio is not kept: with 216 ×
            // 66 the factors are about 1.78 and 5.82, and stroke widths stretch the same way.
            // Translate is applied to points before Scale, so x = 100 becomes 8 and then about
            // 14.2 pixels.
            canvas.Scale((float)(ImageSize / sourceWidth), (float)(ImageSize / sourceHeight));
            canvas.Translate((float)(pad - left), (float)(pad - top));
            using var paint = new SKPaint
            {
                Color = SKColors.Black,
                Style = SKPaintStyle.Stroke,
                StrokeCap = SKStrokeCap.Round,
                StrokeJoin = SKStrokeJoin.Round,
                IsAntialias = true
            };
            foreach (MathInkStroke stroke in document.Strokes)
            {
                // The save and restore scope each stroke's eraser clips to that stroke alone; the
                // finally block also runs on the single-point continue.
                int saved = canvas.Save();
                try
                {
                    foreach (IReadOnlyList<MathInkPoint> contour in stroke.EraseContours)
                    {
                        using var clip = new SKPath();
                        clip.MoveTo((float)contour[0].X, (float)contour[0].Y);
                        for (int i = 1; i < contour.Count; i++)
                            clip.LineTo((float)contour[i].X, (float)contour[i].Y);
                        clip.Close();
                        // Difference removes the contour's interior from the drawable area, and
                        // the clips accumulate while the stroke's save is active.
                        canvas.ClipPath(clip, SKClipOperation.Difference, true);
                    }
                    paint.StrokeWidth = (float)stroke.Width;
                    // A one-point stroke cannot form a path, so it is drawn as a dot whose round
                    // cap gives it the stroke's width.
                    if (stroke.Points.Count == 1)
                    {
                        var point = stroke.Points[0];
                        canvas.DrawPoint((float)point.X, (float)point.Y, paint);
                        continue;
                    }
                    using var path = new SKPath();
                    path.MoveTo((float)stroke.Points[0].X, (float)stroke.Points[0].Y);
                    foreach (var point in stroke.Points.Skip(1)) path.LineTo((float)point.X, (float)point.Y);
                    canvas.DrawPath(path, paint);
                }
                finally
                {
                    canvas.RestoreToCount(saved);
                }
            }
        }

        const int pixels = ImageSize * ImageSize;
        var result = new float[pixels * 3];
        // The pointer stays valid only while surface is alive, which the using declaration
        // guarantees until the method returns.
        byte* source = (byte*)surface.GetPixels();
        for (int y = 0; y < ImageSize; y++)
        {
            // Rows are stepped by RowBytes rather than ImageSize * 4, so any row padding is
            // skipped.
            byte* row = source + y * surface.RowBytes;
            for (int x = 0; x < ImageSize; x++)
            {
                int target = y * ImageSize + x;
                // With Bgra8888, byte offset 2 is red, 1 is green and 0 is blue, written to planes
                // 0, 1 and 2. The value v/127.5 − 1 maps 0 to −1 and 255 to 1, so the white
                // background is exactly 1.
                result[target] = row[x * 4 + 2] / 127.5f - 1f;
                result[pixels + target] = row[x * 4 + 1] / 127.5f - 1f;
                result[2 * pixels + target] = row[x * 4] / 127.5f - 1f;
            }
        }
        return result;
    }

    private static void ValidatePoint(MathInkPoint point, ref int count, string parameterName)
    {
        // The count is incremented before any other test, so point 20 001 fails even when its
        // coordinates are valid. Each coordinate must be finite with an absolute value of at most
        // one million.
        if (++count > MaxPoints || !double.IsFinite(point.X) || !double.IsFinite(point.Y)
            || Math.Abs(point.X) > 1_000_000 || Math.Abs(point.Y) > 1_000_000)
            throw new ArgumentException("Некорректные координаты или слишком много точек.", parameterName);
    }
}

/*
 * Immutable input model for ink recognition: a document of strokes, where each stroke holds its
 * points, pen width and eraser contours. It also holds a recognition result that records LaTeX,
 * per-stage timings and generated token count. Constructors copy the incoming lists into arrays
 * behind read-only wrappers, so later changes to caller lists do not reach these objects.
 */
namespace CallaVia.Studio.Domain.MathInk;

public readonly record struct MathInkPoint(double X, double Y);

public sealed class MathInkStroke
{
    public MathInkStroke(IReadOnlyList<MathInkPoint> points, double width = 3,
        IReadOnlyList<IReadOnlyList<MathInkPoint>>? eraseContours = null)
    {
        ArgumentNullException.ThrowIfNull(points);
        Points = Array.AsReadOnly(points.ToArray());
        Width = width;
        // A null eraseContours yields an empty contour list, whereas a null entry inside it
        // throws.
        var contours = new IReadOnlyList<MathInkPoint>[eraseContours?.Count ?? 0];
        for (var index = 0; index < contours.Length; index++)
        {
            IReadOnlyList<MathInkPoint> contour = eraseContours![index];
            if (contour is null) throw new ArgumentException("Контур ластика не может быть null.", nameof(eraseContours));
            contours[index] = Array.AsReadOnly(contour.ToArray());
        }
        EraseContours = Array.AsReadOnly(contours);
    }

    public IReadOnlyList<MathInkPoint> Points { get; }
    public double Width { get; }
    public IReadOnlyList<IReadOnlyList<MathInkPoint>> EraseContours { get; }
}

public sealed class MathInkDocument
{
    public MathInkDocument(IReadOnlyList<MathInkStroke> strokes)
    {
        ArgumentNullException.ThrowIfNull(strokes);
        Strokes = Array.AsReadOnly(strokes.ToArray());
    }

    public IReadOnlyList<MathInkStroke> Strokes { get; }
}

public sealed record MathInkRecognition(string Latex, double RasterMilliseconds, double EncoderMilliseconds,
    double DecoderMilliseconds, int GeneratedTokens);

using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// A SkiaSharp rough path whose native <see cref="SKPath"/> instance and
/// storage are rebuilt only when inputs change, not each frame.
/// </summary>
sealed class RoughShapePath : IDisposable
{
    /// <summary>
    /// Prepared path geometry – read this; all mutation is internal.
    /// </summary>
    internal SKPath Path => _path;

    private readonly SKPath _path = new();

    /// <summary>
    /// Cheap identity over the inputs that shape the rough geometry.
    /// Null forces the next preparation to rebuild.
    /// </summary>
    private (SKRect Bounds, long Distortion, float Strokes, int Hash)? _key;

    /// <summary>
    /// Moves a point by a bilinear offset over the bounds. The first four
    /// coefficients drive x and the last four drive y: constant, horizontal,
    /// vertical and the cross term.
    /// </summary>
    private static SKPoint Distort(SKPoint point, SKRect bounds, ReadOnlySpan<float> coefficients)
    {
        // Maps the point to -1..1 across the bounds. An empty axis yields 0 instead of dividing by
        // zero.
        var weight = bounds.Width > 0f ? (point.X - bounds.MidX) / (bounds.Width / 2) : 0f;
        var slant = bounds.Height > 0f ? (point.Y - bounds.MidY) / (bounds.Height / 2) : 0f;
        // Points outside the bounds get the edge offset, so the displacement stays bounded.
        weight = Math.Clamp(weight, -1f, 1f);
        slant = Math.Clamp(slant, -1f, 1f);
        // Example: a point at the right edge, mid height, has weight 1 and slant 0, so it moves by
        // c0 + c1 in x and c4 + c5 in y.
        return new SKPoint(
            point.X + coefficients[0] + coefficients[1] * weight + coefficients[2] * slant + coefficients[3] * weight * slant,
            point.Y + coefficients[4] + coefficients[5] * weight + coefficients[6] * slant + coefficients[7] * weight * slant);
    }

    /// <summary>
    /// Rebuilds the rough copy of <paramref name="source"/> when the bounds, content version,
    /// amplitude or seed changed: every point is moved by a bilinear offset whose eight
    /// coefficients come from the seed, each within the amplitude.
    /// </summary>
    internal void Update(SKPath source, SKRect bounds, long contentVersion, float amplitude, int seed)
    {
        var key = (bounds, contentVersion, amplitude, seed);
        if (_key == key) return;
        Span<float> coefficients = stackalloc float[8];
        var random = new Random(seed);
        for (var i = 0; i < coefficients.Length; i++)
            coefficients[i] = (float)(random.NextDouble() * 2 - 1) * amplitude / 2;
        _path.Reset();
        using var iterator = source.CreateRawIterator();
        Span<SKPoint> points = stackalloc SKPoint[4];
        SKPathVerb verb;
        while ((verb = iterator.Next(points)) != SKPathVerb.Done)
        {
            switch (verb)
            {
                case SKPathVerb.Move: _path.MoveTo(Distort(points[0], bounds, coefficients)); break;
                case SKPathVerb.Line: _path.LineTo(Distort(points[1], bounds, coefficients)); break;
                case SKPathVerb.Quad:
                    _path.QuadTo(Distort(points[1], bounds, coefficients), Distort(points[2], bounds, coefficients));
                    break;
                case SKPathVerb.Conic:
                    _path.ConicTo(Distort(points[1], bounds, coefficients), Distort(points[2], bounds, coefficients),
                        iterator.ConicWeight());
                    break;
                case SKPathVerb.Cubic:
                    _path.CubicTo(Distort(points[1], bounds, coefficients), Distort(points[2], bounds, coefficients),
                        Distort(points[3], bounds, coefficients));
                    break;
                case SKPathVerb.Close: _path.Close(); break;
            }
        }
        _path.FillType = source.FillType;
        _key = key;
    }

    public void Dispose()
    {
        _path.Dispose();
    }
}

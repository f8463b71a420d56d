using SkiaSharp;

namespace CallaVia.Studio.Engine.Rendering;

/// <summary>
/// Pressure-sensitive stroke outlines: the input points are streamlined, each gets a radius from
/// its pressure (recorded, or simulated from drawing speed), and the outline is the left edge, a
/// round end cap, the right edge backwards and a round start cap, closed into one filled path.
/// </summary>
internal static class PerfectFreehand
{
    internal struct StrokeOptions
    {
        public float Size;
        public float Thinning;
        public float Smoothing;
        public float Streamline;
        public bool SimulatePressure;
        public bool IsComplete;

        public static StrokeOptions Default => new()
        {
            Size = 8f,
            Thinning = 0.5f,
            Smoothing = 0.5f,
            Streamline = 0.5f,
            SimulatePressure = true,
            IsComplete = false
        };
    }

    private const float DefaultPressure = 0.5f;
    private const int CapSegments = 8;

    /// <summary>Appends the stroke outline to <paramref name="path"/>; pressure may be empty.</summary>
    internal static void GetStrokePath(ReadOnlySpan<SKPoint> points, ReadOnlySpan<float> pressure, SKPath path,
        in StrokeOptions options)
    {
        if (points.Length == 0) return;
        var size = Math.Max(0.01f, options.Size);
        var count = points.Length;
        var centers = new SKPoint[count];
        var radii = new float[count];

        // Streamline pulls each point towards the previous smoothed one; 0 keeps the input as is.
        var follow = 0.15f + (1f - Math.Clamp(options.Streamline, 0f, 1f)) * 0.85f;
        var simulated = DefaultPressure;
        for (var i = 0; i < count; i++)
        {
            var point = i == 0 ? points[0] : Lerp(centers[i - 1], points[i], follow);
            centers[i] = point;
            float p;
            if (options.SimulatePressure || pressure.Length <= i)
            {
                // Fast movement thins the line, slow movement thickens it.
                var distance = i == 0 ? 0f : SKPoint.Distance(point, centers[i - 1]);
                var speed = Math.Min(1f, distance / size);
                simulated = Math.Min(1f, simulated + (Math.Min(1f, 1f - speed) - simulated) * speed * 0.275f);
                p = options.SimulatePressure ? simulated : DefaultPressure;
            }
            else
            {
                p = Math.Clamp(pressure[i], 0f, 1f);
            }
            radii[i] = Math.Max(0.01f, size * (0.5f - Math.Clamp(options.Thinning, -1f, 1f) * (0.5f - p)) / 2f);
        }

        var unique = Dedupe(centers, radii, out var kept);
        if (kept == 1)
        {
            path.AddCircle(unique[0].X, unique[0].Y, radii[0]);
            return;
        }

        var left = new SKPoint[kept];
        var right = new SKPoint[kept];
        for (var i = 0; i < kept; i++)
        {
            var before = unique[Math.Max(0, i - 1)];
            var after = unique[Math.Min(kept - 1, i + 1)];
            var direction = Normalize(after - before);
            var normal = new SKPoint(-direction.Y, direction.X);
            var r = radii[i];
            left[i] = unique[i] + new SKPoint(normal.X * r, normal.Y * r);
            right[i] = unique[i] - new SKPoint(normal.X * r, normal.Y * r);
        }

        var smooth = options.Smoothing > 0;
        path.MoveTo(left[0]);
        AddEdge(path, left, forward: true, smooth);
        AddCap(path, unique[kept - 1], left[kept - 1], right[kept - 1], options.IsComplete);
        AddEdge(path, right, forward: false, smooth);
        AddCap(path, unique[0], right[0], left[0], round: true);
        path.Close();
    }

    private static SKPoint[] Dedupe(SKPoint[] centers, float[] radii, out int kept)
    {
        kept = 1;
        for (var i = 1; i < centers.Length; i++)
        {
            if (SKPoint.Distance(centers[i], centers[kept - 1]) < 0.001f) continue;
            centers[kept] = centers[i];
            radii[kept] = radii[i];
            kept++;
        }
        return centers;
    }

    private static void AddEdge(SKPath path, SKPoint[] edge, bool forward, bool smooth)
    {
        var n = edge.Length;
        SKPoint At(int i) => forward ? edge[i] : edge[n - 1 - i];
        if (!forward) path.LineTo(At(0));
        for (var i = 1; i < n; i++)
        {
            // Smoothing runs quadratic curves through the midpoints, with each input as control.
            if (smooth && i < n - 1)
                path.QuadTo(At(i), Lerp(At(i), At(i + 1), 0.5f));
            else
                path.LineTo(At(i));
        }
    }

    /// <summary>A half circle from <paramref name="from"/> around <paramref name="center"/> to <paramref name="to"/>, or a straight edge.</summary>
    private static void AddCap(SKPath path, SKPoint center, SKPoint from, SKPoint to, bool round)
    {
        if (!round)
        {
            path.LineTo(to);
            return;
        }
        var start = MathF.Atan2(from.Y - center.Y, from.X - center.X);
        var radius = SKPoint.Distance(from, center);
        for (var s = 1; s <= CapSegments; s++)
        {
            var angle = start - MathF.PI * s / CapSegments;
            path.LineTo(center.X + MathF.Cos(angle) * radius, center.Y + MathF.Sin(angle) * radius);
        }
    }

    private static SKPoint Lerp(SKPoint a, SKPoint b, float t) => new(a.X + (b.X - a.X) * t, a.Y + (b.Y - a.Y) * t);

    private static SKPoint Normalize(SKPoint v)
    {
        var length = v.Length;
        return length < 1e-6f ? new SKPoint(1, 0) : new SKPoint(v.X / length, v.Y / length);
    }
}

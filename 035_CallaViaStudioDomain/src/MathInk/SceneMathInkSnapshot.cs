/*
 * Turns completed stroke elements into an immutable ink document in scene coordinates, with a
 * padded bounding box and a content fingerprint. Capture first checks each element's type,
 * completeness, width, bounds, rotation and declared counts. It then copies each stroke's render
 * points and erase contours, rechecks the copied counts against running totals, and rotates points
 * about the element's center. The constructor hashes the result into a fingerprint that ignores
 * stroke and contour order and survives moving the ink or scaling it together with its widths, up
 * to 1e-6 rounding.
 */
using System.Buffers.Binary;
using System.Security.Cryptography;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.MathInk;

/// <summary>Immutable renderer-defined snapshot of complete visible strokes.</summary>
public sealed class SceneMathInkSnapshot
{
    /// <summary>
    /// These limits apply to sums over all strokes: render points plus erase points, and erase
    /// contours.
    /// </summary>
    private const int MaximumPoints = 20000;
    private const int MaximumContours = 256;
    private const double MaximumWidth = 100d;
    private const double MaximumCoordinate = 1e6;
    /// <summary>
    /// Normalized coordinates and widths are multiplied by this value and rounded before hashing,
    /// so they are quantized to steps of 1e-6 of the extent.
    /// </summary>
    private const double FingerprintScale = 1e6;

    private SceneMathInkSnapshot(MathInkDocument ink, Rect2D bounds)
    {
        Ink = ink;
        Bounds = bounds;
        Fingerprint = ComputeFingerprint(ink, bounds);
    }

    public MathInkDocument Ink { get; }
    public Rect2D Bounds { get; }
    public string Fingerprint { get; }

    public static SceneMathInkSnapshot Capture(IReadOnlyList<SceneElement> sources)
    {
        ArgumentNullException.ThrowIfNull(sources);
        if (sources.Count is < 1 or > 256)
        {
            throw InvalidSources();
        }
        long points = 0L;
        long contours = 0L;
        foreach (var source in sources)
        {
            if (source == null || source.Type != ElementType.Stroke ||
                source.Properties is not StrokeProperties properties ||
                !properties.IsComplete || properties.PointCount == 0 ||
                !ValidWidth(properties.Thickness) || !ValidBounds(source.Bounds) ||
                !float.IsFinite(source.Rotation))
            {
                throw InvalidSources();
            }
            // Declared counts are summed in long, and the list is rejected before any copying once
            // a total passes its limit.
            points += (long)properties.PointCount + properties.ErasePointCount;
            contours += properties.EraseContourCount;
            if (points > MaximumPoints || contours > MaximumContours)
            {
                throw InvalidSources();
            }
        }

        var strokes = new MathInkStroke[sources.Count];
        // These start at infinities; every stroke contributes at least one point, so they always
        // end finite.
        var minX = double.PositiveInfinity;
        var minY = double.PositiveInfinity;
        var maxX = double.NegativeInfinity;
        var maxY = double.NegativeInfinity;
        var acceptedPoints = 0;
        var acceptedContours = 0;
        for (var strokeIndex = 0; strokeIndex < sources.Count; strokeIndex++)
        {
            var element = sources[strokeIndex];
            var properties = (StrokeProperties)element.Properties!;
            double[] renderCoordinates = [];
            float[] renderPressures = [];
            // The return value counts coordinate values, with x and y interleaved, so each point
            // takes two; pressures and the other outputs are unused.
            var renderCount = properties.CopyRenderSnapshot(
                ref renderCoordinates,
                ref renderPressures,
                out _,
                out _);
            double[] eraseCoordinates = [];
            int[] eraseEnds = [];
            properties.CopyEraseContours(ref eraseCoordinates, ref eraseEnds, out var eraseCount, out var contourCount);
            // The copy's own counts are checked here rather than the declared ones: at least one
            // point and whole pairs. The budget checks subtract from the remaining allowance so
            // the sum cannot overflow.
            if (renderCount < 2 || renderCount % 2 != 0 || eraseCount % 2 != 0 ||
                renderCount / 2L + eraseCount / 2L > MaximumPoints - acceptedPoints ||
                contourCount > MaximumContours - acceptedContours)
            {
                throw InvalidSources();
            }
            acceptedPoints += (renderCount + eraseCount) / 2;
            acceptedContours += contourCount;
            var width = properties.Thickness;
            // Completeness and width are read again after the copy, and a stroke failing either at
            // this point is rejected.
            if (!properties.IsComplete || !ValidWidth(width))
            {
                throw InvalidSources();
            }
            var bounds = element.Bounds;
            // Rotation is in degrees; sin and cos are computed once and shared by the stroke's
            // line and erase points.
            var angle = element.Rotation * (Math.PI / 180d);
            var sin = Math.Sin(angle);
            var cos = Math.Cos(angle);
            var line = new MathInkPoint[renderCount / 2];
            for (var index = 0; index < line.Length; index++)
            {
                var point = TransformPoint(renderCoordinates[index * 2], renderCoordinates[index * 2 + 1], bounds, sin, cos);
                line[index] = point;
                // The box grows by half the width on every side, so it covers the drawn thickness,
                // while erase contours never widen it. Because width is above 0, the box's larger
                // side is positive, and the fingerprint divides by it.
                minX = Math.Min(minX, point.X - width / 2d);
                minY = Math.Min(minY, point.Y - width / 2d);
                maxX = Math.Max(maxX, point.X + width / 2d);
                maxY = Math.Max(maxY, point.Y + width / 2d);
            }

            var erase = new IReadOnlyList<MathInkPoint>[contourCount];
            var previousEnd = 0;
            for (var contourIndex = 0; contourIndex < contourCount; contourIndex++)
            {
                // eraseEnds holds cumulative end offsets into eraseCoordinates. Each end must be
                // even and at least 6 values, or three points, past the previous one. Ends [6, 14]
                // over 14 values give contours of 3 and 4 points.
                var contourEnd = eraseEnds[contourIndex];
                if (contourEnd < previousEnd + 6 || contourEnd > eraseCount || contourEnd % 2 != 0)
                {
                    throw InvalidSources();
                }
                var contour = new MathInkPoint[(contourEnd - previousEnd) / 2];
                for (var coordinateIndex = 0; coordinateIndex < contour.Length; coordinateIndex++)
                {
                    contour[coordinateIndex] = TransformPoint(
                        eraseCoordinates[previousEnd + coordinateIndex * 2],
                        eraseCoordinates[previousEnd + coordinateIndex * 2 + 1],
                        bounds,
                        sin,
                        cos);
                }
                // A contour made only of collinear or repeated points has zero area and is
                // rejected.
                if (!HasArea(contour))
                {
                    throw InvalidSources();
                }
                erase[contourIndex] = contour;
                previousEnd = contourEnd;
            }
            // Every erase value must belong to some contour; leftover values cause a failure.
            if (previousEnd != eraseCount)
            {
                throw InvalidSources();
            }
            strokes[strokeIndex] = new MathInkStroke(line, width, erase);
        }
        return new SceneMathInkSnapshot(new MathInkDocument(strokes), new Rect2D(minX, minY, maxX - minX, maxY - minY));
    }

    private static string ComputeFingerprint(MathInkDocument ink, Rect2D bounds)
    {
        var extent = Math.Max(bounds.Width, bounds.Height);
        var strokeHashes = new string[ink.Strokes.Count];
        for (var strokeIndex = 0; strokeIndex < ink.Strokes.Count; strokeIndex++)
        {
            var stroke = ink.Strokes[strokeIndex];
            using var strokeDigest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            AppendNumber(strokeDigest, stroke.Width / extent);
            AppendPoints(strokeDigest, stroke.Points, bounds, extent);
            var eraseHashes = new string[stroke.EraseContours.Count];
            for (var contourIndex = 0; contourIndex < eraseHashes.Length; contourIndex++)
            {
                using var contourDigest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                AppendPoints(contourDigest, stroke.EraseContours[contourIndex], bounds, extent);
                // Each erase contour is hashed alone and the hex results are sorted before joining
                // the stroke hash, so contour order does not matter; whole strokes are treated the
                // same way below.
                eraseHashes[contourIndex] = Convert.ToHexStringLower(contourDigest.GetHashAndReset());
            }
            AppendSortedHashes(strokeDigest, eraseHashes);
            strokeHashes[strokeIndex] = Convert.ToHexStringLower(strokeDigest.GetHashAndReset());
        }

        using var totalDigest = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
        totalDigest.AppendData("CallaVia.MathInk.1"u8);
        AppendSortedHashes(totalDigest, strokeHashes);
        return Convert.ToHexStringLower(totalDigest.GetHashAndReset());
    }

    private static void AppendPoints(
        IncrementalHash hash,
        IReadOnlyList<MathInkPoint> points,
        Rect2D bounds,
        double extent)
    {
        // Prefixing the point count keeps the byte stream unambiguous where lists of different
        // lengths are followed by more data.
        AppendInteger(hash, points.Count);
        foreach (var point in points)
        {
            AppendNumber(hash, (point.X - bounds.X) / extent);
            AppendNumber(hash, (point.Y - bounds.Y) / extent);
        }
    }

    private static void AppendSortedHashes(IncrementalHash hash, string[] hashes)
    {
        // Sorts the given array in place by ordinal order, then writes the count and each 32-byte
        // digest decoded from hex.
        Array.Sort(hashes, StringComparer.Ordinal);
        AppendInteger(hash, hashes.Length);
        foreach (var value in hashes)
        {
            hash.AppendData(Convert.FromHexString(value));
        }
    }

    private static void AppendNumber(IncrementalHash hash, double value)
    {
        Span<byte> bytes = stackalloc byte[8];
        // Inside checked, a rounded value outside the long range, or NaN, throws OverflowException
        // instead of wrapping. A normalized 0.25 is written as 250000.
        checked
        {
            BinaryPrimitives.WriteInt64LittleEndian(
                bytes,
                (long)Math.Round(value * FingerprintScale, MidpointRounding.AwayFromZero));
        }
        hash.AppendData(bytes);
    }

    private static void AppendInteger(IncrementalHash hash, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        BinaryPrimitives.WriteInt64LittleEndian(bytes, value);
        hash.AppendData(bytes);
    }

    private static MathInkPoint TransformPoint(
        double x,
        double y,
        Rect2D bounds,
        double sin,
        double cos)
    {
        // Raw coordinates, and rotated ones below, must be finite and within ±1e6.
        if (!ValidCoordinate(x) || !ValidCoordinate(y))
        {
            throw InvalidSources();
        }
        // A zero rotation yields exactly sin 0 and cos 1, so points pass unrotated; other angles,
        // including 360, go through the rotation.
        if (sin == 0d && cos == 1d)
        {
            return new MathInkPoint(x, y);
        }
        var centerX = bounds.X + bounds.Width / 2d;
        var centerY = bounds.Y + bounds.Height / 2d;
        // Rotates about the center of the element bounds; at 90 degrees, (cx+1, cy) maps to (cx,
        // cy+1).
        var transformedX = centerX + (x - centerX) * cos - (y - centerY) * sin;
        var transformedY = centerY + (x - centerX) * sin + (y - centerY) * cos;
        if (!ValidCoordinate(transformedX) || !ValidCoordinate(transformedY))
        {
            throw InvalidSources();
        }
        return new MathInkPoint(transformedX, transformedY);
    }

    private static bool HasArea(IReadOnlyList<MathInkPoint> contour)
    {
        // Sums cross products of consecutive points taken relative to the first point, which stays
        // fixed, as a triangle fan. The result is twice the signed area, so the square
        // (0,0),(1,0),(1,1),(0,1) sums to 2.
        var previous = contour[0];
        var closing = contour[^1];
        var doubledArea = 0d;
        foreach (var point in contour)
        {
            doubledArea += (closing.X - previous.X) * (point.Y - previous.Y) -
                (point.X - previous.X) * (closing.Y - previous.Y);
            closing = point;
        }
        // A self-crossing contour whose lobes cancel also sums to zero and is rejected.
        return double.IsFinite(doubledArea) && doubledArea != 0d;
    }

    private static bool ValidWidth(double width)
    {
        return double.IsFinite(width) && width is > 0d and <= MaximumWidth;
    }

    private static bool ValidCoordinate(double value)
    {
        return double.IsFinite(value) && Math.Abs(value) <= MaximumCoordinate;
    }

    private static bool ValidBounds(Rect2D bounds)
    {
        // A zero width or height is allowed; negative or non-finite values are not.
        return double.IsFinite(bounds.X) && double.IsFinite(bounds.Y) &&
            double.IsFinite(bounds.Width) && double.IsFinite(bounds.Height) &&
            bounds.Width >= 0d && bounds.Height >= 0d;
    }

    /// <summary>
    /// Builds the exception rather than throwing it, so callers write throw InvalidSources(); every
    /// failure shares one message and the sources parameter name.
    /// </summary>
    private static ArgumentException InvalidSources(string parameterName = "sources")
    {
        return new ArgumentException("Некорректные или слишком большие завершённые штрихи.", parameterName);
    }
}

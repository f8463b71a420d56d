/*
 * Holds the editable state of one freehand stroke: a flat x,y coordinate list, optional per-point
 * pressures, erase contours stored as flat polygons with end offsets, a running translation, and
 * paint and style settings. Geometry changes take _pointsGate, and the render thread copies a
 * matching view through CopyRenderSnapshot or CreateRenderSnapshot. Change reporting goes through
 * Notify, NotifyPaint and NotifyEraseMask, which bump different version counters and raise Changed
 * and PropertyChanged. BeginBatch suppresses those notifications until the outermost scope is
 * disposed, which then publishes once. ExportProperties and ImportProperties round-trip the state
 * as a dictionary of doubles, bools and double arrays.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Elements;

public sealed class StrokeProperties : IElementProperties, INotifyPropertyChanged
{
    /// <summary>
    /// Reused by Notify for every Points change, so adding points during live drawing does not
    /// allocate a new args object each time.
    /// </summary>
    private static readonly PropertyChangedEventArgs PointsChangedArgs = new("Points");

    /// <summary>
    /// Interleaved coordinates: x at even indexes, y at the following odd index. PointCount is
    /// Count / 2.
    /// </summary>
    private readonly List<double> _points = [];
    /// <summary>
    /// One entry per point, each in 0..1 through NormalizePressure. It is filled only while
    /// pressure is recorded rather than simulated, and lines up with the points only when
    /// HasRecordedPressure is true.
    /// </summary>
    private readonly List<float> _pressures = [];
    /// <summary>
    /// The vertices of every erase contour, concatenated in x,y order.
    /// </summary>
    private readonly List<double> _eraseContourPoints = [];
    /// <summary>
    /// Exclusive end offsets into _eraseContourPoints, counted in coordinates rather than vertices.
    /// Contour i runs from the previous end (or 0) to this end. For example, two triangles give
    /// ends [6, 12].
    /// </summary>
    private readonly List<int> _eraseContourEnds = [];
    /// <summary>
    /// Guards points, pressures, contours and translation so that render-thread copies never see a
    /// partly applied edit.
    /// </summary>
    private readonly Lock _pointsGate = new();
    /// <summary>
    /// Sum of every MovePoints offset. ScalePoints and TransformPointsFromSnapshot leave it
    /// unchanged.
    /// </summary>
    private double _translationX;
    private double _translationY;
    private byte _colorR;
    private byte _colorG;
    private byte _colorB;
    private byte _colorA = 255;
    private float _thickness = 3f;
    private bool _enableSmoothing = true;
    private StrokeRenderingMode _renderingMode;
    private bool _simulatePressure = true;
    private float _streamline = 0.5f;
    private bool _isComplete;
    private int _tool;
    /// <summary>
    /// Batch nesting depth. While it is above zero, Notify and NotifyPaint publish nothing, and
    /// CreateRenderSnapshot throws.
    /// </summary>
    private int _suppressCount;
    /// <summary>
    /// Three change counters. Notify and batch commits bump all three, NotifyEraseMask bumps
    /// content and render only, and NotifyPaint bumps render only. Base geometry therefore moves
    /// only when points or style settings change.
    /// </summary>
    private long _contentVersion;
    private long _baseGeometryVersion;
    private long _renderVersion;

    public event Action? Changed;
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Render-thread-safe immutable copy of point and pressure coordinates.</summary>
    public StrokeProperties CreateRenderSnapshot()
    {
        // Between BeginBatch and its Dispose, fields may be only partly assigned. A snapshot taken
        // at that point would freeze that half-applied state.
        if (Volatile.Read(in _suppressCount) != 0)
        {
            throw new InvalidDataException("Stroke render input has an uncommitted batch.");
        }
        // The lock is held across the whole export, so points, pressures and contours all come
        // from the same edit.
        using var _ = _pointsGate.EnterScope();
        var snapshot = new StrokeProperties();
        snapshot.ImportProperties(ExportProperties());
        // The counters are copied after the import. The import's own batch bumps the snapshot's
        // counters when it closes, and this overwrites them with the source values. Translation is
        // copied here because the export dictionary does not carry it.
        snapshot._contentVersion = _contentVersion;
        snapshot._baseGeometryVersion = _baseGeometryVersion;
        snapshot._renderVersion = _renderVersion;
        snapshot._translationX = _translationX;
        snapshot._translationY = _translationY;
        return snapshot;
    }

    /// <summary>
    /// Interlocked.Read keeps the 64-bit read atomic even on 32-bit platforms.
    /// </summary>
    public long ContentVersion => Interlocked.Read(ref _contentVersion);
    public long BaseGeometryVersion => Interlocked.Read(ref _baseGeometryVersion);
    public long RenderVersion => Interlocked.Read(ref _renderVersion);
    /// <summary>
    /// The span views the list's current backing array without copying and without taking the lock.
    /// An Add that grows the list moves the data to a new array that this span does not follow.
    /// </summary>
    public ReadOnlySpan<double> Points => CollectionsMarshal.AsSpan(_points);
    public ReadOnlySpan<float> Pressures => CollectionsMarshal.AsSpan(_pressures);
    public int PointCount => _points.Count / 2;
    public int EraseContourCount => _eraseContourEnds.Count;
    /// <summary>
    /// Counts vertices across all contours and is read under the lock. For example, 18 stored
    /// coordinates give 9.
    /// </summary>
    public int ErasePointCount
    {
        get
        {
            using var _ = _pointsGate.EnterScope();
            return _eraseContourPoints.Count / 2;
        }
    }

    /// <summary>
    /// Adds no pressure entry. If recorded pressure is active, the pressures fall one short of
    /// PointCount and HasRecordedPressure turns false.
    /// </summary>
    public void AddPoint(double x, double y)
    {
        lock (_pointsGate)
        {
            _points.Add(x);
            _points.Add(y);
        }
        // Raised after the lock is released, so handlers never run while _pointsGate is held.
        Notify(nameof(Points));
    }

    public void AddPoint(double x, double y, float pressure)
    {
        lock (_pointsGate)
        {
            _points.Add(x);
            _points.Add(y);
            // The pressure is dropped unless the stroke renders as a pressure outline with
            // recorded pressure. This keeps _pressures empty in every other mode.
            if (UsesPressureOutline && !_simulatePressure)
            {
                _pressures.Add(NormalizePressure(pressure));
            }
        }
        Notify(nameof(Points));
    }

    /// <summary>
    /// Switches a pressure-outline stroke from simulated to recorded pressure partway through
    /// drawing. Every point already drawn gets the fallback pressure, so later AddPoint(x, y,
    /// pressure) calls keep the lists aligned. For example, 4 existing points and a fallback of 1.3
    /// give four entries of 1.0.
    /// </summary>
    public void BeginRecordedPressure(float fallbackPressure)
    {
        lock (_pointsGate)
        {
            // Nothing happens if the stroke is not a pressure outline or is already recording
            // pressure.
            if (!UsesPressureOutline || !_simulatePressure)
            {
                return;
            }

            var pressure = NormalizePressure(fallbackPressure);
            var pointCount = _points.Count / 2;
            _pressures.Clear();
            // Sets the capacity once, so the fill loop does not grow the list several times.
            if (_pressures.Capacity < pointCount)
            {
                _pressures.Capacity = pointCount;
            }
            for (var i = 0; i < pointCount; i++)
            {
                _pressures.Add(pressure);
            }
            _simulatePressure = false;
        }
        Notify(nameof(SimulatePressure));
    }

    /// <summary>
    /// Convenience overload that drops the translation offset.
    /// </summary>
    public int CopyRenderSnapshot(
        ref double[] coordinates,
        ref float[] pressures,
        out bool hasRecordedPressure) =>
        CopyRenderSnapshot(ref coordinates, ref pressures, out hasRecordedPressure, out _);

    /// <summary>
    /// Read under the lock, so X and Y always come from the same MovePoints call.
    /// </summary>
    public Point2D TranslationOffset
    {
        get
        {
            using var _ = _pointsGate.EnterScope();
            return new Point2D(_translationX, _translationY);
        }
    }

    /// <summary>
    /// Fills caller-owned buffers so they can be reused across frames. Only the first
    /// coordinateCount and contourCount entries are meaningful, because the buffers may be longer.
    /// </summary>
    public void CopyEraseContours(ref double[] contourPoints, ref int[] contourEnds, out int coordinateCount, out int contourCount)
    {
        lock (_pointsGate)
        {
            coordinateCount = _eraseContourPoints.Count;
            contourCount = _eraseContourEnds.Count;
            if (contourPoints.Length < coordinateCount)
            {
                // A short buffer is replaced by one at least double its length, so repeated growth
                // stays amortized. For example, a buffer of 8 that must hold 12 becomes 16. The
                // old contents are not carried over.
                contourPoints = new double[Math.Max(coordinateCount, contourPoints.Length * 2)];
            }
            if (contourEnds.Length < contourCount)
            {
                contourEnds = new int[Math.Max(contourCount, contourEnds.Length * 2)];
            }
            _eraseContourPoints.CopyTo(contourPoints);
            _eraseContourEnds.CopyTo(contourEnds);
        }
    }

    public bool AddEraseContour(ReadOnlySpan<double> contour)
    {
        // A contour needs at least three vertices (6 values) and whole x,y pairs. Rejected input
        // leaves the stroke unchanged and returns false.
        if (contour.Length < 6 || (contour.Length & 1) != 0)
        {
            return false;
        }
        for (var index = 0; index < contour.Length; index++)
        {
            if (!double.IsFinite(contour[index]))
            {
                return false;
            }
        }

        lock (_pointsGate)
        {
            var start = _eraseContourPoints.Count;
            // checked makes an overflowing total throw instead of wrapping. SetCount extends the
            // list so the copy below has room to land.
            CollectionsMarshal.SetCount(_eraseContourPoints, checked(start + contour.Length));
            contour.CopyTo(CollectionsMarshal.AsSpan(_eraseContourPoints).Slice(start));
            // Stores the new total as this contour's end. For example, 6 existing values plus an
            // 8-value contour record an end of 14.
            _eraseContourEnds.Add(_eraseContourPoints.Count);
        }
        // Called outside the lock. The points are unchanged, so the base geometry version is not
        // bumped.
        NotifyEraseMask();
        return true;
    }

    /// <summary>
    /// Tests whether an eraser of the given radius, swept from start to end, comes within reach of
    /// the stroke's centerline once GeometryPadding is added. Erase contours are not consulted
    /// here.
    /// </summary>
    public bool IntersectsEraseSweep(Point2D start, Point2D end, double radius)
    {
        // A zero, negative, NaN or infinite radius never hits.
        if (!double.IsFinite(radius) || radius <= 0)
        {
            return false;
        }
        // Explicit try/finally around the lock scope, with the same effect as a using block.
        var scope = _pointsGate.EnterScope();
        try
        {
            var points = CollectionsMarshal.AsSpan(_points);
            // Squared distances are compared against the squared padded radius, so no square roots
            // are taken. For example, a radius of 4 with padding 3.5 gives 56.25.
            var paddedRadius = radius + GeometryPadding;
            var paddedRadiusSquared = paddedRadius * paddedRadius;
            // The sweep's bounding box, grown by the padded radius. Segments whose own box falls
            // outside it are skipped before the exact distance test.
            var minX = Math.Min(start.X, end.X) - paddedRadius;
            var minY = Math.Min(start.Y, end.Y) - paddedRadius;
            var maxX = Math.Max(start.X, end.X) + paddedRadius;
            var maxY = Math.Max(start.Y, end.Y) + paddedRadius;
            // A single-point stroke has no segments, so its point is measured against the sweep
            // directly. An empty stroke skips the loop and returns false.
            if (points.Length == 2)
            {
                return PointSegmentDistanceSquared(
                        points[0], points[1], start.X, start.Y, end.X, end.Y)
                    <= paddedRadiusSquared;
            }
            // Visits each pair of consecutive vertices as one segment of the polyline.
            for (var index = 0; index < points.Length - 2; index += 2)
            {
                if (Math.Max(points[index], points[index + 2]) < minX
                    || Math.Min(points[index], points[index + 2]) > maxX
                    || Math.Max(points[index + 1], points[index + 3]) < minY
                    || Math.Min(points[index + 1], points[index + 3]) > maxY)
                {
                    continue;
                }
                // The distance is zero when the sweep crosses the segment, so crossings always
                // count as hits.
                if (SegmentDistanceSquared(
                        start.X, start.Y,
                        end.X, end.Y,
                        points[index], points[index + 1],
                        points[index + 2], points[index + 3]) <= paddedRadiusSquared)
                {
                    return true;
                }
            }
        }
        finally
        {
            scope.Dispose();
        }
        return false;
    }

    /// <summary>
    /// Copies coordinate and pressure streams as one consistent revision.
    /// </summary>
    public int CopyRenderSnapshot(
        ref double[] coordinates,
        ref float[] pressures,
        out bool hasRecordedPressure,
        out Point2D translationOffset)
    {
        // Translation, coordinates and pressures are all read inside one lock. The returned value
        // is the coordinate count, which is twice the point count.
        lock (_pointsGate)
        {
            translationOffset = new Point2D(_translationX, _translationY);
            var coordinateCount = _points.Count;
            if (coordinates.Length < coordinateCount)
            {
                // Buffer growth follows the same doubling rule as CopyEraseContours.
                coordinates = new double[Math.Max(coordinateCount, coordinates.Length * 2)];
            }
            _points.CopyTo(coordinates);
            // Pressures are reported only when every point has one. Otherwise the pressures buffer
            // is left untouched.
            hasRecordedPressure = !_simulatePressure && _pressures.Count == coordinateCount / 2;
            if (hasRecordedPressure)
            {
                var pointCount = coordinateCount / 2;
                if (pressures.Length < pointCount)
                {
                    pressures = new float[Math.Max(pointCount, pressures.Length * 2)];
                }
                _pressures.CopyTo(pressures);
            }
            return coordinateCount;
        }
    }

    /// <summary>
    /// Moves points, contours and the translation by the same offset in one locked step. It raises
    /// no notification and bumps no version.
    /// </summary>
    public void MovePoints(double dx, double dy)
    {
        // Atomic so the timeline/UI commit and render-thread display copies
        // can never observe a half-moved stroke.
        lock (_pointsGate)
        {
            var coordinates = CollectionsMarshal.AsSpan(_points);
            for (var index = 0; index < coordinates.Length; index += 2)
            {
                coordinates[index] += dx;
                coordinates[index + 1] += dy;
            }

            // Erase contours are part of the stroke geometry, so they keep
            // tracking point moves / transforms (and the undo snapshot path).
            coordinates = CollectionsMarshal.AsSpan(_eraseContourPoints);
            for (var index = 0; index < coordinates.Length; index += 2)
            {
                coordinates[index] += dx;
                coordinates[index + 1] += dy;
            }
            _translationX += dx;
            _translationY += dy;
        }
    }

    /// <summary>
    /// Scales points and contours about the center by the same factor on both axes; a negative
    /// factor mirrors them. The translation is not changed.
    /// </summary>
    public void ScalePoints(double centerX, double centerY, double factor)
    {
        lock (_pointsGate)
        {
            ScaleCoordinates(CollectionsMarshal.AsSpan(_points), centerX, centerY, factor, factor);
            ScaleCoordinates(
                CollectionsMarshal.AsSpan(_eraseContourPoints),
                centerX,
                centerY,
                factor,
                factor);
        }
        // Scaling curves changes the on-screen ink width. Keep the stored
        // width aligned with the scale command so later hit-testing and
        // rendering describe the stroke the user sees.
        _thickness = Math.Max(0.1f, _thickness * (float)Math.Abs(factor));
        // The versions are bumped directly, not through Notify, so no Changed or PropertyChanged
        // event is raised.
        Interlocked.Increment(ref _contentVersion);
        Interlocked.Increment(ref _baseGeometryVersion);
        Interlocked.Increment(ref _renderVersion);
    }

    /// <summary>
    /// Replaces authored coordinates from immutable transform snapshots. The
    /// coordinates commit under the same lock used by render snapshots, so
    /// preview/render cannot observe scaled and unscaled point components together.
    /// </summary>
    public void TransformPointsFromSnapshot(
        double[] snapshotPoints,
        double[]? snapshotEraseContourPoints,
        double oldLeft,
        double oldTop,
        double oldWidth,
        double oldHeight,
        double newLeft,
        double newTop,
        double newWidth,
        double newHeight,
        float? thickness = null)
    {
        // Each coordinate is written back as its ratio within the old bounds, placed in the new
        // bounds. For example, x = 25 with old left 0 and width 100 maps into new left 50 and
        // width 200 as 50 + 0.25 × 200 = 100. The contours are replaced only when a contour
        // snapshot is supplied.
        lock (_pointsGate)
        {
            SetTransformedCoordinates(
                _points,
                snapshotPoints,
                oldLeft,
                oldTop,
                oldWidth,
                oldHeight,
                newLeft,
                newTop,
                newWidth,
                newHeight);
            if (snapshotEraseContourPoints is not null)
            {
                SetTransformedCoordinates(
                    _eraseContourPoints,
                    snapshotEraseContourPoints,
                    oldLeft,
                    oldTop,
                    oldWidth,
                    oldHeight,
                    newLeft,
                    newTop,
                    newWidth,
                    newHeight);
            }
        }

        // A missing or non-finite thickness keeps the current width. Otherwise the width is
        // floored at 0.1.
        if (thickness is { } width && float.IsFinite(width))
        {
            _thickness = Math.Max(0.1f, width);
        }
        Interlocked.Increment(ref _contentVersion);
        Interlocked.Increment(ref _baseGeometryVersion);
        Interlocked.Increment(ref _renderVersion);
    }

    /// <summary>
    /// Replaces all points and drops every recorded pressure. A null array leaves an empty stroke.
    /// </summary>
    public void SetPoints(double[] points)
    {
        lock (_pointsGate)
        {
            _points.Clear();
            _pressures.Clear();
            if (points != null)
            {
                _points.AddRange(points);
            }
        }

        Notify(nameof(Points));
    }

    /// <summary>Replaces editable vertices from an immutable undo snapshot.</summary>
    public void SetPointsFromSnapshot(ReadOnlySpan<double> snapshot)
    {
        // Pressures and contours are left as they are. Unlike SetPoints, this keeps the existing
        // pressure list.
        lock (_pointsGate)
        {
            // Reserving the full length first lets SetCount below fill the list without growing it
            // in steps.
            if (_points.Capacity < snapshot.Length)
            {
                _points.Capacity = snapshot.Length;
            }

            // When the list grows, it is resized before copying so the span covers every target
            // slot. When it shrinks, the prefix is written first and the list is then trimmed.
            if (snapshot.Length > _points.Count)
            {
                CollectionsMarshal.SetCount(_points, snapshot.Length);
                var destination = CollectionsMarshal.AsSpan(_points);
                snapshot.CopyTo(destination);
            }
            else
            {
                snapshot.CopyTo(CollectionsMarshal.AsSpan(_points)[..snapshot.Length]);
                CollectionsMarshal.SetCount(_points, snapshot.Length);
            }
        }
        // These bumps happen even inside a batch. Outside a batch, Notify then bumps every counter
        // a second time.
        Interlocked.Increment(ref _contentVersion);
        Interlocked.Increment(ref _baseGeometryVersion);
        Interlocked.Increment(ref _renderVersion);
        Notify(nameof(Points));
    }

    /// <summary>
    /// NotifyPaint bumps only the render version, because color does not change geometry. Listeners
    /// bound to ColorHex are notified as well.
    /// </summary>
    public byte ColorR
    {
        get => _colorR;
        set
        {
            if (_colorR != value)
            {
                _colorR = value;
                NotifyPaint(nameof(ColorR));
                NotifyPaint(nameof(ColorHex));
            }
        }
    }

    public byte ColorG
    {
        get => _colorG;
        set
        {
            if (_colorG != value)
            {
                _colorG = value;
                NotifyPaint(nameof(ColorG));
                NotifyPaint(nameof(ColorHex));
            }
        }
    }

    public byte ColorB
    {
        get => _colorB;
        set
        {
            if (_colorB != value)
            {
                _colorB = value;
                NotifyPaint(nameof(ColorB));
                NotifyPaint(nameof(ColorHex));
            }
        }
    }

    public byte ColorA
    {
        get => _colorA;
        set
        {
            if (_colorA != value)
            {
                _colorA = value;
                NotifyPaint(nameof(ColorA));
                NotifyPaint(nameof(ColorHex));
            }
        }
    }

    /// <summary>
    /// Formats alpha first, in uppercase hex. For example, A=255, R=16, G=32, B=48 gives
    /// "#FF102030".
    /// </summary>
    public string ColorHex
    {
        get => $"#{_colorA:X2}{_colorR:X2}{_colorG:X2}{_colorB:X2}";
        set
        {
            // Unparseable text is ignored silently. Valid text assigns all four channels inside a
            // batch, so the batch raises one notification that bumps all three versions, even when
            // the color is the same.
            if (TryParseHexColor(value, out var a, out var r, out var g, out var b))
            {
                using (BeginBatch())
                {
                    _colorR = r;
                    _colorG = g;
                    _colorB = b;
                    _colorA = a;
                }
            }
        }
    }

    /// <summary>
    /// Non-finite values are ignored, and the width is floored at 0.1. Changes of 0.01 or less are
    /// dropped, so 3 → 3.005 raises nothing.
    /// </summary>
    public float Thickness
    {
        get => _thickness;
        set
        {
            if (!float.IsFinite(value))
            {
                return;
            }

            var clamped = Math.Max(0.1f, value);
            if (Math.Abs(_thickness - clamped) > 0.01f)
            {
                _thickness = clamped;
                Notify();
            }
        }
    }

    public bool EnableSmoothing
    {
        get => _enableSmoothing;
        set
        {
            if (_enableSmoothing != value)
            {
                _enableSmoothing = value;
                Notify();
            }
        }
    }

    /// <summary>
    /// Mode for real-time strokes.
    /// </summary>
    public StrokeRenderingMode RenderingMode
    {
        // Values outside the enum are rejected, which covers casts of stray integers.
        get => _renderingMode;
        set
        {
            if (!Enum.IsDefined(value) || _renderingMode == value)
            {
                return;
            }

            _renderingMode = value;
            // Leaving pressure-outline mode discards recorded pressures, because no other mode
            // reads them.
            if (_renderingMode != StrokeRenderingMode.PressureOutline)
            {
                _pressures.Clear();
            }
            Notify();
            // Raised directly rather than through Notify, so it fires even while a batch is open.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(UsesPressureOutline)));
        }
    }

    public bool UsesPressureOutline => _renderingMode == StrokeRenderingMode.PressureOutline;

    /// <summary>True while pressure is synthesized rather than recorded.</summary>
    public bool SimulatePressure
    {
        // Turning simulation on discards recorded pressures. Turning it off does not backfill
        // them; BeginRecordedPressure does that.
        get => _simulatePressure;
        set
        {
            if (_simulatePressure == value)
            {
                return;
            }
            _simulatePressure = value;
            if (value)
            {
                _pressures.Clear();
            }
            Notify();
        }
    }

    /// <summary>Tip latency, 0...1, used during live recording.</summary>
    public float Streamline
    {
        get => _streamline;
        set
        {
            // A non-finite value becomes 0.5, and other values are clamped, so 1.7 becomes 1.
            // Changes under 0.001 are dropped.
            var clamped = float.IsFinite(value) ? Math.Clamp(value, 0f, 1f) : 0.5f;
            if (Math.Abs(_streamline - clamped) < 0.001f)
            {
                return;
            }
            _streamline = clamped;
            Notify();
        }
    }

    public bool IsComplete
    {
        get => _isComplete;
        set
        {
            if (_isComplete == value)
            {
                return;
            }
            _isComplete = value;
            Notify();
        }
    }

    /// <summary>
    /// Also true for an empty stroke with recorded pressure, since 0 pressures match 0 points.
    /// </summary>
    public bool HasRecordedPressure =>
        !_simulatePressure && _pressures.Count == PointCount;

    /// <summary>
    /// Reach of the ink beyond the centerline plus a 2-unit margin. At thickness 10, a pressure
    /// outline pads 10 and a centerline pads 7.
    /// </summary>
    public double GeometryPadding => UsesPressureOutline
        ? _thickness * 0.8 + 2d
        : _thickness / 2f + 2f;

    public int Tool
    {
        get => _tool;
        set
        {
            if (_tool != value)
            {
                _tool = value;
                Notify();
            }
        }
    }

    /// <summary>Segment-based hit test: checks if the point is near any line segment.</summary>
    public bool PreciseHitTest(Point2D point, Rect2D elementBounds)
    {
        // Any point inside an erase contour never hits, even when it lies on the ink.
        if (IsPointErased(point))
        {
            return false;
        }

        // The tolerance is at least 5 units. For example, a 2-wide centerline pads 3, so 5 is
        // used.
        var tolerance = Math.Max(5d, GeometryPadding);
        var coordinates = CollectionsMarshal.AsSpan(_points);

        // Only segments are tested, so a stroke with a single point never hits here.
        for (var index = 0; index < coordinates.Length - 2; index += 2)
        {
            if (DistanceToSegment(
                    point.X,
                    point.Y,
                    coordinates[index],
                    coordinates[index + 1],
                    coordinates[index + 2],
                    coordinates[index + 3]) <= tolerance)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Walks the contours through their end offsets and applies the even-odd test to each one. The
    /// point counts as erased when any contour contains it.
    /// </summary>
    private bool IsPointErased(Point2D point)
    {
        using var _ = _pointsGate.EnterScope();
        var coordinates = CollectionsMarshal.AsSpan(_eraseContourPoints);
        var start = 0;
        foreach (var end in _eraseContourEnds)
        {
            if (PointInPolygon(point, coordinates.Slice(start, end - start)))
            {
                return true;
            }
            start = end;
        }
        return false;
    }

    /// <summary>Compute bounds from the actual stroke points, not the element bounding rect.</summary>
    public Rect2D ComputeBounds()
    {
        // Fewer than one full point returns a placeholder 1×1 rectangle at the origin.
        if (_points.Count < 2)
        {
            return new Rect2D(0, 0, 1, 1);
        }

        var minX = double.MaxValue;
        var minY = double.MaxValue;
        var maxX = double.MinValue;
        var maxY = double.MinValue;

        for (var i = 0; i < _points.Count; i += 2)
        {
            var x = _points[i];
            var y = _points[i + 1];
            if (x < minX) minX = x;
            if (x > maxX) maxX = x;
            if (y < minY) minY = y;
            if (y > maxY) maxY = y;
        }

        // Padded so that the bounds cover ink width and not just the centerline. A single point
        // (10, 20) with a 3-wide centerline gives (6.5, 16.5, 7, 7), since the 1-unit minimum is
        // exceeded.
        var padding = GeometryPadding;
        return new Rect2D(
            minX - padding, minY - padding,
            Math.Max(1, maxX - minX + padding * 2),
            Math.Max(1, maxY - minY + padding * 2));
    }

    /// <summary>
    /// Numbers are exported as double and flags as bool, matching the types that ImportProperties
    /// tests for. The method does not lock itself; CreateRenderSnapshot calls it under the lock.
    /// </summary>
    public Dictionary<string, object?> ExportProperties()
    {
        var result = new Dictionary<string, object?>
        {
            ["points"] = _points.ToArray(),
            ["colorR"] = (double)_colorR,
            ["colorG"] = (double)_colorG,
            ["colorB"] = (double)_colorB,
            ["colorA"] = (double)_colorA,
            ["thickness"] = (double)_thickness,
            ["enableSmoothing"] = _enableSmoothing,
            ["tool"] = (double)_tool
        };
        ExportStrokeDynamics(result);
        ExportEraseContours(result);
        return result;
    }

    /// <summary>
    /// Without the "points" key, ImportProperties leaves the existing points in place.
    /// </summary>
    public Dictionary<string, object?> ExportPropertiesWithoutPoints()
    {
        var result = new Dictionary<string, object?>
        {
            ["colorR"] = (double)_colorR,
            ["colorG"] = (double)_colorG,
            ["colorB"] = (double)_colorB,
            ["colorA"] = (double)_colorA,
            ["thickness"] = (double)_thickness,
            ["enableSmoothing"] = _enableSmoothing,
            ["tool"] = (double)_tool
        };
        ExportStrokeDynamics(result);
        ExportEraseContours(result);
        return result;
    }

    /// <summary>
    /// A missing paint key leaves that field unchanged. Rendering mode, pressure simulation,
    /// streamline, completion, pressures and contours are always reset, from the dictionary or from
    /// defaults.
    /// </summary>
    public void ImportProperties(Dictionary<string, object?> dict)
    {
        // The batch makes a snapshot import raise one change at the end, not one per field. The
        // lock keeps the render thread from copying half-imported points, pressures or contours.
        using (BeginBatch())
        using (_pointsGate.EnterScope())
        {
            if (dict.TryGetValue("points", out var pointsObj) && ReadNumberArray(pointsObj) is { } pts)
            {
                _points.Clear();
                _points.AddRange(pts);
            }

            if (dict.TryGetValue("colorR", out var cr) && cr is double crv)
                _colorR = (byte)crv;
            if (dict.TryGetValue("colorG", out var cg) && cg is double cgv)
                _colorG = (byte)cgv;
            if (dict.TryGetValue("colorB", out var cb) && cb is double cbv)
                _colorB = (byte)cbv;
            if (dict.TryGetValue("colorA", out var ca) && ca is double cav)
                _colorA = (byte)cav;
            if (dict.TryGetValue("thickness", out var th) && th is double thv)
                _thickness = double.IsFinite(thv) ? (float)Math.Max(0.1, thv) : 3f;
            if (dict.TryGetValue("enableSmoothing", out var es) && es is bool esb)
                _enableSmoothing = esb;
            if (dict.TryGetValue("tool", out var tl) && tl is double tlv)
                _tool = (int)tlv;
            // A missing or undefined mode becomes Centerline. ExportStrokeDynamics writes the mode
            // only for pressure outlines, so centerline strokes round-trip through this default.
            _renderingMode = dict.TryGetValue("renderingMode", out var renderingMode)
                && renderingMode is double mode
                && Enum.IsDefined(typeof(StrokeRenderingMode), (int)mode)
                ? (StrokeRenderingMode)(int)mode
                : StrokeRenderingMode.Centerline;
            // Pressure is simulated unless the key holds the boolean false.
            _simulatePressure = !dict.TryGetValue("simulatePressure", out var simulatePressure)
                || simulatePressure is not bool simulate || simulate;
            _streamline = dict.TryGetValue("streamline", out var streamline)
                && streamline is double streamlineValue
                && double.IsFinite(streamlineValue)
                    ? (float)Math.Clamp(streamlineValue, 0d, 1d)
                    : 0.5f;
            // When the key is absent, centerline strokes load as complete and pressure-outline
            // strokes as incomplete.
            _isComplete = dict.TryGetValue("isComplete", out var isComplete)
                && isComplete is bool complete
                    ? complete
                    : _renderingMode == StrokeRenderingMode.Centerline;
            // Pressures are reloaded only for a recording pressure outline. Without a "pressures"
            // key, the stroke stays non-simulated with no pressures, so HasRecordedPressure is
            // false.
            _pressures.Clear();
            if (_renderingMode == StrokeRenderingMode.PressureOutline
                && !_simulatePressure
                && dict.TryGetValue("pressures", out var pressures))
            {
                var imported = ReadNumberArray(pressures);
                // The lengths must match exactly. For example, 10 points with 9 pressures fall
                // back to simulated pressure rather than a misaligned list.
                if (imported is not null && imported.Length == PointCount)
                {
                    for (var index = 0; index < imported.Length; index++)
                    {
                        _pressures.Add(NormalizePressure((float)imported[index]));
                    }
                }
                else
                {
                    _simulatePressure = true;
                }
            }

            ImportEraseContours(dict);
        }
    }

    /// <summary>
    /// Scopes may nest. Only the outermost Dispose publishes, and it bumps all three versions.
    /// </summary>
    public BatchScope BeginBatch()
    {
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    // ---------- Geometry helpers ----------

    private static double DistanceToSegment(
        double px,
        double py,
        double ax,
        double ay,
        double bx,
        double by)
    {
        // Projects the point onto the segment with the parameter clamped to 0..1. A segment with
        // squared length under 0.001 is treated as its start point.
        var dx = bx - ax;
        var dy = by - ay;
        var lenSq = dx * dx + dy * dy;
        if (lenSq < 0.001)
        {
            return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));
        }

        var t = Math.Clamp(((px - ax) * dx + (py - ay) * dy) / lenSq, 0, 1);
        var nx = ax + t * dx;
        var ny = ay + t * dy;
        return Math.Sqrt((px - nx) * (px - nx) + (py - ny) * (py - ny));
    }

    /// <summary>
    /// Crossing segments are at distance zero. Otherwise the closest pair always involves an
    /// endpoint, so the smallest of the four endpoint-to-segment distances is exact.
    /// </summary>
    private static double SegmentDistanceSquared(
        double aX,
        double aY,
        double bX,
        double bY,
        double cX,
        double cY,
        double dX,
        double dY)
    {
        if (SegmentsIntersect(aX, aY, bX, bY, cX, cY, dX, dY))
        {
            return 0;
        }
        return Math.Min(
            Math.Min(
                PointSegmentDistanceSquared(aX, aY, cX, cY, dX, dY),
                PointSegmentDistanceSquared(bX, bY, cX, cY, dX, dY)),
            Math.Min(
                PointSegmentDistanceSquared(cX, cY, aX, aY, bX, bY),
                PointSegmentDistanceSquared(dX, dY, aX, aY, bX, bY)));
    }

    private static bool SegmentsIntersect(
        double aX,
        double aY,
        double bX,
        double bY,
        double cX,
        double cY,
        double dX,
        double dY)
    {
        // Orientation of each endpoint against the other segment. A proper crossing needs strict
        // opposite signs on both segments.
        var first = Cross(aX, aY, bX, bY, cX, cY);
        var second = Cross(aX, aY, bX, bY, dX, dY);
        var third = Cross(cX, cY, dX, dY, aX, aY);
        var fourth = Cross(cX, cY, dX, dY, bX, bY);
        if (((first > 0 && second < 0) || (first < 0 && second > 0))
            && ((third > 0 && fourth < 0) || (third < 0 && fourth > 0)))
        {
            return true;
        }
        // Touching and collinear cases: an endpoint within 1e-6 of the other line counts only if
        // it also lies inside that segment's box.
        return (Math.Abs(first) <= 1e-6 && PointWithinSegmentBounds(cX, cY, aX, aY, bX, bY))
            || (Math.Abs(second) <= 1e-6 && PointWithinSegmentBounds(dX, dY, aX, aY, bX, bY))
            || (Math.Abs(third) <= 1e-6 && PointWithinSegmentBounds(aX, aY, cX, cY, dX, dY))
            || (Math.Abs(fourth) <= 1e-6 && PointWithinSegmentBounds(bX, bY, cX, cY, dX, dY));
    }

    /// <summary>
    /// Box test with 1e-6 slack, used after collinearity has been established.
    /// </summary>
    private static bool PointWithinSegmentBounds(
        double pointX,
        double pointY,
        double startX,
        double startY,
        double endX,
        double endY) =>
        pointX >= Math.Min(startX, endX) - 1e-6
        && pointX <= Math.Max(startX, endX) + 1e-6
        && pointY >= Math.Min(startY, endY) - 1e-6
        && pointY <= Math.Max(startY, endY) + 1e-6;

    /// <summary>
    /// z-component of (b − a) × (p − a). For a = (0,0), b = (1,0) and p = (0,1), it is 1 × 1 − 0 ×
    /// 0 = 1, so positive means left of a→b with y pointing up.
    /// </summary>
    private static double Cross(
        double aX,
        double aY,
        double bX,
        double bY,
        double pointX,
        double pointY) =>
        (bX - aX) * (pointY - aY) - (bY - aY) * (pointX - aX);

    /// <summary>
    /// A zero-length segment uses its start point, which avoids dividing by zero.
    /// </summary>
    private static double PointSegmentDistanceSquared(
        double pointX,
        double pointY,
        double startX,
        double startY,
        double endX,
        double endY)
    {
        var dx = endX - startX;
        var dy = endY - startY;
        var lengthSquared = dx * dx + dy * dy;
        var t = lengthSquared > 0
            ? Math.Clamp(((pointX - startX) * dx + (pointY - startY) * dy)
                / lengthSquared, 0, 1)
            : 0;
        var nearestX = startX + t * dx;
        var nearestY = startY + t * dy;
        var offsetX = pointX - nearestX;
        var offsetY = pointY - nearestY;
        return offsetX * offsetX + offsetY * offsetY;
    }

    /// <summary>
    /// Casts a ray toward +x and flips inside at each edge it crosses. The first edge closes from
    /// the last vertex back to the first. The division is safe because the two vertices lie on
    /// opposite sides of point.Y, so their y values differ.
    /// </summary>
    private static bool PointInPolygon(Point2D point, ReadOnlySpan<double> polygon)
    {
        var inside = false;
        var previousPointIndex = polygon.Length - 2;
        for (var pointIndex = 0; pointIndex < polygon.Length; pointIndex += 2)
        {
            var pointAbove = polygon[pointIndex + 1] > point.Y;
            var previousAbove = polygon[previousPointIndex + 1] > point.Y;
            if (pointAbove != previousAbove)
            {
                var xIntersection = (polygon[previousPointIndex] - polygon[pointIndex])
                    * (point.Y - polygon[pointIndex + 1])
                    / (polygon[previousPointIndex + 1] - polygon[pointIndex + 1])
                    + polygon[pointIndex];
                if (point.X < xIntersection)
                {
                    inside = !inside;
                }
            }
            previousPointIndex = pointIndex;
        }
        return inside;
    }

    private static void ScaleCoordinates(
        Span<double> coordinates,
        double centerX,
        double centerY,
        double scaleX,
        double scaleY)
    {
        // Keeps each coordinate's offset from the center multiplied by the scale. For example,
        // center 10 with factor 2 moves 15 to 20.
        for (var index = 0; index < coordinates.Length; index += 2)
        {
            coordinates[index] = centerX + (coordinates[index] - centerX) * scaleX;
            coordinates[index + 1] = centerY + (coordinates[index + 1] - centerY) * scaleY;
        }
    }

    private static void SetTransformedCoordinates(
        List<double> destination,
        ReadOnlySpan<double> source,
        double oldLeft,
        double oldTop,
        double oldWidth,
        double oldHeight,
        double newLeft,
        double newTop,
        double newWidth,
        double newHeight)
    {
        // Resizes the destination to the snapshot's length first, so every slot below is
        // overwritten.
        CollectionsMarshal.SetCount(destination, source.Length);
        var values = CollectionsMarshal.AsSpan(destination);
        for (var index = 0; index < source.Length; index += 2)
        {
            var xRatio = (source[index] - oldLeft) / oldWidth;
            var yRatio = (source[index + 1] - oldTop) / oldHeight;
            values[index] = newLeft + xRatio * newWidth;
            values[index + 1] = newTop + yRatio * newHeight;
        }
    }

    private void ExportEraseContours(Dictionary<string, object?> result)
    {
        // Strokes without contours write no contour keys at all.
        if (_eraseContourEnds.Count == 0)
        {
            return;
        }
        result["eraseContourPoints"] = _eraseContourPoints.ToArray();
        // Ends are written as doubles so that every number in the dictionary has the same type.
        result["eraseContourEnds"] = _eraseContourEnds.Select(value => (double)value).ToArray();
    }

    /// <summary>
    /// The contours are cleared first, so any rejected input leaves the stroke with none.
    /// </summary>
    private void ImportEraseContours(Dictionary<string, object?> properties)
    {
        _eraseContourPoints.Clear();
        _eraseContourEnds.Clear();
        if (!properties.TryGetValue("eraseContourPoints", out var pointsValue)
            || ReadNumberArray(pointsValue) is not { } points
            || !properties.TryGetValue("eraseContourEnds", out var endsValue)
            || ReadNumberArray(endsValue) is not { } rawEnds
            || (points.Length & 1) != 0)
        {
            return;
        }

        var previousEnd = 0;
        foreach (var rawEnd in rawEnds)
        {
            // Each end must be a whole, even, finite number at least 6 past the previous end and
            // no larger than the point data. A single bad end discards every contour.
            if (!double.IsFinite(rawEnd)
                || rawEnd != Math.Truncate(rawEnd)
                || rawEnd < previousEnd + 6
                || rawEnd > points.Length
                || ((int)rawEnd & 1) != 0)
            {
                _eraseContourPoints.Clear();
                _eraseContourEnds.Clear();
                return;
            }
            previousEnd = (int)rawEnd;
            _eraseContourEnds.Add(previousEnd);
        }

        // The last end must use up every coordinate, and all coordinates must be finite. For
        // example, 12 values with ends [6, 10] fail here.
        if (previousEnd != points.Length
            || points.Any(value => !double.IsFinite(value)))
        {
            _eraseContourEnds.Clear();
            return;
        }
        _eraseContourPoints.AddRange(points);
    }

    /// <summary>
    /// Accepts a double[] as-is, a list of boxed doubles, or a JSON array of numbers. A single
    /// non-number element returns null instead of a partial array.
    /// </summary>
    private static double[]? ReadNumberArray(object? value)
    {
        if (value is double[] typed)
        {
            return typed;
        }
        if (value is IReadOnlyList<object> objects)
        {
            var values = new double[objects.Count];
            for (var index = 0; index < values.Length; index++)
            {
                if (objects[index] is not double number)
                {
                    return null;
                }
                values[index] = number;
            }
            return values;
        }
        if (value is JsonElement { ValueKind: JsonValueKind.Array } elements)
        {
            var values = new double[elements.GetArrayLength()];
            for (var index = 0; index < values.Length; index++)
            {
                if (elements[index].ValueKind != JsonValueKind.Number
                    || !elements[index].TryGetDouble(out values[index]))
                {
                    return null;
                }
            }
            return values;
        }
        return null;
    }

    private void ExportStrokeDynamics(Dictionary<string, object?> result)
    {
        // Only completion is written for centerline strokes; the other dynamics keys exist only
        // for pressure outlines.
        result["isComplete"] = _isComplete;
        if (!UsesPressureOutline)
        {
            return;
        }
        result["renderingMode"] = (double)(int)_renderingMode;
        // Marked as simulated whenever the pressures do not line up with the points, so an import
        // never expects pressures that were not written.
        result["simulatePressure"] = _simulatePressure || !HasRecordedPressure;
        result["streamline"] = (double)_streamline;
        if (HasRecordedPressure)
        {
            var pressures = new double[_pressures.Count];
            for (var index = 0; index < pressures.Length; index++)
            {
                pressures[index] = _pressures[index];
            }
            result["pressures"] = pressures;
        }
    }

    private static float NormalizePressure(float pressure)
    {
        // NaN and infinity become a mid pressure of 0.5. Other values are clamped, so 1.3 becomes
        // 1.
        if (!float.IsFinite(pressure))
        {
            return 0.5f;
        }
        return Math.Clamp(pressure, 0f, 1f);
    }

    /// <summary>
    /// Accepts #AARRGGBB or #RRGGBB, where six digits mean opaque. Non-hex digits return false.
    /// </summary>
    private static bool TryParseHexColor(string hex, out byte a, out byte r, out byte g, out byte b)
    {
        // The outputs are set even on failure, but the ColorHex setter ignores them when false is
        // returned.
        a = 255;
        r = 0;
        g = 0;
        b = 0;

        if (string.IsNullOrEmpty(hex)) return false;
        if (hex[0] == '#') hex = hex[1..];
        // Checking every character first means the Convert.ToByte calls below cannot throw. For
        // example, "#80FF0000" yields a = 128 and r = 255.
        if (!hex.All(Uri.IsHexDigit)) return false;

        if (hex.Length == 8)
        {
            a = Convert.ToByte(hex[..2], 16);
            r = Convert.ToByte(hex[2..4], 16);
            g = Convert.ToByte(hex[4..6], 16);
            b = Convert.ToByte(hex[6..8], 16);
            return true;
        }

        if (hex.Length == 6)
        {
            r = Convert.ToByte(hex[..2], 16);
            g = Convert.ToByte(hex[2..4], 16);
            b = Convert.ToByte(hex[4..6], 16);
            return true;
        }

        return false;
    }

    /// <summary>
    /// Inside a batch, nothing happens, not even a version bump; the batch commit covers it.
    /// Outside a batch, the versions are bumped before listeners run, so handlers read the new
    /// values.
    /// </summary>
    private void Notify([CallerMemberName] string? propertyName = null)
    {
        if (Volatile.Read(in _suppressCount) > 0)
        {
            return;
        }

        Interlocked.Increment(ref _contentVersion);
        Interlocked.Increment(ref _baseGeometryVersion);
        Interlocked.Increment(ref _renderVersion);
        // Changed goes through ContentNotificationDispatch.Publish before PropertyChanged is
        // raised.
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(
            this,
            propertyName == nameof(Points) ? PointsChangedArgs : new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Unlike Notify, this bumps the versions even inside a batch, and only the events wait for the
    /// batch. Base geometry is untouched because the points are unchanged.
    /// </summary>
    private void NotifyEraseMask()
    {
        Interlocked.Increment(ref _contentVersion);
        Interlocked.Increment(ref _renderVersion);
        if (Volatile.Read(in _suppressCount) == 0)
        {
            ContentNotificationDispatch.Publish(Changed);
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EraseContourCount)));
        }
    }

    /// <summary>
    /// Only the render version moves, because paint changes neither content nor geometry.
    /// </summary>
    private void NotifyPaint([CallerMemberName] string? propertyName = null)
    {
        if (Volatile.Read(in _suppressCount) > 0)
        {
            return;
        }

        Interlocked.Increment(ref _renderVersion);
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    /// <summary>
    /// Returned by BeginBatch. Each Dispose undoes one increment of the owner's suppress count.
    /// </summary>
    public readonly struct BatchScope : IDisposable
    {
        private readonly StrokeProperties _p;
        public BatchScope(StrokeProperties p) => _p = p;

        public void Dispose()
        {
            // Only the scope that brings the count to zero advances the versions and publishes,
            // once, with the cached args for an empty property name.
            var remaining = Interlocked.Decrement(ref _p._suppressCount);
            if (remaining < 0)
            {
                // Defensive recovery for impossible unbalanced scope usage.
                Interlocked.Exchange(ref _p._suppressCount, 0);
                return;
            }
            if (remaining == 0)
            {
                Interlocked.Increment(ref _p._contentVersion);
                Interlocked.Increment(ref _p._baseGeometryVersion);
                Interlocked.Increment(ref _p._renderVersion);
                ContentNotificationDispatch.Publish(_p.Changed);
                _p.PropertyChanged?.Invoke(_p, PropertyChangedCache.Empty);
            }
        }
    }
}

/*
 * Holds the editable geometry and style of a canvas element drawn from two endpoints: an optional
 * quadratic control point, colors, stroke, fill, corner rounding, line endings, callout balloons
 * and shadow. From that state it derives bounds, hit tests and callout layout. Public setters
 * normalize their input, skip writes that change nothing and go through Notify, which bumps
 * ContentVersion and raises Changed and PropertyChanged unless a BeginBatch scope is open; in that
 * case the outermost scope's disposal raises one combined notification instead. The move,
 * transform and scale methods write fields directly and raise no events. ExportProperties and
 * ImportProperties round-trip the state through a string-keyed dictionary whose numbers are
 * doubles, and CreateRenderSnapshot copies the state for a worker read but refuses to do so while
 * a batch is open.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>Geometry properties shared by line, polygon, ellipse, and rectangle elements.</summary>
public sealed partial class GeometricProperties : IElementProperties, INotifyPropertyChanged
{
    /// <summary>
    /// Besides its callout meaning, CalculateDefaultCurveControl uses this 0.18 as the sideways
    /// offset of a new curve's control point, measured as a fraction of the chord vector.
    /// </summary>
    public const double DefaultCalloutWidthRatio = 0.18;
    public const double DefaultCalloutHeightRatio = 0.06;
    /// <summary>
    /// Initial value of _calloutFontSize. It is also the fallback for non-finite sizes in the
    /// setter and on import, and the value ExportProperties treats as unchanged.
    /// </summary>
    public const float DefaultCalloutFontSize = 36f;
    /// <summary>
    /// Upper bound for the centerline outline width. The setter, TransformGeometry and
    /// ImportProperties all clamp to it.
    /// </summary>
    private const float MaximumLineOutlineThickness = 300f;
    /// <summary>
    /// A fraction of the shorter box side, assigned by ShapeKind when it switches to RoundRectangle
    /// with no radius set; on a 100×50 box the hit test turns 0.22 into an 11-pixel radius.
    /// </summary>
    public const double DefaultRoundRectangleCornerRadius = 0.22;

    /// <summary>
    /// All starting values come from the field initializers: opaque black main color, a 3-pixel
    /// stroke, no fill, no curve, empty callout texts, white Arial 36 at weight 400 for callout
    /// text, and all-zero shadow fields, so HasShadow starts false.
    /// </summary>
    public GeometricProperties()
    {
    }

    private double _startX;
    private double _startY;
    private double _endX;
    private double _endY;
    /// <summary>
    /// Both are null for a straight line, and HasCurve needs both to hold values. Every writer in
    /// this class sets or clears them as a pair.
    /// </summary>
    private double? _curveControlX;
    private double? _curveControlY;
    /// <summary>Fixed head size in pixels; null derives it from a formula.</summary>
    public double? StartArrowheadLength { get; private set; }
    /// <summary>
    /// Follows the same rule as StartArrowheadLength for the end head. ScaleEndpoints scales it,
    /// and a null value stays null.
    /// </summary>
    public double? EndArrowheadLength { get; private set; }
    /// <summary>
    /// Optional floor for ComputeArrowheadPadding. Null means the floor is 0.
    /// </summary>
    public double? ArrowheadPadding { get; private set; }
    private byte _colorR, _colorG, _colorB;
    /// <summary>
    /// Only alpha has an initializer, so the main color starts as opaque black.
    /// </summary>
    private byte _colorA = 255;
    private float _thickness = 3f;
    /// <summary>
    /// Outline color starts as opaque black. It is exported only while _lineOutlineThickness is
    /// above 0.
    /// </summary>
    private byte _lineOutlineR;
    private byte _lineOutlineG;
    private byte _lineOutlineB;
    private byte _lineOutlineA = 255;
    /// <summary>
    /// A value of 0 disables the outline. Every writer keeps it within [0,
    /// MaximumLineOutlineThickness].
    /// </summary>
    private float _lineOutlineThickness;
    /// <summary>
    /// HasFill is true exactly when _fillA has a value, whatever the other three hold. The hex
    /// getter reads a null R, G or B as 0.
    /// </summary>
    private byte? _fillR;
    private byte? _fillG;
    private byte? _fillB;
    private byte? _fillA;
    /// <summary>
    /// A single radius given as a fraction of the shorter box side, kept in [0, 0.5]. The hit test
    /// uses it only while _cornerRadii is empty.
    /// </summary>
    private double _cornerRadius;
    /// <summary>
    /// Per-corner fractions of the width (X) and height (Y). When not empty they replace
    /// _cornerRadius in the rectangle hit test.
    /// </summary>
    private NormalizedCornerRadii _cornerRadii;
    private GeometricShapeKind _shapeKind;
    private VectorPathData? _vectorPath;
    private GeometricLineStyle _lineStyle;
    private GeometricLineRouting _lineRouting;
    /// <summary>
    /// Kept in [0, 2] by the setter and the import. A value of 0 means smooth geometry, so no
    /// hand-drawn slack is added to padding or tolerance.
    /// </summary>
    private float _roughness;
    /// <summary>
    /// A value of 0 means no seed has been drawn yet. The RoughnessSeed setter stores 0 as 1, so an
    /// explicitly set seed is never taken for that state and replaced.
    /// </summary>
    private int _roughnessSeed;
    private GeometricLineEnding _startEnding;
    private GeometricLineEnding _endEnding;
    /// <summary>
    /// HasCalloutAt tests this bitwise against Start and End. The setter and the import pass it
    /// through NormalizeCalloutAnchor, so undefined values become None.
    /// </summary>
    private GeometricCalloutAnchor _calloutAnchor;
    private string _startCalloutText = string.Empty;
    private string _endCalloutText = string.Empty;
    /// <summary>
    /// A zero width or height makes ComputeCalloutLayout return the default layout, so that balloon
    /// is neither hit nor added to the bounds.
    /// </summary>
    private double _calloutWidth;
    private double _calloutHeight;
    /// <summary>
    /// Offsets of the balloon anchor from its endpoint, in canvas pixels. ScaleEndpoints multiplies
    /// them by the signed factor, so a mirror flips them.
    /// </summary>
    private double _calloutOffsetX;
    private double _calloutOffsetY;
    private string _calloutFontFamily = "Arial";
    private float _calloutFontSize = DefaultCalloutFontSize;
    private int _calloutFontWeight = 400;
    /// <summary>
    /// Callout text starts as opaque white, unlike the main color.
    /// </summary>
    private byte _calloutColorR = 255;
    private byte _calloutColorG = 255;
    private byte _calloutColorB = 255;
    private byte _calloutColorA = 255;
    /// <summary>
    /// HasShadow depends only on alpha. The other shadow channels and metrics are still kept and
    /// exported when alpha is 0.
    /// </summary>
    private byte _shadowR, _shadowG, _shadowB, _shadowA;
    private float _shadowBlur, _shadowDx, _shadowDy;

    /// <summary>Fires when any property changes.</summary>
    public event Action? Changed;

    /// <summary>Raised per property for data bindings.</summary>
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Returns a non-referential preview input safe for a bounded worker-thread read.</summary>
    public GeometricProperties CreateRenderSnapshot()
    {
        // The copy holds only value fields; event subscribers are dropped so the
        // snapshot keeps no references to live listeners.
        if (Volatile.Read(in _suppressCount) != 0)
            throw new InvalidDataException("Geometry render input has an uncommitted batch.");
        // MemberwiseClone makes a shallow field copy, so reference-typed fields are shared with
        // the live instance.
        var clone = (GeometricProperties)MemberwiseClone();
        clone.Changed = null;
        clone.PropertyChanged = null;
        // A BeginBatch on another thread could slip in between the check above and the copy;
        // zeroing the count keeps the clone's Notify from being suppressed.
        clone._suppressCount = 0;
        return clone;
    }
    /// <summary>Counts committed element content edits for worker-preview validation.</summary>
    public long ContentVersion => Interlocked.Read(in _contentVersion);
    /// <summary>
    /// Depth of the open BeginBatch scopes. Notify stays silent while it is above 0.
    /// </summary>
    private int _suppressCount;
    /// <summary>
    /// Incremented by unsuppressed Notify calls, the outermost batch disposal, silent curve edits,
    /// TransformGeometry, ScaleEndpoints and TransformArrowheadLengths; MoveEndpoints leaves it
    /// unchanged. Interlocked keeps the 64-bit reads and writes atomic.
    /// </summary>
    private long _contentVersion;

    // ---- Start / end points ----

    public double StartX
    {
        get => _startX;
        // The comparison is exact, so only a different double counts as a change. Because NaN
        // never equals itself, assigning NaN notifies every time.
        set { if (_startX != value) { _startX = value; Notify(); } }
    }

    public double StartY
    {
        get => _startY;
        set { if (_startY != value) { _startY = value; Notify(); } }
    }

    public double EndX
    {
        get => _endX;
        set { if (_endX != value) { _endX = value; Notify(); } }
    }

    public double EndY
    {
        get => _endY;
        set { if (_endY != value) { _endY = value; Notify(); } }
    }

    /// <summary>Whether this geometric element has a quadratic-Bezier curve.</summary>
    public bool HasCurve => _curveControlX.HasValue && _curveControlY.HasValue;

    /// <summary>Effective curve control point. Returns the midpoint when not curved.</summary>
    public Point2D CurveControlPoint
    {
        // Example: a straight line from (0, 0) to (100, 40) reports (50, 20), the chord midpoint,
        // which SetCurveControlPointCore also treats as "no curve".
        get => HasCurve
            ? new Point2D(_curveControlX!.Value, _curveControlY!.Value)
            : new Point2D((_startX + _endX) * 0.5, (_startY + _endY) * 0.5);
    }

    public GeometricLineRouting LineRouting
    {
        get => _lineRouting;
        set
        {
            // An undefined enum value falls back to Straight instead of being stored.
            GeometricLineRouting normalized = Enum.IsDefined(value) ? value : GeometricLineRouting.Straight;
            if (_lineRouting == normalized) return;
            _lineRouting = normalized;
            // Entering Curved without a control point seeds one from CalculateDefaultCurveControl.
            // Leaving Curved drops the point, so this setter never leaves a control point under
            // Straight or Elbow routing.
            if (normalized == GeometricLineRouting.Curved && !HasCurve)
            {
                Point2D control = CalculateDefaultCurveControl(
                    _startX, _startY, _endX, _endY);
                // With notify false, the curve write only bumps ContentVersion; the Notify below
                // then raises events once for routing and curve together.
                SetCurveControlPointCore(control.X, control.Y, notify: false);
            }
            else if (normalized != GeometricLineRouting.Curved)
            {
                _curveControlX = null;
                _curveControlY = null;
            }
            Notify();
            // Notify names LineRouting through CallerMemberName, so the two derived curve
            // properties are raised by hand. These direct invocations skip Notify's batch check
            // and also fire inside a batch.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCurve)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurveControlPoint)));
        }
    }

    public static Point2D CalculateDefaultCurveControl(
        double startX,
        double startY,
        double endX,
        double endY)
    {
        // Example: (0, 0) to (100, 0) gives delta (100, 0) and control (50 − 0, 0 + 100 × 0.18) =
        // (50, 18). The drawn curve's peak is then at y = 9, half the control offset.
        double deltaX = endX - startX;
        double deltaY = endY - startY;
        // Place the control point on the perpendicular through the chord's midpoint
        // so the new curve visibly bows away from the straight line.
        return new Point2D(
            ((startX + endX) * 0.5) - (deltaY * DefaultCalloutWidthRatio),
            ((startY + endY) * 0.5) + (deltaX * DefaultCalloutWidthRatio));
    }

    /// <summary>Sets the quadratic-Bezier control point in absolute canvas coordinates.</summary>
    public void SetCurveControlPoint(double x, double y)
    {
        // Raises HasCurve and CurveControlPoint only when the stored point actually changes. A
        // point at the chord midpoint clears the curve instead. LineRouting is not changed here.
        SetCurveControlPointCore(x, y, notify: true);
    }

    /// <summary>Returns the line to the original straight segment between its two endpoints.</summary>
    public void ClearCurveControlPoint()
    {
        // An already straight line returns with nothing raised. LineRouting is not touched by this
        // method.
        if (!HasCurve) return;
        _curveControlX = null;
        _curveControlY = null;
        // Notify with an explicit name raises PropertyChanged for HasCurve. CurveControlPoint is
        // raised directly, so it also fires inside a batch.
        Notify(nameof(HasCurve));
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurveControlPoint)));
    }

    /// <summary>Updates curve controls without emitting PropertyChanged; callers must invalidate explicitly.</summary>
    public void SetCurveControlPointSilently(double x, double y)
    {
        // Differs from SetCurveControlPoint only in raising no events. ContentVersion still
        // advances when the point changes.
        SetCurveControlPointCore(x, y, notify: false);
    }

    // ---- Fill color ----

    public byte ColorR
    {
        get => _colorR;
        // Each channel write also raises ColorHex, because the combined string is derived from all
        // four channels.
        set { if (_colorR != value) { _colorR = value; Notify(); Notify(nameof(ColorHex)); } }
    }
    public byte ColorG
    {
        get => _colorG;
        set { if (_colorG != value) { _colorG = value; Notify(); Notify(nameof(ColorHex)); } }
    }
    public byte ColorB
    {
        get => _colorB;
        set { if (_colorB != value) { _colorB = value; Notify(); Notify(nameof(ColorHex)); } }
    }
    public byte ColorA
    {
        get => _colorA;
        set { if (_colorA != value) { _colorA = value; Notify(); Notify(nameof(ColorHex)); } }
    }

    /// <summary>Hex string such as "#FF0000" or "#80FF0000".</summary>
    public string ColorHex
    {
        // Always eight digits with alpha first: opaque red reads "#FFFF0000", even if it was set
        // from a six-digit string.
        get => $"#{_colorA:X2}{_colorR:X2}{_colorG:X2}{_colorB:X2}";
        set
        {
            // Invalid strings are ignored. A valid string is written inside a batch, so the four
            // channels change together and one combined notification follows. There is no equality
            // check, so the notification follows even when the color was already this value.
            if (TryParseHexColor(value, out byte a, out byte r, out byte g, out byte b))
            {
                using var _ = BeginBatch();
                _colorR = r; _colorG = g; _colorB = b; _colorA = a;
            }
        }
    }

    // ---- Line parameters ----

    public float Thickness
    {
        get => _thickness;
        set
        {
            // Non-finite input produces no useful stroke and is ignored.
            if (!float.IsFinite(value)) return;
            // Negative widths become 0. A change of 0.01 or less is ignored, so setting 3.005 on a
            // 3-pixel stroke does nothing.
            float normalized = MathF.Max(0f, value);
            if (MathF.Abs(_thickness - normalized) > 0.01f)
            { _thickness = normalized; Notify(); }
        }
    }

    /// <summary>Hex string for the centerline outline color ("#RRGGBB" or "#AARRGGBB").</summary>
    public string LineOutlineColorHex
    {
        // Same layout as ColorHex: alpha first, always eight digits.
        get => $"#{_lineOutlineA:X2}{_lineOutlineR:X2}{_lineOutlineG:X2}{_lineOutlineB:X2}";
        set
        {
            // Unparseable input and an unchanged color both return without events. The per-channel
            // members below are read-only, so this setter is the single-property way to change the
            // outline color.
            if (!TryParseHexColor(value, out byte a, out byte r, out byte g, out byte b))
                return;
            if (_lineOutlineA == a && _lineOutlineR == r
                && _lineOutlineG == g && _lineOutlineB == b)
                return;
            _lineOutlineA = a; _lineOutlineR = r; _lineOutlineG = g; _lineOutlineB = b;
            // Raises only LineOutlineColorHex; the read-only channel properties get no event of
            // their own.
            Notify();
        }
    }

    public byte LineOutlineR => _lineOutlineR;
    public byte LineOutlineG => _lineOutlineG;
    public byte LineOutlineB => _lineOutlineB;
    public byte LineOutlineA => _lineOutlineA;

    /// <summary>Width in canvas pixels of the centerline outline. 0 = disabled.</summary>
    public float LineOutlineThickness
    {
        get => _lineOutlineThickness;
        set
        {
            if (!float.IsFinite(value)) return;
            // Example: 450 becomes 300 and −5 becomes 0. The 0.01 dead band below is then applied
            // to the clamped value.
            float normalized = Math.Clamp(value, 0f, MaximumLineOutlineThickness);
            if (MathF.Abs(_lineOutlineThickness - normalized) <= 0.01f) return;
            _lineOutlineThickness = normalized;
            Notify();
        }
    }

    // ---- Fill ----

    /// <summary>Whether the polygon or ellipse has a fill.</summary>
    public bool HasFill
    {
        // The fill counts as present exactly when alpha has a value, even if R, G or B is null.
        get => _fillA.HasValue;
        set
        {
            if (value == HasFill) return;
            if (value)
            {
                // Turning the fill on keeps any existing channel and fills only the gaps, with
                // opaque black. Turning it off clears all four, so the next enable starts from
                // black again.
                _fillR  ??= 0;
                _fillG  ??= 0;
                _fillB  ??= 0;
                _fillA  ??= 255;
            }
            else
            {
                _fillR = null;
                _fillG = null;
                _fillB = null;
                _fillA = null;
            }
            // Notify names HasFill. FillColorHex and IsNoFill are derived from it, so they are
            // raised too.
            Notify();
            Notify(nameof(FillColorHex));
            Notify(nameof(IsNoFill));
        }
    }

    public byte? FillR
    {
        get => _fillR;
        set { if (_fillR != value) { _fillR = value; Notify(); Notify(nameof(FillColorHex)); Notify(nameof(HasFill)); } }
    }
    public byte? FillG
    {
        get => _fillG;
        set { if (_fillG != value) { _fillG = value; Notify(); Notify(nameof(FillColorHex)); } }
    }
    public byte? FillB
    {
        get => _fillB;
        set { if (_fillB != value) { _fillB = value; Notify(); Notify(nameof(FillColorHex)); } }
    }
    public byte? FillA
    {
        get => _fillA;
        // Setting FillA to null removes the fill but leaves R, G and B stored, so a later HasFill
        // = true keeps those channels.
        set { if (_fillA != value) { _fillA = value; Notify(); Notify(nameof(FillColorHex)); Notify(nameof(HasFill)); Notify(nameof(IsNoFill)); } }
    }

    public string FillColorHex
    {
        // With no fill the getter reports transparent black rather than the stored channels. With
        // a fill, any null RGB channel reads as 0.
        get => HasFill
            ? $"#{_fillA ?? 255:X2}{_fillR ?? 0:X2}{_fillG ?? 0:X2}{_fillB ?? 0:X2}"
            : "#00000000";
        set
        {
            if (TryParseHexColor(value, out byte a, out byte r, out byte g, out byte b))
            {
                // These are nullable comparisons: while no fill exists the nulls never equal the
                // parsed bytes, so assigning "#00000000" creates a fill whose alpha is 0.
                if (_fillR == r && _fillG == g && _fillB == b && _fillA == a)
                    return;
                // The batch lands all four channels together, and its disposal raises one Changed
                // and the cached generic PropertyChanged.
                using (BeginBatch())
                {
                    _fillR = r; _fillG = g; _fillB = b; _fillA = a;
                }
                // FillColorHex is raised by name after the batch's generic event, outside any
                // suppression.
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(FillColorHex)));
            }
        }
    }

    // ---- Corner rounding ----

    public double CornerRadius
    {
        get => _cornerRadius;
        // Clamped to [0, 0.5] of the shorter side, because the hit test multiplies by min(width,
        // height). On a 100×60 box, 0.5 gives a 30-pixel radius, which rounds the short ends
        // fully.
        set { double v = Math.Clamp(value, 0.0, 0.5); if (_cornerRadius != v) { _cornerRadius = v; Notify(); } }
    }

    /// <summary>Resolved independent corners. Zero preserves the existing single-radius renderer.</summary>
    public NormalizedCornerRadii CornerRadii
    {
        get => _cornerRadii;
        set
        {
            // Clamping is done by NormalizedCornerRadii. The equality check runs on the clamped
            // value, so repeated out-of-range writes of the same corners do not notify.
            NormalizedCornerRadii normalized = value.Clamp();
            if (_cornerRadii == normalized) return;
            _cornerRadii = normalized;
            Notify();
        }
    }

    public VectorPathData? VectorPath
    {
        get => _vectorPath;
        set
        {
            // Paths compare by CanonicalJson with ordinal rules, so two distinct objects with the
            // same JSON count as unchanged, and so does null to null.
            if (string.Equals(_vectorPath?.CanonicalJson, value?.CanonicalJson, StringComparison.Ordinal))
                return;
            _vectorPath = value;
            Notify();
        }
    }

    public GeometricShapeKind ShapeKind
    {
        get => _shapeKind;
        set
        {
            if (_shapeKind == value) return;
            _shapeKind = value;
            // Only a zero radius is replaced, so a custom radius survives the switch. Leaving
            // RoundRectangle keeps whatever radius was in place.
            var radiusAssigned = value == GeometricShapeKind.RoundRectangle && _cornerRadius <= 0;
            if (radiusAssigned)
                _cornerRadius = DefaultRoundRectangleCornerRadius;
            // CornerRadius is raised after the ShapeKind notification, only when it was assigned
            // here, and outside batch suppression.
            Notify();
            if (radiusAssigned)
                PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CornerRadius)));
        }
    }

    // ---- Line style + hand-drawn rendering ----

    /// <summary>Stroke pattern of the line; Solid is the default.</summary>
    public GeometricLineStyle LineStyle
    {
        get => _lineStyle;
        set { if (_lineStyle != value) { _lineStyle = value; Notify(); } }
    }

    /// <summary>0 renders smooth geometry; above 0 the line is drawn hand-drawn style.
    /// Clamped to [0,2].</summary>
    public float Roughness
    {
        get => _roughness;
        set
        {
            if (!float.IsFinite(value)) return;
            // Non-finite input is ignored, finite input is clamped to [0, 2], and moves smaller
            // than 0.01 are dropped before any seed is drawn.
            float normalized = Math.Clamp(value, 0f, 2f);
            if (Math.Abs(_roughness - normalized) < 0.01f) return;
            _roughness = normalized;
            // Lazily materialise a seed the first time the slider moves off Smooth, so
            // an explicitly set seed is kept across later Roughness edits.
            if (_roughness > 0f && _roughnessSeed == 0)
                _roughnessSeed = Random.Shared.Next(1, int.MaxValue);
            Notify();
        }
    }

    /// <summary>Deterministic seed for the hand-drawn irregularity. Random on first
    /// entry into the hand-drawn state, then preserved.</summary>
    public int RoughnessSeed
    {
        get => _roughnessSeed;
        // A value of 0 is stored as 1, because the Roughness setter reads a 0 seed as "not drawn
        // yet" and would replace it with a random one.
        set { int normalized = value == 0 ? 1 : value; if (_roughnessSeed == normalized) return; _roughnessSeed = normalized; Notify(); }
    }

    /// <summary>Compatibility projection for the line arrow toggle. Turning it on selects
    /// an arrow ending; turning it off clears only arrow endings.</summary>
    public bool StartArrow
    {
        get => _startEnding is GeometricLineEnding.Arrow or GeometricLineEnding.OpenArrow;
        set
        {
            // Example: with OpenArrow, true gives Arrow and false gives None. With a non-arrow
            // ending stored, true replaces it with Arrow and false leaves it unchanged.
            GeometricLineEnding ending = value
                ? GeometricLineEnding.Arrow
                : (_startEnding is GeometricLineEnding.Arrow or GeometricLineEnding.OpenArrow
                    ? GeometricLineEnding.None : _startEnding);
            if (_startEnding == ending) return;
            _startEnding = ending;
            // Notify names StartArrow, so StartEnding is raised directly, also inside a batch.
            Notify();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartEnding)));
        }
    }

    /// <summary>See <see cref="StartArrow"/>. Mutually independent from StartArrow.</summary>
    public bool EndArrow
    {
        get => _endEnding is GeometricLineEnding.Arrow or GeometricLineEnding.OpenArrow;
        set
        {
            GeometricLineEnding ending = value
                ? GeometricLineEnding.Arrow
                : (_endEnding is GeometricLineEnding.Arrow or GeometricLineEnding.OpenArrow
                    ? GeometricLineEnding.None : _endEnding);
            if (_endEnding == ending) return;
            _endEnding = ending;
            Notify();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EndEnding)));
        }
    }

    public GeometricLineEnding StartEnding
    {
        // A start callout overrides the stored ending in the getter, so reading back can differ
        // from what was set. _startEnding itself stays untouched and shows again once that balloon
        // is removed.
        get => HasStartCallout ? GeometricLineEnding.Callout : _startEnding;
        set => SetLineEnding(start: true, value);
    }

    public GeometricLineEnding EndEnding
    {
        get => HasEndCallout ? GeometricLineEnding.Callout : _endEnding;
        set => SetLineEnding(start: false, value);
    }

    public bool IsNoFill
    {
        get => !HasFill;
        // Inverse view of HasFill. Setting it runs HasFill's logic and raises HasFill's
        // notifications.
        set => HasFill = !value;
    }

    // ---- Callout ----

    public bool HasCallout => _calloutAnchor != GeometricCalloutAnchor.None;
    public bool HasStartCallout => HasCalloutAt(GeometricCalloutAnchor.Start);
    public bool HasEndCallout => HasCalloutAt(GeometricCalloutAnchor.End);

    public GeometricCalloutAnchor CalloutAnchor
    {
        get => _calloutAnchor;
        set
        {
            // Undefined values become None before the comparison, so an invalid write can clear
            // the anchor.
            GeometricCalloutAnchor normalized = NormalizeCalloutAnchor(value);
            if (_calloutAnchor == normalized) return;
            _calloutAnchor = normalized;
            Notify();
            // Changing the anchor changes five derived getters, so each is raised by name. These
            // direct raises are not suppressed by a batch.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasCallout)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasStartCallout)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(HasEndCallout)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StartEnding)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(EndEnding)));
        }
    }

    /// <summary>Compatibility projection: exposes the highest-priority balloon when both balloons exist.</summary>
    public string CalloutText
    {
        // When an end balloon exists, no start balloon exists, or the start text is empty, this
        // shows the end text. Otherwise it shows the start text.
        get => HasEndCallout || !HasStartCallout || _startCalloutText.Length == 0
            ? _endCalloutText
            : _startCalloutText;
        set
        {
            // Null becomes an empty string. The text goes to the start balloon when one exists,
            // and to the end text when an end balloon exists or no start balloon does. With both
            // balloons both texts get the same value; with neither, only the end text changes.
            string normalized = value ?? string.Empty;
            if (HasStartCallout)
                StartCalloutText = normalized;
            if (HasEndCallout || !HasStartCallout)
                EndCalloutText = normalized;
        }
    }

    public string StartCalloutText
    {
        get => _startCalloutText;
        set
        {
            // Line breaks are normalized so comparison and export see one form. For example,
            // "a\r\nb\rc" is stored as "a\nb\nc".
            string normalized = (value ?? string.Empty)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n');
            if (string.Equals(_startCalloutText, normalized, StringComparison.Ordinal)) return;
            _startCalloutText = normalized;
            Notify();
            // CalloutText may be projecting this text, so it is raised as well.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalloutText)));
        }
    }

    public string EndCalloutText
    {
        get => _endCalloutText;
        set
        {
            string normalized = (value ?? string.Empty)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n');
            if (string.Equals(_endCalloutText, normalized, StringComparison.Ordinal)) return;
            _endCalloutText = normalized;
            Notify();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalloutText)));
        }
    }

    public double CalloutWidth
    {
        get => _calloutWidth;
        set
        {
            // Non-finite input becomes 0, and negatives clamp to 0. A zero width hides this
            // balloon in ComputeCalloutLayout, in the hit test and in the bounds.
            double normalized = NormalizeCalloutDimension(value);
            if (_calloutWidth == normalized) return;
            _calloutWidth = normalized;
            Notify();
        }
    }

    public double CalloutHeight
    {
        get => _calloutHeight;
        set
        {
            double normalized = NormalizeCalloutDimension(value);
            if (_calloutHeight == normalized) return;
            _calloutHeight = normalized;
            Notify();
        }
    }

    public double CalloutOffsetX
    {
        get => _calloutOffsetX;
        set
        {
            // Offsets may be negative; only NaN and infinities are replaced by 0.
            double normalized = NormalizeFinite(value);
            if (_calloutOffsetX == normalized) return;
            _calloutOffsetX = normalized;
            Notify();
        }
    }

    public double CalloutOffsetY
    {
        get => _calloutOffsetY;
        set
        {
            double normalized = NormalizeFinite(value);
            if (_calloutOffsetY == normalized) return;
            _calloutOffsetY = normalized;
            Notify();
        }
    }

    public string CalloutFontFamily
    {
        get => _calloutFontFamily;
        set
        {
            // Null, empty or whitespace names fall back to Arial. Other names are stored verbatim
            // and compared ordinally, so a change of case counts as a change.
            string normalized = string.IsNullOrWhiteSpace(value) ? "Arial" : value;
            if (string.Equals(_calloutFontFamily, normalized, StringComparison.Ordinal)) return;
            _calloutFontFamily = normalized;
            Notify();
        }
    }

    public float CalloutFontSize
    {
        get => _calloutFontSize;
        set
        {
            // Unlike Thickness, non-finite input resets to 36 instead of being ignored. Finite
            // input is raised to at least 1 before the 0.01 dead band applies.
            float normalized = float.IsFinite(value)
                ? MathF.Max(1f, value)
                : DefaultCalloutFontSize;
            if (MathF.Abs(_calloutFontSize - normalized) <= 0.01f) return;
            _calloutFontSize = normalized;
            Notify();
        }
    }

    public int CalloutFontWeight
    {
        get => _calloutFontWeight;
        set
        {
            // Example: 50 becomes 100 and 1000 becomes 900. Values in between, such as 550, are
            // kept exactly.
            int normalized = Math.Clamp(value, 100, 900);
            if (_calloutFontWeight == normalized) return;
            _calloutFontWeight = normalized;
            Notify();
            // CalloutIsBold is derived from the weight, so it is raised after every stored change.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalloutIsBold)));
        }
    }

    public bool CalloutIsBold
    {
        // Bold means a weight of 700 or more. Clearing bold always writes 400, so a stored 600 or
        // 800 is replaced.
        get => _calloutFontWeight >= 700;
        set => CalloutFontWeight = value ? 700 : 400;
    }

    public byte CalloutColorR
    {
        get => _calloutColorR;
        set { if (_calloutColorR != value) { _calloutColorR = value; Notify(); Notify(nameof(CalloutColorHex)); } }
    }

    public byte CalloutColorG
    {
        get => _calloutColorG;
        set { if (_calloutColorG != value) { _calloutColorG = value; Notify(); Notify(nameof(CalloutColorHex)); } }
    }

    public byte CalloutColorB
    {
        get => _calloutColorB;
        set { if (_calloutColorB != value) { _calloutColorB = value; Notify(); Notify(nameof(CalloutColorHex)); } }
    }

    public byte CalloutColorA
    {
        get => _calloutColorA;
        set { if (_calloutColorA != value) { _calloutColorA = value; Notify(); Notify(nameof(CalloutColorHex)); } }
    }

    public string CalloutColorHex
    {
        get => $"#{_calloutColorA:X2}{_calloutColorR:X2}{_calloutColorG:X2}{_calloutColorB:X2}";
        set
        {
            // Invalid input and an unchanged color both return early. "#FF8800" stores alpha 255,
            // red 255, green 136 and blue 0.
            if (!TryParseHexColor(value, out byte a, out byte r, out byte g, out byte b)
                || (_calloutColorA == a && _calloutColorR == r && _calloutColorG == g && _calloutColorB == b))
                return;
            _calloutColorA = a;
            _calloutColorR = r;
            _calloutColorG = g;
            _calloutColorB = b;
            // Notify names CalloutColorHex, so the four channel properties are raised directly
            // afterwards.
            Notify();
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalloutColorR)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalloutColorG)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalloutColorB)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CalloutColorA)));
        }
    }

    /// <summary>Text box bounds in canvas-pixel space after active offsets.</summary>
    public Rect2D CalloutTextBounds => UnionCalloutBounds(
        StartCalloutTextBounds, EndCalloutTextBounds);

    /// <summary>
    /// Recomputed from the current endpoints on every read. The result is empty when that balloon
    /// is absent or has no size.
    /// </summary>
    public Rect2D StartCalloutTextBounds =>
        ComputeCalloutLayout(_startX, _startY, _endX, _endY, GeometricCalloutAnchor.Start).TextBounds;

    public Rect2D EndCalloutTextBounds =>
        ComputeCalloutLayout(_startX, _startY, _endX, _endY, GeometricCalloutAnchor.End).TextBounds;

    /// <summary>
    /// Prefers the end balloon when it exists; otherwise uses the start layout, which is itself
    /// empty without a start balloon.
    /// </summary>
    public GeometricCalloutLayout CalloutLayout => ComputeCalloutLayout(
        _startX, _startY, _endX, _endY,
        HasEndCallout ? GeometricCalloutAnchor.End : GeometricCalloutAnchor.Start);

    // ---- Shadow ----

    public bool HasShadow => _shadowA > 0;

    public byte ShadowR
    {
        get => _shadowR;
        set { if (_shadowR != value) { _shadowR = value; Notify(); } }
    }
    public byte ShadowG
    {
        get => _shadowG;
        set { if (_shadowG != value) { _shadowG = value; Notify(); } }
    }
    public byte ShadowB
    {
        get => _shadowB;
        set { if (_shadowB != value) { _shadowB = value; Notify(); } }
    }
    public byte ShadowA
    {
        get => _shadowA;
        // Alpha alone decides HasShadow, so only alpha changes raise it.
        set { if (_shadowA != value) { _shadowA = value; Notify(); Notify(nameof(HasShadow)); } }
    }

    public float ShadowBlur
    {
        get => _shadowBlur;
        set
        {
            if (!float.IsFinite(value)) return;
            // Blur stays finite and non-negative; the offsets below may be negative.
            float normalized = MathF.Max(0f, value);
            if (MathF.Abs(_shadowBlur - normalized) > 0.01f) { _shadowBlur = normalized; Notify(); }
        }
    }
    public float ShadowDx
    {
        get => _shadowDx;
        set
        {
            if (!float.IsFinite(value)) return;
            if (MathF.Abs(_shadowDx - value) > 0.01f) { _shadowDx = value; Notify(); }
        }
    }
    public float ShadowDy
    {
        get => _shadowDy;
        set
        {
            if (!float.IsFinite(value)) return;
            if (MathF.Abs(_shadowDy - value) > 0.01f) { _shadowDy = value; Notify(); }
        }
    }

    // ---- Hit test ----

    /// <summary>Checks whether the given point lies within tolerance distance of the centerline or an arrowhead.</summary>
    public bool PreciseHitTest(Point2D point, Rect2D elementBounds)
        => PreciseHitTest(point, elementBounds, ElementType.Line);

    /// <summary>Type-aware geometric hit test. Closed shapes match their exact
    /// geometry rather than only the enclosing rectangle.</summary>
    public bool PreciseHitTest(Point2D point, Rect2D elementBounds, ElementType elementType)
    {
        // Hand-drawn rendering displaces the stroke, so the tolerance grows with roughness.
        double handDrawnSlack = Math.Min(24.0, _roughness * Math.Max(1.25, _thickness * 0.4));
        // Example: thickness 3, no outline and roughness 0 give 1.5 + 0 + 2 + 0 = 3.5, raised to
        // the 5-pixel floor. Thickness 20 with roughness 1 gives slack min(24, 1 × 8) = 8 and
        // tolerance 10 + 2 + 8 = 20. The same tolerance, slack included, is used for closed
        // shapes.
        double tolerance = Math.Max(5.0, _thickness / 2f + _lineOutlineThickness + 2f + handDrawnSlack);
        // Balloons are tested first and for every element type, so a point on a balloon hits even
        // where the shape or line itself would miss.
        if (IsCalloutHit(ComputeCalloutLayout(_startX, _startY, _endX, _endY, GeometricCalloutAnchor.Start), point, tolerance)
            || IsCalloutHit(ComputeCalloutLayout(_startX, _startY, _endX, _endY, GeometricCalloutAnchor.End), point, tolerance))
            return true;
        if (elementType is ElementType.Line or ElementType.Arrow)
        {
            // A point near the stroke hits before any head is considered. The stroke can be
            // straight, an elbow or a sampled curve.
            if (DistanceToLineGeometry(point) <= tolerance) return true;
            // An Arrow element with no explicit endings still has an end head. This matches
            // ComputeFixedArrowheadBounds and ComputeArrowheadPadding.
            bool hasArrow = elementType == ElementType.Arrow
                && StartEnding == GeometricLineEnding.None && EndEnding == GeometricLineEnding.None;
            Point2D curveControl = CurveControlPoint;
            GetElbowPoints(out Point2D elbowA, out Point2D elbowB);
            // Each head points along its own leg: toward the adjacent elbow point, the curve
            // control, or the opposite endpoint on a straight line.
            Point2D startDirectionPoint = LineRouting == GeometricLineRouting.Elbow
                ? elbowA : (HasCurve ? curveControl : new Point2D(_endX, _endY));
            Point2D endDirectionPoint = LineRouting == GeometricLineRouting.Elbow
                ? elbowB : (HasCurve ? curveControl : new Point2D(_startX, _startY));
            if (IsArrowEnding(StartEnding)
                && IsPointInArrowhead(point, startDirectionPoint.X, startDirectionPoint.Y,
                    _startX, _startY, tolerance, isStart: true))
                return true;
            return (IsArrowEnding(EndEnding) || hasArrow)
                && IsPointInArrowhead(point, endDirectionPoint.X, endDirectionPoint.Y,
                    _endX, _endY, tolerance, isStart: false);
        }
        // All other element types use the closed-shape test over the box spanned by the endpoints.
        return HitTestShape(point, elementType, tolerance);
    }

    /// <summary>Computes the element bounds, including stroke thickness, outline thickness,
    /// and arrowheads, as a screen rectangle in canvas-local coordinates.</summary>
    public Rect2D ComputeBounds(ElementType elementType = ElementType.Line)
    {
        // Starts from the endpoint box. A curve's control point is never added directly; only the
        // curve's real extrema are added below.
        double minX = Math.Min(_startX, _endX);
        double minY = Math.Min(_startY, _endY);
        double maxX = Math.Max(_startX, _endX);
        double maxY = Math.Max(_startY, _endY);

        bool isLineGeometry = elementType is ElementType.Line or ElementType.Arrow;
        // Only line geometry is curved. For shapes the endpoints span the box, and any stored
        // control point is ignored here.
        if (isLineGeometry && HasCurve)
            ExpandBoundsForQuadraticCurve(ref minX, ref minY, ref maxX, ref maxY);

        // Plus the stroke width, centerline outline, and arrowhead padding.
        double pad = ComputeGeometryPadding(elementType);
        // Example: a 100-pixel horizontal line at thickness 4, with no outline, roughness or
        // heads, is padded by 4 and becomes a box 108 wide and 8 tall.
        minX -= pad;
        minY -= pad;
        maxX += pad;
        maxY += pad;

        // A fixed head is geometry, not an antialiasing fringe: its far corner and
        // base extend past the tip, so they must enlarge the bounds or the tip clips out.
        if (this.ComputeFixedArrowheadBounds(elementType, _startX, _startY, _endX, _endY) is Rect2D head)
        {
            minX = Math.Min(minX, head.Left);
            minY = Math.Min(minY, head.Top);
            maxX = Math.Max(maxX, head.Right);
            maxY = Math.Max(maxY, head.Bottom);
        }

        // Both balloons are folded in for every element type. The local function skips empty
        // layouts.
        ExpandCalloutBounds(GeometricCalloutAnchor.Start);
        ExpandCalloutBounds(GeometricCalloutAnchor.End);

        // Width and height are at least 1, so a zero-length element still has a non-empty box.
        return new Rect2D(minX, minY,
            Math.Max(1.0, maxX - minX),
            Math.Max(1.0, maxY - minY));

        // Captures minX through maxY from the enclosing method and widens them in place.
        void ExpandCalloutBounds(GeometricCalloutAnchor anchor)
        {
            Rect2D calloutBounds = ComputeCalloutLayout(_startX, _startY, _endX, _endY, anchor).TextBounds;
            if (calloutBounds.Width <= 0 || calloutBounds.Height <= 0) return;
            minX = Math.Min(minX, calloutBounds.Left);
            minY = Math.Min(minY, calloutBounds.Top);
            maxX = Math.Max(maxX, calloutBounds.Right);
            maxY = Math.Max(maxY, calloutBounds.Bottom);
        }
    }

    /// <summary>Returns the outward geometry expansion retained around both the renderer and hit test.</summary>
    public double ComputeGeometryPadding(ElementType elementType)
    {
        // Example: thickness 4 and outline 1 give 2 + 1 + 2 = 5. A line with roughness 0.5 adds
        // min(24, 0.5 × max(1.25, 1.6)) = 0.8, for 5.8. A larger arrowhead padding then replaces
        // that total.
        double padding = _thickness / 2f + _lineOutlineThickness + 2f;
        // Line geometry also reserves room for the hand-drawn displacement.
        bool isLineGeometry = elementType is ElementType.Line or ElementType.Arrow;
        if (isLineGeometry)
            padding += Math.Min(24.0, _roughness * Math.Max(1.25, _thickness * 0.4));
        // Takes the larger of stroke padding and head padding, not their sum.
        return Math.Max(padding, ComputeArrowheadPadding(elementType));
    }

    /// <summary>Returns the padding covered by arrowheads at either geometry end.</summary>
    public double ComputeArrowheadPadding(ElementType elementType)
    {
        double padding = 0;
        // Heads count for explicit arrow endings on lines, and always for an Arrow element,
        // whatever its endings.
        if (elementType is ElementType.Line or ElementType.Arrow
            && (IsArrowEnding(StartEnding) || IsArrowEnding(EndEnding) || elementType == ElementType.Arrow))
        {
            double lineLength = Math.Sqrt((_endX - _startX) * (_endX - _startX)
                + (_endY - _startY) * (_endY - _startY));
            // On the full chord, half the larger head is reserved. A 200-pixel line at thickness 3
            // gets heads of min(90, max(24, 15)) = 24 and so padding 12.
            if (lineLength >= 1.0)
            {
                padding = Math.Max(padding, Math.Max(
                    ResolveArrowheadLength(true, lineLength, _thickness),
                    ResolveArrowheadLength(false, lineLength, _thickness)) * 0.5);
            }
            // A curved line also measures each head on its own leg and reserves the full head
            // length, which can exceed the half-length taken from the chord.
            if (HasCurve)
            {
                Point2D curveControl = CurveControlPoint;
                double startToControl = Math.Sqrt((curveControl.X - _startX) * (curveControl.X - _startX)
                    + (curveControl.Y - _startY) * (curveControl.Y - _startY));
                double controlToEnd = Math.Sqrt((_endX - curveControl.X) * (_endX - curveControl.X)
                    + (_endY - curveControl.Y) * (_endY - curveControl.Y));
                // A head is anchored on its own directional leg, so its drawn size
                // depends on that leg's length.
                padding = Math.Max(padding, Math.Max(
                    ResolveArrowheadLength(true, startToControl, _thickness),
                    ResolveArrowheadLength(false, controlToEnd, _thickness)));
            }
        }
        // A stored ArrowheadPadding acts as a floor. Null means no floor.
        return Math.Max(padding, ArrowheadPadding ?? 0.0);
    }

    // ---- Serialization ----

    public Dictionary<string, object> ExportProperties()
    {
        // Endpoints, main color and thickness are always written. Every number, including bytes
        // and enums, is stored as a double, which is the type ImportProperties checks for.
        var dict = new Dictionary<string, object>
        {
            ["startX"] = _startX, ["startY"] = _startY,
            ["endX"] = _endX, ["endY"] = _endY,
            ["colorR"] = (double)_colorR, ["colorG"] = (double)_colorG,
            ["colorB"] = (double)_colorB, ["colorA"] = (double)_colorA,
            ["thickness"] = (double)_thickness,
        };
        // Head lengths appear only when fixed. An absent key imports as null, meaning the formula
        // applies.
        if (StartArrowheadLength is double exportedStartArrowheadLength)
            dict["startArrowheadLength"] = exportedStartArrowheadLength;
        if (EndArrowheadLength is double exportedEndArrowheadLength)
            dict["endArrowheadLength"] = exportedEndArrowheadLength;
        if (ArrowheadPadding is double exportedArrowheadPadding)
            dict["arrowheadPadding"] = exportedArrowheadPadding;
        // Outline keys are written only for a positive width. On import, missing channels fall
        // back to opaque black and a missing width to 0.
        if (_lineOutlineThickness > 0f)
        {
            dict["lineOutlineR"] = (double)_lineOutlineR;
            dict["lineOutlineG"] = (double)_lineOutlineG;
            dict["lineOutlineB"] = (double)_lineOutlineB;
            dict["lineOutlineA"] = (double)_lineOutlineA;
            dict["lineOutlineThickness"] = (double)_lineOutlineThickness;
        }
        // The fill is written only when all four channels exist. A fill with alpha but a null
        // channel is therefore exported as having no fill keys.
        if (_fillR.HasValue && _fillG.HasValue && _fillB.HasValue && _fillA.HasValue)
        {
            dict["fillR"] = (double)_fillR.Value; dict["fillG"] = (double)_fillG.Value;
            dict["fillB"] = (double)_fillB.Value; dict["fillA"] = (double)_fillA.Value;
        }
        if (_cornerRadius > 0)
            dict["cornerRadius"] = _cornerRadius;
        if (!_cornerRadii.IsEmpty)
        {
            dict["cornerTopLeftX"] = _cornerRadii.TopLeftX;
            dict["cornerTopLeftY"] = _cornerRadii.TopLeftY;
            dict["cornerTopRightX"] = _cornerRadii.TopRightX;
            dict["cornerTopRightY"] = _cornerRadii.TopRightY;
            dict["cornerBottomRightX"] = _cornerRadii.BottomRightX;
            dict["cornerBottomRightY"] = _cornerRadii.BottomRightY;
            dict["cornerBottomLeftX"] = _cornerRadii.BottomLeftX;
            dict["cornerBottomLeftY"] = _cornerRadii.BottomLeftY;
        }
        // Rectangle is the default and is written as absent.
        if (_shapeKind != GeometricShapeKind.Rectangle)
            dict["shapeKind"] = (double)_shapeKind;
        // The path is stored as its canonical JSON string and rebuilt with VectorPathData.Parse on
        // import.
        if (_vectorPath is not null)
            dict["vectorPath"] = _vectorPath.CanonicalJson;
        // Default style values (Solid / Straight / Smooth) are written as absent.
        if (_lineStyle != GeometricLineStyle.Solid)
            dict["lineStyle"] = (double)_lineStyle;
        if (_lineRouting != GeometricLineRouting.Straight)
            dict["lineRouting"] = (double)_lineRouting;
        if (_roughness > 0)
        {
            dict["roughness"] = (double)_roughness;
            // A seed is only meaningful with a nonzero roughness displacing the path,
            // so readers can safely ignore it when roughness is absent or 0.
            dict["roughnessSeed"] = (double)_roughnessSeed;
        }
        // Both the ending enum and the legacy arrow flags are written. On import the enum wins
        // when present, and the flags only choose its fallback.
        if (_startEnding != GeometricLineEnding.None)
            dict["startEnding"] = (double)_startEnding;
        if (StartArrow) dict["startArrow"] = true;
        if (_endEnding != GeometricLineEnding.None)
            dict["endEnding"] = (double)_endEnding;
        if (EndArrow) dict["endArrow"] = true;
        if (HasCurve)
        {
            dict["curveControlX"] = _curveControlX!.Value;
            dict["curveControlY"] = _curveControlY!.Value;
        }
        // The callout block is written as a unit once any callout field differs from its starting
        // value. Otherwise none of its keys appear, and import restores those same starting
        // values.
        if (_calloutAnchor != GeometricCalloutAnchor.None
            || _startCalloutText.Length != 0
            || _endCalloutText.Length != 0
            || _calloutWidth != 0
            || _calloutHeight != 0
            || _calloutOffsetX != 0
            || _calloutOffsetY != 0
            || !string.Equals(_calloutFontFamily, "Arial", StringComparison.Ordinal)
            || _calloutFontSize != DefaultCalloutFontSize
            || _calloutFontWeight != 400
            || _calloutColorR != 255
            || _calloutColorG != 255
            || _calloutColorB != 255
            || _calloutColorA != 255)
        {
            if (_calloutAnchor != GeometricCalloutAnchor.None)
                dict["calloutAnchor"] = (double)_calloutAnchor;
            dict["startCalloutText"] = _startCalloutText;
            dict["endCalloutText"] = _endCalloutText;
            // Compatibility for single-text readers: this is the highest-priority visible balloon.
            dict["calloutText"] = HasEndCallout ? _endCalloutText : _startCalloutText;
            dict["calloutWidth"] = _calloutWidth;
            dict["calloutHeight"] = _calloutHeight;
            dict["calloutFontFamily"] = _calloutFontFamily;
            dict["calloutFontSize"] = (double)_calloutFontSize;
            dict["calloutFontWeight"] = (double)_calloutFontWeight;
            dict["calloutColorR"] = (double)_calloutColorR;
            dict["calloutColorG"] = (double)_calloutColorG;
            dict["calloutColorB"] = (double)_calloutColorB;
            dict["calloutColorA"] = (double)_calloutColorA;
            dict["calloutOffsetX"] = _calloutOffsetX;
            dict["calloutOffsetY"] = _calloutOffsetY;
        }
        // Shadow keys are written once any shadow field is nonzero. Alpha is omitted at 0, and
        // import reads a missing alpha as 0, so the round trip holds.
        if (_shadowR != 0 || _shadowG != 0 || _shadowB != 0 || _shadowA != 0
            || _shadowBlur != 0 || _shadowDx != 0 || _shadowDy != 0)
        {
            dict["shadowR"] = (double)_shadowR; dict["shadowG"] = (double)_shadowG;
            dict["shadowB"] = (double)_shadowB;
            if (_shadowA > 0) dict["shadowA"] = (double)_shadowA;
            dict["shadowBlur"] = (double)_shadowBlur; dict["shadowDx"] = (double)_shadowDx;
            dict["shadowDy"] = (double)_shadowDy;
        }
        return dict;
    }

    // ---- Drag support ----

    /// <summary>Moves the start and end points by (dx, dy). Used to reflect a drag from the element body.</summary>
    public void MoveEndpoints(double dx, double dy)
    {
        // Fields are written directly: no event is raised and ContentVersion does not change.
        // Callout offsets are relative to the endpoints, so the balloons move with them unchanged.
        _startX += dx;
        _startY += dy;
        _endX   += dx;
        _endY   += dy;
        // The control point moves by the same delta, so the curve keeps its shape.
        if (HasCurve)
        {
            _curveControlX += dx;
            _curveControlY += dy;
        }
    }

    /// <summary>Sets start/end points without notifying. Callers must raise change notification.</summary>
    public void TransformEndpoints(double startX, double startY, double endX, double endY)
        => TransformGeometry(startX, startY, endX, endY, _calloutWidth, _calloutHeight,
            _calloutOffsetX, _calloutOffsetY, _curveControlX, _curveControlY);

    /// <summary>Commits one atomic transform result, including style metrics whose
    /// effective value is recomputed by the transform, without emitting per-property
    /// notifications. Callers raise the element and geometry notification once.</summary>
    public void TransformGeometry(
        double startX,
        double startY,
        double endX,
        double endY,
        double calloutWidth,
        double calloutHeight,
        double calloutOffsetX,
        double calloutOffsetY,
        double? curveControlX = null,
        double? curveControlY = null,
        float? thickness = null,
        float? lineOutlineThickness = null)
    {
        // The endpoints are written before the curve, so SetCurveControlPointCore compares the
        // control point against the new chord midpoint. A control at that midpoint, or one omitted
        // as null, clears the curve.
        _startX = startX;
        _startY = startY;
        _endX = endX;
        _endY = endY;
        // Callout size and offsets get the same normalization as their setters: non-finite values
        // become 0, and sizes never go below 0.
        _calloutWidth = double.IsFinite(calloutWidth) ? Math.Max(0.0, calloutWidth) : 0.0;
        _calloutHeight = double.IsFinite(calloutHeight) ? Math.Max(0.0, calloutHeight) : 0.0;
        _calloutOffsetX = double.IsFinite(calloutOffsetX) ? calloutOffsetX : 0.0;
        _calloutOffsetY = double.IsFinite(calloutOffsetY) ? calloutOffsetY : 0.0;
        SetCurveControlPointCore(curveControlX, curveControlY, notify: false);
        // A null or non-finite style metric leaves the current value in place.
        if (thickness is float normalizedThickness && float.IsFinite(normalizedThickness))
            _thickness = MathF.Max(0f, normalizedThickness);
        if (lineOutlineThickness is float normalizedOutline
            && float.IsFinite(normalizedOutline))
        {
            _lineOutlineThickness = Math.Clamp(
                normalizedOutline, 0f, MaximumLineOutlineThickness);
        }
        // One version bump for the whole transform, on top of any bump from the curve write. No
        // event is raised.
        Interlocked.Increment(ref _contentVersion);
    }

    /// <summary>Scales start/end/callout by the given factor. Used to reflect scale from the element body.</summary>
    public void ScaleEndpoints(double centerX, double centerY, double factor)
    {
        // Points scale about the center by the signed factor, so −1 mirrors them: start (10, 0)
        // about center (0, 0) becomes (−10, 0).
        _startX = centerX + (_startX - centerX) * factor;
        _startY = centerY + (_startY - centerY) * factor;
        _endX = centerX + (_endX - centerX) * factor;
        _endY = centerY + (_endY - centerY) * factor;
        if (HasCurve)
        {
            _curveControlX = centerX + (_curveControlX!.Value - centerX) * factor;
            _curveControlY = centerY + (_curveControlY!.Value - centerY) * factor;
        }
        // Sizes scale by the absolute factor and stay non-negative. Offsets keep the sign, so a
        // mirrored balloon moves to the mirrored side.
        _calloutWidth *= Math.Abs(factor);
        _calloutHeight *= Math.Abs(factor);
        _calloutOffsetX *= factor;
        _calloutOffsetY *= factor;
        _thickness = MathF.Max(0f, _thickness * (float)Math.Abs(factor));
        _lineOutlineThickness = MathF.Max(0f, _lineOutlineThickness * (float)Math.Abs(factor));
        // Lifted nullable multiplication keeps a null head length null, so a formula-driven head
        // stays formula-driven.
        StartArrowheadLength = StartArrowheadLength * Math.Abs(factor);
        EndArrowheadLength = EndArrowheadLength * Math.Abs(factor);
        ArrowheadPadding = ArrowheadPadding * Math.Abs(factor);
        // ContentVersion advances, but nothing is raised.
        Interlocked.Increment(ref _contentVersion);
    }

    // ---- Deserialization ----

    /// <summary>Atomically restores all geometric properties without per-property notification; caller raises the element notification once.</summary>
    public void ImportProperties(Dictionary<string, object> dict)
    {
        // One batch covers the whole import. Field writes here raise nothing, and the disposal at
        // method exit raises one combined notification and bumps ContentVersion.
        using var _ = BeginBatch();
        StartArrowheadLength = ReadArrowheadLength(dict, "startArrowheadLength");
        EndArrowheadLength = ReadArrowheadLength(dict, "endArrowheadLength");
        ArrowheadPadding = ReadArrowheadLength(dict, "arrowheadPadding");
        // Endpoints, main color and thickness change only when their keys exist. Most fields below
        // reset to their defaults when their keys are missing, so a partial dictionary keeps the
        // geometry but not the styling.
        if (dict.TryGetValue("startX", out var x0) && x0 is double v0) _startX = v0;
        if (dict.TryGetValue("startY", out var y0) && y0 is double v1) _startY = v1;
        if (dict.TryGetValue("endX", out var x1) && x1 is double v2) _endX = v2;
        if (dict.TryGetValue("endY", out var y1) && y1 is double v3) _endY = v3;
        // These channels are cast straight from the double, so 127.9 is stored as 127; ReadByte,
        // used further down, rounds instead.
        if (dict.TryGetValue("colorR", out var cr) && cr is double d0) _colorR = (byte)d0;
        if (dict.TryGetValue("colorG", out var cg) && cg is double d1) _colorG = (byte)d1;
        if (dict.TryGetValue("colorB", out var cb) && cb is double d2) _colorB = (byte)d2;
        if (dict.TryGetValue("colorA", out var ca) && ca is double d3) _colorA = (byte)d3;
        // A non-finite thickness resets to the 3-pixel default, and a negative one becomes 0.
        if (dict.TryGetValue("thickness", out var th) && th is double d4)
            _thickness = double.IsFinite(d4) ? (float)Math.Max(0, d4) : 3f;
        _lineOutlineR = ReadByte(dict, "lineOutlineR", 0);
        _lineOutlineG = ReadByte(dict, "lineOutlineG", 0);
        _lineOutlineB = ReadByte(dict, "lineOutlineB", 0);
        _lineOutlineA = ReadByte(dict, "lineOutlineA", 255);
        _lineOutlineThickness = dict.TryGetValue("lineOutlineThickness", out var lo) && lo is double lot
            && double.IsFinite(lot)
            ? Math.Clamp((float)lot, 0f, MaximumLineOutlineThickness) : 0f;
        // The fill starts cleared, so a payload without fill keys imports as no fill. A payload
        // with only fillA yields a fill whose RGB channels are null.
        _fillR = null; _fillG = null; _fillB = null; _fillA = null;
        if (dict.TryGetValue("fillR", out var fr) && fr is double d5) _fillR = (byte)d5;
        if (dict.TryGetValue("fillG", out var fg) && fg is double d6) _fillG = (byte)d6;
        if (dict.TryGetValue("fillB", out var fb) && fb is double d7) _fillB = (byte)d7;
        if (dict.TryGetValue("fillA", out var fa) && fa is double d8) _fillA = (byte)d8;
        // A missing corner radius resets to 0; a present one is clamped to [0, 0.5] as in the
        // setter.
        _cornerRadius = dict.TryGetValue("cornerRadius", out var rd) && rd is double rv
            ? Math.Clamp(rv, 0.0, 0.5) : 0;
        // Each missing corner key reads as 0, and present values clamp to [0, 1].
        _cornerRadii = new NormalizedCornerRadii(
            ReadNormalized(dict, "cornerTopLeftX"), ReadNormalized(dict, "cornerTopLeftY"),
            ReadNormalized(dict, "cornerTopRightX"), ReadNormalized(dict, "cornerTopRightY"),
            ReadNormalized(dict, "cornerBottomRightX"),
            ReadNormalized(dict, "cornerBottomRightY"), ReadNormalized(dict, "cornerBottomLeftX"),
            ReadNormalized(dict, "cornerBottomLeftY"));
        _shapeKind = ReadEnum(
            dict, "shapeKind", GeometricShapeKind.Rectangle);
        // Only a string value is parsed into a path; any other value or a missing key leaves no
        // path.
        _vectorPath = dict.TryGetValue("vectorPath", out var vectorJson) && vectorJson is string json
            ? VectorPathData.Parse(json)
            : null;
        // Enum keys accept a whole number or a member name. Anything undefined falls back to the
        // default given here.
        _lineStyle = ReadEnum(dict, "lineStyle", GeometricLineStyle.Solid);
        _lineRouting = ReadEnum(dict, "lineRouting", GeometricLineRouting.Straight);
        // Non-finite roughness falls back to smooth instead of reaching the clamp.
        _roughness = dict.TryGetValue("roughness", out var ro) && ro is double rov
            && double.IsFinite(rov) ? (float)Math.Clamp(rov, 0.0, 2.0) : 0f;
        // Without a stored seed, a rough line gets a fixed seed of 1.
        _roughnessSeed = dict.TryGetValue("roughnessSeed", out var rs) && rs is double rsv
            && double.IsFinite(rsv) ? (int)Math.Clamp(rsv, 1.0, int.MaxValue)
            : _roughness > 0 ? 1 : 0;
        // Older payloads predate endings and contain only StartArrow/EndArrow;
        // treating an absent ending as None would erase their rendered decorations.
        bool startArrow = dict.TryGetValue("startArrow", out var sa) && sa is true;
        // Legacy flags count only when stored as the boolean true; a number or string is ignored.
        bool endArrow = dict.TryGetValue("endArrow", out var ea) && ea is true;
        // An explicit ending wins. The legacy flag only chooses the fallback when the ending key
        // is missing or invalid.
        _startEnding = ReadEnum(dict, "startEnding",
            startArrow ? GeometricLineEnding.Arrow : GeometricLineEnding.None);
        _endEnding = ReadEnum(dict, "endEnding",
            endArrow ? GeometricLineEnding.Arrow : GeometricLineEnding.None);
        double? curveX = dict.TryGetValue("curveControlX", out var cx) && cx is double cxv ? cxv : null;
        double? curveY = dict.TryGetValue("curveControlY", out var cy) && cy is double cyv ? cyv : null;
        // Runs after the endpoints are read, so the midpoint test uses the imported chord. A
        // missing coordinate clears any curve the instance had.
        SetCurveControlPointCore(curveX, curveY, notify: false);
        // A payload with a control point but Straight routing is promoted to Curved, so the curve
        // is kept.
        if (_lineRouting == GeometricLineRouting.Straight && HasCurve)
            _lineRouting = GeometricLineRouting.Curved;
        _calloutAnchor = NormalizeCalloutAnchor(
            ReadEnum(dict, "calloutAnchor", GeometricCalloutAnchor.None));
        // Legacy single text, used only for a balloon whose own text key is missing.
        string singleCalloutText = dict.TryGetValue("calloutText", out var ct) && ct is string cts
            ? cts : string.Empty;
        // Example: anchor Start with only calloutText "Hi" gives start text "Hi" and an empty end
        // text.
        _startCalloutText = dict.TryGetValue("startCalloutText", out var ctStart) && ctStart is string ctStartString
            ? ctStartString : (HasCalloutAt(GeometricCalloutAnchor.Start) ? singleCalloutText : string.Empty);
        _endCalloutText = dict.TryGetValue("endCalloutText", out var ctEnd) && ctEnd is string ctEndString
            ? ctEndString : (HasCalloutAt(GeometricCalloutAnchor.End) ? singleCalloutText : string.Empty);
        // A missing size is 0, which hides the balloon until a size is set.
        _calloutWidth = dict.TryGetValue("calloutWidth", out var cw) && cw is double cwv
            ? NormalizeCalloutDimension(cwv) : 0;
        _calloutHeight = dict.TryGetValue("calloutHeight", out var ch) && ch is double chv
            ? NormalizeCalloutDimension(chv) : 0;
        _calloutOffsetX = dict.TryGetValue("calloutOffsetX", out var cox) && cox is double coxv
            ? NormalizeFinite(coxv) : 0;
        _calloutOffsetY = dict.TryGetValue("calloutOffsetY", out var coy) && coy is double coyv
            ? NormalizeFinite(coyv) : 0;
        _calloutFontFamily = dict.TryGetValue("calloutFontFamily", out var cff)
            && cff is string cffString && !string.IsNullOrWhiteSpace(cffString)
            ? cffString : "Arial";
        _calloutFontSize = dict.TryGetValue("calloutFontSize", out var cfs) && cfs is double cfsv
            && double.IsFinite(cfsv) ? (float)Math.Max(1.0, cfsv) : DefaultCalloutFontSize;
        // Weights are rounded before clamping, so 649.6 becomes 650 and 950 becomes 900.
        _calloutFontWeight = dict.TryGetValue("calloutFontWeight", out var cfw) && cfw is double cfwv
            && double.IsFinite(cfwv) ? Math.Clamp((int)Math.Round(cfwv), 100, 900) : 400;
        // A missing callout color defaults to white without an anchor, but to the main color
        // imported above when a balloon exists. So a payload with a balloon and no callout color
        // keys draws its text in the main color.
        _calloutColorR = ReadByte(dict, "calloutColorR", _calloutAnchor == GeometricCalloutAnchor.None ? (byte)255 : _colorR);
        _calloutColorG = ReadByte(dict, "calloutColorG", _calloutAnchor == GeometricCalloutAnchor.None ? (byte)255 : _colorG);
        _calloutColorB = ReadByte(dict, "calloutColorB", _calloutAnchor == GeometricCalloutAnchor.None ? (byte)255 : _colorB);
        _calloutColorA = ReadByte(dict, "calloutColorA", _calloutAnchor == GeometricCalloutAnchor.None ? (byte)255 : _colorA);
        // A missing or non-positive alpha gives no shadow. The other channels are cast directly
        // from their doubles.
        _shadowA = dict.TryGetValue("shadowA", out var sha) && sha is double shav && shav > 0
            ? (byte)shav : (byte)0;
        _shadowR = dict.TryGetValue("shadowR", out var shr) && shr is double shrv ? (byte)shrv : (byte)0;
        _shadowG = dict.TryGetValue("shadowG", out var shg) && shg is double shgv ? (byte)shgv : (byte)0;
        _shadowB = dict.TryGetValue("shadowB", out var shb) && shb is double shbv ? (byte)shbv : (byte)0;
        _shadowBlur = dict.TryGetValue("shadowBlur", out var shbl) && shbl is double shblv && double.IsFinite(shblv)
            ? (float)Math.Max(0.0, shblv) : 0f;
        _shadowDx = dict.TryGetValue("shadowDx", out var shdx) && shdx is double shdxv && double.IsFinite(shdxv)
            ? (float)shdxv : 0f;
        _shadowDy = dict.TryGetValue("shadowDy", out var shdy) && shdy is double shdyv && double.IsFinite(shdyv)
            ? (float)shdyv : 0f;
    }

    // ---- Batch notification ----

    /// <summary>Suppresses change notification during a bulk update. Calls Changed exactly once when the scope ends.</summary>
    public BatchScope BeginBatch()
    {
        // Scopes nest, and only the disposal that brings the count back to 0 notifies.
        Interlocked.Increment(ref _suppressCount);
        // Dispose each returned scope once; every Dispose call decrements the shared count.
        return new BatchScope(this);
    }

    /// <summary>Suppresses notification during a bulk update and emits the dirty notification once.</summary>
    public readonly struct BatchScope(GeometricProperties p) : IDisposable
    {
        public void Dispose()
        {
            int remaining = Interlocked.Decrement(ref p._suppressCount);
            // An extra Dispose would push the count below 0. It is reset to 0 and nothing is
            // raised.
            if (remaining < 0)
            {
                Interlocked.Exchange(ref p._suppressCount, 0);
                return;
            }
            // On the outermost close there is one version bump, one Changed dispatch and one
            // PropertyChanged with the cached empty args, however many fields changed inside.
            if (remaining == 0)
            {
                Interlocked.Increment(ref p._contentVersion);
                ContentNotificationDispatch.Publish(p.Changed);
                p.PropertyChanged?.Invoke(p, PropertyChangedCache.Empty);
            }
        }
    }

    public GeometricCalloutLayout ComputeCalloutLayout(
        double startX,
        double startY,
        double endX,
        double endY)
    {
        // Uses the end balloon when it exists, else the start one.
        return ComputeCalloutLayout(
            startX, startY, endX, endY,
            HasEndCallout ? GeometricCalloutAnchor.End : GeometricCalloutAnchor.Start);
    }

    public GeometricCalloutLayout ComputeCalloutLayout(
        double startX,
        double startY,
        double endX,
        double endY,
        GeometricCalloutAnchor anchor)
    {
        // Fills in the stored width. The next overload fills in the stored height.
        return ComputeCalloutLayout(startX, startY, endX, endY, anchor, _calloutWidth);
    }

    /// <summary>Computes geometry using a caller-supplied effective width. This is
    /// used for text-aware defaults without overwriting the user's pinned width.</summary>
    public GeometricCalloutLayout ComputeCalloutLayout(
        double startX,
        double startY,
        double endX,
        double endY,
        GeometricCalloutAnchor anchor,
        double resolvedWidth)
    {
        // Fills in the stored height, so only the width differs from the stored layout.
        return ComputeCalloutLayout(startX, startY, endX, endY, anchor, resolvedWidth, _calloutHeight);
    }

    /// <summary>Computes both effective dimensions, used by move/resize preview paths without mutating the element.</summary>
    public GeometricCalloutLayout ComputeCalloutLayout(
        double startX,
        double startY,
        double endX,
        double endY,
        GeometricCalloutAnchor anchor,
        double resolvedWidth,
        double resolvedHeight)
    {
        double width = resolvedWidth;
        // Returns the default layout when either dimension is non-finite or not positive, or when
        // the requested anchor has no balloon.
        if (!double.IsFinite(width) || !double.IsFinite(resolvedHeight) || !HasCalloutAt(anchor)
            || width <= 0 || resolvedHeight <= 0)
            return default;

        // The shelf extends horizontally from the anchored endpoint toward the other endpoint.
        bool isStart = anchor == GeometricCalloutAnchor.Start;
        double sourceX = anchor == GeometricCalloutAnchor.Start ? startX : endX;
        double sourceY = isStart ? startY : endY;
        double otherX = isStart ? endX : startX;
        // The shelf points horizontally toward the other endpoint. Equal X counts as pointing
        // right.
        double shelfDirection = otherX >= sourceX ? 1.0 : -1.0;
        // Example: start (100, 200), end (300, 50), Start anchor, offset (10, −20), size 120×40:
        // anchor (110, 180), shelf end (230, 180), text box left 110, top 140, 120×40. With the
        // End anchor the shelf runs left from (310, 30) to (190, 30), and the box's left edge is
        // 190.
        var anchorPoint = new Point2D(sourceX + _calloutOffsetX, sourceY + _calloutOffsetY);
        var shelfEnd = new Point2D(anchorPoint.X + (shelfDirection * width), anchorPoint.Y);
        // The text box sits on top of the shelf.
        double left = Math.Min(anchorPoint.X, shelfEnd.X);
        // The box's bottom edge lies on the shelf, so its top is the anchor's Y minus the height.
        var text = new Rect2D(left, anchorPoint.Y - resolvedHeight, width, resolvedHeight);
        // The layout receives the endpoint itself, the offset anchor, the shelf end and the text
        // box, in that order.
        return new GeometricCalloutLayout(new Point2D(sourceX, sourceY), anchorPoint, shelfEnd, text);
    }

    /// <summary>
    /// The head is 5 times the thickness (thickness floored at 0.1) but at least 24, and never more
    /// than 45% of the leg. A 40-pixel leg at thickness 3 gives min(18, 24) = 18; a 200-pixel leg
    /// at thickness 10 gives min(90, 50) = 50. Legs shorter than 1 and non-finite input give 0.
    /// </summary>
    public static double ResolveArrowheadLength(double lineLength, double thickness) =>
        !double.IsFinite(lineLength) || !double.IsFinite(thickness) || lineLength < 1.0
            ? 0.0 : Math.Min(lineLength * 0.45, Math.Max(24.0, Math.Max(0.1, thickness) * 5.0));

    /// <summary>Resolves the drawn head length on one directional leg, retaining the
    /// established formula when this end has no fixed length.</summary>
    public double ResolveArrowheadLength(bool isStart, double lineLength, double thickness) =>
        (isStart ? StartArrowheadLength : EndArrowheadLength)
            is double fixedLength
            ? fixedLength
            : ResolveArrowheadLength(lineLength, thickness);

    /// <summary>Resolves the head length for the directional leg at one line end.
    /// A straight line has one leg; a quadratic Bezier uses its tangent at that end.</summary>
    public double GetArrowheadLength(bool isStart)
    {
        GetElbowPoints(out Point2D elbowA, out Point2D elbowB);
        Point2D direction = LineRouting == GeometricLineRouting.Elbow
            ? (isStart ? elbowA : elbowB)
            : (HasCurve
                ? CurveControlPoint
                : (isStart ? new Point2D(_endX, _endY) : new Point2D(_startX, _startY)));
        // The leg length is the distance from the tip to the direction point. On a curve both ends
        // measure to the same control point, so the two legs can differ.
        double deltaX = (isStart ? _startX : _endX) - direction.X;
        double deltaY = (isStart ? _startY : _endY) - direction.Y;
        return this.ResolveArrowheadLength(isStart,
            Math.Sqrt(deltaX * deltaX + deltaY * deltaY), _thickness);
    }

    /// <summary>Applies moved/resized endpoint and head metrics as one value transaction.</summary>
    public void TransformArrowheadLengths(double? start, double? end, double? padding = null)
    {
        // Null, negative or non-finite values become null, which returns that head to the formula.
        // A value of 0 is kept as an explicit zero-size head. No event is raised; only
        // ContentVersion advances.
        StartArrowheadLength = NormalizeArrowheadLength(start);
        EndArrowheadLength = NormalizeArrowheadLength(end);
        ArrowheadPadding = NormalizeArrowheadLength(padding);
        Interlocked.Increment(ref _contentVersion);
    }

    /// <summary>Bounds of a line's fixed-size arrowheads in unclipped screen
    /// coordinates (the far corner and base extend past the tip). Returns
    /// null when it has no fixed-length head, so an ordinary line or a fully
    /// style-derived head does not perturb the established bounds.</summary>
    public Rect2D? ComputeFixedArrowheadBounds(
        ElementType type, double startX, double startY, double endX, double endY)
    {
        // Returns null unless this is line geometry with at least one fixed length. A fixed length
        // on an end without a head adds nothing, so the result can still be null.
        if (type is not (ElementType.Line or ElementType.Arrow)
            || (StartArrowheadLength is null && EndArrowheadLength is null))
            return null;

        Rect2D? bounds = null;
        void AddHead(Point2D tail, Point2D tip, double? size)
        {
            // Null and zero sizes add nothing; only positive fixed sizes shape the box.
            if (size is not > 0) return;
            double dx = tip.X - tail.X, dy = tip.Y - tail.Y;
            double lineLen = Math.Sqrt(dx * dx + dy * dy);
            if (lineLen < 1 || !double.IsFinite(lineLen)) return;
            double nx = dx / lineLen, ny = dy / lineLen;
            double size0 = size.Value;
            // The base point lies one head length back from the tip along the leg.
            double baseX = tip.X - size0 * nx, baseY = tip.Y - size0 * ny;
            // The base corners lie at half the head size along the perpendicular.
            double left = Math.Min(tip.X, baseX - Math.Abs(size0 * 0.5 * ny));
            double top = Math.Min(tip.Y, baseY - Math.Abs(size0 * 0.5 * nx));
            double right = Math.Max(tip.X, baseX + Math.Abs(size0 * 0.5 * ny));
            double bottom = Math.Max(tip.Y, baseY + Math.Abs(size0 * 0.5 * nx));
            // Each further head is united into the same box.
            if (bounds is { } b)
            {
                left = Math.Min(left, b.Left);
                top = Math.Min(top, b.Top);
                right = Math.Max(right, b.Right);
                bottom = Math.Max(bottom, b.Bottom);
            }
            bounds = new Rect2D(left, top, right - left, bottom - top);
        }

        GetElbowPoints(out Point2D elbowA, out Point2D elbowB);
        // The direction rules match PreciseHitTest. Straight legs use the endpoints passed in,
        // while elbow and curve directions come from the stored geometry.
        Point2D startDirectionPoint = LineRouting == GeometricLineRouting.Elbow
            ? elbowA : (HasCurve ? CurveControlPoint : new Point2D(endX, endY));
        Point2D endDirectionPoint = LineRouting == GeometricLineRouting.Elbow
            ? elbowB : (HasCurve ? CurveControlPoint : new Point2D(startX, startY));
        if (IsArrowEnding(StartEnding))
            AddHead(startDirectionPoint, new Point2D(startX, startY), StartArrowheadLength);
        // Also covers the default end head of an Arrow element without endings, so a fixed size on
        // that head enlarges the bounds too.
        if (IsArrowEnding(EndEnding) || (type == ElementType.Arrow
            && StartEnding == GeometricLineEnding.None
            && EndEnding == GeometricLineEnding.None))
            AddHead(endDirectionPoint, new Point2D(endX, endY), EndArrowheadLength);
        return bounds;
    }

    /// <summary>A persisted 0 is an explicit zero-size head; only a missing
    /// value falls back to the formula. Rejects NaN/Infinity/negative input
    /// (a negative size flips the head to point along the line).</summary>
    private static double? NormalizeArrowheadLength(double? value) =>
        value is { } length && double.IsFinite(length) && length >= 0 && length <= float.MaxValue
            ? length : null;

    /// <summary>
    /// A non-double value, such as a string, reads as null. A double goes through the same
    /// normalization as TransformArrowheadLengths.
    /// </summary>
    private static double? ReadArrowheadLength(Dictionary<string, object> properties, string key) =>
        properties.TryGetValue(key, out object? value) && value is double length
            ? NormalizeArrowheadLength(length) : null;

    private static bool IsCalloutHit(
        GeometricCalloutLayout callout,
        Point2D point,
        double tolerance)
    {
        if (!callout.IsValid) return false;
        return callout.TextBounds.Contains(point)
            || DistanceToSegment(
                point.X, point.Y,
                callout.Anchor.X, callout.Anchor.Y,
                callout.ShelfStart.X, callout.ShelfStart.Y) <= tolerance
            || DistanceToSegment(
                point.X, point.Y,
                callout.ShelfStart.X, callout.ShelfStart.Y,
                callout.ShelfEnd.X, callout.ShelfEnd.Y) <= tolerance;
    }

    private static bool IsArrowEnding(GeometricLineEnding ending) =>
        ending is GeometricLineEnding.Arrow or GeometricLineEnding.OpenArrow;

    /// <summary>
    /// True when every bit of the given anchor is set in the stored anchor.
    /// </summary>
    private bool HasCalloutAt(GeometricCalloutAnchor anchor) =>
        (_calloutAnchor & anchor) == anchor;

    /// <summary>
    /// Enum.IsDefined accepts only named values, so anything else becomes None.
    /// </summary>
    private static GeometricCalloutAnchor NormalizeCalloutAnchor(GeometricCalloutAnchor anchor) =>
        Enum.IsDefined(anchor) ? anchor : GeometricCalloutAnchor.None;

    /// <summary>
    /// An empty rectangle, one with non-positive width or height, is skipped, so the union of an
    /// empty box and a real box is the real box.
    /// </summary>
    private static Rect2D UnionCalloutBounds(Rect2D first, Rect2D second)
    {
        if (first.Width <= 0 || first.Height <= 0) return second;
        if (second.Width <= 0 || second.Height <= 0) return first;
        double left = Math.Min(first.Left, second.Left);
        double top = Math.Min(first.Top, second.Top);
        double right = Math.Max(first.Right, second.Right);
        double bottom = Math.Max(first.Bottom, second.Bottom);
        return new Rect2D(left, top, right - left, bottom - top);
    }

    private void SetCurveControlPointCore(
        double? x,
        double? y,
        bool notify)
    {
        // Missing or non-finite coordinates clear the curve; clearing a line that is already
        // straight returns with no effect.
        if (!x.HasValue || !y.HasValue
            || !double.IsFinite(x.Value) || !double.IsFinite(y.Value))
        {
            if (!HasCurve) return;
            _curveControlX = null;
            _curveControlY = null;
        }
        else
        {
            double midX = (_startX + _endX) * 0.5;
            double midY = (_startY + _endY) * 0.5;
            // A control within 0.001 of the chord midpoint draws the same straight segment, so it
            // is stored as no curve. With endpoints (0, 0) and (100, 40), a control at (50, 20)
            // leaves the line straight.
            if (Math.Abs(x.Value - midX) < 0.001 && Math.Abs(y.Value - midY) < 0.001)
            {
                if (!HasCurve) return;
                _curveControlX = null;
                _curveControlY = null;
            }
            else
            {
                // An unchanged point returns before any notification or version bump.
                if (_curveControlX == x && _curveControlY == y) return;
                _curveControlX = x.Value;
                _curveControlY = y.Value;
            }
        }

        // With notify, Notify bumps ContentVersion itself, or stays silent inside a batch. Without
        // it the version is bumped directly, so ContentVersion still reflects the edit.
        if (notify)
        {
            Notify(nameof(HasCurve));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(CurveControlPoint)));
        }
        else
        {
            Interlocked.Increment(ref _contentVersion);
        }
    }

    private double DistanceToLineGeometry(Point2D point)
    {
        // Uses the stored routing. An elbow line is measured to three segments: start to first
        // bend, between the bends, and second bend to end.
        if (_lineRouting == GeometricLineRouting.Elbow)
        {
            GetElbowPoints(out Point2D first, out Point2D second);
            return Math.Min(
                DistanceToSegment(point.X, point.Y, _startX, _startY, first.X, first.Y),
                Math.Min(
                    DistanceToSegment(point.X, point.Y, first.X, first.Y, second.X, second.Y),
                    DistanceToSegment(point.X, point.Y, second.X, second.Y, _endX, _endY)));
        }
        if (!HasCurve)
            return DistanceToSegment(point.X, point.Y, _startX, _startY, _endX, _endY);

        var control = CurveControlPoint;
        double previousX = _startX, previousY = _startY;
        double best = double.MaxValue;
        // The curve is approximated by 24 chords from t = 0 to 1, starting at the start point; the
        // point is measured to the nearest chord.
        const int SampleCount = 24;
        for (int i = 1; i <= SampleCount; i++)
        {
            double t = i / (double)SampleCount;
            var sample = EvaluateQuadratic(t, control);
            best = Math.Min(best, DistanceToSegment(point.X, point.Y, previousX, previousY, sample.X, sample.Y));
            previousX = sample.X;
            previousY = sample.Y;
        }
        return best;
    }

    public void GetElbowPoints(out Point2D first, out Point2D second)
    {
        double deltaX = _endX - _startX;
        double deltaY = _endY - _startY;
        // The longer axis decides the bend: a mostly horizontal line bends at the X midpoint, a
        // mostly vertical one at the Y midpoint, and ties go horizontal. Example: (0, 0) to (100,
        // 40) gives bends (50, 0) and (50, 40).
        if (Math.Abs(deltaX) >= Math.Abs(deltaY))
        {
            double middleX = (_startX + _endX) / 2.0;
            first = new Point2D(middleX, _startY);
            second = new Point2D(middleX, _endY);
        }
        else
        {
            double middleY = (_startY + _endY) / 2.0;
            first = new Point2D(_startX, middleY);
            second = new Point2D(_endX, middleY);
        }
    }

    /// <summary>
    /// Each axis is checked on its own. A quadratic has at most one turning point per axis, and
    /// only a turning point inside (0, 1) can reach outside the endpoint box.
    /// </summary>
    private void ExpandBoundsForQuadraticCurve(
        ref double minX,
        ref double minY,
        ref double maxX,
        ref double maxY)
    {
        var control = CurveControlPoint;
        if (TryGetQuadraticExtremumT(_startX, control.X, _endX, out double tX))
        {
            var point = EvaluateQuadratic(tX, control);
            minX = Math.Min(minX, point.X);
            maxX = Math.Max(maxX, point.X);
        }
        if (TryGetQuadraticExtremumT(_startY, control.Y, _endY, out double tY))
        {
            var point = EvaluateQuadratic(tY, control);
            minY = Math.Min(minY, point.Y);
            maxY = Math.Max(maxY, point.Y);
        }
    }

    private static bool TryGetQuadraticExtremumT(
        double start,
        double middle,
        double end,
        out double t)
    {
        // t is where the derivative on this axis is zero: (p0 − p1) / (p0 − 2p1 + p2). Example: Y
        // values 0, 18, 0 give t = −18 / −36 = 0.5, where the curve reaches 9. A near-zero
        // denominator gives NaN, which fails the range test.
        double denominator = start - 2.0 * middle + end;
        t = Math.Abs(denominator) < 0.000001
            ? double.NaN
            : (start - middle) / denominator;
        // t = 0 and t = 1 are the endpoints, already in the box, so only interior values count.
        return t > 0.0 && t < 1.0;
    }

    private Point2D EvaluateQuadratic(double t, Point2D control)
    {
        // Quadratic Bézier: (1 − t)² · start + 2(1 − t)t · control + t² · end.
        double inverse = 1.0 - t;
        return new Point2D(
            inverse * inverse * _startX + 2.0 * inverse * t * control.X + t * t * _endX,
            inverse * inverse * _startY + 2.0 * inverse * t * control.Y + t * t * _endY);
    }

    private static double DistanceToSegment(double px, double py, double ax, double ay, double bx, double by)
    {
        double abx = bx - ax;
        double aby = by - ay;
        double lengthSq = abx * abx + aby * aby;
        // Segments shorter than about 0.03 pixels are treated as a single point, so the projection
        // never divides by a near-zero length.
        if (lengthSq < 0.001)
            return Math.Sqrt((px - ax) * (px - ax) + (py - ay) * (py - ay));

        // The projection parameter is clamped to [0, 1], so a point beyond either end is measured
        // to that endpoint.
        double t = Math.Clamp(
            ((px - ax) * abx + (py - ay) * aby) / lengthSq, 0.0, 1.0);
        double closestX = ax + t * abx;
        double closestY = ay + t * aby;
        return Math.Sqrt((px - closestX) * (px - closestX) + (py - closestY) * (py - closestY));
    }
    // ---- Fixed shape kinds --------------------------------------------------

    private static int BuildShapeVertices(
        GeometricShapeKind kind, double left, double top, double right, double bottom, Span<Point2D> vertices)
    {
        double width = right - left;
        double height = bottom - top;
        double midX = (left + right) / 2.0;
        double midY = (top + bottom) / 2.0;
        // Each case writes its polygon into vertices and returns the count. Unhandled kinds return
        // 0, and HitTestShape then falls back to a rectangle. The span must hold the largest case,
        // 12.
        switch (kind)
        {
            case GeometricShapeKind.Triangle:
                vertices[0] = new Point2D(midX, top);
                vertices[1] = new Point2D(right, bottom);
                vertices[2] = new Point2D(left, bottom);
                return 3;
            case GeometricShapeKind.Parallelogram:
            {
                // Example: on a 100-wide box the top edge starts 20 in from the left and the
                // bottom edge ends 20 in from the right.
                double skew = width * 0.2;
                vertices[0] = new Point2D(left + skew, top);
                vertices[1] = new Point2D(right, top);
                vertices[2] = new Point2D(right - skew, bottom);
                vertices[3] = new Point2D(left, bottom);
                return 4;
            }
            case GeometricShapeKind.Trapezoid:
            {
                double inset = width * 0.2;
                vertices[0] = new Point2D(left + inset, top);
                vertices[1] = new Point2D(right - inset, top);
                vertices[2] = new Point2D(right, bottom);
                vertices[3] = new Point2D(left, bottom);
                return 4;
            }
            case GeometricShapeKind.Message:
            {
                // The body runs down to 85% of the height, and the tail's tip sits two notch
                // widths, 24% of the width, in from the left.
                double tipTop = top + height * 0.85;
                double notch = width * 0.12;
                vertices[0] = new Point2D(left, top);
                vertices[1] = new Point2D(right, top);
                vertices[2] = new Point2D(right, tipTop);
                vertices[3] = new Point2D(left + notch * 3, tipTop);
                vertices[4] = new Point2D(left + notch * 2, bottom);
                vertices[5] = new Point2D(left + notch * 2, tipTop);
                vertices[6] = new Point2D(left, tipTop);
                return 7;
            }
            case GeometricShapeKind.DiagonalStripe:
            {
                // The stripe is 30% of the shorter side wide and runs from the top-left corner to
                // the bottom-right.
                double thickness = Math.Min(width, height) * 0.3;
                vertices[0] = new Point2D(left, top);
                vertices[1] = new Point2D(left + thickness, top);
                vertices[2] = new Point2D(right, bottom - thickness);
                vertices[3] = new Point2D(right, bottom);
                vertices[4] = new Point2D(right - thickness, bottom);
                vertices[5] = new Point2D(left, top + thickness);
                return 6;
            }
            case GeometricShapeKind.Plus:
            {
                // Each bar is 30% of the box across (15% either side of center): the vertical bar
                // 30% of the width and the horizontal bar 30% of the height.
                double arm = width * 0.15;
                double cross = height * 0.15;
                vertices[0] = new Point2D(midX - arm, top);
                vertices[1] = new Point2D(midX + arm, top);
                vertices[2] = new Point2D(midX + arm, midY - cross);
                vertices[3] = new Point2D(right, midY - cross);
                vertices[4] = new Point2D(right, midY + cross);
                vertices[5] = new Point2D(midX + arm, midY + cross);
                vertices[6] = new Point2D(midX + arm, bottom);
                vertices[7] = new Point2D(midX - arm, bottom);
                vertices[8] = new Point2D(midX - arm, midY + cross);
                vertices[9] = new Point2D(left, midY + cross);
                vertices[10] = new Point2D(left, midY - cross);
                vertices[11] = new Point2D(midX - arm, midY - cross);
                return 12;
            }
            case GeometricShapeKind.Chevron:
            {
                // The right point and the left notch both reach in by a quarter of the width.
                double notch = width * 0.25;
                vertices[0] = new Point2D(left, top);
                vertices[1] = new Point2D(right - notch, top);
                vertices[2] = new Point2D(right, midY);
                vertices[3] = new Point2D(right - notch, bottom);
                vertices[4] = new Point2D(left, bottom);
                vertices[5] = new Point2D(left + notch, midY);
                return 6;
            }
            default:
                return 0;
        }
    }

    private static bool HitTestRectangle(
        Point2D point, double left, double top, double right, double bottom,
        double tolerance, bool filled)
    {
        bool inside = point.X >= left && point.X <= right && point.Y >= top && point.Y <= bottom;
        // A filled rectangle hits anywhere inside; otherwise only within tolerance of an edge.
        if (filled && inside) return true;
        // A cheap reject outside the tolerance-grown box, before the four edge distances are
        // computed.
        if (point.X < left - tolerance || point.X > right + tolerance
            || point.Y < top - tolerance || point.Y > bottom + tolerance)
            return false;
        return DistanceToSegment(point.X, point.Y, left, top, right, top) <= tolerance
            || DistanceToSegment(point.X, point.Y, right, top, right, bottom) <= tolerance
            || DistanceToSegment(point.X, point.Y, right, bottom, left, bottom) <= tolerance
            || DistanceToSegment(point.X, point.Y, left, bottom, left, top) <= tolerance;
    }

    private static bool HitTestRoundedRectangle(
        Point2D point, double left, double top, double right, double bottom,
        double radius, double tolerance, bool filled)
    {
        if (radius <= 0)
            return HitTestRectangle(point, left, top, right, bottom, tolerance, filled);

        // The hit band lies between the outline grown by the tolerance and the outline shrunk by
        // it: inside the first and outside the second. Example: radius 10 and tolerance 5 test
        // radius 15 outside and 5 inside.
        bool outside = !IsInsideRoundedRectangle(
            point,
            left - tolerance,
            top - tolerance,
            right + tolerance,
            bottom + tolerance,
            radius + tolerance);
        if (outside) return false;
        if (filled) return true;

        double innerRadius = Math.Max(0, radius - tolerance);
        bool closeToOutline = IsInsideRoundedRectangle(
            point,
            left + tolerance,
            top + tolerance,
            right - tolerance,
            bottom - tolerance,
            innerRadius);
        return !closeToOutline;
    }

    private void SetLineEnding(bool start, GeometricLineEnding ending)
    {
        // Undefined enum values are ignored.
        if (!Enum.IsDefined(ending)) return;
        // The ref local selects the field once, so the compare and the write share one path for
        // both ends.
        ref GeometricLineEnding field = ref start ? ref _startEnding : ref _endEnding;
        if (field == ending) return;
        field = ending;
        // Both the ending and its boolean arrow view may change, so both are notified, and each
        // Notify bumps ContentVersion.
        Notify(start ? nameof(StartEnding) : nameof(EndEnding));
        Notify(start ? nameof(StartArrow) : nameof(EndArrow));
    }

    /// <summary>Closed-shape hit test over the box spanned by the start and end points.</summary>
    private bool HitTestShape(Point2D point, ElementType elementType, double tolerance)
    {
        // The box always comes from the endpoints, so a shape drawn from bottom-right to top-left
        // tests the same box.
        double left = Math.Min(_startX, _endX), right = Math.Max(_startX, _endX);
        double top = Math.Min(_startY, _endY), bottom = Math.Max(_startY, _endY);
        double width = right - left, height = bottom - top;
        bool filled = HasFill;
        double centerX = (left + right) / 2.0, centerY = (top + bottom) / 2.0;
        // Element type Circle or Ellipse takes precedence over ShapeKind. An exactly square box
        // uses the exact circle test.
        if (elementType is ElementType.Circle or ElementType.Ellipse || _shapeKind == GeometricShapeKind.Ellipse)
        {
            return width == height
                ? HitTestCircle(point, centerX, centerY, width / 2.0, tolerance, filled)
                : HitTestEllipse(point, centerX, centerY, width / 2.0, height / 2.0, tolerance, filled);
        }
        switch (_shapeKind)
        {
            // Applies only when a path exists. A Path kind without data falls through to the
            // vertex table, gets 0 vertices and is tested as a rectangle.
            case GeometricShapeKind.Path when _vectorPath is not null:
                return _vectorPath.HitTest(point, new Rect2D(left, top, width, height), tolerance, filled);
            case GeometricShapeKind.Message:
                return HitTestMessage(point, left, top, right, bottom, tolerance, filled);
            case GeometricShapeKind.Donut or GeometricShapeKind.Ring:
            {
                // The hole is half the outer size; inside it only its outline is hit.
                if (!HitTestEllipse(point, centerX, centerY, width / 2.0, height / 2.0, tolerance, filled)) return false;
                // Once the outer test passes, a point near the hole's rim hits, and a point inside
                // the hole away from its rim misses.
                bool nearHole = HitTestEllipse(point, centerX, centerY, width / 4.0, height / 4.0, tolerance, false);
                bool inHole = HitTestEllipse(point, centerX, centerY, width / 4.0, height / 4.0, 0, true);
                return nearHole || !inHole;
            }
            case GeometricShapeKind.Rectangle or GeometricShapeKind.RoundRectangle:
                // An empty per-corner set uses the single radius scaled by the shorter side: 0.22
                // on a 100×50 box gives 11 pixels. A radius of 0 falls back to the plain rectangle
                // test.
                return _cornerRadii.IsEmpty
                    ? HitTestRoundedRectangle(point, left, top, right, bottom, _cornerRadius * Math.Min(width, height), tolerance, filled)
                    : HitTestVariableRoundedRectangle(point, left, top, right, bottom, tolerance, filled);
        }
        // Sixteen slots cover the largest table entry, 12 for Plus.
        Span<Point2D> vertices = stackalloc Point2D[16];
        int count = BuildShapeVertices(_shapeKind, left, top, right, bottom, vertices);
        if (count == 0) return HitTestRectangle(point, left, top, right, bottom, tolerance, filled);
        ReadOnlySpan<Point2D> polygon = vertices[..count];
        // Filled polygons also hit by even-odd containment; any polygon hits within tolerance of
        // an edge.
        return filled && PointInPolygon(point, polygon) || DistanceToPolygon(point, polygon) <= tolerance;
    }

    private bool HitTestVariableRoundedRectangle(
        Point2D point, double left, double top, double right, double bottom,
        double tolerance, bool filled)
    {
        double width = right - left, height = bottom - top;
        // Order is top-left, top-right, bottom-right, bottom-left, each as X then Y, converted
        // from fractions to pixels.
        Span<double> radii = stackalloc double[]
        {
            _cornerRadii.TopLeftX * width, _cornerRadii.TopLeftY * height,
            _cornerRadii.TopRightX * width, _cornerRadii.TopRightY * height,
            _cornerRadii.BottomRightX * width, _cornerRadii.BottomRightY * height,
            _cornerRadii.BottomLeftX * width, _cornerRadii.BottomLeftY * height
        };
        NormalizeCornerRadii(width, height, radii);
        Span<double> outer = stackalloc double[8], inner = stackalloc double[8];
        for (int i = 0; i < radii.Length; i++)
        {
            // Outer radii grow and inner ones shrink by the tolerance, giving the same band rule
            // as the single-radius test.
            outer[i] = radii[i] + tolerance;
            inner[i] = Math.Max(0, radii[i] - tolerance);
        }
        if (!IsInsideVariableRoundedRectangle(
                point, left - tolerance, top - tolerance, right + tolerance, bottom + tolerance, outer))
            return false;
        return filled ||
            !IsInsideVariableRoundedRectangle(
                point, left + tolerance, top + tolerance, right - tolerance, bottom - tolerance, inner);
    }

    private static void NormalizeCornerRadii(double width, double height, Span<double> radii)
    {
        // Finds one shared scale so neither horizontal edge's two X radii exceed the width and
        // neither vertical edge's two Y radii exceed the height. Example: width 100 with top radii
        // 70 and 60 gives 100 / 130 ≈ 0.77, applied to all eight values so the corners keep their
        // proportions.
        double scale = 1;
        scale = Math.Min(scale, SafeCornerScale(width, radii[0] + radii[2]));
        scale = Math.Min(scale, SafeCornerScale(width, radii[6] + radii[4]));
        scale = Math.Min(scale, SafeCornerScale(height, radii[1] + radii[7]));
        scale = Math.Min(scale, SafeCornerScale(height, radii[3] + radii[5]));
        if (scale >= 1) return;
        for (int i = 0; i < radii.Length; i++) radii[i] *= scale;
    }

    private static double SafeCornerScale(double available, double requested)
    {
        // A non-positive or NaN request imposes no limit.
        return !(requested > 0) ? 1 : available / requested;
    }

    private static bool IsInsideVariableRoundedRectangle(
        Point2D point, double left, double top, double right, double bottom,
        ReadOnlySpan<double> radii)
    {
        // A point outside the box, or any point when the box is inverted by a large shrink, is not
        // inside.
        if (left > right || top > bottom || point.X < left || point.X > right ||
            point.Y < top || point.Y > bottom)
            return false;
        // A point inside a corner's radius rectangle must also lie within that corner's ellipse
        // quadrant; anywhere else in the box counts as inside.
        if (point.X < left + radii[0] && point.Y < top + radii[1])
            return IsInsideEllipseCorner(point, left + radii[0], top + radii[1], radii[0], radii[1]);
        if (point.X > right - radii[2] && point.Y < top + radii[3])
            return IsInsideEllipseCorner(point, right - radii[2], top + radii[3], radii[2], radii[3]);
        if (point.X > right - radii[4] && point.Y > bottom - radii[5])
            return IsInsideEllipseCorner(point, right - radii[4], bottom - radii[5], radii[4], radii[5]);
        // Last corner: inside unless the point lies in the bottom-left radius rectangle and
        // outside its ellipse.
        return point.X >= left + radii[6] || point.Y <= bottom - radii[7] ||
            IsInsideEllipseCorner(point, left + radii[6], bottom - radii[7], radii[6], radii[7]);
    }

    private static bool IsInsideEllipseCorner(
        Point2D point, double centerX, double centerY, double radiusX, double radiusY)
    {
        if (radiusX <= 0 || radiusY <= 0) return false;
        // Normalized offsets from the corner center. A sum of squares up to 1 lies within the
        // elliptic arc.
        double dx = (point.X - centerX) / radiusX;
        double dy = (point.Y - centerY) / radiusY;
        return dx * dx + dy * dy <= 1;
    }

    private static bool IsInsideRoundedRectangle(
        Point2D point, double left, double top, double right, double bottom, double radius)
    {
        if (left > right || top > bottom)
            return false;

        // The radius cannot exceed half the shorter side: a 20×10 box with radius 8 uses 5.
        double clampedRadius = Math.Min(
            radius, Math.Min(right - left, bottom - top) / 2.0);
        // Clamping the point into the inner rectangle yields the nearest corner center in a corner
        // region, and the point itself elsewhere, where the distance is 0.
        double cornerCenterX = Math.Clamp(
            point.X, left + clampedRadius, right - clampedRadius);
        double cornerCenterY = Math.Clamp(
            point.Y, top + clampedRadius, bottom - clampedRadius);
        return Distance(point.X, point.Y, cornerCenterX, cornerCenterY) <= clampedRadius;
    }

    private static bool HitTestEllipse(
        Point2D point, double centerX, double centerY, double radiusX, double radiusY,
        double tolerance, bool filled)
    {
        // Degenerate radii never hit.
        if (radiusX <= 0 || radiusY <= 0) return false;
        double nx = (point.X - centerX) / radiusX;
        double ny = (point.Y - centerY) / radiusY;
        // f is 1 on the outline and below 1 inside.
        double f = Math.Sqrt(nx * nx + ny * ny);
        if (filled && f <= 1.0) return true;
        // Approximate the distance to the outline by the normalized residual
        // scaled with the smaller principal axis.
        double hitWidth = Math.Min(radiusX, radiusY);
        // Example: radii 50 and 20 and a point 60 right of center give f = 1.2 and residual 0.2 ×
        // 20 = 4, a hit at tolerance 5.
        return Math.Abs(f - 1.0) * hitWidth <= tolerance;
    }

    private static bool HitTestCircle(
        Point2D point, double centerX, double centerY, double radius,
        double tolerance, bool filled)
    {
        double distance = Distance(point.X, point.Y, centerX, centerY);
        bool nearOutline = Math.Abs(distance - radius) <= tolerance;
        return filled ? distance <= radius || nearOutline : nearOutline;
    }

    private static bool HitTestMessage(
        Point2D point, double left, double top, double right, double bottom,
        double tolerance, bool filled)
    {
        double width = right - left;
        double height = bottom - top;
        // tailHeight is also the body's corner radius: 10% of the shorter side.
        double tailHeight = Math.Min(width, height) * 0.1;
        double tipTop = top + height * 0.85;
        double notchWidth = width * 0.12;
        // Example: a 200×100 box at x = 0 gives tipTop 85 and notch width 24. The tail's opening
        // spans x = 34 to 58 on the body's bottom edge, with the tip at (34, 100).
        double tailLeft = left + tailHeight + notchWidth;
        double tailNotch = left + tailHeight + notchWidth * 2;
        var tailTip = new Point2D(tailLeft, bottom);
        Span<Point2D> tail = stackalloc Point2D[]
        {
            new(tailNotch, tipTop), tailTip, new(tailLeft, tipTop)
        };
        bool insideBody = IsInsideRoundedRectangle(
            point, left, top, right, tipTop, tailHeight);
        bool insideTail = PointInPolygon(point, tail);
        if (filled && (insideBody || insideTail)) return true;

        // The tail's two edges count as stroke; the body's bottom edge does not
        // count where the tail opens into it.
        bool nearTail = DistanceToSegment(point.X, point.Y, tailNotch, tipTop,
            tailTip.X, tailTip.Y) <= tolerance
            || DistanceToSegment(point.X, point.Y, tailTip.X, tailTip.Y,
                tailLeft, tipTop) <= tolerance;
        // This is the opening where the tail joins the body, widened by the tolerance; body-edge
        // hits there are ignored.
        bool onTailNotch = point.X >= tailLeft - tolerance
            && point.X <= tailNotch + tolerance && Math.Abs(point.Y - tipTop) <= tolerance;
        bool nearBodyEdge = HitTestRoundedRectangle(
            point, left, top, right, tipTop, tailHeight, tolerance, filled: false);
        return nearTail || (nearBodyEdge && !onTailNotch);
    }

    private static double DistanceToPolygon(Point2D point, ReadOnlySpan<Point2D> vertices)
    {
        double distance = double.MaxValue;
        for (int i = 0; i < vertices.Length; i++)
        {
            var a = vertices[i];
            // The modulo closes the polygon with the edge from the last vertex back to the first.
            var b = vertices[(i + 1) % vertices.Length];
            distance = Math.Min(distance,
                DistanceToSegment(point.X, point.Y, a.X, a.Y, b.X, b.Y));
        }
        return distance;
    }

    private static bool PointInPolygon(Point2D point, ReadOnlySpan<Point2D> vertices)
    {
        bool inside = false;
        int previous = vertices.Length - 1;
        for (int i = 0; i < vertices.Length; i++)
        {
            var a = vertices[i];
            var b = vertices[previous];
            // Even-odd ray test to the right of the point: each edge straddling the point's Y and
            // crossing to its right flips the result. The straddle check also ensures b.Y differs
            // from a.Y before the division.
            if ((a.Y > point.Y) != (b.Y > point.Y))
            {
                double crossing = (b.X - a.X) * (point.Y - a.Y) / (b.Y - a.Y) + a.X;
                if (point.X < crossing) inside = !inside;
            }
            previous = i;
        }
        return inside;
    }
    /// <summary>Whether point is inside or near a drawn arrowhead. Matches the actual arrowhead
    /// triangle at the line end instead of hit-testing the entire arrow bounding box.</summary>
    private bool IsPointInArrowhead(
        Point2D point,
        double tailX,
        double tailY,
        double tipX,
        double tipY,
        double tolerance,
        bool isStart)
    {
        double deltaX = tipX - tailX;
        double deltaY = tipY - tailY;
        double length = Math.Sqrt(deltaX * deltaX + deltaY * deltaY);
        if (length < 1.0) return false;

        // Uses the same size rules as ComputeArrowheadPadding and the fixed-head bounds: the fixed
        // length for this end, else the formula.
        double headLength = this.ResolveArrowheadLength(isStart, length, _thickness);
        double directionX = deltaX / length;
        double directionY = deltaY / length;
        // The base is as wide as the head is long. Example: tail (0, 0), tip (100, 0), thickness
        // 3: head 24, triangle (100, 0), (76, −12), (76, 12).
        double halfWidth = headLength * 0.5;
        Span<Point2D> vertices =
        [
            new(tipX, tipY),
            new(tipX - headLength * directionX + halfWidth * directionY,
                tipY - headLength * directionY - halfWidth * directionX),
            new(tipX - headLength * directionX - halfWidth * directionY,
                tipY - headLength * directionY + halfWidth * directionX)
        ];
        return PointInTriangle(point, vertices[0], vertices[1], vertices[2])
            || DistanceToPolygon(point, vertices) <= tolerance;
    }

    private static bool PointInTriangle(Point2D point, Point2D a, Point2D b, Point2D c)
    {
        double d1 = Sign(point, a, b);
        double d2 = Sign(point, b, c);
        double d3 = Sign(point, c, a);

        // A point on an edge gives a zero sign and counts as inside. The test works for either
        // winding order.
        bool hasNegative = d1 < 0 || d2 < 0 || d3 < 0;
        bool hasPositive = d1 > 0 || d2 > 0 || d3 > 0;

        return !(hasNegative && hasPositive);
    }

    private static double Sign(Point2D point, Point2D a, Point2D b)
    {
        return (point.X - b.X) * (a.Y - b.Y) - (a.X - b.X) * (point.Y - b.Y);
    }
    private static double Distance(double x1, double y1, double x2, double y2)
    {
        double dx = x1 - x2;
        double dy = y1 - y2;
        return Math.Sqrt(dx * dx + dy * dy);
    }

    /// <summary>
    /// A missing or non-double value reads as 0; other values clamp to [0, 1].
    /// </summary>
    private static double ReadNormalized(
        Dictionary<string, object> dict, string key) =>
        dict.TryGetValue(key, out var value) && value is double d
            ? Math.Clamp(d, 0.0, 1.0) : 0.0;

    /// <summary>Reads an untrusted numeric color/style metric without overflow.
    /// Non-finite doubles fall back instead of reaching the byte conversion.</summary>
    private static byte ReadByte(
        Dictionary<string, object> dict, string key, byte fallback)
    {
        // Example: 127.6 gives 128, 300 gives 255, −2 gives 0, and NaN gives the fallback.
        return dict.TryGetValue(key, out var value) && value is double d && double.IsFinite(d)
            ? (byte)Math.Clamp((int)Math.Round(d), 0, 255)
            : fallback;
    }

    private static double NormalizeCalloutDimension(double value)
        => double.IsFinite(value) ? Math.Max(0, value) : 0;

    private static double NormalizeFinite(double value)
        => double.IsFinite(value) ? value : 0;

    private static TEnum ReadEnum<TEnum>(
        Dictionary<string, object> dict, string key, TEnum fallback)
        where TEnum : struct, Enum
    {
        if (!dict.TryGetValue(key, out object? value)) return fallback;
        // Numbers must be whole, within int range and a defined member, so 2.5 falls back, and so
        // does 99 when no member has that value.
        if (value is double number && double.IsFinite(number)
            && number is >= int.MinValue and <= int.MaxValue
            && number == Math.Truncate(number)
            && Enum.IsDefined(typeof(TEnum), (int)number))
            return (TEnum)Enum.ToObject(typeof(TEnum), (int)number);
        // Strings parse case-insensitively. A numeric string that names no member is rejected by
        // the IsDefined check.
        return value is string s && Enum.TryParse(s, true, out TEnum parsed)
            && Enum.IsDefined(parsed) ? parsed : fallback;
    }

    private static bool TryParseHexColor(string? hex, out byte a, out byte r, out byte g, out byte b)
    {
        // A six-digit value is given alpha 255. With an empty string, any other length or a
        // non-hex digit, the method returns false and callers leave their color unchanged.
        a = 255; r = 0; g = 0; b = 0;
        if (string.IsNullOrEmpty(hex)) return false;
        // The leading # is optional, so "FF8800" and "#FF8800" parse alike.
        if (hex[0] == '#') hex = hex[1..];
        // Every character must be a hex digit before the length is checked.
        if (!hex.All(Uri.IsHexDigit)) return false;

        if (hex.Length == 8)
        {
            // Eight digits are read as alpha, red, green, blue: "#80FF0000" gives alpha 128 and
            // pure red.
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
    /// Common change path for the single-property setters. It raises Changed and PropertyChanged in
    /// that order, with the caller's member name unless a name is passed.
    /// </summary>
    private void Notify([CallerMemberName] string? propertyName = null)
    {
        // Inside any batch nothing is raised and ContentVersion waits for the batch's closing
        // bump.
        if (Volatile.Read(in _suppressCount) > 0) return;
        Interlocked.Increment(ref _contentVersion);
        // Changed goes through ContentNotificationDispatch, and PropertyChanged is then invoked
        // directly on the calling thread.
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

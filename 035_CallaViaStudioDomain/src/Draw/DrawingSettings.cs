/*
 * Holds the drawing tools' settings as one observable object that a UI binds to and that
 * System.Text.Json saves and loads. The freehand, line/arrow, rectangle/circle and eraser tools
 * each own a ToolStyle of color, thickness and opacity. SetActiveTool repoints _activeStyle, so
 * the JSON-ignored top-level ColorR, ColorHex, Thickness and Opacity read and write whichever
 * style it names, while the per-tool JSON properties address each style directly and carry opacity
 * as the hex alpha. Line routing and shape fill are also remembered per tool, and OnDeserializing
 * and OnDeserialized suspend and then reconcile those copies around a load. Legacy top-level JSON
 * names are accepted on read, and freehand stroke presets can be applied, saved as overrides and
 * reset against DrawingQuickSettingsCatalog.
 */
using System.ComponentModel;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;
using CallaVia.Studio.Domain.Elements;

namespace CallaVia.Studio.Domain.Draw;

/// <summary>
/// Drawing tool settings. Maintains one independent color/thickness/opacity
/// triple per InkTool, switching the active triple as ActiveTool changes.
/// </summary>
public sealed partial class DrawingSettings : INotifyPropertyChanged, IJsonOnDeserialized, IJsonOnDeserializing
{
    /// <summary>
    /// Thickness range used by every thickness setter; the shape and line-outline styles may also
    /// go down to 0.
    /// </summary>
    public const double MinimumThickness = 1;
    public const double MaximumThickness = 50;

    public event PropertyChangedEventHandler? PropertyChanged;

    // === Independent style triple per tool ===
    private sealed class ToolStyle
    {
        /// <summary>
        /// Mutable style record shared by reference. Setters keep Opacity in 0..1, and thickness
        /// values arrive rounded to whole numbers.
        /// </summary>
        internal byte ColorR;
        internal byte ColorG;
        internal byte ColorB;
        internal float Thickness;
        internal double Opacity;

        internal ToolStyle(byte colorR, byte colorG, byte colorB, float thickness, double opacity)
        {
            // The constructor and ResetDefaults both go through Reset, so all five fields are
            // always written together.
            Reset(colorR, colorG, colorB, thickness, opacity);
        }

        internal void Reset(byte colorR, byte colorG, byte colorB, float thickness, double opacity)
        {
            ColorR = colorR;
            ColorG = colorG;
            ColorB = colorB;
            Thickness = thickness;
            Opacity = opacity;
        }
    }

    /// <summary>
    /// Tools share styles: Line and Arrow use _lineToolStyle, Rectangle and Circle use _shapeStyle,
    /// and Eraser and VectorEraser use _eraserStyle. _lineOutlineStyle is never assigned to
    /// _activeStyle and is reached only through the LineOutline properties.
    /// </summary>
    private readonly ToolStyle _freehandStyle = new(255, 255, 255, 10f, 1.0);
    private readonly ToolStyle _lineToolStyle = new(255, 255, 255, 10f, 1.0);
    private readonly ToolStyle _lineOutlineStyle = new(0, 0, 0, 0f, 1.0);
    private readonly ToolStyle _shapeStyle = new(255, 255, 255, 0f, 1.0);
    private readonly ToolStyle _eraserStyle = new(255, 255, 255, 10f, 1.0);
    /// <summary>
    /// Always refers to one of the style objects above, never a copy, so ReferenceEquals checks
    /// against it tell whether a per-tool setter touched the style on display.
    /// </summary>
    private ToolStyle _activeStyle;

    public DrawingSettings()
    {
        // Until the host calls SetActiveTool, the top-level properties edit the freehand style.
        _activeStyle = _freehandStyle;
    }

    // Active tool's triple mirrored to top-level properties. These remain
    // bindable for the current tool and are not serialized independently.
    [JsonIgnore]
    public byte ColorR
    {
        get => _activeStyle.ColorR;
        set
        {
            // Each component setter also raises ColorHex because that string is built from these
            // bytes and from AlphaByte.
            if (_activeStyle.ColorR != value)
            {
                _activeStyle.ColorR = value;
                Notify();
                Notify(nameof(ColorHex));
            }
        }
    }

    [JsonIgnore]
    public byte ColorG
    {
        get => _activeStyle.ColorG;
        set
        {
            if (_activeStyle.ColorG != value)
            {
                _activeStyle.ColorG = value;
                Notify();
                Notify(nameof(ColorHex));
            }
        }
    }

    [JsonIgnore]
    public byte ColorB
    {
        get => _activeStyle.ColorB;
        set
        {
            if (_activeStyle.ColorB != value)
            {
                _activeStyle.ColorB = value;
                Notify();
                Notify(nameof(ColorHex));
            }
        }
    }

    [JsonIgnore]
    public string ColorHex
    {
        // Alpha comes first. For example, white at opacity 0.5 gives AlphaByte 127, so the string
        // is "#7FFFFFFF".
        get => $"#{AlphaByte:X2}{ColorR:X2}{ColorG:X2}{ColorB:X2}";
        set
        {
            // Malformed input is ignored without an event. A 6-digit value parses with a = 255 but
            // is not treated as carrying an alpha.
            if (!TryParseHexColor(value, out byte a, out byte r, out byte g, out byte b)) return;
            // A new opacity is taken only from an 8-digit value whose alpha differs from the one
            // displayed. For example, with opacity 0.5 (alpha 127), writing "#7F..." keeps 0.5
            // instead of 127/255 ≈ 0.498, while writing "#FF..." sets opacity to 1.0.
            double alpha = HasExplicitAlpha(value) && a != AlphaByte
                ? a / 255.0
                : _activeStyle.Opacity;
            bool colorChanged = ColorR != r || ColorG != g || ColorB != b;
            // Opacity is a double but is shown through an 8-bit alpha. The alpha already shown keeps
            // the opacity, so parsing the displayed hex back does not raise events.
            bool opacityChanged = alpha != _activeStyle.Opacity;
            if (!colorChanged && !opacityChanged) return;

            // All three components and the opacity are written together, so a single hex write
            // updates the style in one step before any event is raised.
            _activeStyle.ColorR = r;
            _activeStyle.ColorG = g;
            _activeStyle.ColorB = b;
            _activeStyle.Opacity = alpha;
            Notify(nameof(ColorR));
            Notify(nameof(ColorG));
            Notify(nameof(ColorB));
            if (opacityChanged) Notify(nameof(Opacity));
            Notify(nameof(ColorHex));
        }
    }

    // === Current JSON style elements (new format) ===

    [JsonPropertyName("drawingColorHex")]
    public string DrawingColorHex
    {
        // These per-tool properties are what JSON saves. The getter folds the style's opacity into
        // the alpha digits, which is why Opacity itself is JSON-ignored.
        get => GetStyleColorHex(_freehandStyle);
        set => SetStyleColor(_freehandStyle, value, nameof(DrawingColorHex));
    }

    [JsonPropertyName("lineColorHex")]
    public string LineColorHex
    {
        get => GetStyleColorHex(_lineToolStyle);
        set => SetStyleColor(_lineToolStyle, value, nameof(LineColorHex));
    }

    [JsonPropertyName("lineOutlineColorHex")]
    public string LineOutlineColorHex
    {
        get => GetStyleColorHex(_lineOutlineStyle);
        set => SetStyleColor(_lineOutlineStyle, value, nameof(LineOutlineColorHex));
    }

    [JsonPropertyName("shapeOutlineColorHex")]
    public string ShapeOutlineColorHex
    {
        get => GetStyleColorHex(_shapeStyle);
        set => SetStyleColor(_shapeStyle, value, nameof(ShapeOutlineColorHex));
    }

    [JsonPropertyName("drawingThickness")]
    public double DrawingThickness
    {
        get => _freehandStyle.Thickness;
        // Freehand, line and eraser thickness use allowZero false and clamp to at least 1. The two
        // outline properties below use allowZero true and may be 0.
        set => SetStyleThickness(_freehandStyle, value, allowZero: false, nameof(DrawingThickness));
    }

    [JsonPropertyName("lineThickness")]
    public double LineThickness
    {
        get => _lineToolStyle.Thickness;
        set => SetStyleThickness(_lineToolStyle, value, allowZero: false, nameof(LineThickness));
    }

    [JsonPropertyName("lineOutlineThickness")]
    public double LineOutlineThickness
    {
        get => _lineOutlineStyle.Thickness;
        set => SetStyleThickness(
            _lineOutlineStyle, value, allowZero: true, nameof(LineOutlineThickness));
    }

    [JsonPropertyName("shapeOutlineThickness")]
    public double ShapeOutlineThickness
    {
        get => _shapeStyle.Thickness;
        set => SetStyleThickness(
            _shapeStyle, value, allowZero: true, nameof(ShapeOutlineThickness));
    }

    [JsonPropertyName("eraserThickness")]
    public double EraserThickness
    {
        get => _eraserStyle.Thickness;
        set => SetStyleThickness(
            _eraserStyle, value, allowZero: false, nameof(EraserThickness));
    }

    [JsonIgnore]
    public double Thickness
    {
        get => _activeStyle.Thickness;
        set
        {
            // NaN and infinities are ignored rather than clamped.
            if (!double.IsFinite(value)) return;
            // Only the shape style may have zero thickness through this property. Every other
            // active style clamps to MinimumThickness.
            float minimum = ReferenceEquals(_activeStyle, _shapeStyle)
                ? 0f
                : (float)MinimumThickness;
            // Rounds half away from zero, then clamps. For example, 2.5 becomes 3, 0.4 becomes 0
            // and then 1 (or stays 0 for shapes), and 80 becomes 50.
            float t = (float)Math.Clamp(Math.Round(value, MidpointRounding.AwayFromZero), minimum, MaximumThickness);
            // Values are whole numbers, so any real change exceeds the 0.01 tolerance. Float noise
            // does not raise an event.
            if (Math.Abs(_activeStyle.Thickness - t) > 0.01f)
            {
                _activeStyle.Thickness = t;
                Notify();
            }
        }
    }

    [JsonIgnore]
    public float ThicknessFloat => _activeStyle.Thickness;

    [JsonIgnore]
    public double Opacity
    {
        get => _activeStyle.Opacity;
        set
        {
            // Clamps to 0..1. A NaN survives the clamp, but the comparison below is then false, so
            // NaN leaves the opacity unchanged.
            double v = Math.Max(0, Math.Min(1, value));
            if (Math.Abs(_activeStyle.Opacity - v) > 0.001)
            {
                _activeStyle.Opacity = v;
                Notify();
                // ColorHex is raised as well because its alpha digits come from Opacity.
                Notify(nameof(ColorHex));
            }
        }
    }

    [JsonIgnore]
    public byte AlphaByte => (byte)(255 * _activeStyle.Opacity);

    // === Legacy compatibility (read old workspaces + write default 0) ===
    // Keep publicly readable while hidden from current save output.

    [JsonPropertyName("ColorR")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public byte LegacyColorR
    {
        // Always returns 0, the default, so WhenWritingDefault drops these names from saved JSON.
        // On read, the setters spread an old single-style value over the tool styles.
        get => 0;
        set => SetLegacyColorComponent(value, LegacyColorComponent.Red);
    }

    [JsonPropertyName("ColorG")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public byte LegacyColorG
    {
        get => 0;
        set => SetLegacyColorComponent(value, LegacyColorComponent.Green);
    }

    [JsonPropertyName("ColorB")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public byte LegacyColorB
    {
        get => 0;
        set => SetLegacyColorComponent(value, LegacyColorComponent.Blue);
    }

    [JsonPropertyName("Thickness")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double LegacyThickness
    {
        get => 0;
        set => SetLegacyThickness(value);
    }

    [JsonPropertyName("Opacity")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingDefault)]
    public double LegacyOpacity
    {
        get => 0;
        set => SetLegacyOpacity(value);
    }

    [JsonPropertyName("enableSmoothing")]
    public bool EnableSmoothing
    {
        get => _enableSmoothing;
        set
        {
            if (_enableSmoothing == value) return;
            _enableSmoothing = value;
            Notify();
        }
    }
    private bool _enableSmoothing = true;

    [JsonPropertyName("usePressureStroke")]
    public bool UsePressureStroke
    {
        get => _usePressureStroke;
        set
        {
            if (_usePressureStroke == value) return;
            _usePressureStroke = value;
            Notify();
        }
    }
    private bool _usePressureStroke = true;

    [JsonPropertyName("strokeStreamline")]
    public double StrokeStreamline
    {
        get => _strokeStreamline;
        set
        {
            // Non-finite input resets the value to 0.5 instead of being ignored. Finite values are
            // clamped to 0..1 and stored as float.
            float next = double.IsFinite(value) ? (float)Math.Clamp(value, 0, 1) : 0.5f;
            if (Math.Abs(_strokeStreamline - next) < 0.001f) return;

            _strokeStreamline = next;
            Notify();
        }
    }

    public float StrokeStreamlineFloat => _strokeStreamline;
    private float _strokeStreamline = 0.5f;

    // === Shape tool state ===
    [JsonPropertyName("shapeKind")]
    public GeometricShapeKind ShapeKind
    {
        get => _shapeKind;
        set
        {
            // Message is not accepted as a shape-tool kind. It and any undefined enum value fall
            // back to Rectangle.
            if (value == GeometricShapeKind.Message
                || !Enum.IsDefined(value))
            {
                value = GeometricShapeKind.Rectangle;
            }
            if (_shapeKind == value) return;
            _shapeKind = value;
            Notify();
        }
    }
    private GeometricShapeKind _shapeKind = GeometricShapeKind.Rectangle;

    [JsonPropertyName("shapeHasFill")]
    public bool ShapeHasFill
    {
        get => _shapeHasFill;
        set
        {
            // Outside deserialization, every write (even one that matches the current value) is
            // recorded for the active shape tool. This way Rectangle and Circle each remember
            // their own fill. During a load, the separate rectangleHasFill and circleHasFill
            // values must not be overwritten by the order of JSON properties.
            if (!_deserializing)
            {
                if (_activeShapeTool == InkTool.Circle)
                    _circleHasFill = value;
                else
                    _rectangleHasFill = value;
            }
            if (_shapeHasFill == value) return;
            _shapeHasFill = value;
            Notify();
            Notify(nameof(ShapeNoFill));
        }
    }
    /// <summary>
    /// The value shown for the active shape tool. The two nullable fields below are per-tool
    /// copies, and null means the tool has not been set up yet.
    /// </summary>
    private bool _shapeHasFill = true;
    private InkTool _activeShapeTool = InkTool.Rectangle;
    private bool? _rectangleHasFill;
    private bool? _circleHasFill;
    /// <summary>
    /// True only between OnDeserializing and OnDeserialized. While it is set, ShapeHasFill and
    /// LineRouting skip their per-tool bookkeeping.
    /// </summary>
    private bool _deserializing;

    [JsonPropertyName("rectangleHasFill")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? RectangleHasFill
    {
        get => _rectangleHasFill;
        // Raw per-tool storage without events. SetActiveTool and OnDeserialized copy it into
        // _shapeHasFill. A null value is left out of saved JSON.
        set => _rectangleHasFill = value;
    }

    [JsonPropertyName("circleHasFill")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public bool? CircleHasFill
    {
        get => _circleHasFill;
        set => _circleHasFill = value;
    }

    [JsonIgnore]
    public bool ShapeNoFill
    {
        get => !_shapeHasFill;
        // Inverted view of ShapeHasFill that goes through its setter, so the per-tool fill and
        // both change events still apply.
        set => ShapeHasFill = !value;
    }

    private byte _fillR = 255, _fillG = 255, _fillB = 255;
    public byte FillR => _fillR;
    public byte FillG => _fillG;
    public byte FillB => _fillB;

    [JsonPropertyName("fillColorHex")]
    public string FillColorHex
    {
        // The fill is always fully opaque when written out.
        get => $"#FF{_fillR:X2}{_fillG:X2}{_fillB:X2}";
        set
        {
            // An alpha in the input is parsed but discarded, so "#80112233" and "#112233" store
            // the same fill.
            if (!TryParseHexColor(value, out _, out byte r, out byte g, out byte b)) return;
            if (_fillR == r && _fillG == g && _fillB == b) return;
            _fillR = r; _fillG = g; _fillB = b;
            Notify(nameof(FillColorHex));
            Notify(nameof(FillR));
            Notify(nameof(FillG));
            Notify(nameof(FillB));
        }
    }

    [JsonPropertyName("lineStyle")]
    public GeometricLineStyle LineStyle
    {
        get => _lineStyle;
        set
        {
            // Undefined enum values read from JSON become Solid instead of being rejected.
            var normalized = Enum.IsDefined(value) ? value : GeometricLineStyle.Solid;
            if (_lineStyle == normalized) return;
            _lineStyle = normalized;
            Notify();
        }
    }
    private GeometricLineStyle _lineStyle = GeometricLineStyle.Solid;

    [JsonPropertyName("lineRouting")]
    public GeometricLineRouting LineRouting
    {
        get => _lineRouting;
        set
        {
            var normalized = Enum.IsDefined(value)
                ? value
                : GeometricLineRouting.Straight;
            if (!_deserializing)
            {
                // Both per-tool copies are seeded from the current routing the first time either
                // is needed, so the tool that is not active inherits today's value. Only the
                // active line tool's copy then takes the new value.
                _lineToolRouting ??= _lineRouting;
                _arrowRouting ??= _lineRouting;
                if (_activeLineTool == InkTool.Arrow)
                    _arrowRouting = normalized;
                else
                    _lineToolRouting = normalized;
            }
            if (_lineRouting == normalized) return;
            _lineRouting = normalized;
            Notify();
        }
    }
    /// <summary>
    /// The routing shown for the active line tool. Line and Arrow keep their own copies in the
    /// nullable fields below, and _activeLineTool picks which copy a write updates.
    /// </summary>
    private GeometricLineRouting _lineRouting =
        GeometricLineRouting.Straight;
    private GeometricLineRouting? _lineToolRouting;
    private GeometricLineRouting? _arrowRouting;
    private InkTool _activeLineTool = InkTool.Line;

    [JsonPropertyName("lineToolRouting")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GeometricLineRouting? LineToolRouting
    {
        get => _lineToolRouting;
        // Null passes through unchanged (it is checked as Straight, which is defined). An
        // undefined value becomes Straight.
        set => _lineToolRouting = Enum.IsDefined(value ?? GeometricLineRouting.Straight)
            ? value
            : GeometricLineRouting.Straight;
    }

    [JsonPropertyName("arrowRouting")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public GeometricLineRouting? ArrowRouting
    {
        get => _arrowRouting;
        set => _arrowRouting = Enum.IsDefined(value ?? GeometricLineRouting.Straight)
            ? value
            : GeometricLineRouting.Straight;
    }

    [JsonPropertyName("lineRoughness")]
    public float LineRoughness
    {
        get => _lineRoughness;
        set
        {
            // Non-finite input is ignored. Finite input is clamped to 0..2, and changes smaller
            // than 0.01 raise nothing.
            if (!float.IsFinite(value)) return;
            float normalized = Math.Clamp(value, 0f, 2f);
            if (Math.Abs(_lineRoughness - normalized) < 0.01f) return;
            _lineRoughness = normalized;
            Notify();
        }
    }
    private float _lineRoughness = 1f;

    [JsonPropertyName("shapeRoughness")]
    public float ShapeRoughness
    {
        get => _shapeRoughness;
        set
        {
            if (!float.IsFinite(value)) return;
            float normalized = Math.Clamp(value, 0f, 2f);
            if (Math.Abs(_shapeRoughness - normalized) < 0.01f) return;
            _shapeRoughness = normalized;
            Notify();
        }
    }
    private float _shapeRoughness = 1f;

    [JsonPropertyName("startArrow")]
    public bool StartArrow
    {
        // Both arrow endings count as an arrow, so the bool view is lossy. Writing true on an
        // OpenArrow end stores Arrow, and writing false stores None.
        get => _startEnding is GeometricLineEnding.Arrow
            or GeometricLineEnding.OpenArrow;
        set
        {
            var normalized = value ? GeometricLineEnding.Arrow : GeometricLineEnding.None;
            if (_startEnding == normalized) return;
            _startEnding = normalized;
            Notify();
            // StartEnding is raised alongside StartArrow because both read _startEnding.
            Notify(nameof(StartEnding));
        }
    }

    [JsonPropertyName("endArrow")]
    public bool EndArrow
    {
        get => _endEnding is GeometricLineEnding.Arrow
            or GeometricLineEnding.OpenArrow;
        set
        {
            var normalized = value ? GeometricLineEnding.Arrow : GeometricLineEnding.None;
            if (_endEnding == normalized) return;
            _endEnding = normalized;
            Notify();
            Notify(nameof(EndEnding));
        }
    }

    private GeometricLineEnding _startEnding = GeometricLineEnding.None;
    private GeometricLineEnding _endEnding = GeometricLineEnding.None;

    [JsonPropertyName("startEnding")]
    public GeometricLineEnding StartEnding
    {
        // While the callout anchor includes Start, this reports Callout without touching
        // _startEnding. Clearing the anchor brings back the stored ending.
        get => HasStartCallout
            ? GeometricLineEnding.Callout
            : _startEnding;
        set => SetLineEnding(start: true, value);
    }

    [JsonPropertyName("endEnding")]
    public GeometricLineEnding EndEnding
    {
        get => HasEndCallout ? GeometricLineEnding.Callout : _endEnding;
        set => SetLineEnding(start: false, value);
    }

    private GeometricCalloutAnchor _calloutAnchor;

    [JsonPropertyName("calloutAnchor")]
    public GeometricCalloutAnchor CalloutAnchor
    {
        get => _calloutAnchor;
        set
        {
            // Undefined values become None. Every property derived from the anchor is notified,
            // including the two endings whose getters read it.
            var normalized = Enum.IsDefined(value)
                ? value
                : GeometricCalloutAnchor.None;
            if (_calloutAnchor == normalized) return;
            _calloutAnchor = normalized;
            Notify();
            Notify(nameof(HasCallout));
            Notify(nameof(HasStartCallout));
            Notify(nameof(HasEndCallout));
            Notify(nameof(StartEnding));
            Notify(nameof(EndEnding));
        }
    }

    public bool HasCallout => _calloutAnchor != GeometricCalloutAnchor.None;

    /// <summary>
    /// The anchor is treated as flags, so an anchor that includes both Start and End makes both of
    /// these true.
    /// </summary>
    public bool HasStartCallout => _calloutAnchor
        .HasFlag(GeometricCalloutAnchor.Start);

    public bool HasEndCallout => _calloutAnchor
        .HasFlag(GeometricCalloutAnchor.End);

    private string _startCalloutText = string.Empty;
    private string _endCalloutText = string.Empty;

    [JsonPropertyName("calloutText")]
    public string CalloutText
    {
        // Reading returns the start text only when Start is the sole anchor and that text is
        // non-empty. Otherwise the end text is returned, which also covers an anchor of None.
        get => HasEndCallout || !HasStartCallout || _startCalloutText.Length == 0
            ? _endCalloutText
            : _startCalloutText;
        set
        {
            string normalized = value ?? string.Empty;
            // Writing goes to the start text when Start is anchored, and to the end text when End
            // is anchored or Start is not. With both anchored, both texts receive the value.
            if (HasStartCallout) StartCalloutText = normalized;
            if (HasEndCallout || !HasStartCallout) EndCalloutText = normalized;
        }
    }

    [JsonPropertyName("startCalloutText")]
    public string StartCalloutText
    {
        get => _startCalloutText;
        set
        {
            // Line endings are normalized to LF so that comparisons and saved text do not depend
            // on platform. For example, "a\r\nb\rc" becomes "a\nb\nc".
            string normalized = (value ?? string.Empty)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n');
            if (string.Equals(
                    _startCalloutText,
                    normalized,
                    StringComparison.Ordinal))
            {
                return;
            }
            _startCalloutText = normalized;
            Notify();
            Notify(nameof(CalloutText));
        }
    }

    [JsonPropertyName("endCalloutText")]
    public string EndCalloutText
    {
        get => _endCalloutText;
        set
        {
            string normalized = (value ?? string.Empty)
                .Replace("\r\n", "\n", StringComparison.Ordinal)
                .Replace('\r', '\n');
            if (string.Equals(
                    _endCalloutText,
                    normalized,
                    StringComparison.Ordinal))
            {
                return;
            }
            _endCalloutText = normalized;
            Notify();
            Notify(nameof(CalloutText));
        }
    }

    private string _calloutFontFamily = "Arial";

    [JsonPropertyName("calloutFontFamily")]
    public string CalloutFontFamily
    {
        get => _calloutFontFamily;
        set
        {
            // Null, empty or whitespace-only names fall back to "Arial".
            string normalized = string.IsNullOrWhiteSpace(value) ? "Arial" : value;
            if (string.Equals(_calloutFontFamily, normalized, StringComparison.Ordinal)) return;
            _calloutFontFamily = normalized;
            Notify();
        }
    }

    private float _calloutFontSize = 36f;

    [JsonPropertyName("calloutFontSize")]
    public double CalloutFontSize
    {
        get => _calloutFontSize;
        set
        {
            // Clamped to 8..200 points. Non-finite input resets to 36 instead of being ignored.
            float normalized = double.IsFinite(value)
                ? (float)Math.Clamp(value, 8, 200)
                : 36f;
            if (Math.Abs(_calloutFontSize - normalized) <= 0.01f) return;
            _calloutFontSize = normalized;
            Notify();
        }
    }

    private bool _calloutIsBold;

    [JsonPropertyName("calloutIsBold")]
    public bool CalloutIsBold
    {
        get => _calloutIsBold;
        set
        {
            if (_calloutIsBold == value) return;
            _calloutIsBold = value;
            Notify();
        }
    }

    private byte _calloutColorR = 255, _calloutColorG = 255,
        _calloutColorB = 255, _calloutColorA = 255;
    public byte CalloutColorR => _calloutColorR;
    public byte CalloutColorG => _calloutColorG;
    public byte CalloutColorB => _calloutColorB;
    public byte CalloutColorA => _calloutColorA;

    [JsonPropertyName("calloutColorHex")]
    public string CalloutColorHex
    {
        get => $"#{_calloutColorA:X2}{_calloutColorR:X2}{_calloutColorG:X2}{_calloutColorB:X2}";
        set
        {
            // Unlike the tool colors, the callout keeps alpha as its own byte, so a 6-digit value
            // sets it to 255.
            if (!TryParseHexColor(value, out byte a, out byte r, out byte g, out byte b)) return;
            if (_calloutColorA == a && _calloutColorR == r
                && _calloutColorG == g && _calloutColorB == b) return;
            _calloutColorA = a; _calloutColorR = r; _calloutColorG = g; _calloutColorB = b;
            Notify(nameof(CalloutColorHex));
            Notify(nameof(CalloutColorR));
            Notify(nameof(CalloutColorG));
            Notify(nameof(CalloutColorB));
            Notify(nameof(CalloutColorA));
        }
    }

    [JsonPropertyName("pencilPreset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawingToolPreset? PencilPresetOverride
    {
        get => _pencilPresetOverride;
        // Overrides are stored as given. TryResolvePreset validates and clamps them each time they
        // are used.
        set => _pencilPresetOverride = value;
    }

    [JsonPropertyName("penPreset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawingToolPreset? PenPresetOverride
    {
        get => _penPresetOverride;
        set => _penPresetOverride = value;
    }

    [JsonPropertyName("markerPreset")]
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DrawingToolPreset? MarkerPresetOverride
    {
        get => _markerPresetOverride;
        set => _markerPresetOverride = value;
    }

    private DrawingToolPreset? _pencilPresetOverride;
    private DrawingToolPreset? _penPresetOverride;
    private DrawingToolPreset? _markerPresetOverride;
    private bool _hasSelectedPresetId;

    /// <summary>
    /// These shortcuts discard the bool result of ApplyPreset.
    /// </summary>
    public void ApplyPencilPreset() => ApplyPreset("pencil");
    public void ApplyPenPreset() => ApplyPreset("pen");
    public void ApplyMarkerPreset() => ApplyPreset("marker");

    public bool ApplyPreset(string presetId)
    {
        // Fails for ids that the catalog does not know. For known ids TryResolvePreset always
        // yields a non-null preset, so the null check is only defensive.
        if (!TryResolvePreset(presetId, out DrawingToolPreset? preset)
            || preset is null)
        {
            return false;
        }

        _selectedPresetId = presetId;
        _hasSelectedPresetId = true;
        // A preset sets only freehand opacity and the three stroke options, leaving color and
        // thickness alone. Fields are written directly and a single NotifyAll follows.
        _freehandStyle.Opacity = preset.Opacity;
        _enableSmoothing = preset.EnableSmoothing;
        _usePressureStroke = preset.UsePressureStroke;
        _strokeStreamline = (float)preset.StrokeStreamline;
        NotifyAll();
        return true;
    }

    [JsonIgnore]
    public string? ActivePresetId => FindActivePresetId();

    [JsonPropertyName("selectedPresetId")]
    public string SelectedPresetId
    {
        get => _selectedPresetId;
        set
        {
            // Ids unknown to the catalog are ignored.
            if (!DrawingQuickSettingsCatalog.TryGetToolPreset(
                    value,
                    out DrawingToolPreset? preset))
            {
                return;
            }
            // The flag is set before the equality check, so even the default "pen" read from JSON
            // counts as an explicit choice and OnDeserialized will not replace it.
            _hasSelectedPresetId = true;
            if (string.Equals(_selectedPresetId, value, StringComparison.Ordinal)) return;
            _selectedPresetId = value;
            Notify();
        }
    }
    private string _selectedPresetId = "pen";

    void IJsonOnDeserialized.OnDeserialized()
    {
        _deserializing = false;
        // Reconciles per-tool state after a load. The displayed fill follows the rectangle's saved
        // value when there is one, and missing routing copies inherit the loaded lineRouting.
        _shapeHasFill = _rectangleHasFill ?? _shapeHasFill;
        _lineToolRouting ??= _lineRouting;
        _arrowRouting ??= _lineRouting;
        // The displayed routing then becomes the Line tool's copy. A later SetActiveTool(Arrow)
        // switches it to the arrow copy.
        _lineRouting = _lineToolRouting.Value;
        // Files without a valid selectedPresetId infer the selection from the freehand settings,
        // and fall back to "pen" when no preset matches.
        if (!_hasSelectedPresetId)
            _selectedPresetId = FindActivePresetId() ?? "pen";
    }

    void IJsonOnDeserializing.OnDeserializing() => _deserializing = true;

    public bool SaveSelectedPreset()
    {
        if (!DrawingQuickSettingsCatalog.TryGetToolPreset(
                _selectedPresetId,
                out DrawingToolPreset? fallback))
        {
            return false;
        }

        // Captures the current freehand opacity and stroke options under the catalog entry's Id
        // and Label, so only the tunable values are overridden.
        DrawingToolPreset preset = new(
            fallback.Id,
            fallback.Label,
            _freehandStyle.Opacity,
            EnableSmoothing,
            UsePressureStroke,
            StrokeStreamline);
        // Only "pencil", "pen" and "marker" have override slots. For any other catalog id the
        // override is dropped.
        SetPresetOverride(_selectedPresetId, preset);
        NotifyAll();
        return true;
    }

    public bool ResetSelectedPreset()
    {
        if (!DrawingQuickSettingsCatalog.TryGetToolPreset(
                _selectedPresetId,
                out DrawingToolPreset? _))
        {
            return false;
        }

        // Clears the override first so that ApplyPreset resolves to the catalog values.
        SetPresetOverride(_selectedPresetId, null);
        return ApplyPreset(_selectedPresetId);
    }

    public void ResetDefaults()
    {
        // Fields are written directly and one NotifyAll follows. The active tool, preset overrides
        // and selected preset id are left as they are.
        _freehandStyle.Reset(255, 255, 255, 10f, 1.0);
        _lineToolStyle.Reset(255, 255, 255, 10f, 1.0);
        _lineOutlineStyle.Reset(0, 0, 0, 1f, 1.0);
        _shapeStyle.Reset(255, 255, 255, 0f, 1.0);
        _eraserStyle.Reset(255, 255, 255, 10f, 1.0);
        _enableSmoothing = true;
        _usePressureStroke = true;
        _strokeStreamline = 0.5f;

        _shapeKind = GeometricShapeKind.Rectangle;
        _shapeHasFill = true;
        // Per-tool copies are set to concrete values, so they are written to JSON afterwards.
        _rectangleHasFill = _circleHasFill = true;
        _fillR = 255; _fillG = 255; _fillB = 255;

        _lineStyle = GeometricLineStyle.Solid;
        _lineRouting = GeometricLineRouting.Straight;
        _lineToolRouting = _arrowRouting = GeometricLineRouting.Straight;
        _lineRoughness = 1f;
        _shapeRoughness = 1f;
        _startEnding = _endEnding = GeometricLineEnding.None;
        _calloutAnchor = GeometricCalloutAnchor.None;
        _startCalloutText = _endCalloutText = string.Empty;
        _calloutFontFamily = "Arial";
        _calloutFontSize = 36f;
        _calloutIsBold = false;
        _calloutColorR = 255; _calloutColorG = 255;
        _calloutColorB = 255; _calloutColorA = 255;
        NotifyAll();
    }

    /// <summary>
    /// Switches the active style triple to the triple owned by the given tool.
    /// Called by the host when the active tool changes.
    /// </summary>
    public void SetActiveTool(InkTool tool)
    {
        // Switching between Line and Arrow swaps in that tool's routing. For example, if Line is
        // Straight and Arrow was given another routing, selecting Arrow shows that routing and
        // selecting Line again restores Straight.
        if (tool is InkTool.Line or InkTool.Arrow)
        {
            _lineToolRouting ??= _lineRouting;
            _arrowRouting ??= _lineRouting;
            _activeLineTool = tool;
            GeometricLineRouting appliedRouting = tool == InkTool.Arrow
                ? _arrowRouting.Value
                : _lineToolRouting.Value;
            if (_lineRouting != appliedRouting)
            {
                _lineRouting = appliedRouting;
                Notify(nameof(LineRouting));
            }
        }
        // The same swap is done for fill between Rectangle and Circle, with missing copies seeded
        // from the fill currently shown.
        if (tool is InkTool.Rectangle or InkTool.Circle)
        {
            _rectangleHasFill ??= _shapeHasFill;
            _circleHasFill ??= _shapeHasFill;
            _activeShapeTool = tool;
            bool hasFill = tool == InkTool.Circle
                ? _circleHasFill.Value
                : _rectangleHasFill.Value;
            if (_shapeHasFill != hasFill)
            {
                _shapeHasFill = hasFill;
                Notify(nameof(ShapeHasFill));
                Notify(nameof(ShapeNoFill));
            }
        }

        // Tools not listed here keep the current style, so selecting one changes nothing below.
        ToolStyle newStyle = tool switch
        {
            InkTool.Drawing => _freehandStyle,
            InkTool.Arrow or InkTool.Line => _lineToolStyle,
            InkTool.Rectangle or InkTool.Circle => _shapeStyle,
            InkTool.Eraser or InkTool.VectorEraser => _eraserStyle,
            _ => _activeStyle
        };
        // Routing and fill events have already been raised above. Only a different style object
        // triggers the broad NotifyAll.
        if (ReferenceEquals(newStyle, _activeStyle)) return;
        _activeStyle = newStyle;
        NotifyAll();
    }

    private void SetLineEnding(bool start, GeometricLineEnding ending)
    {
        // Undefined endings are ignored. A ref local selects the start or end field, so one code
        // path updates either side.
        if (!Enum.IsDefined(ending)) return;
        ref GeometricLineEnding field = ref start ? ref _startEnding : ref _endEnding;
        if (field == ending) return;
        field = ending;
        Notify(start ? nameof(StartEnding) : nameof(EndEnding));
        Notify(start ? nameof(StartArrow) : nameof(EndArrow));
    }

    /// <summary>
    /// CallerMemberName fills in the calling property's name, which is why most setters call
    /// Notify() with no argument.
    /// </summary>
    private void Notify([CallerMemberName] string? name = null)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));

    private void NotifyAll()
    {
        // Raises PropertyChangedCache.Empty, then ColorHex explicitly, to listeners.
        PropertyChanged?.Invoke(this, PropertyChangedCache.Empty);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ColorHex)));
    }

    private bool TryResolvePreset(
        string presetId,
        out DrawingToolPreset? preset)
    {
        if (!DrawingQuickSettingsCatalog.TryGetToolPreset(
                presetId,
                out DrawingToolPreset? fallback))
        {
            preset = null;
            return false;
        }

        // Only the three built-in ids have override slots. Any other catalog id resolves to its
        // catalog entry alone.
        DrawingToolPreset? candidate =
            presetId == "pencil"
                ? _pencilPresetOverride
                : presetId == "pen"
                    ? _penPresetOverride
                    : presetId == "marker"
                        ? _markerPresetOverride
                        : null;
        preset = NormalizePreset(candidate, fallback);
        return true;
    }

    private static DrawingToolPreset NormalizePreset(
        DrawingToolPreset? candidate,
        DrawingToolPreset fallback)
    {
        // An override whose Id does not match its slot's catalog entry is ignored in favor of the
        // catalog preset.
        if (candidate is null
            || !string.Equals(candidate.Id, fallback.Id, StringComparison.Ordinal))
        {
            return fallback;
        }
        // Non-finite values fall back to the catalog's value and finite ones are clamped to 0..1.
        // The label always comes from the catalog, while the two bool options are kept from the
        // override.
        double opacity = double.IsFinite(candidate.Opacity)
            ? Math.Clamp(candidate.Opacity, 0, 1)
            : fallback.Opacity;
        double streamline = double.IsFinite(candidate.StrokeStreamline)
            ? Math.Clamp(candidate.StrokeStreamline, 0, 1)
            : fallback.StrokeStreamline;
        return candidate with
        {
            Label = fallback.Label,
            Opacity = opacity,
            StrokeStreamline = streamline
        };
    }

    private void SetPresetOverride(
        string presetId,
        DrawingToolPreset? preset)
    {
        // Unknown ids fall through without storing anything.
        switch (presetId)
        {
            case "pencil":
                PencilPresetOverride = preset;
                break;
            case "pen":
                PenPresetOverride = preset;
                break;
            case "marker":
                MarkerPresetOverride = preset;
                break;
        }
    }

    private string? FindActivePresetId()
    {
        // The selected preset is checked first, so if several presets share the current values,
        // the selection wins. Otherwise the first catalog preset that matches, in catalog order,
        // is returned.
        TryResolvePreset(_selectedPresetId, out DrawingToolPreset? currentPreset);
        if (MatchesPreset(currentPreset)) return _selectedPresetId;

        foreach (DrawingToolPreset candidate
                 in DrawingQuickSettingsCatalog.ToolPresets)
        {
            // Each candidate is resolved through its override, so a saved override is compared
            // instead of the catalog's defaults.
            TryResolvePreset(candidate.Id, out DrawingToolPreset? preset);
            if (MatchesPreset(preset)) return candidate.Id;
        }

        return null;
    }

    /// <summary>
    /// Opacity is compared as the 8-bit alpha it is saved as, so a reloaded opacity still matches.
    /// The streamline tolerance matches the 0.001 used by the setters, so values that went through
    /// float streamline storage still match.
    /// </summary>
    private bool MatchesPreset(DrawingToolPreset? preset) =>
        preset is not null
        && (byte)(255 * preset.Opacity) == (byte)(255 * _freehandStyle.Opacity)
        && preset.EnableSmoothing == EnableSmoothing
        && preset.UsePressureStroke == UsePressureStroke
        && Math.Abs(preset.StrokeStreamline - StrokeStreamline) <= 0.001;

    /// <summary>
    /// Same alpha truncation as AlphaByte, but taken from the given style instead of the active
    /// one.
    /// </summary>
    private static string GetStyleColorHex(ToolStyle style)
    {
        byte a = (byte)(255 * style.Opacity);
        return $"#{a:X2}{style.ColorR:X2}{style.ColorG:X2}{style.ColorB:X2}";
    }

    private void SetStyleColor(ToolStyle style, string value, string propertyName)
    {
        if (!TryParseHexColor(value, out byte a, out byte r, out byte g, out byte b)) return;
        // Without an explicit alpha, or with the alpha the tool already shows, the tool's opacity is
        // kept. This lets old 6-digit files load a color without resetting opacity to full.
        double alpha = HasExplicitAlpha(value) && a != (byte)(255 * style.Opacity) ? a / 255.0 : style.Opacity;
        // Returning here when nothing changed means that writing back a value just read, such as
        // during a save/load round trip, raises no events.
        if (style.ColorR == r && style.ColorG == g && style.ColorB == b
            && style.Opacity == alpha) return;
        style.ColorR = r;
        style.ColorG = g;
        style.ColorB = b;
        style.Opacity = alpha;
        Notify(propertyName);
        // When the edited style is the one on display, the top-level color, opacity and hex
        // properties change too, so everything is refreshed.
        if (ReferenceEquals(style, _activeStyle)) NotifyAll();
    }

    private void SetStyleThickness(
        ToolStyle style,
        double value,
        bool allowZero,
        string propertyName)
    {
        if (!double.IsFinite(value)) return;
        // Same rounding and clamping as the Thickness property. allowZero lowers the minimum from
        // 1 to 0.
        float normalized = (float)Math.Clamp(
            Math.Round(value, MidpointRounding.AwayFromZero),
            allowZero ? 0 : MinimumThickness,
            MaximumThickness);
        if (Math.Abs(style.Thickness - normalized) <= 0.01f) return;
        style.Thickness = normalized;
        Notify(propertyName);
        // The top-level properties mirror the active style, so they are raised too when this style
        // is on display.
        if (ReferenceEquals(style, _activeStyle))
        {
            Notify(nameof(Thickness));
            Notify(nameof(ThicknessFloat));
        }
    }

    private void SetLegacyColorComponent(
        byte value,
        LegacyColorComponent component)
    {
        // An old single-style file applies its color to the four styles from EnumerateStyles,
        // which leaves out the line-outline style. No events are raised.
        foreach (ToolStyle style in EnumerateStyles())
        {
            switch (component)
            {
                case LegacyColorComponent.Red:
                    style.ColorR = value;
                    break;
                case LegacyColorComponent.Green:
                    style.ColorG = value;
                    break;
                case LegacyColorComponent.Blue:
                    style.ColorB = value;
                    break;
            }
        }
    }

    private void SetLegacyThickness(double value)
    {
        if (!double.IsFinite(value)) return;
        float normalized = (float)Math.Clamp(
            Math.Round(value, MidpointRounding.AwayFromZero),
            MinimumThickness,
            MaximumThickness);
        // The legacy value is clamped to at least 1 even for the shape style. The line-outline
        // thickness is not changed.
        _freehandStyle.Thickness = normalized;
        _lineToolStyle.Thickness = normalized;
        _eraserStyle.Thickness = normalized;
        _shapeStyle.Thickness = normalized;
    }

    private void SetLegacyOpacity(double value)
    {
        // Non-finite legacy opacity becomes fully opaque instead of being skipped.
        double normalized = double.IsFinite(value)
            ? Math.Clamp(value, 0.0, 1.0)
            : 1.0;
        foreach (ToolStyle style in EnumerateStyles())
            style.Opacity = normalized;
    }

    /// <summary>
    /// Lazily yields the four tool styles that the legacy setters spread values over.
    /// _lineOutlineStyle is not among them.
    /// </summary>
    private IEnumerable<ToolStyle> EnumerateStyles()
    {
        yield return _freehandStyle;
        yield return _lineToolStyle;
        yield return _shapeStyle;
        yield return _eraserStyle;
    }

    /// <summary>
    /// Maps a Hex string like "#RRGGBB" or "#AARRGGBB" to the four components.
    /// Returns false on malformed input.
    /// </summary>
    private static bool TryParseHexColor(string? hex, out byte a, out byte r, out byte g, out byte b)
    {
        // Defaults are set first so every out parameter is assigned. A 6-digit value therefore
        // keeps a = 255.
        a = 255; r = 0; g = 0; b = 0;
        if (string.IsNullOrEmpty(hex)) return false;
        // The leading '#' is optional. For example, "FF8000" and "#FF8000" both give r=255, g=128,
        // b=0.
        if (hex[0] == '#') hex = hex[1..];
        if (hex.Length == 8)
        {
            // AllowHexSpecifier accepts upper- and lower-case digits but no "0x" prefix. Any bad
            // pair makes the result false, and callers then ignore the outputs.
            return byte.TryParse(hex.AsSpan(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out a)
                && byte.TryParse(hex.AsSpan(2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out r)
                && byte.TryParse(hex.AsSpan(4, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out g)
                && byte.TryParse(hex.AsSpan(6, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b);
        }
        if (hex.Length == 6)
        {
            return byte.TryParse(hex.AsSpan(0, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out r)
                && byte.TryParse(hex.AsSpan(2, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out g)
                && byte.TryParse(hex.AsSpan(4, 2), NumberStyles.AllowHexSpecifier, CultureInfo.InvariantCulture, out b);
        }
        // Lengths other than 6 or 8 digits are rejected.
        return false;
    }

    /// <summary>
    /// Selects which byte SetLegacyColorComponent writes, so the three legacy color properties
    /// share one loop.
    /// </summary>
    private enum LegacyColorComponent
    {
        Red,
        Green,
        Blue
    }

    /// <summary>
    /// Whether the hex string carries an alpha component (#AARRGGBB).
    /// </summary>
    private static bool HasExplicitAlpha(string? hex) =>
        !string.IsNullOrEmpty(hex)
        && (hex[0] == '#' ? hex.Length == 9 : hex.Length == 8);
}

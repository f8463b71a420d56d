/*
 * Turns checked motion-plan content into element geometry and visual styles, and holds the lookup
 * tables and contract nodes the compiler relies on. CompileGeometry builds GeometricProperties
 * from an element type and its native bounds; line elements place their endpoints as fractions of
 * that box. ApplyVisualStyle writes one named style onto a scene element and returns whether it
 * handled the name. Frozen dictionaries map authored names to property definitions, shape kinds
 * and easings. Contract records form a tree in which each node validates a Reader and exports a
 * JSON schema fragment, and wrapper nodes add a description or allow null.
 */
using System.Collections.Frozen;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Encodings.Web;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using CallaVia.Studio.Domain.Elements;
using CallaVia.Studio.Domain.Animations;

namespace CallaVia.Studio.Domain.Slides.Motion;

/// <summary>Validates and materializes canonical full-slide motion plans.</summary>
public static partial class MotionDeckCompiler
{
    /// <summary>
    /// Builds geometry for one element, first re-checking that the bounds are finite and positive.
    /// For a line with bounds X=100, Y=50, Width=200, Height=100, start (0,1) and end (1,0), the
    /// result runs from (100,150) to (300,50).
    /// </summary>
    private static GeometricProperties CompileGeometry(
        string type,
        Reader content,
        Rect2D bounds)
    {
        // Patch application can compile directly into preview state. Re-check the exact geometry
        // source used for X/Y/Width/Height lowering; line rendering interprets this box as
        // endpoint fractions. Complete canonical plans have already been checked in the one-pass
        // reader, but this keeps both entry points independently safe.
        if (!double.IsFinite(bounds.X) || !double.IsFinite(bounds.Y) || !double.IsFinite(bounds.Width) || !double.IsFinite(bounds.Height)
            || bounds.Width <= 0 || bounds.Height <= 0)
        {
            // Rejecting the bounds here means no NaN, infinite or zero-size box reaches the
            // geometry fields below.
            throw Invalid("BOUNDS_INVALID", content.Path, "Cannot materialize geometry in invalid native bounds",
                "positive finite bounds", "invalid bounds");
        }

        // "line" has no ShapeKinds entry, so it takes Rectangle here; any other type missing from
        // ShapeKinds makes the indexer throw. The start and end default to the box's top-left and
        // bottom-right corners.
        var geometry = new GeometricProperties
        {
            ShapeKind = string.Equals(type, "line", StringComparison.Ordinal) ? GeometricShapeKind.Rectangle : ShapeKinds[type],
            StartX = bounds.X, StartY = bounds.Y, EndX = bounds.Right, EndY = bounds.Bottom
        };
        if (string.Equals(type, "path", StringComparison.Ordinal))
        {
            // Only path shapes carry a vector path, and it comes from the required "path" member.
            geometry.VectorPath = CompileVectorPath(content.Required("path"));
        }

        if (string.Equals(type, "line", StringComparison.Ordinal))
        {
            // Line endpoints are fractions of the stable box in native canvas units. The renderer
            // uses ordered start->end, so authors may pass either endpoint first within that box.
            var start = content.Required("start");
            var end = content.Required("end");
            // A fraction of 0 lands on the box's left or top edge and 1 on its right or bottom
            // edge, so the endpoints scale with the bounds.
            geometry.StartX = bounds.X + bounds.Width * start.Required("x").Double();
            geometry.StartY = bounds.Y + bounds.Height * start.Required("y").Double();
            geometry.EndX = bounds.X + bounds.Width * end.Required("x").Double();
            geometry.EndY = bounds.Y + bounds.Height * end.Required("y").Double();
            // Equality is exact, so endpoints that differ by any amount pass, and only coincident
            // points throw.
            if (geometry.StartX == geometry.EndX && geometry.StartY == geometry.EndY)
            {
                throw Invalid("LINE_DEGENERATE", content.Path,
                    "A line needs distinct endpoints", "different start and end", "coincident points");
            }
            // Lines are stroked only, so any fill default from the object initializer is turned
            // off.
            geometry.HasFill = false;
        }
        return geometry;
    }

    /// <summary>
    /// Returns true when the name was applied and false when it does not fit this element, which
    /// lets the caller treat the name some other way. "framing" is only handled for image
    /// properties; on any other element it falls through to the geometric checks.
    /// </summary>
    private static bool ApplyVisualStyle(SceneElement target, string name, Reader value)
    {
        if (string.Equals(name, "framing", StringComparison.Ordinal))
        {
            if (target.Properties is ImageProperties image)
            {
                var node = value.Value;
            // A JSON null clears framing: the image map is turned off and the frame view is reset.
            if (node.ValueKind == JsonValueKind.Null)
            {
                image.EnableImageMap = false;
                image.ResetFrameView();
            }
            else
            {
                // The zoom range is fixed at 1 to 20 before the authored zoom and offsets are set,
                // and the image map is then turned on.
                image.MinZoom = 1;
                image.MaxZoom = 20;
                image.CurrentZoom = value.Required("zoom").Double();
                image.OffsetX = value.Required("offsetX").Double();
                image.OffsetY = value.Required("offsetY").Double();
                image.EnableImageMap = true;
            }
            return true;
            }
        }

        // Every style below needs geometric properties, so other property types report false.
        if (target.Properties is not GeometricProperties geometry) return false;
        switch (name)
        {
            case "lineStyle":
                // Any string other than "solid" or "dashed" becomes Dotted.
                geometry.LineStyle = value.String() switch
                {
                    "solid" => GeometricLineStyle.Solid,
                    "dashed" => GeometricLineStyle.Dashed,
                    _ => GeometricLineStyle.Dotted
                };
                return true;
            case "cornerRadius":
                // Corner radius only applies to rectangle elements whose shape kind is Rectangle
                // or RoundRectangle; otherwise the break leads to a false return.
                if (target.Type == ElementType.Rectangle && geometry.ShapeKind is
                    GeometricShapeKind.Rectangle or GeometricShapeKind.RoundRectangle)
                {
                    geometry.CornerRadius = value.Double();
                    return true;
                }
                break;
            // The when guards limit these cases to line elements, so on other elements they do not
            // match and the method returns false.
            case "lineRouting" when target.Type == ElementType.Line:
                geometry.LineRouting = value.String() switch
                {
                    "straight" => GeometricLineRouting.Straight,
                    "curved" => GeometricLineRouting.Curved,
                    _ => GeometricLineRouting.Elbow
                };
                return true;
            case "startEnding" when target.Type == ElementType.Line:
                geometry.StartEnding = CompileEnding(value.String());
                return true;
            case "endEnding" when target.Type == ElementType.Line:
                geometry.EndEnding = CompileEnding(value.String());
                return true;
        }
        return false;
    }

    /// <summary>
    /// Maps the three known ending names; any other string throws InvalidOperationException.
    /// </summary>
    private static GeometricLineEnding CompileEnding(string value) => value switch
    {
        "none" => GeometricLineEnding.None,
        "arrow" => GeometricLineEnding.Arrow,
        "openArrow" => GeometricLineEnding.OpenArrow,
        _ => throw new InvalidOperationException("Unvalidated line ending.")
    };

    // Canonical content evidence is intentionally bounded: the authoritative text lives in native
    // slide content, while this record is a durable fingerprint and explicit claim-source index.
    private static readonly Lazy<ContractNode> ContentMetadataContract = new(() => Obj(
        ("version", Num(1, 1, true)),
        ("kind", EnumValue("quotation", "paraphrase")),
        ("textHash", TextValue(64)),
        ("sources", ContentSourcesContract())));
    /// <summary>
    /// The full-plan and patch contracts are built by their factories on first access and then
    /// reused.
    /// </summary>
    private static readonly Lazy<ContractNode> Contract = new(CreateContract);
    private static readonly Lazy<ContractNode> PatchContract = new(CreatePatchContract);

    // Frozen, immutable metadata makes the authored surface auditable.
    private static readonly FrozenDictionary<string, PropertyDefinition> Properties = new Dictionary<string, PropertyDefinition>(StringComparer.Ordinal)
    {
        ["opacity"] = new("Opacity", MotionValueKind.Number, 0, 1, true),
        ["rotation"] = new("RotationOffset", MotionValueKind.Number, -36000, 36000, false, MotionAxis.None, false),
        ["x"] = new("Bounds.X", MotionValueKind.Number, -4, 4, false, MotionAxis.X),
        ["y"] = new("Bounds.Y", MotionValueKind.Number, -4, 4, false, MotionAxis.Y),
        ["translateX"] = new("Bounds.X", MotionValueKind.Number, -4, 4, false, MotionAxis.X, true),
        ["translateY"] = new("Bounds.Y", MotionValueKind.Number, -4, 4, false, MotionAxis.Y, true),
        ["width"] = new("Bounds.Width", MotionValueKind.Number, 0.0001, 4, false, MotionAxis.X),
        ["height"] = new("Bounds.Height", MotionValueKind.Number, 0.0001, 4, false, MotionAxis.Y),
        ["fontSize"] = new("Properties.FontSize", MotionValueKind.Number, 1, 2048, true),
        ["fontScale"] = new("Properties.FontScale", MotionValueKind.Number, 0.01, 100, true),
        ["strokeWidth"] = new("Properties.Thickness", MotionValueKind.Number, 0, 1024, true),
        ["color"] = new("Properties.Color", MotionValueKind.Color),
        ["fillColor"] = new("Properties.Fill", MotionValueKind.Color),
        ["visible"] = new("IsVisible", MotionValueKind.Boolean)
    }.ToFrozenDictionary(StringComparer.Ordinal);
    /// <summary>
    /// Style names that typography elements accept.
    /// </summary>
    private static readonly string[] TypographyStyleNames =
    {
        "fontFamily", "fontSize", "color", "fontWeight", "fontSlant", "underline", "strikethrough",
        "horizontalAlignment", "verticalAlignment", "letterSpacing", "lineSpacing", "lineHeightFactor",
        "insetX", "insetY", "insetOffsetX", "insetOffsetY", "wrap", "clipOverflow", "autoFit",
        "kerningMinimumSize"
    };
    /// <summary>
    /// Maps authored shape names to shape kinds. "line" is absent because CompileGeometry handles
    /// it separately.
    /// </summary>
    private static readonly FrozenDictionary<string, GeometricShapeKind> ShapeKinds = new Dictionary<string, GeometricShapeKind>(StringComparer.Ordinal)
    {
        ["rectangle"] = GeometricShapeKind.Rectangle, ["roundRectangle"] = GeometricShapeKind.RoundRectangle,
        ["ellipse"] = GeometricShapeKind.Ellipse, ["triangle"] = GeometricShapeKind.Triangle,
        ["parallelogram"] = GeometricShapeKind.Parallelogram, ["trapezoid"] = GeometricShapeKind.Trapezoid,
        ["message"] = GeometricShapeKind.Message, ["bullet"] = GeometricShapeKind.Bullet,
        ["donut"] = GeometricShapeKind.Donut, ["ring"] = GeometricShapeKind.Ring,
        ["diagonalStripe"] = GeometricShapeKind.DiagonalStripe, ["plus"] = GeometricShapeKind.Plus,
        ["chevron"] = GeometricShapeKind.Chevron, ["sliver"] = GeometricShapeKind.Sliver,
        ["path"] = GeometricShapeKind.Path
    }.ToFrozenDictionary(StringComparer.Ordinal);
    /// <summary>
    /// Several names are aliases: "easeIn" and "cubicIn" both give CubicIn, and the Out and InOut
    /// pairs match in the same way.
    /// </summary>
    private static readonly FrozenDictionary<string, EasingType> NativeEasings = new Dictionary<string, EasingType>(StringComparer.Ordinal)
    {
        ["linear"] = EasingType.Linear, ["smoothStep"] = EasingType.SmoothStep,
        ["easeIn"] = EasingType.CubicIn, ["easeOut"] = EasingType.CubicOut, ["easeInOut"] = EasingType.CubicInOut,
        ["cubicIn"] = EasingType.CubicIn, ["cubicOut"] = EasingType.CubicOut, ["cubicInOut"] = EasingType.CubicInOut,
        ["sineIn"] = EasingType.SineIn, ["sineOut"] = EasingType.SineOut, ["sineInOut"] = EasingType.SineInOut,
        ["quadraticIn"] = EasingType.QuadraticIn, ["quadraticOut"] = EasingType.QuadraticOut, ["quadraticInOut"] = EasingType.QuadraticInOut,
        ["exponentialIn"] = EasingType.ExponentialIn, ["exponentialOut"] = EasingType.ExponentialOut,
        ["exponentialInOut"] = EasingType.ExponentialInOut, ["backOut"] = EasingType.BackOut,
        ["bounceOut"] = EasingType.BounceOut, ["elasticOut"] = EasingType.ElasticOut, ["cssEase"] = EasingType.CssEase
    }.ToFrozenDictionary(StringComparer.Ordinal);
    /// <summary>
    /// Style names accepted on every element kind, apart from the per-kind lists below.
    /// </summary>
    private static readonly string[] CommonStyleNames = { "opacity", "rotation", "visible" };
    /// <summary>
    /// Style names for geometric shapes.
    /// </summary>
    private static readonly string[] ShapeStyleNames =
    {
        "fill", "color", "strokeWidth", "lineStyle", "cornerRadius"
    };
    /// <summary>
    /// Style names for lines, including routing and the two endpoint endings that ApplyVisualStyle
    /// writes.
    /// </summary>
    private static readonly string[] LineStyleNames =
    {
        "color", "strokeWidth", "lineStyle", "lineRouting", "startEnding", "endEnding"
    };
    /// <summary>
    /// Style names for images; "framing" is the one ApplyVisualStyle applies to ImageProperties.
    /// </summary>
    private static readonly string[] ImageStyleNames = { "stretch", "framing" };

    /// <summary>
    /// A contract node both checks a value and describes it as JSON schema, so validation and the
    /// exported schema share one tree.
    /// </summary>
    private abstract record ContractNode
    {
        public abstract void Validate(Reader value, CancellationToken cancellationToken);
        public abstract JsonObject Export();
    }
    /// <summary>
    /// Runs a delegate check after checking for cancellation. Each Export call invokes the schema
    /// factory again, so each caller gets its own JsonObject.
    /// </summary>
    private sealed record ScalarContract(Action<Reader> Check, Func<JsonObject> Schema) : ContractNode
    {
        public override void Validate(Reader value, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            Check(value);
        }
        public override JsonObject Export() => Schema();
    }
    /// <summary>
    /// Validation passes straight to the wrapped node; on export the description is written into
    /// the wrapped node's schema, replacing any existing description key.
    /// </summary>
    private sealed record DescribedContract(ContractNode Value, string Description) : ContractNode
    {
        public override void Validate(Reader value, CancellationToken cancellationToken) => Value.Validate(value, cancellationToken);
        public override JsonObject Export()
        {
            var schema = Value.Export();
            schema["description"] = Description;
            return schema;
        }
    }
    /// <summary>
    /// A JSON null passes without running the inner check; any other value must satisfy the wrapped
    /// node. The exported schema is an anyOf of the inner schema and a null type.
    /// </summary>
    private sealed record NullableContract(ContractNode Value) : ContractNode
    {
        public override void Validate(Reader value, CancellationToken cancellationToken)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (value.Value.ValueKind != JsonValueKind.Null) Value.Validate(value, cancellationToken);
        }

        public override JsonObject Export() => new()
        {
            ["anyOf"] = new JsonArray(Value.Export(), new JsonObject { ["type"] = "null" })
        };
    }
    private sealed partial record ObjectContract((string Name, ContractNode Schema, bool Required)[] Fields, bool RequireProperty = false) : ContractNode
    {
    }
}

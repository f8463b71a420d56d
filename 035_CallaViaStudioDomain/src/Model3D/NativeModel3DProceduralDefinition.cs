/*
 * Holds the editable recipe for a generated model: either a primitive shape with one color, or a
 * surface built from an expression over an x/y range. CreateGlb turns the recipe into GLB bytes
 * through NativeModel3DGeometry. Export flattens it into a versioned key/value map with colors
 * packed as integers. Read rebuilds it from that map or from a JSON object of the same shape, and
 * returns null instead of throwing on any missing or out-of-range value.
 */
namespace CallaVia.Studio.Domain.Model3D;

using System.Globalization;

/// <summary>Serializable source for generated native-model geometry.</summary>
public sealed record NativeModel3DProceduralDefinition
{
    /// <summary>When true, Shape is meaningless and Surface defines the mesh.</summary>
    public bool IsSurface { get; init; }
    public NativeModel3DPrimitiveShape Shape { get; init; }
    /// <summary>
    /// Export writes this color even when IsSurface is true, and Read requires it back.
    /// </summary>
    public ColorRgba Color { get; init; } = new(59, 130, 246, 255);
    public NativeModel3DSurfaceSettings Surface { get; init; } = new();

    /// <summary>
    /// Only one branch runs, so a primitive ignores Surface and a surface ignores Shape and Color.
    /// </summary>
    public byte[] CreateGlb(CancellationToken cancellationToken = default) =>
        IsSurface
            ? NativeModel3DGeometry.CreateSurfaceGlb(Surface, cancellationToken)
            : NativeModel3DGeometry.CreatePrimitiveGlb(Shape, Color, 0.1, 0.6, cancellationToken);

    internal Dictionary<string, object?> Export()
    {
        // Every key is written whatever IsSurface is, because Read rejects a map missing any of
        // them. Pack puts R in the top byte, so the default Color (59,130,246,255) becomes
        // 0x3B82F6FF.
        var values = new Dictionary<string, object?> {
            ["version"] = 1,
            ["isSurface"] = IsSurface,
            ["shape"] = (int)Shape,
            ["color"] = Pack(Color),
            ["expression"] = Surface.Expression,
            ["xMin"] = Surface.XMin,
            ["xMax"] = Surface.XMax,
            ["yMin"] = Surface.YMin,
            ["yMax"] = Surface.YMax,
            ["segments"] = Surface.Segments,
            ["colorFrom"] = Pack(Surface.ColorFrom),
            ["colorTo"] = Pack(Surface.ColorTo)
        };
        // These three keys are optional: Read restores an absent Rows or Columns as null and an
        // absent flag as false.
        if (Surface.Rows is { } rows)
            values["rows"] = rows;
        if (Surface.Columns is { } columns)
            values["columns"] = columns;
        if (Surface.PreserveCoordinates)
            values["preserveCoordinates"] = true;
        return values;
    }

    /// <summary>
    /// Slot reads keys from a Dictionary or a JSON object. Any other root makes every lookup null,
    /// so Number yields NaN and the version check fails.
    /// </summary>
    internal static NativeModel3DProceduralDefinition? Read(object? value)
    {
        var root = value;
        bool Exists(string key) => Slot(key) is not null;
        // A string, a short or any other unlisted type becomes NaN, which the integer and range
        // checks below reject.
        double Number(string key) => Slot(key) switch
        {
            System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.Number } json
                when json.TryGetDouble(out var v) => v,
            var raw when raw is byte or int or uint or float or double or long or decimal
                => Convert.ToDouble(raw, CultureInfo.InvariantCulture),
            _ => double.NaN
        };
        object? Slot(string key) => root is Dictionary<string, object?> values
            ? values.GetValueOrDefault(key)
            : root is System.Text.Json.JsonElement json && json.ValueKind == System.Text.Json.JsonValueKind.Object
                && json.TryGetProperty(key, out var v) ? v : null;

        var version = Number("version"); var shape = Number("shape"); var segments = Number("segments");
        if (version != 1 || !double.IsInteger(shape) || shape is < 0 or > 4 || !double.IsInteger(segments) || segments is < 8 or > 128)
            return null;
        // Segments is checked first because it supplies these defaults. With segments 32 and no
        // rows key, rows is 33 for validation only, and the built record keeps Rows null.
        var rows = Exists("rows") ? Number("rows") : segments + 1;
        var columns = Exists("columns") ? Number("columns") : segments + 1;
        if (!double.IsInteger(rows) || rows is < 2 or > 129 || !double.IsInteger(columns) || columns is < 2 or > 129)
            return null;
        // An absent flag means false, but a present non-boolean value rejects the whole map.
        var preserveRaw = Slot("preserveCoordinates") ?? false;
        var preserve = preserveRaw switch { bool b => b, System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.True } => true, System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.False } => false, _ => (bool?)null };
        if (preserve is null)
            return null;
        var expressionRaw = Slot("expression"); var expression = expressionRaw is string text ? text : expressionRaw is System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.String } je ? je.GetString() : null;
        if (string.IsNullOrWhiteSpace(expression) || expression.Length > 512)
            return null;
        var xMin = Number("xMin"); var xMax = Number("xMax"); var yMin = Number("yMin"); var yMax = Number("yMax");
        // A missing bound is NaN and fails IsFinite. Each range must be strictly increasing, so
        // xMin equal to xMax is rejected.
        if (!double.IsFinite(xMin) || !double.IsFinite(xMax) || !double.IsFinite(yMin) || !double.IsFinite(yMax) || xMin >= xMax || yMin >= yMax)
            return null;
        // Only whole numbers from 0 to uint.MaxValue pass, so the uint casts below are exact.
        var cPacked = Number("color"); var fPacked = Number("colorFrom"); var tPacked = Number("colorTo");
        if (!IsPackedColor(cPacked) || !IsPackedColor(fPacked) || !IsPackedColor(tPacked))
            return null;
        // Unlike preserveCoordinates, isSurface has no default, so a missing key rejects the map.
        var isSurfaceRaw = Slot("isSurface");
        var isSurface = isSurfaceRaw switch { bool b => b, System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.True } => true, System.Text.Json.JsonElement { ValueKind: System.Text.Json.JsonValueKind.False } => false, _ => (bool?)null };
        if (isSurface is null)
            return null;
        return new NativeModel3DProceduralDefinition {
            IsSurface = isSurface.Value,
            Shape = (NativeModel3DPrimitiveShape)(int)shape,
            Color = Unpack((uint)cPacked),
            Surface = new NativeModel3DSurfaceSettings {
                Expression = expression,
                XMin = xMin,
                XMax = xMax,
                YMin = yMin,
                YMax = yMax,
                Segments = (int)segments,
                ColorFrom = Unpack((uint)fPacked),
                ColorTo = Unpack((uint)tPacked),
                Rows = Exists("rows") ? (int)rows : null,
                Columns = Exists("columns") ? (int)columns : null,
                PreserveCoordinates = preserve.Value
            }
        };
    }

    /// <summary>
    /// Pack and Unpack are inverses over the byte order R, G, B, A, from most to least significant.
    /// </summary>
    static bool IsPackedColor(double value) => double.IsInteger(value) && value >= 0 && value <= uint.MaxValue;
    static uint Pack(ColorRgba color) => ((uint)color.R << 24) | ((uint)color.G << 16) | ((uint)color.B << 8) | color.A;
    static ColorRgba Unpack(uint color) => new((byte)(color >> 24), (byte)(color >> 16), (byte)(color >> 8), (byte)color);
}

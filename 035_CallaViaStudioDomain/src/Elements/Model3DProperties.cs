/*
 * Holds the editable settings of a 3D layer that shows a function surface, a primitive shape or a
 * loaded model, and raises Changed and PropertyChanged when a setter stores a new value. Setters
 * clamp or normalize their input, skip values equal to the current one, and notify through Notify
 * or NotifyProperties. Both stay silent while a BeginBatch scope is open, and the outermost
 * scope's Dispose then raises one aggregate notification. ExportProperties writes a flat
 * dictionary with numbers as doubles, and ImportProperties reads it back inside a batch, writing
 * fields directly and accepting JsonElement values and older key names. AbsoluteSourcePath and
 * SupportsWireframe are recomputed on every read, so setters that affect them compare before and
 * after to announce them too.
 */
using System.ComponentModel;
using System.IO;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Elements;

/// <summary>
/// 3D 图层的统一属性：内容类型（表面 / 基础图形 / 3D 模型）、表面参数、mesh 外观与图元选择。
/// </summary>
public sealed class Model3DProperties : IElementProperties, INotifyPropertyChanged
{
    // MARK: - Batch Update

    private int _suppressCount;

    public readonly struct BatchScope(Model3DProperties p) : IDisposable
    {
        /// <summary>
        /// Ends one level of suppression; nested scopes share the single _suppressCount, so only
        /// the Dispose that brings it back to zero notifies.
        /// </summary>
        public void Dispose()
        {
            // Interlocked keeps decrements from scopes on different threads from being lost
            // against the increments in BeginBatch.
            var remaining = Interlocked.Decrement(ref p._suppressCount);
            // Suppression should normally balance, but an unmatched Dispose (or external
            // code mutating counts across threads) must not leave Notify permanently
            // suppressed. Clamp negative counts and re-issue pending notifications for
            // the outermost batch.
            if (remaining < 0)
            {
                // A negative count is reset to zero and the method returns without raising
                // anything, so an extra Dispose produces no notification.
                Interlocked.Exchange(ref p._suppressCount, 0);
                return;
            }
            // Zero means the outermost scope closed: Changed is published once and PropertyChanged
            // is raised once with PropertyChangedCache.Empty rather than per property, even when
            // nothing inside the batch changed.
            if (remaining == 0)
            {
                ContentNotificationDispatch.Publish(p.Changed);
                p.PropertyChanged?.Invoke(p, PropertyChangedCache.Empty);
            }
        }
    }

    /// <summary>Disables per-property notifications until the scope is disposed.</summary>
    public BatchScope BeginBatch()
    {
        // Nesting is allowed: two BeginBatch calls take the count to 2, the first Dispose takes it
        // to 1 and stays silent, and the second reaches 0 and notifies.
        Interlocked.Increment(ref _suppressCount);
        return new BatchScope(this);
    }

    // MARK: - Events

    public event PropertyChangedEventHandler? PropertyChanged;
    /// <summary>
    /// Parameterless change signal; in this class it is only ever handed to
    /// ContentNotificationDispatch.Publish, never invoked directly.
    /// </summary>
    public event Action? Changed;

    // MARK: - Content Kind

    private int _contentKindIndex = 2;

    /// <summary>
    /// 0 is the function surface, 1 a primitive and 2 a model file, matching the kind strings read
    /// in ImportProperties; the default is 2.
    /// </summary>
    public int ContentKindIndex
    {
        get => _contentKindIndex;
        set
        {
            // Out-of-range values are clamped rather than rejected, so 5 becomes 2 and -1 becomes
            // 0.
            var clamped = Math.Clamp(value, 0, 2);
            if (_contentKindIndex == clamped) return;
            // SupportsWireframe depends on the kind, so it is sampled before the write and
            // compared after; going from 2 with a .glb source to 0 turns it from false to true and
            // both names are announced.
            var supportsWireframeBefore = SupportsWireframe;
            _contentKindIndex = clamped;
            if (supportsWireframeBefore == SupportsWireframe)
            {
                Notify(nameof(ContentKindIndex));
            }
            else
            {
                NotifyProperties([nameof(ContentKindIndex), nameof(SupportsWireframe)]);
            }
        }
    }

    // MARK: - Primitive

    /// <summary>
    /// Index into <see cref="Primitive3DMeshGenerator.Shapes"/>:
    /// 0=box, 1=sphere, 2=cylinder, 3=cone, 4=torus.
    /// </summary>
    private int _primitiveShapeIndex;

    public int PrimitiveShapeIndex
    {
        get => _primitiveShapeIndex;
        set
        {
            // Clamped so it always selects one of the five shapes listed on the field; 7 becomes
            // 4.
            var clamped = Math.Clamp(value, 0, 4);
            if (_primitiveShapeIndex == clamped) return;
            _primitiveShapeIndex = clamped;
            Notify();
        }
    }

    // MARK: - Model File

    private string _sourcePath = string.Empty;

    /// <summary>
    /// 3D 模型文件路径。普通模型为项目内相对路径。
    /// </summary>
    public string SourcePath
    {
        get => _sourcePath;
        set
        {
            // Null is stored as an empty string, so AbsoluteSourcePath and the extension checks
            // never see null.
            value ??= string.Empty;
            if (string.Equals(_sourcePath, value, StringComparison.Ordinal)) return;
            // Both derived values are captured before the field changes because they are computed
            // from it; only those that actually differ are added to the notification list.
            var absoluteBefore = AbsoluteSourcePath;
            var supportsWireframeBefore = SupportsWireframe;
            _sourcePath = value;
            var changed = new List<string> { nameof(SourcePath) };
            if (!string.Equals(absoluteBefore, AbsoluteSourcePath, StringComparison.Ordinal))
                changed.Add(nameof(AbsoluteSourcePath));
            if (supportsWireframeBefore != SupportsWireframe)
                changed.Add(nameof(SupportsWireframe));
            NotifyProperties(changed);
        }
    }

    private string _resourceBasePath = string.Empty;

    /// <summary>
    /// Root used to resolve relative model paths. It is a runtime context,
    /// not a user-editable inspector property.
    /// </summary>
    public string ResourceBasePath
    {
        get => _resourceBasePath;
        set
        {
            // Null becomes empty, and an empty base makes AbsoluteSourcePath return SourcePath
            // unchanged.
            var normalized = value ?? string.Empty;
            if (string.Equals(_resourceBasePath, normalized, StringComparison.Ordinal))
                return;
            // Only AbsoluteSourcePath depends on the base; SupportsWireframe reads the source
            // extension alone. Example: base "/proj" and source "models/a.obj" resolve to
            // "/proj/models/a.obj", while a rooted source or an absolute non-file URI stays as
            // authored.
            var absoluteBefore = AbsoluteSourcePath;
            _resourceBasePath = normalized;
            var changed = new List<string> { nameof(ResourceBasePath) };
            if (!string.Equals(absoluteBefore, AbsoluteSourcePath, StringComparison.Ordinal))
                changed.Add(nameof(AbsoluteSourcePath));
            NotifyProperties(changed);
        }
    }

    /// <summary>
    /// Resolves the relative reference against <see cref="ResourceBasePath"/>. Absolute
    /// remote URIs and rooted local paths stay as authored.
    /// </summary>
    public string AbsoluteSourcePath =>
        string.IsNullOrEmpty(_sourcePath) ||
        string.IsNullOrEmpty(_resourceBasePath) ||
        Path.IsPathRooted(_sourcePath)
            ? _sourcePath
            : Uri.TryCreate(_sourcePath, UriKind.Absolute, out var uri) && !uri.IsFile
                ? _sourcePath
                : Path.Combine(_resourceBasePath, _sourcePath);

    /// <summary>
    /// 表面与基础图形始终支持线框；3D 模型仅 OBJ/STL 支持。
    /// </summary>
    public bool SupportsWireframe =>
        ContentKindIndex is 0 or 1 ||
        (ContentKindIndex == 2 && HasModelMaterialOverrideSupport());

    /// <summary>
    /// True only for .obj and .stl sources, compared case-insensitively, so "A.OBJ" qualifies.
    /// </summary>
    private bool HasModelMaterialOverrideSupport()
    {
        var extension = GetModelExtension(_sourcePath);
        return extension.Equals(".obj", StringComparison.OrdinalIgnoreCase) ||
               extension.Equals(".stl", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Takes the extension from the path part: rooted paths are used as they are, file URIs go
    /// through LocalPath, and other absolute URIs use the unescaped AbsolutePath, which excludes
    /// the query, so an http source whose path ends in model.stl followed by a query still yields
    /// ".stl".
    /// </summary>
    private static string GetModelExtension(string source)
    {
        if (Path.IsPathRooted(source)) return Path.GetExtension(source);
        if (Uri.TryCreate(source, UriKind.Absolute, out var uri))
        {
            return Path.GetExtension(uri.IsFile
                ? uri.LocalPath
                : Uri.UnescapeDataString(uri.AbsolutePath));
        }

        // Relative paths fail the absolute URI parse and are read as plain strings.
        return Path.GetExtension(source);
    }

    // MARK: - Display

    private bool _showGrid;

    public bool ShowGrid
    {
        get => _showGrid;
        set
        {
            if (_showGrid == value) return;
            _showGrid = value;
            // Notify takes its name from CallerMemberName, so a bare call announces the property
            // whose setter is running.
            Notify();
        }
    }

    private bool _showAxes = true;

    public bool ShowAxes
    {
        get => _showAxes;
        set
        {
            if (_showAxes == value) return;
            _showAxes = value;
            Notify();
        }
    }

    private bool _showTicks = true;

    public bool ShowTicks
    {
        get => _showTicks;
        set
        {
            if (_showTicks == value) return;
            _showTicks = value;
            Notify();
        }
    }

    private bool _autoRotate;

    public bool AutoRotate
    {
        get => _autoRotate;
        set
        {
            if (_autoRotate == value) return;
            _autoRotate = value;
            Notify();
        }
    }

    private double _autoRotateSpeed = 3.0;

    public double AutoRotateSpeed
    {
        get => _autoRotateSpeed;
        set
        {
            // Non-finite input falls back to the default 3.0 and finite input is clamped to 1..10,
            // so 0 becomes 1 and 15 becomes 10.
            var clamped = double.IsFinite(value) ? Math.Clamp(value, 1.0, 10.0) : 3.0;
            // Changes of 0.001 or less count as equal and raise nothing, so 3.0005 over 3.0 is
            // dropped.
            if (Math.Abs(_autoRotateSpeed - clamped) <= 0.001) return;
            _autoRotateSpeed = clamped;
            Notify();
        }
    }

    private bool _transparentBackground = true;

    public bool TransparentBackground
    {
        get => _transparentBackground;
        set
        {
            if (_transparentBackground == value) return;
            _transparentBackground = value;
            Notify();
        }
    }

    // MARK: - Function Surface

    private string _functionExpression = "sin(x) + cos(y)";

    /// <summary>Surface formula in x and y.</summary>
    public string FunctionExpression
    {
        get => _functionExpression;
        set
        {
            // Null becomes empty; the expression is not parsed or checked here.
            value ??= string.Empty;
            if (string.Equals(_functionExpression, value, StringComparison.Ordinal)) return;
            _functionExpression = value;
            Notify();
        }
    }

    /// <summary>
    /// Static and shared by every instance; each preset pairs a name string with a formula, and
    /// ApplyPreset copies only the formula.
    /// </summary>
    public static IReadOnlyList<FunctionPreset> FunctionPresets { get; } =
    [
        new FunctionPreset("Model3DFormulaWaves", "sin(x) * cos(y)"),
        new FunctionPreset("Model3DFormulaParabola", "x*x + y*y"),
        new FunctionPreset("Model3DFormulaSaddle", "x*x - y*y"),
        new FunctionPreset("Model3DFormulaHill", "exp(-(x*x + y*y))"),
        new FunctionPreset("Model3DFormulaRadialWave", "sin(sqrt(x*x + y*y))")
    ];

    /// <summary>
    /// Sampling range of the surface in x and y, defaulting to -4..4; ImportProperties can replace
    /// all four with ±gridWorldSize when the file gives no range.
    /// </summary>
    private double _xMin = -4.0;
    private double _xMax = 4.0;
    private double _yMin = -4.0;
    private double _yMax = 4.0;

    public double XMin
    {
        get => _xMin;
        // Only NaN and infinities are replaced, by the default; any finite value is stored as
        // given.
        set => SetFiniteRangeValue(ref _xMin, value, -4.0, nameof(XMin));
    }

    public double XMax
    {
        get => _xMax;
        set => SetFiniteRangeValue(ref _xMax, value, 4.0, nameof(XMax));
    }

    public double YMin
    {
        get => _yMin;
        set => SetFiniteRangeValue(ref _yMin, value, -4.0, nameof(YMin));
    }

    public double YMax
    {
        get => _yMax;
        set => SetFiniteRangeValue(ref _yMax, value, 4.0, nameof(YMax));
    }

    /// <summary>Sampling segments along each axis. More segments = smoother but slower rendering.</summary>
    private int _gridResolution = 64;

    public int GridResolution
    {
        get => _gridResolution;
        set
        {
            // Segments per axis are clamped to 8..128, so 200 is stored as 128 and 0 as 8.
            var clamped = Math.Clamp(value, 8, 128);
            if (_gridResolution == clamped) return;
            _gridResolution = clamped;
            Notify();
        }
    }

    /// <summary>World-space side length of the mesh grid (half-size, so the grid spans -size..size).</summary>
    private double _gridWorldSize = 5.0;

    public double GridWorldSize
    {
        get => _gridWorldSize;
        set
        {
            // NaN or infinity resets to 5.0; otherwise clamped to 0.5..20 with the same 0.001
            // change tolerance as the rotate speed.
            var clamped = double.IsFinite(value) ? Math.Clamp(value, 0.5, 20.0) : 5.0;
            if (Math.Abs(_gridWorldSize - clamped) <= 0.001) return;
            _gridWorldSize = clamped;
            Notify();
        }
    }

    /// <summary>
    /// Gradient end colors, kept in the lowercase #rrggbb form TryNormalizeCssColor produces, since
    /// both the setters and ImportProperties store only normalized values.
    /// </summary>
    private string _surfaceColorFrom = "#e2e8f0"; // light slate
    private string _surfaceColorTo = "#3b82f6";   // blue

    public string SurfaceColorFrom
    {
        get => _surfaceColorFrom;
        // Strings that fail normalization are ignored silently, leaving the previous color.
        set => SetCssColor(ref _surfaceColorFrom, value, nameof(SurfaceColorFrom));
    }

    public string SurfaceColorTo
    {
        get => _surfaceColorTo;
        set => SetCssColor(ref _surfaceColorTo, value, nameof(SurfaceColorTo));
    }

    private double _metalness = 0.1;

    public double Metalness
    {
        get => _metalness;
        // Clamped to 0..1; non-finite input falls back to the default 0.1.
        set => SetUnitValue(ref _metalness, value, 0.1, nameof(Metalness));
    }

    private double _roughness = 0.6;

    public double Roughness
    {
        get => _roughness;
        set => SetUnitValue(ref _roughness, value, 0.6, nameof(Roughness));
    }

    // MARK: - Mesh

    private bool _wireframe;

    public bool Wireframe
    {
        get => _wireframe;
        set
        {
            if (_wireframe == value) return;
            _wireframe = value;
            Notify();
        }
    }

    /// <summary>
    /// Mesh color channels, default opaque (59,130,246), which MeshColorHex shows as #FF3B82F6.
    /// </summary>
    private byte _meshColorR = 59;
    private byte _meshColorG = 130;
    private byte _meshColorB = 246;
    private byte _meshColorA = 255;

    public byte MeshColorR
    {
        get => _meshColorR;
        // Each channel setter raises two notifications, its own name and MeshColorHex, because the
        // hex string is built from all four bytes.
        set { if (_meshColorR != value) { _meshColorR = value; Notify(); Notify(nameof(MeshColorHex)); } }
    }

    public byte MeshColorG
    {
        get => _meshColorG;
        set { if (_meshColorG != value) { _meshColorG = value; Notify(); Notify(nameof(MeshColorHex)); } }
    }

    public byte MeshColorB
    {
        get => _meshColorB;
        set { if (_meshColorB != value) { _meshColorB = value; Notify(); Notify(nameof(MeshColorHex)); } }
    }

    public byte MeshColorA
    {
        get => _meshColorA;
        set { if (_meshColorA != value) { _meshColorA = value; Notify(); Notify(nameof(MeshColorHex)); } }
    }

    public string MeshColorHex
    {
        // Uppercase with alpha first: #AARRGGBB.
        get => $"#{_meshColorA:X2}{_meshColorR:X2}{_meshColorG:X2}{_meshColorB:X2}";
        // Writes the four fields directly inside a batch, so listeners get one aggregate
        // notification instead of eight; unparseable input is ignored, and a six-digit value sets
        // alpha to 255.
        set { if (TryParseHexColor(value, out var a, out var r, out var g, out var b)) { using var _ = BeginBatch(); _meshColorR = r; _meshColorG = g; _meshColorB = b; _meshColorA = a; } }
    }

    /// <summary>
    /// Background channels, default opaque (27,29,33), with the same two-notification and hex rules
    /// as the mesh channels.
    /// </summary>
    private byte _bgColorR = 27;
    private byte _bgColorG = 29;
    private byte _bgColorB = 33;
    private byte _bgColorA = 255;

    public byte BgColorR
    {
        get => _bgColorR;
        set { if (_bgColorR != value) { _bgColorR = value; Notify(); Notify(nameof(BgColorHex)); } }
    }

    public byte BgColorG
    {
        get => _bgColorG;
        set { if (_bgColorG != value) { _bgColorG = value; Notify(); Notify(nameof(BgColorHex)); } }
    }

    public byte BgColorB
    {
        get => _bgColorB;
        set { if (_bgColorB != value) { _bgColorB = value; Notify(); Notify(nameof(BgColorHex)); } }
    }

    public byte BgColorA
    {
        get => _bgColorA;
        set { if (_bgColorA != value) { _bgColorA = value; Notify(); Notify(nameof(BgColorHex)); } }
    }

    public string BgColorHex
    {
        get => $"#{_bgColorA:X2}{_bgColorR:X2}{_bgColorG:X2}{_bgColorB:X2}";
        set { if (TryParseHexColor(value, out var a, out var r, out var g, out var b)) { using var _ = BeginBatch(); _bgColorR = r; _bgColorG = g; _bgColorB = b; _bgColorA = a; } }
    }

    // MARK: - Presets

    public void ApplyPreset(FunctionPreset preset)
    {
        // Goes through the FunctionExpression setter, so an equal formula raises nothing and a
        // different one notifies as usual.
        FunctionExpression = preset.Expression;
    }

    public sealed class FunctionPreset
    {
        public FunctionPreset(string name, string expression)
        {
            Name = name;
            Expression = expression;
        }

        public string Name { get; }
        public string Expression { get; }
    }

    // MARK: - Serialization
    //
    // 字段名复用旧 Model3DLayer 的键，保证老工程文件能读进来：
    // kind, formula, xMin/xMax/yMin/yMax, segments, colorFrom, colorTo,
    // shape, autoRotate, transparentBackground。

    private static readonly string[] _resourcePropertyKeys = ["sourcePath"];
    /// <summary>
    /// Keys whose values are resource paths; here only sourcePath.
    /// </summary>
    public IReadOnlyList<string> ResourcePropertyKeys => _resourcePropertyKeys;

    /// <summary>
    /// Integer and byte fields are boxed as double so ImportProperties, whose numeric readers
    /// accept only a double or a JSON number, reads them back; mesh and background colors go out as
    /// separate channels, not hex.
    /// </summary>
    public Dictionary<string, object> ExportProperties() => new Dictionary<string, object>
    {
        ["sourcePath"] = _sourcePath,
        ["contentKindIndex"] = (double)_contentKindIndex,
        ["primitiveShapeIndex"] = (double)_primitiveShapeIndex,
        ["showGrid"] = _showGrid,
        ["showAxes"] = _showAxes,
        ["showTicks"] = _showTicks,
        ["autoRotate"] = _autoRotate,
        ["autoRotateSpeed"] = _autoRotateSpeed,
        ["transparentBackground"] = _transparentBackground,
        ["functionExpression"] = _functionExpression,
        ["xMin"] = _xMin, ["xMax"] = _xMax, ["yMin"] = _yMin, ["yMax"] = _yMax,
        ["gridResolution"] = (double)_gridResolution,
        ["gridWorldSize"] = _gridWorldSize,
        ["surfaceColorFrom"] = _surfaceColorFrom, ["surfaceColorTo"] = _surfaceColorTo,
        ["metalness"] = _metalness, ["roughness"] = _roughness,
        ["wireframe"] = _wireframe,
        ["meshColorR"] = (double)_meshColorR, ["meshColorG"] = (double)_meshColorG,
        ["meshColorB"] = (double)_meshColorB, ["meshColorA"] = (double)_meshColorA,
        ["bgColorR"] = (double)_bgColorR, ["bgColorG"] = (double)_bgColorG,
        ["bgColorB"] = (double)_bgColorB, ["bgColorA"] = (double)_bgColorA,
    };

    /// <summary>
    /// Fields are written directly rather than through the setters, so only the checks repeated
    /// here apply, and the batch turns all writes into one notification when the method returns.
    /// Missing keys and values of the wrong type leave the current field unchanged.
    /// </summary>
    public void ImportProperties(Dictionary<string, object> dict)
    {
        using var _ = BeginBatch();
        // Accepts a string or a JSON string element; any other value, including a JSON number,
        // reports false.
        static bool TryReadString(Dictionary<string, object> dict, string key, out string value)
        {
            value = string.Empty;
            if (!dict.TryGetValue(key, out var raw)) return false;
            if (raw is string text)
            {
                value = text;
                return true;
            }
            if (raw is JsonElement { ValueKind: JsonValueKind.String } element)
            {
                value = element.GetString() ?? string.Empty;
                return true;
            }
            return false;
        }

        // Accepts a bool or a JSON true/false; a string such as "true" is not converted.
        static bool TryReadBool(Dictionary<string, object> dict, string key, out bool value)
        {
            value = false;
            if (!dict.TryGetValue(key, out var raw)) return false;
            if (raw is bool boolean)
            {
                value = boolean;
                return true;
            }
            if (raw is JsonElement element &&
                element.ValueKind is JsonValueKind.True or JsonValueKind.False)
            {
                value = element.GetBoolean();
                return true;
            }
            return false;
        }

        // Accepts a boxed double or a JSON number readable as double; a boxed int or float reports
        // false.
        static bool TryReadDouble(object raw, out double value)
        {
            if (raw is double number)
            {
                value = number;
                return true;
            }
            if (raw is JsonElement element &&
                element.ValueKind == JsonValueKind.Number &&
                element.TryGetDouble(out value))
            {
                return true;
            }
            value = 0;
            return false;
        }

        // Like TryReadDouble but also rejects NaN and infinities, so such values keep the current
        // field.
        static bool TryReadNumber(Dictionary<string, object> dict, string key, out double value)
        {
            value = 0;
            return dict.TryGetValue(key, out var raw) &&
                   TryReadDouble(raw, out value) &&
                   double.IsFinite(value);
        }

        // Stored as read, without the SourcePath setter's before/after comparison of derived
        // values.
        if (TryReadString(dict, "sourcePath", out var sourcePath))
            _sourcePath = sourcePath;

        // The legacy kind string is read first and the numeric contentKindIndex after it, so the
        // number wins when both exist; an unknown string keeps the current kind.
        if (TryReadString(dict, "kind", out var kind))
            _contentKindIndex = kind switch
            {
                "surface" => 0,
                "primitive" => 1,
                "model" => 2,
                _ => _contentKindIndex,
            };
        // The double is truncated by the int cast and then clamped, so 1.9 gives 1 and 5 gives 2.
        if (dict.TryGetValue("contentKindIndex", out var contentKindRaw) &&
            TryReadDouble(contentKindRaw, out var contentKindNumber))
        {
            _contentKindIndex = Math.Clamp((int)contentKindNumber, 0, 2);
        }

        // Same precedence as the kind: primitiveShapeIndex overrides the shape name when both
        // exist.
        if (TryReadString(dict, "shape", out var shape))
            _primitiveShapeIndex = shape switch
            {
                "box" => 0,
                "sphere" => 1,
                "cylinder" => 2,
                "cone" => 3,
                "torus" => 4,
                _ => _primitiveShapeIndex,
            };
        if (dict.TryGetValue("primitiveShapeIndex", out var primitiveShapeRaw) &&
            TryReadDouble(primitiveShapeRaw, out var primitiveShapeNumber))
        {
            _primitiveShapeIndex = Math.Clamp((int)primitiveShapeNumber, 0, 4);
        }

        if (TryReadBool(dict, "showGrid", out var showGrid)) _showGrid = showGrid;
        if (TryReadBool(dict, "showAxes", out var showAxes)) _showAxes = showAxes;
        if (TryReadBool(dict, "showTicks", out var showTicks)) _showTicks = showTicks;
        if (TryReadBool(dict, "autoRotate", out var autoRotate)) _autoRotate = autoRotate;
        // Clamped to 1..10 like the setter.
        if (TryReadNumber(dict, "autoRotateSpeed", out var autoRotateSpeed))
            _autoRotateSpeed = Math.Clamp(autoRotateSpeed, 1.0, 10.0);
        if (TryReadBool(dict, "transparentBackground", out var tb)) _transparentBackground = tb;

        // The legacy formula key is read before functionExpression, which wins when both exist.
        if (TryReadString(dict, "formula", out var formula)) _functionExpression = formula;
        if (TryReadString(dict, "functionExpression", out var functionExpression))
            _functionExpression = functionExpression;

        // Records whether any range bound came from the file, so gridWorldSize below derives the
        // range only for files that have none.
        var hasExplicitRange = false;
        if (TryReadNumber(dict, "xMin", out var v)) { _xMin = v; hasExplicitRange = true; }
        if (TryReadNumber(dict, "xMax", out v)) { _xMax = v; hasExplicitRange = true; }
        if (TryReadNumber(dict, "yMin", out v)) { _yMin = v; hasExplicitRange = true; }
        if (TryReadNumber(dict, "yMax", out v)) { _yMax = v; hasExplicitRange = true; }
        // segments is the older key; gridResolution, read after it, takes precedence, and both are
        // truncated and clamped to 8..128.
        if (TryReadNumber(dict, "segments", out v)) _gridResolution = Math.Clamp((int)v, 8, 128);
        if (TryReadNumber(dict, "gridResolution", out v)) _gridResolution = Math.Clamp((int)v, 8, 128);
        // Example: gridWorldSize 3 with no xMin/xMax/yMin/yMax gives the range -3..3, and 25
        // clamps to 20 giving -20..20; if any single bound is present, the bounds not given keep
        // their current values.
        if (TryReadNumber(dict, "gridWorldSize", out v))
        {
            _gridWorldSize = Math.Clamp(v, 0.5, 20.0);
            if (!hasExplicitRange)
            {
                _xMin = -_gridWorldSize;
                _xMax = _gridWorldSize;
                _yMin = -_gridWorldSize;
                _yMax = _gridWorldSize;
            }
        }

        // Legacy colorFrom/colorTo are applied first and surfaceColorFrom/surfaceColorTo after, so
        // the newer keys win; a value that does not normalize to #rrggbb is skipped.
        if (TryReadString(dict, "colorFrom", out var colorOld) &&
            TryNormalizeCssColor(colorOld, out var normalizedColorOld))
        {
            _surfaceColorFrom = normalizedColorOld;
        }
        if (TryReadString(dict, "colorTo", out var colorTo) &&
            TryNormalizeCssColor(colorTo, out var normalizedColorTo))
        {
            _surfaceColorTo = normalizedColorTo;
        }
        if (TryReadString(dict, "surfaceColorFrom", out var colorOldNew) &&
            TryNormalizeCssColor(colorOldNew, out var normalizedColorOldNew))
        {
            _surfaceColorFrom = normalizedColorOldNew;
        }
        if (TryReadString(dict, "surfaceColorTo", out var colorToNew) &&
            TryNormalizeCssColor(colorToNew, out var normalizedColorToNew))
        {
            _surfaceColorTo = normalizedColorToNew;
        }

        // Clamped to 0..1 as in SetUnitValue, with no fallback needed because TryReadNumber
        // already rejected non-finite values.
        if (TryReadNumber(dict, "metalness", out v)) _metalness = Math.Clamp(v, 0, 1);
        if (TryReadNumber(dict, "roughness", out v)) _roughness = Math.Clamp(v, 0, 1);

        if (TryReadBool(dict, "wireframe", out var wireframe)) _wireframe = wireframe;
        // These channels are read only when the value is a boxed double or a JSON number. Any
        // other form leaves the current byte.
        if (dict.TryGetValue("meshColorR", out var mv) && TryReadDouble(mv, out v)) { _meshColorR = (byte)v; }
        if (dict.TryGetValue("meshColorG", out mv) && TryReadDouble(mv, out v)) { _meshColorG = (byte)v; }
        if (dict.TryGetValue("meshColorB", out mv) && TryReadDouble(mv, out v)) { _meshColorB = (byte)v; }
        if (dict.TryGetValue("meshColorA", out mv) && TryReadDouble(mv, out v)) { _meshColorA = (byte)v; }
        if (dict.TryGetValue("bgColorR", out mv) && TryReadDouble(mv, out v)) { _bgColorR = (byte)v; }
        if (dict.TryGetValue("bgColorG", out mv) && TryReadDouble(mv, out v)) { _bgColorG = (byte)v; }
        if (dict.TryGetValue("bgColorB", out mv) && TryReadDouble(mv, out v)) { _bgColorB = (byte)v; }
        if (dict.TryGetValue("bgColorA", out mv) && TryReadDouble(mv, out v)) { _bgColorA = (byte)v; }
    }

    // MARK: - Validation

    private void SetFiniteRangeValue(ref double field, double value, double fallback, string propertyName)
    {
        var clamped = double.IsFinite(value) ? value : fallback;
        // A change of 0.001 or less counts as no change, so setting 4.0005 over 4.0 keeps 4.0 and
        // raises nothing.
        if (Math.Abs(field - clamped) <= 0.001) return;
        field = clamped;
        Notify(propertyName);
    }

    private void SetUnitValue(ref double field, double value, double fallback, string propertyName)
    {
        // Example: 1.7 stores 1 and NaN stores the fallback, compared with the same 0.001
        // tolerance.
        var clamped = double.IsFinite(value) ? Math.Clamp(value, 0, 1) : fallback;
        if (Math.Abs(field - clamped) <= 0.001) return;
        field = clamped;
        Notify(propertyName);
    }

    private void SetCssColor(ref string field, string value, string propertyName)
    {
        // Rejects input that does not normalize and skips values equal after normalization, so
        // "#3B82F6" over "#3b82f6" raises nothing.
        if (!TryNormalizeCssColor(value, out var normalized) ||
            string.Equals(field, normalized, StringComparison.Ordinal))
        {
            return;
        }

        field = normalized;
        Notify(propertyName);
    }

    private static bool TryNormalizeCssColor(string value, out string normalized)
    {
        normalized = string.Empty;
        if (string.IsNullOrWhiteSpace(value)) return false;

        // The leading # is optional; an eight-digit value loses its first two digits, so
        // "#FF3B82F6" becomes "#3b82f6" and any alpha is dropped.
        var hex = value[0] == '#' ? value[1..] : value;
        if (hex.Length == 8) hex = hex[2..];
        // Three-digit shorthand and any non-hex character fail here.
        if (hex.Length != 6 || !hex.All(Uri.IsHexDigit)) return false;

        normalized = "#" + hex.ToLowerInvariant();
        return true;
    }

    private static bool TryParseHexColor(string hex, out byte a, out byte r, out byte g, out byte b)
    {
        // Opaque-black defaults; the callers use the outputs only when true is returned.
        a = 255; r = 0; g = 0; b = 0;
        if (string.IsNullOrEmpty(hex)) return false;
        if (hex[0] == '#') hex = hex[1..];
        // Checked before the length test, so an input of just "#" passes here and then fails both
        // length checks.
        if (!hex.All(Uri.IsHexDigit)) return false;
        if (hex.Length == 8)
        {
            // Example: "#80FF0000" gives a=128, r=255, g=0, b=0.
            a = Convert.ToByte(hex.Substring(0, 2), 16);
            r = Convert.ToByte(hex.Substring(2, 2), 16);
            g = Convert.ToByte(hex.Substring(4, 2), 16);
            b = Convert.ToByte(hex.Substring(6, 2), 16);
            return true;
        }
        if (hex.Length == 6)
        {
            // Six digits leave a at its default 255.
            r = Convert.ToByte(hex.Substring(0, 2), 16);
            g = Convert.ToByte(hex.Substring(2, 2), 16);
            b = Convert.ToByte(hex.Substring(4, 2), 16);
            return true;
        }
        return false;
    }

    // MARK: - Notifications

    private void Notify([System.Runtime.CompilerServices.CallerMemberName] string? propertyName = null)
    {
        // While any batch is open the change is dropped, not queued; the batch's final Dispose
        // announces it with one generic notification.
        if (Volatile.Read(ref _suppressCount) > 0) return;
        ContentNotificationDispatch.Publish(Changed);
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }

    private void NotifyProperties(IReadOnlyList<string> propertyNames)
    {
        if (Volatile.Read(ref _suppressCount) > 0) return;
        // Changed is published once per call, then PropertyChanged once for each listed name.
        ContentNotificationDispatch.Publish(Changed);
        foreach (var propertyName in propertyNames)
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(propertyName));
    }
}

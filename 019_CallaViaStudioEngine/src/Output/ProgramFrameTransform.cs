/*
 * Describes how a render frame is placed on a fixed Program canvas: an even-aligned crop rectangle
 * in the source, the output size, an optional horizontal flip and a captured list of
 * color-correction filters. The public constructor validates NV12 evenness, positive sizes and int
 * overflow, and ValidateSource checks the crop against a concrete source size. WithSourceGeometry
 * rescales the crop when the source size changes, and WithFilters swaps only the filters. Both go
 * through the private copy constructor, which carries forward the first reference rectangle so
 * that repeated rescaling always starts from it. The HasSame methods let callers tell geometry,
 * output-size and filter changes apart.
 */
using CallaVia.Studio.Domain.Filters;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Filters;
using CallaVia.Studio.Engine.Filters.BuiltIn;

namespace CallaVia.Studio.Engine.Output;

/// <summary>Immutable geometry for placing a render frame inside a fixed program canvas.</summary>
public sealed class ProgramFrameTransform
{
    /// <summary>
    /// Zero reference canvas dimensions mean the crop has never been rescaled; only the private
    /// constructor sets these fields.
    /// </summary>
    private readonly int _referenceCanvasWidth, _referenceCanvasHeight;
    private readonly int _referenceX, _referenceY, _referenceWidth, _referenceHeight;

    public int Width { get; }
    public int Height { get; }
    public int SourceX { get; }
    public int SourceY { get; }
    public int SourceWidth { get; }
    public int SourceHeight { get; }
    public bool FlipHorizontal { get; }
    internal IReadOnlyList<IFilterInstance> Filters { get; }

    public ProgramFrameTransform(
        int width, int height, int sourceX = 0, int sourceY = 0, bool flipHorizontal = false,
        IReadOnlyList<FilterConfig>? filters = null, int sourceWidth = 0, int sourceHeight = 0)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegative(sourceX);
        ArgumentOutOfRangeException.ThrowIfNegative(sourceY);
        // A zero source size means the crop defaults to the full output size.
        sourceWidth = sourceWidth == 0 ? width : sourceWidth;
        sourceHeight = sourceHeight == 0 ? height : sourceHeight;
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceWidth);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(sourceHeight);
        // OR-ing every value and testing bit 0 finds any odd value in one check; NV12 chroma
        // covers 2x2 pixel blocks, so odd sizes or offsets would split a chroma sample.
        if (((width | height | sourceX | sourceY | sourceWidth | sourceHeight) & 1) != 0)
            throw new ArgumentException("Program NV12 channel dimensions and crop offsets must be even.");
        checked
        {
            // These discarded checked expressions exist only to throw OverflowException when the
            // product or the crop's right and bottom edges exceed int.
            _ = width * height * 4;
            _ = sourceX + sourceWidth;
            _ = sourceY + sourceHeight;
        }
        Width = width; Height = height; SourceX = sourceX; SourceY = sourceY;
        SourceWidth = sourceWidth; SourceHeight = sourceHeight; FlipHorizontal = flipHorizontal;
        Filters = CaptureFilters(filters);
        // Intermediate geometry is checked only when at least one enabled filter was captured.
        if (Filters.Count > 0) SkiaFilterChain.ValidateIntermediateGeometry(width, height, null);
    }

    public void ValidateSource(int width, int height)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if (((width | height) & 1) != 0) throw new ArgumentException("Program NV12 source dimensions must be even.");
        // Written as a subtraction so that no sum can overflow: with width 1920 and SourceWidth
        // 1280, SourceX 640 fits and 642 is rejected.
        if (SourceX > width - SourceWidth || SourceY > height - SourceHeight)
            throw new ArgumentException("The source rectangle must fit the complete Program canvas.");
    }

    /// <summary>
    /// Keeps the crop and reference data and replaces only the captured filters.
    /// </summary>
    internal ProgramFrameTransform WithFilters(IReadOnlyList<FilterConfig> filters)
    {
        ArgumentNullException.ThrowIfNull(filters);
        return new(this, SourceX, SourceY, SourceWidth, SourceHeight, _referenceCanvasWidth,
            _referenceCanvasHeight, CaptureFilters(filters));
    }

    /// <summary>Associate a reference source rectangle with a new actual source coded size.</summary>
    internal ProgramFrameTransform WithSourceGeometry(int oldWidth, int oldHeight, int width, int height)
    {
        // The old size must still hold the current crop before it can serve as the reference
        // canvas.
        ValidateSource(oldWidth, oldHeight);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        if ((width & 1) != 0 || (height & 1) != 0)
            throw new ArgumentException("Program source dimensions must be even.");
        // The first rescale takes the old size and current crop as its reference; later rescales
        // reuse the stored reference, so rounding from earlier steps does not build up.
        int referenceWidth = _referenceCanvasWidth == 0 ? oldWidth : _referenceCanvasWidth;
        int referenceHeight = _referenceCanvasHeight == 0 ? oldHeight : _referenceCanvasHeight;
        int sourceX = _referenceCanvasWidth == 0 ? SourceX : _referenceX;
        int sourceY = _referenceCanvasHeight == 0 ? SourceY : _referenceY;
        int sourceWidth = _referenceCanvasWidth == 0 ? SourceWidth : _referenceWidth;
        int sourceHeight = _referenceCanvasHeight == 0 ? SourceHeight : _referenceHeight;
        // The reference source rectangle always covers at least one reference pixel. Preserve that
        // existence on the actual grid, then keep the union nonempty and inside the source.
        int left = Math.Min(width - 2, (int)((long)sourceX * width / referenceWidth) & ~1);
        int top = Math.Min(height - 2, (int)((long)sourceY * height / referenceHeight) & ~1);
        int right = Math.Clamp((int)((long)(sourceX + sourceWidth) * width / referenceWidth) & ~1,
            left + 2, width);
        int bottom = Math.Clamp((int)((long)(sourceY + sourceHeight) * height / referenceHeight) & ~1,
            top + 2, height);
        // Right and bottom are clamped to at least two past left and top, so the new width and
        // height stay positive and even.
        return new(this, left, top, right - left, bottom - top, referenceWidth, referenceHeight, Filters);
    }

    /// <summary>
    /// When the original had no reference canvas, its current crop becomes the reference rectangle;
    /// otherwise the original's reference rectangle is copied unchanged.
    /// </summary>
    private ProgramFrameTransform(
        ProgramFrameTransform original, int sourceX, int sourceY,
        int sourceWidth, int sourceHeight, int referenceCanvasWidth, int referenceCanvasHeight,
        IReadOnlyList<IFilterInstance> filters)
    {
        Width = original.Width; Height = original.Height; SourceX = sourceX; SourceY = sourceY;
        SourceWidth = sourceWidth; SourceHeight = sourceHeight; FlipHorizontal = original.FlipHorizontal;
        Filters = filters;
        if (Filters.Count > 0) SkiaFilterChain.ValidateIntermediateGeometry(Width, Height, null);
        _referenceCanvasWidth = referenceCanvasWidth; _referenceCanvasHeight = referenceCanvasHeight;
        _referenceX = original._referenceCanvasWidth == 0 ? original.SourceX : original._referenceX;
        _referenceY = original._referenceCanvasHeight == 0 ? original.SourceY : original._referenceY;
        _referenceWidth = original._referenceCanvasWidth == 0 ? original.SourceWidth : original._referenceWidth;
        _referenceHeight = original._referenceCanvasHeight == 0 ? original.SourceHeight : original._referenceHeight;
    }

    /// <summary>
    /// Runs the same capture only for its exceptions and discards the built instances.
    /// </summary>
    internal static void ValidateFilterSettings(IReadOnlyList<FilterConfig> filters)
    {
        ArgumentNullException.ThrowIfNull(filters);
        CaptureFilters(filters);
    }

    /// <summary>
    /// Reference canvas data and filters are not compared, so two transforms reached by different
    /// rescale paths count as equal if their current geometry matches.
    /// </summary>
    internal bool HasSameGeometry(ProgramFrameTransform other) => HasSameOutputSize(other) &&
        SourceX == other.SourceX && SourceY == other.SourceY &&
        SourceWidth == other.SourceWidth && SourceHeight == other.SourceHeight &&
        FlipHorizontal == other.FlipHorizontal;

    internal bool HasSameOutputSize(ProgramFrameTransform other) => Width == other.Width && Height == other.Height;

    /// <summary>
    /// Filters are compared in order by descriptor id and by each setting's key and value; the
    /// boxed doubles are compared by value through Equals.
    /// </summary>
    internal bool HasSameContent(ProgramFrameTransform other)
    {
        if (!HasSameGeometry(other) || Filters.Count != other.Filters.Count) return false;
        for (int i = 0; i < Filters.Count; i++)
        {
            IFilterInstance left = Filters[i], right = other.Filters[i];
            if (left.Descriptor.Id != right.Descriptor.Id || left.EffectiveSettings.Count != right.EffectiveSettings.Count)
                return false;
            foreach (KeyValuePair<string, object?> setting in left.EffectiveSettings)
                if (!right.EffectiveSettings.TryGetValue(setting.Key, out object? value) ||
                    !Equals(setting.Value, value)) return false;
        }
        return true;
    }

    private static IReadOnlyList<IFilterInstance> CaptureFilters(IReadOnlyList<FilterConfig>? configs)
    {
        // Null and empty lists both yield the shared empty array, so neither triggers intermediate
        // geometry validation.
        if (configs is null || configs.Count == 0) return Array.Empty<IFilterInstance>();
        ColorCorrectionFilterDescriptor descriptor = new ColorCorrectionFilterDescriptor();
        List<IFilterInstance> instances = new(configs.Count);
        foreach (FilterConfig config in configs)
        {
            ArgumentNullException.ThrowIfNull(config);
            // Disabled entries are dropped before the id check, so a disabled unsupported filter
            // is allowed and is absent from HasSameContent comparisons.
            if (!config.Enabled) continue;
            if (config.Id != "color_correction")
                throw new NotSupportedException($"Program output does not support enabled filter '{config.Id}'.");
            Dictionary<string, object?> settings = new(StringComparer.Ordinal);
            foreach (FilterParameter parameter in descriptor.Parameters)
            {
                // Only the descriptor's parameters are read: a missing key takes its default and
                // any extra key in the settings is ignored.
                object? raw = config.Settings.TryGetValue(parameter.Key, out object? value) ? value : parameter.Default;
                // The value must be a boxed double, so an int setting is rejected; it must also
                // stay finite as a float, so a finite double such as 1e300 fails.
                if (raw is not double number || !float.IsFinite((float)number))
                    throw new ArgumentException($"Filter '{config.Id}' parameter '{parameter.Key}' must be a finite number.", nameof(configs));
                if (number < parameter.Min || number > parameter.Max)
                    throw new ArgumentOutOfRangeException(nameof(configs),
                        $"Filter '{config.Id}' parameter '{parameter.Key}' is outside its supported range.");
                settings.Add(parameter.Key, number);
            }
            instances.Add(new FilterInstance(descriptor, true, settings));
        }
        return instances.AsReadOnly();
    }
}

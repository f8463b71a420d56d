/*
 * Declares the built-in color correction filter: a fixed id, version 1, video and sRGB capability
 * flags, and seven float parameters, each with a default, minimum, maximum and label.
 * FilterRegistry registers it when constructed, and these defaults seed every instance built for
 * this id.
 */
namespace CallaVia.Studio.Engine.Filters.BuiltIn;

/// <summary>
/// Color correction descriptor.
/// </summary>
internal sealed class ColorCorrectionFilterDescriptor : IFilterDescriptor
{
    public const string FilterId = "color_correction";

    public string Id => FilterId;
    public int Version => 1;
    public string DisplayName => "Color Correction";
    public FilterCapabilities Capabilities => FilterCapabilities.Video | FilterCapabilities.Srgb;

    /// <summary>
    /// Every Default is written as a double literal, because registration rejects Float parameters
    /// whose default is not a boxed double.
    /// </summary>
    public IReadOnlyList<FilterParameter> Parameters { get; } = new[]
    {
        new FilterParameter("brightness", FilterParameterType.Float, 0.0, -1.0, 1.0, "Brightness"),
        new FilterParameter("contrast", FilterParameterType.Float, 1.0, 0.0, 2.0, "Contrast"),
        new FilterParameter("saturation", FilterParameterType.Float, 1.0, 0.0, 2.0, "Saturation"),
        new FilterParameter("gamma", FilterParameterType.Float, 1.0, 0.1, 3.0, "Gamma"),
        new FilterParameter("hue", FilterParameterType.Float, 0.0, -180.0, 180.0, "Hue"),
        new FilterParameter("wb_temperature", FilterParameterType.Float, 0.0, -1.0, 1.0, "WB Temperature"),
        new FilterParameter("wb_tint", FilterParameterType.Float, 0.0, -1.0, 1.0, "WB Tint"),
    };
}

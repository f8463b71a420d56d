using System;
using System.Globalization;

namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// EQ 调色滤镜 - FFmpeg eq 滤镜实现
/// </summary>
/// <remarks>
/// <para>对应 FFmpeg 滤镜: eq=brightness:contrast:saturation:gamma</para>
/// <para>
/// 可调参数（始终全部输出）：
/// <list type="bullet">
/// <item><description>brightness: 亮度偏移，-1.0 ~ 1.0，默认 0</description></item>
/// <item><description>contrast: 对比度倍数，0.0 ~ 3.0，默认 1.0</description></item>
/// <item><description>saturation: 饱和度倍数，0.0 ~ 3.0，默认 1.0</description></item>
/// <item><description>gamma: Gamma 校正，0.1 ~ 3.0，默认 1.0</description></item>
/// </list>
/// </para>
/// </remarks>
public sealed class EqFilter : Filter
{
    private readonly double _brightness;
    private readonly double _contrast;
    private readonly double _saturation;
    private readonly double _gamma;

    /// <summary>默认亮度值</summary>
    public const double DefaultBrightness = 0.0;

    /// <summary>默认对比度值</summary>
    public const double DefaultContrast = 1.0;

    /// <summary>默认饱和度值</summary>
    public const double DefaultSaturation = 1.0;

    /// <summary>默认 Gamma 值</summary>
    public const double DefaultGamma = 1.0;

    /// <summary>亮度值</summary>
    public double BrightnessValue => _brightness;

    /// <summary>对比度值</summary>
    public double ContrastValue => _contrast;

    /// <summary>饱和度值</summary>
    public double SaturationValue => _saturation;

    /// <summary>Gamma 值</summary>
    public double GammaValue => _gamma;

    /// <summary>
    /// 创建 EQ 调色滤镜
    /// </summary>
    /// <param name="brightness">亮度偏移，范围 -1.0 ~ 1.0，负值变暗，正值变亮</param>
    /// <param name="contrast">对比度倍数，范围 0.0 ~ 3.0，>1 增加对比度，<1 减小对比度</param>
    /// <param name="saturation">饱和度倍数，范围 0.0 ~ 3.0，>1 增加饱和度，<1 减小饱和度</param>
    /// <param name="gamma">Gamma 校正，范围 0.1 ~ 3.0，>1 提亮中间调，<1 压暗中间调</param>
    public EqFilter(
        double brightness = DefaultBrightness,
        double contrast = DefaultContrast,
        double saturation = DefaultSaturation,
        double gamma = DefaultGamma)
        : base("eq")
    {
        _brightness = brightness;
        _contrast = contrast;
        _saturation = saturation;
        _gamma = gamma;
    }

    /// <summary>
    /// 检查是否有实际调色值（与默认值不同）
    /// </summary>
    /// <returns>有任何参数非默认值时返回 true</returns>
    public bool HasChanges =>
        !IsDefault(_brightness, DefaultBrightness) ||
        !IsDefault(_contrast, DefaultContrast) ||
        !IsDefault(_saturation, DefaultSaturation) ||
        !IsDefault(_gamma, DefaultGamma);

    /// <inheritdoc />
    public override string GetFilterString()
    {
        var culture = CultureInfo.InvariantCulture;
        // F2 rounds each value to two decimals, so 1.005 may print as 1.00 or 1.01 and differences
        // below 0.005 are lost in the filter string.
        var format = "eq=brightness={0:F2}:contrast={1:F2}:saturation={2:F2}:gamma={3:F2}";
        return string.Format(culture, format, _brightness, _contrast, _saturation, _gamma);
    }

    /// <summary>
    /// 判断值是否与默认值相同（考虑浮点精度）
    /// </summary>
    private static bool IsDefault(double value, double defaultValue)
    {
        // The tolerance is strict, so a difference of exactly 0.001 counts as a change.
        return Math.Abs(value - defaultValue) < 0.001;
    }
}

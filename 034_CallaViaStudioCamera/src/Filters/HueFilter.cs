using System.Globalization;

namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// 色相滤镜 - 色相/色彩平衡调整
///
/// FFmpeg: hue=h={degree}
/// 范围 -180 到 180 度，0 为默认值
/// </summary>
public sealed class HueFilter : Filter
{
    private readonly double _hue;

    /// <summary>默认色相值</summary>
    public const double DefaultHue = 0.0;

    /// <summary>色相值（-180 到 180 度）</summary>
    public double HueValue => _hue;

    /// <summary>
    /// 创建色相滤镜
    /// </summary>
    /// <param name="hue">色相值（度数，-180 到 180）</param>
    public HueFilter(double hue = DefaultHue)
        : base("hue")
    {
        _hue = hue;
    }

    /// <summary>是否有实际调整</summary>
    public bool HasChanges => System.Math.Abs(_hue - DefaultHue) > 0.1;

    public override string GetFilterString()
    {
        // F1 rounds to one decimal, so 12.34 degrees is sent as 12.3.
        var h = _hue.ToString("F1", CultureInfo.InvariantCulture);
        return $"hue=h={h}";
    }
}

using System.Globalization;

namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// Gamma 滤镜 - 中间调亮度控制
///
/// 通过 eq 滤镜的 gamma 参数实现。
///
/// FFmpeg: eq=gamma={value:F2}
/// 范围 0.1-3.0，1.0 为默认值
/// gamma > 1.0: 提亮中间调
/// gamma &lt; 1.0: 压暗中间调
/// </summary>
public sealed class GammaFilter : Filter
{
    private readonly double _gamma;

    /// <summary>默认 Gamma 值</summary>
    public const double DefaultGamma = 1.0;

    /// <summary>Gamma 值</summary>
    public double GammaValue => _gamma;

    /// <summary>
    /// 创建 Gamma 滤镜
    /// </summary>
    /// <param name="gamma">Gamma 值，范围 0.1-3.0，默认 1.0</param>
    public GammaFilter(double gamma = DefaultGamma)
        : base("eq")
    {
        // Clamping makes GammaValue report the clamped value, not the argument; 5.0 is stored as
        // 3.0.
        _gamma = System.Math.Clamp(gamma, 0.1, 3.0);
    }

    /// <summary>
    /// 是否有实际调整（非默认值）
    /// </summary>
    public bool HasChanges => System.Math.Abs(_gamma - DefaultGamma) > 0.01;

    /// <inheritdoc />
    public override string GetFilterString()
    {
        var g = _gamma.ToString("F2", CultureInfo.InvariantCulture);
        return $"eq=gamma={g}";
    }
}

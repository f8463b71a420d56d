using System.Globalization;

namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// 锐化滤镜 - 边缘增强/锐化
///
/// FFmpeg: unsharp=5:5:{value}:5:5:{value * 0.5}
/// （亮度 5×5 矩阵强度 value，色度 5×5 矩阵强度 value 的一半）
/// 范围 0.0-2.0，0.0 为默认值
/// </summary>
public sealed class SharpnessFilter : Filter
{
    private readonly double _amount;

    /// <summary>默认锐化值</summary>
    public const double DefaultAmount = 0.0;

    /// <summary>锐化值</summary>
    public double SharpnessValue => _amount;

    /// <summary>
    /// 创建锐化滤镜
    /// </summary>
    /// <param name="amount">锐化值，范围 0.0-2.0，默认 0.0</param>
    public SharpnessFilter(double amount = DefaultAmount)
        : base("unsharp")
    {
        // With the clamp, an amount of 0 still emits a unsharp filter with strength 0; check
        // HasChanges to leave it out.
        _amount = System.Math.Clamp(amount, 0.0, 2.0);
    }

    /// <summary>
    /// 是否有实际调整（非默认值）
    /// </summary>
    public bool HasChanges => System.Math.Abs(_amount - DefaultAmount) > 0.01;

    public override string GetFilterString()
    {
        var a = _amount.ToString("F2", CultureInfo.InvariantCulture);
        // Chroma strength is half of luma, so amount 2.0 gives "unsharp=5:5:2.00:5:5:1.00".
        var c = (_amount * 0.5).ToString("F2", CultureInfo.InvariantCulture);
        return $"unsharp=5:5:{a}:5:5:{c}";
    }
}

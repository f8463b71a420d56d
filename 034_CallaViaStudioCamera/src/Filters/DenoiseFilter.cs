namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// 降噪滤镜 - 使用 hqdn3d 算法减少视频噪点
/// </summary>
public sealed class DenoiseFilter : Filter
{
    private readonly double _spatial;
    private readonly double _temporal;

    /// <summary>
    /// 默认空间降噪强度（已经很低噪音，不需要降噪）
    /// </summary>
    public const double DefaultSpatial = 0.0;

    /// <summary>
    /// 默认时间降噪强度（已经很低噪音，不需要降噪）
    /// </summary>
    public const double DefaultTemporal = 0.0;

    /// <summary>
    /// 创建降噪滤镜
    /// </summary>
    /// <param name="spatial">空间域降噪强度 (0-20)</param>
    /// <param name="temporal">时间域降噪强度 (0-20)</param>
    public DenoiseFilter(double spatial = DefaultSpatial, double temporal = DefaultTemporal)
        : base("hqdn3d")
    {
        // Strengths outside 0 to 20 are pulled to the nearest bound, so the filter string never
        // carries a value beyond that range.
        _spatial = Math.Clamp(spatial, 0.0, 20.0);
        _temporal = Math.Clamp(temporal, 0.0, 20.0);
    }

    /// <summary>
    /// 检查降噪设置是否有变化（与默认值显著不同）
    /// </summary>
    public bool HasChanges =>
        Math.Abs(_spatial - DefaultSpatial) > 0.1 ||
        Math.Abs(_temporal - DefaultTemporal) > 0.1;

    /// <summary>
    /// 获取滤镜字符串（FFmpeg hqdn3d 格式）
    /// hqdn3d=spatial_luma:spatial_chroma:temporal_luma:temporal_chroma
    /// 色差降噪强度使用亮度的 75%
    /// </summary>
    /// <returns>FFmpeg 滤镜字符串，如 "hqdn3d=1.2:0.9:8.0:6.0"</returns>
    public override string GetFilterString()
    {
        // InvariantCulture keeps the decimal point a dot; a comma from another culture would
        // corrupt the colon-separated option list. With spatial 4 and temporal 8 this gives
        // "hqdn3d=4.0:3.0:8.0:6.0".
        return string.Format(System.Globalization.CultureInfo.InvariantCulture,
            "hqdn3d={0:F1}:{1:F1}:{2:F1}:{3:F1}",
            _spatial, _spatial * 0.75, _temporal, _temporal * 0.75);
    }
}

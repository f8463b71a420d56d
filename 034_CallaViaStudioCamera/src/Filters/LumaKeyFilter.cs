namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// LumaKey 亮度抠像滤镜 - GPU 亮度抠像
///
/// 不生成 FFmpeg 滤镜字符串，只携带亮度范围与平滑度参数。
/// </summary>
public sealed class LumaKeyFilter : Filter
{
    private readonly float _lumaMin;
    private readonly float _lumaMax;
    private readonly float _lumaMinSmooth;
    private readonly float _lumaMaxSmooth;

    /// <summary>亮度最小值</summary>
    public float LumaMin => _lumaMin;

    /// <summary>亮度最大值</summary>
    public float LumaMax => _lumaMax;

    /// <summary>亮度最小值平滑度</summary>
    public float LumaMinSmooth => _lumaMinSmooth;

    /// <summary>亮度最大值平滑度</summary>
    public float LumaMaxSmooth => _lumaMaxSmooth;

    /// <summary>
    /// 创建 LumaKey 滤镜
    /// </summary>
    /// <param name="lumaMin">最小亮度阈值 (默认 0.0)</param>
    /// <param name="lumaMax">最大亮度阈值 (默认 1.0)</param>
    /// <param name="lumaMinSmooth">最小亮度平滑度 (默认 0.05)</param>
    /// <param name="lumaMaxSmooth">最大亮度平滑度 (默认 0.05)</param>
    public LumaKeyFilter(
        float lumaMin = 0.0f,
        float lumaMax = 1.0f,
        float lumaMinSmooth = 0.05f,
        float lumaMaxSmooth = 0.05f)
        : base("luma_key_gpu")
    {
        // No ordering is enforced, so lumaMin may exceed lumaMax and the smoothing values may be
        // negative.
        _lumaMin = lumaMin;
        _lumaMax = lumaMax;
        _lumaMinSmooth = lumaMinSmooth;
        _lumaMaxSmooth = lumaMaxSmooth;
    }

    /// <summary>
    /// Empty because this key runs on the GPU; only the four stored values matter to consumers.
    /// </summary>
    public override string GetFilterString() => "";
}

using SkiaSharp;

namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// ColorKey 抠色滤镜 - GPU 色彩抠像
///
/// 不生成 FFmpeg 滤镜字符串，只携带抠像参数。
/// </summary>
public sealed class ColorKeyFilter : Filter
{
    private readonly SKColor _keyColor;
    private readonly float _similarity;
    private readonly float _smoothness;

    /// <summary>抠色颜色</summary>
    public SKColor KeyColor => _keyColor;

    /// <summary>相似度值</summary>
    public float SimilarityValue => _similarity;

    /// <summary>平滑度值</summary>
    public float SmoothnessValue => _smoothness;

    /// <summary>
    /// 创建 ColorKey 滤镜
    /// </summary>
    /// <param name="keyColor">抠色颜色</param>
    /// <param name="similarity">相似度，默认 0.15</param>
    /// <param name="smoothness">平滑度，默认 0.1</param>
    public ColorKeyFilter(SKColor keyColor, float similarity = 0.15f, float smoothness = 0.1f)
        : base("color_key_gpu")
    {
        _keyColor = keyColor;
        _similarity = similarity;
        _smoothness = smoothness;
    }

    /// <summary>
    /// The empty string tells callers this key is applied on the GPU and adds nothing to the FFmpeg
    /// graph.
    /// </summary>
    public override string GetFilterString() => "";
}

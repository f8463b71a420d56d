using System.Globalization;
using SkiaSharp;

namespace CallaVia.Studio.Camera.Filters;

/// <summary>
/// Chromakey 抠色滤镜 - 标准色彩抠像
///
/// FFmpeg: chromakey={keyColor}:{similarity}:{blend}
/// FFmpeg: movie='{bgPath}'[bg];[in]chromakey=...[ck];[bg][ck]overlay (带背景图片)
/// FFmpeg: split + drawbox 纯色背景 + overlay (带纯色背景)
/// </summary>
public sealed class ChromakeyFilter : Filter
{
    private readonly string _hexColor;
    private readonly double _similarity;
    private readonly double _blend;
    private readonly string? _bgPath;
    private readonly SKColor? _bgColor;
    private readonly SKColor _keyColorSk;

    /// <summary>抠色颜色</summary>
    public SKColor KeyColor => _keyColorSk;

    /// <summary>相似度</summary>
    public double SimilarityValue => _similarity;

    /// <summary>边缘模糊</summary>
    public double BlendValue => _blend;

    /// <summary>
    /// 创建 Chromakey 滤镜（支持静态图片背景）
    /// </summary>
    /// <param name="key">抠色颜色</param>
    /// <param name="similarity">相似度 0.0-1.0</param>
    /// <param name="blend">边缘模糊 0.0-1.0</param>
    /// <param name="backgroundImagePath">背景图片路径（null 则抠成透明）</param>
    public ChromakeyFilter(SKColor key, double similarity = 0.1, double blend = 0.0, string? backgroundImagePath = null)
        : base("chromakey")
    {
        _keyColorSk = key;
        // Alpha is dropped, so the key color is written as a 0xRRGGBB hex value.
        _hexColor = $"0x{key.Red:X2}{key.Green:X2}{key.Blue:X2}";
        _similarity = similarity;
        _blend = blend;
        _bgPath = backgroundImagePath;
        _bgColor = null;
    }

    /// <summary>
    /// 创建 Chromakey 滤镜（支持纯色背景）
    /// </summary>
    /// <param name="key">抠色颜色</param>
    /// <param name="similarity">相似度 0.0-1.0</param>
    /// <param name="blend">边缘模糊 0.0-1.0</param>
    /// <param name="backgroundColor">背景纯色</param>
    public ChromakeyFilter(SKColor key, double similarity, double blend, SKColor backgroundColor)
        : base("chromakey")
    {
        _keyColorSk = key;
        _hexColor = $"0x{key.Red:X2}{key.Green:X2}{key.Blue:X2}";
        _similarity = similarity;
        _blend = blend;
        _bgPath = null;
        _bgColor = backgroundColor;
    }

    public override string GetFilterString()
    {
        // The invariant culture keeps the decimal point a dot; a comma decimal would be read by
        // FFmpeg as an option separator.
        var simStr = _similarity.ToString(CultureInfo.InvariantCulture);
        var blendStr = _blend.ToString(CultureInfo.InvariantCulture);
        var keyFilter = $"chromakey={_hexColor}:{simStr}:{blendStr}";

        // The image path wins when both are set, though the two constructors never set both.
        if (!string.IsNullOrEmpty(_bgPath))
        {
            // 静态背景图片
            // FFmpeg unquotes the path twice (graph parser, then movie's options), so a quote is
            // closed, escaped for both levels and reopened.
            var bgPath = _bgPath.Replace("'", @"'\\\''");
            // This is a multi-part graph joined with ';'; its last chain's output takes the
            // comma FilterManager adds before a following filter.
            return $"movie='{bgPath}'[bg];" +
                   $"[in]{keyFilter}[ck];" +
                   $"[bg][ck]overlay";
        }

        if (_bgColor.HasValue)
        {
            // 纯色背景
            var bg = _bgColor.Value;
            var bgColorHex = $"0x{bg.Red:X2}{bg.Green:X2}{bg.Blue:X2}";
            // One copy of the input is filled with a solid box to serve as the background;
            // format=rgba keeps the keyed alpha so the overlay can show through.
            return $"split[a][b];" +
                   $"[a]drawbox=x=0:y=0:w=iw:h=ih:c={bgColorHex}:t=fill[bg];" +
                   $"[b]{keyFilter},format=rgba[ck];" +
                   $"[bg][ck]overlay";
        }

        // 无背景 - 保持透明
        return keyFilter;
    }
}

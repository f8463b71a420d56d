/*
 * Describes one camera mode (frame size, frame rate and FFmpeg pixel format) in a form that can be
 * compared, hashed, sorted and printed. Equality treats frame rates that differ by less than 0.1
 * as the same. Sorting goes by total pixel count first, then frame rate, then the pixel format's
 * enum value.
 */
namespace CallaVia.Studio.Camera;

/// <summary>
/// 相机格式描述（跨平台）
/// </summary>
public class CameraFormat : IEquatable<CameraFormat>, IComparable<CameraFormat>
{
    /// <summary>
    /// 视频宽度（像素）
    /// </summary>
    public int Width { get; set; }

    /// <summary>
    /// 视频高度（像素）
    /// </summary>
    public int Height { get; set; }

    /// <summary>
    /// 帧率（帧/秒）
    /// </summary>
    public double FrameRate { get; set; }

    /// <summary>
    /// 像素格式（-1 = Auto，让系统自动选择）
    /// </summary>
    public global::FFmpeg.AutoGen.AVPixelFormat PixelFormat { get; set; } = global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_NONE;

    /// <summary>
    /// 格式标识符（用于匹配）
    /// </summary>
    public string Resolution => $"{Width}x{Height}";

    /// <summary>
    /// 像素总数
    /// </summary>
    public long PixelCount => (long)Width * Height;

    /// <summary>
    /// 比较两个相机格式是否相等
    /// </summary>
    public bool Equals(CameraFormat? other)
    {
        if (other is null) return false;
        // Frame rates are matched with a tolerance, so 29.97 and 30.0 (a difference of 0.03) count
        // as equal.
        return Width == other.Width
            && Height == other.Height
            && Math.Abs(FrameRate - other.FrameRate) < 0.1
            && PixelFormat == other.PixelFormat;
    }

    public override bool Equals(object? obj) => obj is CameraFormat f && Equals(f);

    /// <summary>
    /// FrameRate is left out of the hash, so formats that Equals accepts as equal, such as 29.97
    /// and 30 fps, still produce the same hash.
    /// </summary>
    public override int GetHashCode() => HashCode.Combine(Width, Height, PixelFormat);

    public override string ToString()
    {
        // AV_PIX_FMT_NONE is shown as "Auto". Any other value uses FFmpeg's name, or "Unknown"
        // when the lookup returns null.
        string pixelFormatName = PixelFormat == global::FFmpeg.AutoGen.AVPixelFormat.AV_PIX_FMT_NONE
            ? "Auto"
            : global::FFmpeg.AutoGen.ffmpeg.av_get_pix_fmt_name(PixelFormat) ?? "Unknown";
        return $"{Width}x{Height} @ {FrameRate:F1} fps ({pixelFormatName})";
    }

    /// <summary>
    /// Orders by area, so 1280x720 (921,600 pixels) sorts before 1024x1024 (1,048,576 pixels) even
    /// though it is wider.
    /// </summary>
    public int CompareTo(CameraFormat? other)
    {
        // A null format sorts before any instance.
        if (other is null) return 1;

        // 首先按像素数排序（分辨率）
        int pixelCountComparison = PixelCount.CompareTo(other.PixelCount);
        if (pixelCountComparison != 0) return pixelCountComparison;

        // 然后按帧率排序
        int frameRateComparison = FrameRate.CompareTo(other.FrameRate);
        if (frameRateComparison != 0) return frameRateComparison;

        // 最后按像素格式排序
        return ((int)PixelFormat).CompareTo((int)other.PixelFormat);
    }

    /// <summary>
    /// 是否为高清格式（720p 及以上）
    /// </summary>
    public bool IsHighDefinition => Width >= 1280 && Height >= 720;

    /// <summary>
    /// 是否为全高清格式（1080p）
    /// </summary>
    public bool IsFullHD => Width == 1920 && Height == 1080;

    /// <summary>
    /// 是否为 4K 格式
    /// </summary>
    public bool Is4K => Width >= 3840 && Height >= 2160;
}

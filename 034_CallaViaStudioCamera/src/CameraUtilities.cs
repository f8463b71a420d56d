/*
 * Filters, ranks, classifies and sizes a camera's advertised formats using only each format's
 * width, height, frame rate and pixel count, and ends with three small result classes. The methods
 * share no state and can be called in any order. A few depend on each other: FindBestFormat falls
 * back to CalculateFormatDistance, GroupByQuality buckets through GetVideoQuality, and
 * GetOptimalStreamingSettings ranks with EstimateBitrate and then names a profile with
 * GetRecommendedH264Profile. Most methods read camera.SupportedFormats without changing it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

using FFmpeg.AutoGen;
using CallaVia.Studio.Camera.FFmpeg;

namespace CallaVia.Studio.Camera;

/// <summary>
/// 摄像头工具类，提供常用的摄像头操作和查询功能
/// </summary>
public static class CameraUtilities
{
    /// <summary>
    /// 根据分辨率和帧率要求筛选摄像头设备
    /// </summary>
    /// <param name="cameras">摄像头设备列表</param>
    /// <param name="minWidth">最小宽度</param>
    /// <param name="minHeight">最小高度</param>
    /// <param name="minFrameRate">最小帧率</param>
    /// <returns>符合要求的摄像头设备列表</returns>
    public static List<CameraDevice> FilterByRequirements(
        IEnumerable<CameraDevice> cameras, 
        int minWidth = 640, 
        int minHeight = 480,
        double minFrameRate = 15.0)
    {
        // A camera qualifies only if one single format meets all three minimums together. With
        // minWidth 1280 and minFrameRate 30, a camera offering 1920x1080@15 and 640x480@30 is
        // excluded, because neither format meets both minimums.
        return cameras.Where(camera => 
            camera.SupportedFormats.Any(format =>
                format.Width >= minWidth && 
                format.Height >= minHeight && 
                format.FrameRate >= minFrameRate)).ToList();
    }

    /// <summary>
    /// 查找最佳摄像头格式（平衡质量和性能）
    /// </summary>
    /// <param name="camera">摄像头设备</param>
    /// <param name="preferredWidth">首选宽度</param>
    /// <param name="preferredHeight">首选高度</param>
    /// <param name="preferredFrameRate">首选帧率</param>
    /// <returns>推荐的摄像头格式</returns>
    public static CameraFormat FindBestFormat(
        CameraDevice camera, 
        int preferredWidth = 1920, 
        int preferredHeight = 1080,
        double preferredFrameRate = 30.0)
    {
        // An empty format list returns null, so callers must check for it. This check also keeps
        // the First() call below from throwing.
        if (!camera.SupportedFormats.Any())
            return null;

        // 首先尝试找到完全匹配的格式
        var exactMatch = camera.SupportedFormats.FirstOrDefault(f => 
            f.Width == preferredWidth && 
            f.Height == preferredHeight && 
            Math.Abs(f.FrameRate - preferredFrameRate) < 1.0);

        // The frame rate only needs to be within 1 fps, so 29.97 counts as 30. If several formats
        // match, the first one in list order is returned.
        if (exactMatch != null)
            return exactMatch;

        // 如果没有完全匹配，寻找最接近的格式
        var bestFormat = camera.SupportedFormats
            .OrderBy(f => CalculateFormatDistance(f, preferredWidth, preferredHeight, preferredFrameRate))
            .First();

        // OrderBy is a stable sort, so when distances tie, the earlier format in the list wins.
        return bestFormat;
    }

    /// <summary>
    /// 计算格式与目标参数的距离（用于排序）
    /// </summary>
    private static double CalculateFormatDistance(CameraFormat format, int targetWidth, int targetHeight, double targetFrameRate)
    {
        // Each difference is relative to its target. For a target of 1920x1080@30, the format
        // 1280x720@30 scores 0.333*0.4 + 0.333*0.4 = 0.267, while 1920x1080@15 scores only 0.5*0.2
        // = 0.1 and is preferred.
        var widthDiff = Math.Abs(format.Width - targetWidth) / (double)targetWidth;
        var heightDiff = Math.Abs(format.Height - targetHeight) / (double)targetHeight;
        var frameRateDiff = Math.Abs(format.FrameRate - targetFrameRate) / targetFrameRate;
        
        // The weights add up to 1, with resolution counting four times as much per axis as frame
        // rate.
        return widthDiff * 0.4 + heightDiff * 0.4 + frameRateDiff * 0.2;
    }

    /// <summary>
    /// 根据视频质量分组摄像头格式
    /// </summary>
    /// <param name="formats">摄像头格式列表</param>
    /// <returns>按质量分组的格式字典</returns>
    public static Dictionary<VideoQuality, List<CameraFormat>> GroupByQuality(IEnumerable<CameraFormat> formats)
    {
        var groups = new Dictionary<VideoQuality, List<CameraFormat>>();
        
        // 初始化所有质量等级
        foreach (VideoQuality quality in Enum.GetValues<VideoQuality>())
        {
            // Every enum value gets an empty list first. Callers can then index any quality
            // without a missing-key error, and the loop below can add to groups[quality] directly.
            groups[quality] = new List<CameraFormat>();
        }

        foreach (var format in formats)
        {
            // Each format lands in exactly one bucket, the first one GetVideoQuality matches.
            var quality = GetVideoQuality(format);
            groups[quality].Add(format);
        }

        return groups;
    }

    /// <summary>
    /// 根据格式参数确定视频质量等级
    /// </summary>
    public static VideoQuality GetVideoQuality(CameraFormat format)
    {
        // The checks run from highest to lowest and the first true one wins. Both dimensions must
        // reach a threshold, so 1024x576 fails SVGA on height and falls to VGA unless an earlier
        // property claims it.
        if (format.Is4K)
            return VideoQuality.UltraHD_4K;
        if (format.Width >= 2560 && format.Height >= 1440)
            return VideoQuality.QuadHD;
        if (format.IsFullHD)
            return VideoQuality.FullHD;
        if (format.IsHighDefinition)
            return VideoQuality.HD;
        if (format.Width >= 800 && format.Height >= 600)
            return VideoQuality.SVGA;
        if (format.Width >= 640 && format.Height >= 480)
            return VideoQuality.VGA;
        
        // Anything below 640 wide or 480 high, such as 320x240, ends here.
        return VideoQuality.Low;
    }

    /// <summary>
    /// 获取用于视频直播的推荐格式
    /// </summary>
    /// <param name="camera">摄像头设备</param>
    /// <returns>适合直播的格式字典，按用途分类</returns>
    public static Dictionary<UsageScenario, CameraFormat> GetRecommendedFormats(CameraDevice camera)
    {
        // A scenario is simply absent from the dictionary when no format qualifies, so callers
        // should use TryGetValue.
        var recommendations = new Dictionary<UsageScenario, CameraFormat>();
        var formats = camera.SupportedFormats;

        if (!formats.Any())
            return recommendations;

        // 直播推荐：分辨率适中，帧率高，延迟低
        var streaming = formats
            .Where(f => f.Width >= 1280 && f.Height >= 720 && f.FrameRate >= 30)
            .OrderByDescending(f => f.FrameRate)
            .ThenBy(f => f.PixelCount)
            .FirstOrDefault();

        // Streaming picks the highest frame rate among formats of at least 1280x720@30, breaking
        // ties with the fewest pixels. So 1280x720@60 beats both 1920x1080@60 and 1920x1080@30.
        if (streaming != null)
            recommendations[UsageScenario.Streaming] = streaming;

        // 录制推荐：大分辨率，高帧率
        var recording = formats
            .OrderByDescending(f => f.PixelCount)
            .ThenByDescending(f => f.FrameRate)
            .FirstOrDefault();

        // Recording has no filter, so it is always set when there are any formats. It takes the
        // largest pixel count, with the higher frame rate breaking ties.
        if (recording != null)
            recommendations[UsageScenario.Recording] = recording;

        // 视频通话推荐：标准分辨率，稳定帧率
        var videoCall = formats
            .Where(f => f.Width >= 640 && f.Height >= 480 && f.FrameRate >= 15)
            .OrderBy(f => Math.Abs(f.Width - 1280) + Math.Abs(f.Height - 720))
            .ThenByDescending(f => f.FrameRate)
            .FirstOrDefault();

        // Video calls rank by width plus height distance from 1280x720: 1280x720 scores 0, 960x540
        // scores 500 and 1920x1080 scores 1000.
        if (videoCall != null)
            recommendations[UsageScenario.VideoCalls] = videoCall;

        // 监控推荐：较低分辨率和帧率以节省带宽
        var monitoring = formats
            .Where(f => f.FrameRate >= 5)
            .OrderBy(f => f.PixelCount)
            .ThenBy(f => f.FrameRate)
            .FirstOrDefault();

        // Monitoring takes the smallest pixel count at 5 fps or more, and then the lowest of those
        // frame rates.
        if (monitoring != null)
            recommendations[UsageScenario.Monitoring] = monitoring;

        // 计算机视觉推荐：高质量图像
        var computerVision = formats
            .Where(f => f.FrameRate >= 30)
            .OrderByDescending(f => f.FrameRate)
            .ThenByDescending(f => f.PixelCount)
            .FirstOrDefault();

        // Computer vision puts frame rate before resolution, so 640x480@60 beats 1920x1080@30.
        if (computerVision != null)
            recommendations[UsageScenario.ComputerVision] = computerVision;

        // The same format object can be recommended for several scenarios.
        return recommendations;
    }

    /// <summary>
    /// 检查摄像头格式是否适合指定的编码器
    /// </summary>
    /// <param name="format">摄像头格式</param>
    /// <param name="codecId">编码器ID</param>
    /// <returns>是否兼容</returns>
    public static bool IsFormatCompatibleWithCodec(CameraFormat format, AVCodecID codecId)
    {
        // 检查分辨率限制
        switch (codecId)
        {
            // Both dimensions must be even and between 64 and 8192. So 1366x768 passes, but
            // 1281x720 fails.
            case AVCodecID.AV_CODEC_ID_H264:
                return format.Width >= 64 && format.Height >= 64 && 
                       format.Width <= 8192 && format.Height <= 8192 &&
                       format.Width % 2 == 0 && format.Height % 2 == 0; // H.264需要偶数分辨率

            // Same bounds as H.264 but without the even-size requirement.
            case AVCodecID.AV_CODEC_ID_HEVC:
                return format.Width >= 64 && format.Height >= 64 && 
                       format.Width <= 8192 && format.Height <= 8192;

            // VP8 falls through to share the VP9 range check.
            case AVCodecID.AV_CODEC_ID_VP8:
            case AVCodecID.AV_CODEC_ID_VP9:
                return format.Width >= 1 && format.Height >= 1 && 
                       format.Width <= 16383 && format.Height <= 16383; // VP8/VP9限制

            // MJPEG only needs positive dimensions and has no upper bound.
            case AVCodecID.AV_CODEC_ID_MJPEG:
                return format.Width >= 1 && format.Height >= 1;

            default:
                // Every other codec ID passes without any check.
                return true; // 对于未知编码器，假设兼容
        }
    }

    /// <summary>
    /// 估算摄像头格式的比特率需求
    /// </summary>
    /// <param name="format">摄像头格式</param>
    /// <param name="quality">视频质量（0.0-1.0）</param>
    /// <returns>估算的比特率（kbps）</returns>
    public static int EstimateBitrate(CameraFormat format, double quality = 0.5)
    {
        // 基础比特率计算：分辨率 × 帧率 × 质量系数
        var pixelRate = (long)(format.PixelCount * format.FrameRate);
        
        // 不同质量等级的比特率系数 (bits per pixel)
        var qualityFactor = quality switch
        {
            <= 0.2 => 0.05,  // 低质量
            <= 0.4 => 0.1,   // 中低质量
            <= 0.6 => 0.2,   // 中等质量
            <= 0.8 => 0.4,   // 高质量
            _ => 0.8         // 超高质量
        };

        // The switch arms are tested in order, so 0.5 uses 0.2 bits per pixel, any value above 0.8
        // uses 0.8, and negative values use 0.05. For PixelCount 2,073,600 at 30 fps: 62,208,000 *
        // 0.2 = 12,441,600 bits/s.
        var bitsPerSecond = pixelRate * qualityFactor;
        // Dividing by 1000 and casting to int truncates, so 12,441,600 bits/s becomes 12441 kbps.
        return (int)(bitsPerSecond / 1000); // 转换为kbps
    }

    /// <summary>
    /// 获取像素格式的详细信息
    /// </summary>
    /// <param name="pixelFormat">像素格式</param>
    /// <returns>格式信息</returns>
    public static PixelFormatInfo GetPixelFormatInfo(AVPixelFormat pixelFormat)
    {
        // A new object is built on each call. Any format not listed gets "Unknown" with 0 bits per
        // pixel.
        return pixelFormat switch
        {
            AVPixelFormat.AV_PIX_FMT_YUV420P => new PixelFormatInfo
            {
                Name = "YUV420P",
                Description = "Planar YUV 4:2:0",
                BitsPerPixel = 12,
                HasAlpha = false,
                ColorSpace = "YUV",
                IsHardwareAccelerated = false
            },
            AVPixelFormat.AV_PIX_FMT_YUYV422 => new PixelFormatInfo
            {
                Name = "YUYV422",
                Description = "Packed YUV 4:2:2",
                BitsPerPixel = 16,
                HasAlpha = false,
                ColorSpace = "YUV",
                IsHardwareAccelerated = false
            },
            AVPixelFormat.AV_PIX_FMT_RGB24 => new PixelFormatInfo
            {
                Name = "RGB24",
                Description = "Packed RGB 8:8:8",
                BitsPerPixel = 24,
                HasAlpha = false,
                ColorSpace = "RGB",
                IsHardwareAccelerated = false
            },
            AVPixelFormat.AV_PIX_FMT_BGRA => new PixelFormatInfo
            {
                Name = "BGRA",
                Description = "Packed BGRA 8:8:8:8",
                BitsPerPixel = 32,
                HasAlpha = true,
                ColorSpace = "RGB",
                IsHardwareAccelerated = false
            },
            AVPixelFormat.AV_PIX_FMT_NV12 => new PixelFormatInfo
            {
                Name = "NV12",
                Description = "Planar YUV 4:2:0, UV interleaved",
                BitsPerPixel = 12,
                HasAlpha = false,
                ColorSpace = "YUV",
                IsHardwareAccelerated = true
            },
            _ => new PixelFormatInfo
            {
                Name = "Unknown",
                Description = "Unknown pixel format",
                BitsPerPixel = 0,
                HasAlpha = false,
                ColorSpace = "Unknown",
                IsHardwareAccelerated = false
            }
        };
    }

    /// <summary>
    /// 检查摄像头是否支持实时捕获
    /// </summary>
    /// <param name="camera">摄像头设备</param>
    /// <returns>是否支持实时捕获</returns>
    public static bool SupportsRealTimeCapture(CameraDevice camera)
    {
        // One format at 15 fps or more is enough, whatever its resolution.
        return camera.SupportedFormats.Any(f => f.FrameRate >= 15.0);
    }

    /// <summary>
    /// 获取摄像头的最佳流媒体设置
    /// </summary>
    /// <param name="camera">摄像头设备</param>
    /// <param name="targetBitrate">目标比特率（kbps）</param>
    /// <returns>流媒体设置</returns>
    public static StreamingSettings? GetOptimalStreamingSettings(CameraDevice camera, int targetBitrate = 2500)
    {
        // Height is not checked here, only width and frame rate.
        var suitableFormats = camera.SupportedFormats
            .Where(f => f.FrameRate >= 25.0 && f.Width >= 640)
            .ToList();

        // The method returns null when no format reaches 25 fps at a width of at least 640.
        if (!suitableFormats.Any())
            return null;

        // 选择最接近目标比特率的格式
        var bestFormat = suitableFormats
            .Select(f => new { Format = f, EstimatedBitrate = EstimateBitrate(f, 0.6) })
            .OrderBy(x => Math.Abs(x.EstimatedBitrate - targetBitrate))
            .First();

        // Ranking uses quality 0.6, which is 0.2 bits per pixel. For a 2500 target, 640x480@30
        // estimates 1843 kbps (off by 657) and beats 1280x720@30 at 5529 (off by 3029).
        // RecommendedBitrate stays the caller's target, not the estimate. The keyframe interval
        // truncates the frame rate first, so 29.97 fps gives 58.
        return new StreamingSettings
        {
            Format = bestFormat.Format,
            RecommendedBitrate = targetBitrate,
            BufferSize = targetBitrate * 2, // 缓冲区为比特率的2倍
            KeyframeInterval = (int)bestFormat.Format.FrameRate * 2, // 每2秒一个关键帧
            Profile = GetRecommendedH264Profile(bestFormat.Format)
        };
    }

    /// <summary>
    /// 获取推荐的H.264配置文件
    /// </summary>
    private static string GetRecommendedH264Profile(CameraFormat format)
    {
        // The order matters: 4K and Full HD map to "high", other HD to "main", and everything else
        // to "baseline".
        if (format.Is4K)
            return "high";
        if (format.IsFullHD)
            return "high";
        if (format.IsHighDefinition)
            return "main";
        return "baseline";
    }

    /// <summary>
    /// 估算系统资源需求
    /// </summary>
    /// <param name="format">摄像头格式</param>
    /// <returns>资源需求估算</returns>
    public static SystemRequirements EstimateSystemRequirements(CameraFormat format)
    {
        // For example, 1280x720@30 gives 27,648,000 (Low), 1920x1080@30 gives 62,208,000 (High),
        // and 1920x1080@60 gives 124,416,000 (VeryHigh).
        var pixelRate = (long)(format.PixelCount * format.FrameRate);
        // Each branch below sets all five fields, so none are left at their defaults.
        var requirements = new SystemRequirements();

        // CPU需求估算（基于像素率）
        if (pixelRate < 30_000_000) // < 30 MP/s
        {
            requirements.Category = PerformanceCategory.Low;
            requirements.MinimumRAM = 2; // GB
            requirements.RecommendedRAM = 4;
            requirements.CPUCores = 2;
            requirements.RequiresGPU = false;
        }
        else if (pixelRate < 60_000_000) // < 60 MP/s
        {
            requirements.Category = PerformanceCategory.Medium;
            requirements.MinimumRAM = 4;
            requirements.RecommendedRAM = 8;
            requirements.CPUCores = 4;
            requirements.RequiresGPU = false;
        }
        else if (pixelRate < 120_000_000) // < 120 MP/s
        {
            requirements.Category = PerformanceCategory.High;
            requirements.MinimumRAM = 8;
            requirements.RecommendedRAM = 16;
            requirements.CPUCores = 6;
            requirements.RequiresGPU = true;
        }
        else
        {
            requirements.Category = PerformanceCategory.VeryHigh;
            requirements.MinimumRAM = 16;
            requirements.RecommendedRAM = 32;
            requirements.CPUCores = 8;
            requirements.RequiresGPU = true;
        }

        return requirements;
    }
}

/// <summary>
/// 像素格式信息
/// </summary>
public class PixelFormatInfo
{
    public string Name { get; set; } = string.Empty;
    public string Description { get; set; } = string.Empty;
    /// <summary>
    /// This is the average bits per pixel across all planes, so 4:2:0 formats report 12. It is 0
    /// for unknown formats.
    /// </summary>
    public int BitsPerPixel { get; set; }
    public bool HasAlpha { get; set; }
    public string ColorSpace { get; set; } = string.Empty;
    public bool IsHardwareAccelerated { get; set; }

    public override string ToString()
    {
        // For example, "NV12 (12 bpp, YUV)".
        return $"{Name} ({BitsPerPixel} bpp, {ColorSpace})";
    }
}

/// <summary>
/// 流媒体设置
/// </summary>
public class StreamingSettings
{
    /// <summary>
    /// GetOptimalStreamingSettings always assigns this. ToString reads Format.Resolution, so Format
    /// must be set before ToString is called.
    /// </summary>
    public CameraFormat Format { get; set; } = null!;
    public int RecommendedBitrate { get; set; } // kbps
    /// <summary>
    /// GetOptimalStreamingSettings fills this with twice the target bitrate.
    /// </summary>
    public int BufferSize { get; set; } // kbps
    public int KeyframeInterval { get; set; } // frames
    /// <summary>
    /// The default "main" is replaced by the profile GetOptimalStreamingSettings chooses.
    /// </summary>
    public string Profile { get; set; } = "main";

    public override string ToString()
    {
        return $"{Format.Resolution}@{Format.FrameRate:F1}fps, {RecommendedBitrate} kbps, {Profile} profile";
    }
}

/// <summary>
/// 系统资源需求
/// </summary>
public class SystemRequirements
{
    /// <summary>
    /// EstimateSystemRequirements fills every property from a single pixel-rate band.
    /// </summary>
    public PerformanceCategory Category { get; set; }
    public int MinimumRAM { get; set; } // GB
    public int RecommendedRAM { get; set; } // GB
    public int CPUCores { get; set; }
    public bool RequiresGPU { get; set; }

    public override string ToString()
    {
        // The GPU note is left out when RequiresGPU is false. A full example is "High: 6 cores,
        // 8-16GB RAM, GPU recommended".
        var gpu = RequiresGPU ? ", GPU recommended" : "";
        return $"{Category}: {CPUCores} cores, {MinimumRAM}-{RecommendedRAM}GB RAM{gpu}";
    }
}

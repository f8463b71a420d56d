namespace CallaVia.Studio.Camera;

/// <summary>
/// 视频质量枚举
/// </summary>
public enum VideoQuality
{
    // 标准清晰度
    Low,        // 320x240
    /// <summary>
    /// Members are declared in ascending resolution order, so their numeric values rise with
    /// quality.
    /// </summary>
    VGA,        // 640x480
    SVGA,       // 800x600

    // 高清
    HD,         // 1280x720
    FullHD,     // 1920x1080

    // 超高清
    QuadHD,     // 2560x1440
    UltraHD_4K  // 3840x2160
}

/// <summary>
/// 性能分类枚举
/// </summary>
public enum PerformanceCategory
{
    /// <summary>
    /// Pixel-count bands run from lowest to highest, so the numeric order follows the load.
    /// </summary>
    Low,        // 低性能 (< 1M pixels)
    Medium,     // 中等性能 (1M - 2M pixels)
    High,       // 高性能 (2M - 8M pixels)
    VeryHigh    // 超高性能 (> 8M pixels)
}

/// <summary>
/// 使用场景枚举
/// </summary>
public enum UsageScenario
{
    Streaming,      // 直播推流
    Recording,      // 视频录制
    VideoCalls,     // 视频通话
    Monitoring,     // 监控应用
    ComputerVision  // 计算机视觉
}

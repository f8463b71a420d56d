namespace CallaVia.Studio.Camera.FFmpeg;

/// <summary>
/// 相机检测方式
/// </summary>
public enum CameraDetectionMethod
{
    /// <summary>
    /// 自动检测
    /// </summary>
    Auto = 0,
    
    /// <summary>
    /// 仅使用 OBS 库 DLL
    /// </summary>
    OBSLibOnly = 1,
    
    /// <summary>
    /// 仅使用 FFmpeg
    /// </summary>
    FFmpegOnly = 2,
    
    /// <summary>
    /// 仅使用 DirectShow 库 DLL
    /// </summary>
    DirectShowLibOnly = 3,

    DirectShow = 4,
}

namespace CallaVia.Studio.Recording.VirtualCamera;

/// <summary>
/// Virtual camera quality settings.
/// </summary>
public enum VirtualCameraQuality
{
    /// <summary>
    /// Low quality.
    /// </summary>
    Low,

    /// <summary>
    /// Medium quality.
    /// </summary>
    Medium,

    /// <summary>
    /// High quality.
    /// </summary>
    High,

    /// <summary>
    /// Ultra quality.
    /// </summary>
    Ultra
}

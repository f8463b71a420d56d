namespace CallaVia.Studio.Core.Media;

/// <summary>
/// Members are byte-backed, so the stored numeric values must stay stable when adding formats.
/// </summary>
public enum VideoPixelFormat : byte
{
    Unspecified,
    Bgra8,
    Uyvy,
    Nv12,
    Yuv420P,
    P010,
    Rgba16Float,
    Rgba8,
    Yuy2,
    Yvyu,
    Gray8,
    V210
}

/*
 * Lists pixel layouts as a byte enum. Every name below the core list shares a core value, so
 * Bgra32 equals Bgra8.
 */
namespace CallaVia.Studio.Core.Media;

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
    V210,
    CvPixelBuffer,
    P016,

    // Names other parts use for the formats above; same stored values.
    Unknown = Unspecified,
    Bgra = Bgra8,
    Bgra32 = Bgra8,
    Bgra8888 = Bgra8,
    Bgra8UnormSrgb = Bgra8,
    BgraPacked = Bgra8,
    I420 = Yuv420P,
    Uyvy422 = Uyvy,
    UYVY8 = Uyvy,
    Yuyv422 = Yuy2,
    Yvyu422 = Yvyu,
    Gray = Gray8,
    Y800 = Gray8,
    /// <summary>
    /// Nv12OrP010 stores Nv12's value, so a switch on it takes the Nv12 branch and never the P010
    /// branch.
    /// </summary>
    Nv12OrP010 = Nv12,
    D3D11BiPlanarNv12 = Nv12,
    P010Le = P010,
    Nv12TenBit = P010,
    Yuv420P10 = P010,
    SemiPlanar420P010Hdr10 = P010,
    D3D11BiPlanarNv12P010 = P010,
    Rgba16F = Rgba16Float,
    Rgbaf16 = Rgba16Float,
    Rgba32 = Rgba8
}

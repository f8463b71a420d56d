using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.ScreenCapture.Windows;

/// <summary>
/// Surface descriptions of the frames Windows capture hands out: desktop and window pixels are
/// 8-bit BGRA, full-range sRGB, and their alpha byte carries no coverage.
/// </summary>
internal static class WindowsCaptureSurfaceDescriptors
{
    public static VideoSurfaceDescriptor OpaqueSdrBgra { get; } = VideoSurfaceDescriptor.Create(
        VideoPixelFormat.Bgra8,
        VideoColorDescriptor.SrgbFull,
        VideoAlphaMode.Opaque);
}

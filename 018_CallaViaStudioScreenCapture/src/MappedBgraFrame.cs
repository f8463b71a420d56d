using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.ScreenCapture;

/// <summary>
/// A borrowed view of one BGRA frame that lives in the plugin's mapped staging texture.
/// The host must finish reading it — effectively: dispatch the CPU->GPU upload, which
/// copies immediately — before the next frame can arrive, because the next arrival
/// unmaps the staging and the pointer dies. Nothing here ever checks that.
/// </summary>
public readonly record struct MappedBgraFrame(
    nint DataPointer,
    int Width,
    int Height,
    int RowPitch,
    VideoSurfaceDescriptor SurfaceDescriptor);

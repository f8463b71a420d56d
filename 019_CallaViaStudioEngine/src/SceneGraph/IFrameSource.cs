/*
 * Core frame source contract: a version, a presentation timestamp in nanoseconds and a timing
 * mode, plus pixel format names and a lease owner that releases frames by identity.
 */
namespace CallaVia.Studio.Engine.SceneGraph;

public enum FrameTimingMode
{
    Sync,
    Async,
    AsyncUnbuffered,
    TimedVideo,
}

public enum FrameFormat
{
    NV12,
    BGRA,
    UYVY,
    Bitmap,
    InkSnapshot,
    D3D11Texture,
    D3D11BgraTexture,
    P010,
    I420,
    YUY2,
    YVYU,
    Gray8,
    V210,
    AppleSurface,
    /// <summary>
    /// These names alias earlier values, so Bgra32 and Bgra8888 both equal BGRA.
    /// </summary>
    Nv12 = NV12,
    Bgra32 = BGRA,
    Bgra8888 = BGRA,
    Uyvy422 = UYVY,
    Direct3D11Texture = D3D11Texture,
}

public interface IFrameSource
{
    long FrameVersion { get; }

    long PresentationTimestampNs { get; }

    FrameTimingMode TimingMode { get; }
}

public interface IFrameLeaseOwner
{
    void ReleaseFrame(in FrameLeaseIdentity identity);
}

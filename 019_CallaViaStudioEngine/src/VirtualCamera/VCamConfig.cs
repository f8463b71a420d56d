namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
/// Discriminator for the platform-side shared-handle ABI. The engine-side
/// abstraction only sees this enum and a u64 handle; per-OS meaning lives in
/// the platform layer.
/// </summary>
public enum VCamHandleKind
{
    /// <summary>
    /// Values are fixed because they cross the platform ABI.
    /// </summary>
    None = 0,
    DxgiNtHandle = 1,
    IoSurfaceId = 2,
    DmaBufFd = 3
}

/// <summary>
/// Pixel format of a GPU source frame. Linux constrains to NV12;
/// BGRA copy path defers to a later phase.
/// </summary>
public enum VCamTextureFormat
{
    /// <summary>
    /// Explicit values keep the platform ABI stable.
    /// </summary>
    Nv12 = 0,
    Bgra = 1
}

namespace CallaVia.Studio.Engine.VirtualCamera;

/// <summary>
/// Opaque pointer that a content source hands to a platform sink so the
/// sink can pick up the GPU texture and convert it to its native format.
///
/// The `Kind` tag tells the sink what the underlying handle refers to;
/// a handle is only valid when a kind is set and the pointer is non-zero.
/// </summary>
public readonly record struct VCamTextureHandle(
    VCamHandleKind Kind,
    nint Handle,
    int Width,
    int Height,
    VCamTextureFormat Format)
{
    /// <summary>
    /// The default value has no kind and a zero pointer, so IsValid is false.
    /// </summary>
    public static VCamTextureHandle None => default;

    public bool IsValid => Kind != VCamHandleKind.None && Handle != 0;
}

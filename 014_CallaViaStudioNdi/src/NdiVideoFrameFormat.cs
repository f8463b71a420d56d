namespace CallaVia.Studio.Ndi;

/// <summary>
/// The packed source pixel format exposed by <see cref="NdiVideoFrameLease"/>.
/// </summary>
public enum NdiVideoFrameFormat
{
    Bgra,
    /// <summary>
    /// Only these two packed formats reach a lease.
    /// </summary>
    Uyvy
}

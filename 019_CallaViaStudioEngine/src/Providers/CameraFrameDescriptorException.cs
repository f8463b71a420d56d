/*
 * Builds an exception that records a camera frame descriptor's metadata when a source publishes an
 * invalid frame. The constructor copies the scalar fields from the access and turns its data
 * pointer and owner into booleans, so the exception holds no frame memory or owner reference.
 */
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// Reports a source-diagnosable malformed borrowed-frame descriptor. The message
/// contains only provenance, never live memory or its owning reference.
/// </summary>
public sealed class CameraFrameDescriptorException : InvalidOperationException
{
    internal CameraFrameDescriptorException(
        string sharedSourceKey,
        in CameraFrameReadAccess access)
        : base(CreateMessage(sharedSourceKey, access))
    {
        SharedSourceKey = sharedSourceKey;
        Width = access.Width;
        Height = access.Height;
        Stride = access.Stride;
        FrameVersion = access.FrameVersion;
        SurfaceDescriptor = access.SurfaceDescriptor;
        // Only whether a pointer exists is kept, not its address.
        HasData = access.Data != IntPtr.Zero;
        // Both an owner and a valid identity are required; the owner itself is never stored.
        HasValidOwnership = access.Owner is not null && access.Identity.IsValid;
    }

    public string SharedSourceKey { get; }
    public int Width { get; }
    public int Height { get; }
    public int Stride { get; }
    public long FrameVersion { get; }
    public VideoSurfaceDescriptor SurfaceDescriptor { get; }
    public bool HasData { get; }
    public bool HasValidOwnership { get; }

    /// <summary>
    /// Reads the access directly because the base constructor needs the message before the
    /// properties are assigned.
    /// </summary>
    private static string CreateMessage(
        string sharedSourceKey,
        in CameraFrameReadAccess access) =>
        $"Camera source '{sharedSourceKey}' published an invalid frame descriptor: " +
        $"format={access.SurfaceDescriptor.PixelFormat}, width={access.Width}, height={access.Height}, " +
        $"stride={access.Stride}, version={access.FrameVersion}, " +
        $"dataPresent={access.Data != IntPtr.Zero}, ownershipValid={access.Owner is not null && access.Identity.IsValid}.";
}

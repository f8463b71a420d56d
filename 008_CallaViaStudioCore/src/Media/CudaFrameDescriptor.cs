namespace CallaVia.Studio.Core.Media;

/// <summary>A producer-owned, device-resident decoded CUDA frame and its ordered publication context.</summary>
public readonly record struct CudaFrameDescriptor(
    nint NativeFrame,
    nint DeviceContext,
    int Width,
    int Height,
    VideoSurfaceDescriptor SurfaceDescriptor,
    long PresentationTimestampNs,
    HdrToneMapParameters ToneMapParameters = default)
{
    /// <summary>Rejects a frame without retained raw handles, its device context, or an even supported SDR/HDR pixel contract.</summary>
    public void Validate()
    {
        // (Width | Height) % 2 is 0 holds only when both are even, since OR keeps the low bit if
        // either is odd. The area cap of int.MaxValue / 4 keeps Width * Height * 4 within int, so
        // 16384 x 8192 passes and 32768 x 16384 fails.
        if (NativeFrame != 0 && DeviceContext != 0 && Width > 0 && Height > 0 && (Width | Height) % 2 is 0 &&
            (long)Width * Height <= int.MaxValue / 4L && PresentationTimestampNs >= 0 &&
            (BiPlanarSdrColorContract.IsSupported(SurfaceDescriptor) ||
                Hdr10P010ColorContract.IsSupported(SurfaceDescriptor)))
            return;
        // Any failed condition gives this one exception, so the message does not say which rule
        // was broken.
        throw new ArgumentException(
            "CUDA publication requires retained frame/context identity, even geometry and explicit supported opaque SDR or HDR10 bi-planar color.");
    }
}

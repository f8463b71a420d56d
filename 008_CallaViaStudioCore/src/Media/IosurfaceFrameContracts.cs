/*
 * Describes a GPU-published IOSurface frame and its lease identity, and checks that a frame's
 * geometry and plane layout agree with its declared pixel format. Validate first checks the whole
 * surface, then the optional content region, then hands off to a per-format plane check. Every
 * failed rule throws ArgumentException, while checked multiplications throw OverflowException if a
 * plane's total byte size does not fit in a ulong.
 */
namespace CallaVia.Studio.Core.Media;

/// <summary>Exact owner/thread identity emitted by the GPU publisher.</summary>
public readonly record struct IosurfaceFrameLeaseIdentity(
    long Token,
    long OwnerGeneration,
    long FrameVersion,
    int ThreadId
);

/// <summary>Validated IOSurface descriptor without native ownership.</summary>
public readonly record struct IosurfaceFrameDescriptor(
    nint NativeSurface,
    int Width,
    int Height,
    VideoSurfaceDescriptor SurfaceDescriptor,
    IosurfacePlane Plane0,
    IosurfacePlane Plane1,
    long PresentationTimestampNs
)
{
    /// <summary>
    /// When no region is set, ContentWidth and ContentHeight fall back to the full surface size.
    /// </summary>
    public IosurfaceFrameRegion? ContentRegion { get; init; }

    public int ContentWidth => ContentRegion?.Width ?? Width;
    public int ContentHeight => ContentRegion?.Height ?? Height;

    public void Validate()
    {
        // Width is cast to long before multiplying, so a 65536 by 65536 surface is compared
        // against the cap instead of overflowing int.
        if (
            NativeSurface == 0
            || Width <= 0
            || Height <= 0
            || (long)Width * Height > 536_870_911L
            || PresentationTimestampNs < 0
            || !SurfaceDescriptor.IsSpecified
        )
            throw new ArgumentException(
                "An IOSurface frame requires positive addressable geometry and explicit surface metadata."
            );
        if (ContentRegion is { } region)
        {
            // The long additions keep X plus Width from overflowing, so X 100 with Width 1820 on a
            // 1920-wide surface passes while Width 1821 fails.
            if (
                region.X < 0
                || region.Y < 0
                || region.Width <= 0
                || region.Height <= 0
                || (long)region.X + region.Width > Width
                || (long)region.Y + region.Height > Height
            )
                throw new ArgumentException(
                    "The IOSurface content region must be a positive rectangle inside the native surface."
                );
        }

        switch (SurfaceDescriptor.PixelFormat)
        {
            case VideoPixelFormat.Nv12:
                _ValidateBiPlanar(bytesPerComponent: 1);
                return;
            case VideoPixelFormat.P010:
                _ValidateBiPlanar(bytesPerComponent: 2);
                return;
            case VideoPixelFormat.Bgra8:
                _ValidateBgra();
                return;
            default:
                throw new ArgumentException(
                    "An IOSurface frame must use supported NV12, P010 or packed BGRA8 storage."
                );
        }
    }

    private void _ValidateBiPlanar(int bytesPerComponent)
    {
        // The minimum row is in bytes: a 1920-wide NV12 frame needs 1920, and P010 needs 3840.
        var minimumRow = (ulong)Width * (ulong)bytesPerComponent;
        // OR-ing Width and Height gives an odd result if either one is odd. The second plane has
        // half the width and height but twice the element size, so both planes need the same
        // minimum row. Bi-planar frames reject a content region.
        if (
            (Width | Height) % 2 != 0
            || ContentRegion is not null
            || !BiPlanarSdrColorContract.IsSupported(SurfaceDescriptor)
            || Plane0.Width != Width
            || Plane0.Height != Height
            || Plane0.BytesPerElement != bytesPerComponent
            || Plane1.Width != Width / 2
            || Plane1.Height != Height / 2
            || Plane1.BytesPerElement != 2 * bytesPerComponent
            || Plane0.BytesPerRow < minimumRow
            || Plane1.BytesPerRow < minimumRow
            || Plane0.BytesPerRow % (ulong)bytesPerComponent != 0
            || Plane1.BytesPerRow % (ulong)bytesPerComponent != 0
        )
            throw new ArgumentException(
                "An IOSurface frame requires actual two-plane NV12/P010 geometry and explicit supported SDR color."
            );
        // Discarding the products only runs the overflow check.
        checked
        {
            _ = Plane0.BytesPerRow * (ulong)Plane0.Height;
            _ = Plane1.BytesPerRow * (ulong)Plane1.Height;
        }
    }

    private void _ValidateBgra()
    {
        var premultipliedSrgb =
            SurfaceDescriptor.Color == VideoColorDescriptor.SrgbFull
            && (
                SurfaceDescriptor.AlphaMode is VideoAlphaMode.Opaque or VideoAlphaMode.Premultiplied
            );
        // Plane1 must be default because packed BGRA uses a single plane. Each row needs at least
        // four bytes per pixel, computed in long.
        if (
            !premultipliedSrgb
            || Plane0.Width != Width
            || Plane0.Height != Height
            || Plane0.BytesPerElement != 4
            || Plane0.BytesPerRow < (ulong)(Width * 4L)
            || Plane1 != default
        )
            throw new ArgumentException(
                "A packed BGRA8 IOSurface requires one actual plane and explicit full-range sRGB premultiplied or opaque color."
            );
        var bytesPerRow = Plane0.BytesPerRow;
        var height = Plane0.Height;
        checked
        {
            _ = bytesPerRow * (ulong)height;
        }
    }
}

/*
 * Checks a borrowed DMA-BUF frame description before it is used. Validate runs ValidateStorage and
 * then, for NV12 or P010, also requires the surface descriptor to pass BiPlanarSdrColorContract.
 * ValidateStorage checks the geometry and maps the FourCC to a pixel format that must equal the
 * descriptor's. It then checks each used plane's extent and applies format-specific modifier and
 * row-layout rules, passing tiled NV12 to DmaBufNv12Layout. GetPlane exposes the four fixed plane
 * fields by index.
 */
using System;
using System.Buffers;
using System.Runtime.InteropServices;

namespace CallaVia.Studio.Core.Media;

/// <summary>An exact memory-plane layout of at most four planes.</summary>
public readonly record struct DmaBufFrameDescriptor(
    int Width,
    int Height,
    int FourCc,
    ulong Modifier,
    int PlaneCount,
    DmaBufPlane Plane0,
    DmaBufPlane Plane1,
    DmaBufPlane Plane2,
    DmaBufPlane Plane3,
    VideoSurfaceDescriptor SurfaceDescriptor,
    long PresentationTimestampNs)
{
    /// <summary>
    /// Upper bound on Width times Height; the product is computed as long, so two large ints cannot
    /// overflow before the comparison.
    /// </summary>
    private const long MaximumPixels = 536870911;
    private const int FourCcArgb = 875713089;
    private const int FourCcAbgr = 875708993;
    private const int FourCcNv12 = 842094158;
    private const int FourCcP010 = 808530000;
    private const ulong DrmFormatModLinear = 0;

    public void Validate()
    {
        // Storage checks run first, so the pixel format read next is already proven to match
        // FourCc.
        ValidateStorage();
        var pixelFormat = SurfaceDescriptor.PixelFormat;
        if ((pixelFormat == VideoPixelFormat.Nv12 || pixelFormat == VideoPixelFormat.P010) &&
            !BiPlanarSdrColorContract.IsSupported(SurfaceDescriptor))
            throw new ArgumentException("Bi-planar DMA-BUF input requires explicit supported opaque SDR color.");
    }

    public void ValidateStorage()
    {
        // For example, 1920 by 1080 gives 2,073,600 pixels, within the bound. PlaneCount stops at
        // 4 because only four plane fields exist.
        if (Width <= 0 || Height <= 0 || (long)Width * Height > MaximumPixels ||
            PlaneCount is < 1 or > 4 || PresentationTimestampNs < 0)
            throw new ArgumentException("Invalid DMA-BUF geometry, memory-plane count or timestamp.");
        // An unknown FourCC throws NotSupportedException and prints the code in hex.
        var pixelFormat = FourCc switch
        {
            FourCcArgb => VideoPixelFormat.Bgra8,
            FourCcAbgr => VideoPixelFormat.Rgba8,
            FourCcNv12 => VideoPixelFormat.Nv12,
            FourCcP010 => VideoPixelFormat.P010,
            _ => throw new NotSupportedException($"DMA-BUF FourCC {FourCc:X8} is unsupported.")
        };
        if (!SurfaceDescriptor.IsSpecified || SurfaceDescriptor.PixelFormat != pixelFormat)
            throw new ArgumentException("DMA-BUF FourCC must match its explicit storage and color descriptor.");
        for (var index = 0; index < PlaneCount; ++index)
        {
            var plane = GetPlane(index);
            // Only the first PlaneCount planes are checked. The last test rejects Offset plus Size
            // overflowing ulong without computing that sum.
            if (plane.FileDescriptor < 0 || plane.Stride == 0 ||
                plane.Offset > ulong.MaxValue - plane.Size)
                throw new ArgumentException("Invalid borrowed DMA-BUF plane descriptor or byte extent.");
        }

        var biPlanar = pixelFormat == VideoPixelFormat.Nv12 || pixelFormat == VideoPixelFormat.P010;
        // Packed RGBA formats get a row check only when linear; other modifiers pass with just the
        // per-plane checks above.
        if (biPlanar)
        {
            // P010 accepts only the linear modifier, while NV12 accepts whatever
            // DmaBufNv12Layout.IsSupportedModifier allows.
            if (pixelFormat == VideoPixelFormat.P010
                    ? Modifier != DrmFormatModLinear
                    : !DmaBufNv12Layout.IsSupportedModifier(Modifier))
                throw new NotSupportedException(
                    "P010 requires LINEAR storage; NV12 additionally supports uncompressed Intel X/Y tiling.");
            // ORing Width and Height gives a set low bit if either is odd, because the second
            // plane holds half the rows.
            if (((Width | Height) & 1) != 0 || PlaneCount != 2 ||
                SurfaceDescriptor.AlphaMode != VideoAlphaMode.Opaque)
                throw new ArgumentException(
                    "Bi-planar DMA-BUF storage requires two planes, even geometry and an explicit opaque descriptor.");
            if (Modifier == DrmFormatModLinear)
            {
                // P010-LE is one little-endian 16-bit word per channel per row;
                // pitches and plane starts must preserve that alignment.
                if (pixelFormat == VideoPixelFormat.P010 &&
                ((Plane0.Stride | Plane1.Stride | Plane0.Offset | Plane1.Offset) & 1UL) != 0)
                    throw new ArgumentException("P010 plane pitches and offsets must preserve 16-bit sample alignment.");
                // For example, width 1920 gives 1920 row bytes for NV12 and 3840 for P010. The
                // chroma plane is checked with the same row width and half the rows.
                var rowBytes = (uint)Width * (pixelFormat == VideoPixelFormat.P010 ? 2U : 1U);
                ValidateLinearPlane(Plane0, Height, rowBytes, requireSize: true);
                ValidateLinearPlane(Plane1, Height / 2, rowBytes, requireSize: true);
            }
            else DmaBufNv12Layout.ValidateTiledPlanes(this);
        }
        else if (Modifier == DrmFormatModLinear)
            ValidateLinearPlane(Plane0, Height, (uint)Width * 4U, requireSize: false);
    }

    /// <summary>
    /// Requires the last declared row to end inside the plane: (rows − 1) × Stride + rowBytes. For
    /// example, 1080 rows, stride 2048 and row bytes 1920 need Size of at least 2,211,712. Size 0
    /// is accepted only when requireSize is false, and checked arithmetic throws OverflowException
    /// on overflow.
    /// </summary>
    private static void ValidateLinearPlane(
        in DmaBufPlane plane,
        int rows,
        uint rowBytes,
        bool requireSize)
    {
        // GEM buffer objects may legitimately be larger than the logical
        // stride table.
        var lastRowStart = checked((ulong)(rows - 1) * plane.Stride);
        var lastRowEnd = checked(lastRowStart + rowBytes);
        if (plane.Stride < rowBytes ||
            (requireSize && plane.Size == 0) ||
            (plane.Size != 0 && plane.Size < lastRowEnd) ||
            plane.Offset > ulong.MaxValue - lastRowEnd)
            throw new ArgumentException("Linear DMA-BUF plane cannot contain the declared image rows.");
    }

    /// <summary>
    /// The unsigned casts make a negative index fail the range test too; index 3 reaches the
    /// default arm.
    /// </summary>
    public DmaBufPlane GetPlane(int index)
        => (uint)index < (uint)PlaneCount && (uint)index < 4
            ? index switch
            {
                0 => Plane0,
                1 => Plane1,
                2 => Plane2,
                _ => Plane3,
            }
            : throw new ArgumentOutOfRangeException(nameof(index));
}

/// <summary>Identity of one published DMA-BUF frame lease.</summary>
public readonly record struct DmaBufFrameLeaseIdentity(
    long Token,
    long ResourceGeneration,
    int ThreadId);

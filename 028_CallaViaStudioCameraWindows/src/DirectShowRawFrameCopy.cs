using System;
using System.Runtime.InteropServices;
using System.Runtime.Intrinsics;
using NetLibDirectshowCapture;
using CallaVia.Studio.Camera.Abstractions;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Camera.Windows;

/// <summary>
/// Canonical storage geometry for the DirectShow formats the capture wrapper delivers, the
/// one admission decision behind it, and the single strided copy that honours it.
/// </summary>
/// <remarks>
/// 32-bit and 24-bit RGB deliveries are stored as BGRA, NV12 keeps its layout, I420 and YV12
/// are stored as I420 with the chroma planes put in U-then-V order, the packed 4:2:2 formats
/// keep their byte order, and Y800 is stored as one luma plane.
/// </remarks>
internal static class DirectShowRawFrameCopy
{
    /// <summary>
    /// The honest storage format, or <see cref="VideoPixelFormat.Unknown"/> for a format that
    /// is not admitted as raw storage.
    /// </summary>
    internal static VideoPixelFormat StorageFormatOf(VideoFormat format)
    {
        VideoPixelFormat storage = format switch
        {
            VideoFormat.ARGB32 or VideoFormat.RGB32 or VideoFormat.RGB24 => VideoPixelFormat.Bgra,
            VideoFormat.NV12 => VideoPixelFormat.Nv12,
            VideoFormat.I420 or VideoFormat.YV12 => VideoPixelFormat.I420,
            VideoFormat.UYVY or VideoFormat.HDYC => VideoPixelFormat.Uyvy,
            VideoFormat.YUY2 => VideoPixelFormat.Yuy2,
            VideoFormat.YVYU => VideoPixelFormat.Yvyu,
            VideoFormat.Y800 => VideoPixelFormat.Y800,
            // Encoded and all remaining subtypes stay unadmitted.
            _ => VideoPixelFormat.Unknown,
        };

        return storage;
    }

    /// <summary>Bytes per storage row for a width that is already even (enforced at admission).</summary>
    internal static int StorageStride(VideoPixelFormat storage, int width) => storage switch
    {
        VideoPixelFormat.Nv12 or VideoPixelFormat.I420 or VideoPixelFormat.Y800 => width,
        VideoPixelFormat.Uyvy or VideoPixelFormat.Yuy2 or VideoPixelFormat.Yvyu => checked(width * 2),
        VideoPixelFormat.Bgra => checked(width * 4),
        _ => throw new ArgumentOutOfRangeException(nameof(storage), storage, "Not a DirectShow storage layout."),
    };

    /// <summary>Total bytes one tightly packed frame occupies once every padding byte is removed.</summary>
    internal static int StorageBytes(VideoPixelFormat storage, int width, int height)
    {
        int bytes = storage switch
        {
            VideoPixelFormat.Nv12 or VideoPixelFormat.I420 => checked((width * height) + (width * (height / 2))),
            _ => checked(StorageStride(storage, width) * height),
        };

        return bytes;
    }

    /// <summary>
    /// Recovers the device stride. RGB deliveries use the DIB row stride; planar 4:2:0 and
    /// packed layouts must cover the tightly packed frame and have their stride inferred from
    /// the sample length.
    /// </summary>
    internal static bool TryResolveSourceStride(
        VideoFormat format,
        int sampleLength,
        int width,
        int height,
        out int stride,
        out CameraFrameRejection rejection)
    {
        stride = 0;
        VideoPixelFormat storage = StorageFormatOf(format);

        if (storage == VideoPixelFormat.Unknown)
        {
            return Reject(CameraFrameRejection.FormatNotAdmitted, out rejection);
        }

        // Odd sizes are rejected here, and the chroma halving in StorageStride, StorageBytes and
        // Copy relies on this.
        if (width <= 0 || height <= 0 || ((width | height) & 1) != 0)
        {
            return Reject(CameraFrameRejection.DimensionsInvalid, out rejection);
        }

        switch (storage)
        {
            case VideoPixelFormat.Bgra:
            {
                // RGB24 keeps the DIB row pad; recover it verbatim.
                stride = format == VideoFormat.RGB24 ? (width * 3 + 3) & ~3 : width * 4;

                if (sampleLength < (long)stride * height)
                {
                    return Reject(CameraFrameRejection.MalformedLayout, out rejection);
                }

                break;
            }
            case VideoPixelFormat.Nv12:
            case VideoPixelFormat.I420:
            {
                // The packed minimum is checked first so that a short sample is reported as
                // malformed rather than as an ambiguous stride.
                if (sampleLength < ((long)width * height * 3) / 2)
                {
                    return Reject(CameraFrameRejection.MalformedLayout, out rejection);
                }

                if (!DirectShowFrameLayout.TryInferPlanar420Stride(sampleLength, width, height, out stride))
                {
                    return Reject(CameraFrameRejection.StrideAmbiguous, out rejection);
                }

                break;
            }
            default:
            {
                int packed = StorageStride(storage, width);

                if (sampleLength < (long)packed * height)
                {
                    return Reject(CameraFrameRejection.MalformedLayout, out rejection);
                }

                if (!DirectShowFrameLayout.TryInferPackedStride(sampleLength, packed, height, out stride))
                {
                    return Reject(CameraFrameRejection.StrideAmbiguous, out rejection);
                }

                break;
            }
        }

        rejection = default;

        return true;
    }

    /// <summary>
    /// Copies one device frame into a tightly strided ring slot, widening
    /// <see cref="VideoFormat.RGB24"/> to BGRA with a neutralised alpha. RGB rows are read
    /// bottom-up unless <paramref name="cyFlip"/> is set.
    /// </summary>
    internal static unsafe void Copy(
        VideoFormat format,
        byte* sample,
        int sourceStride,
        int width,
        int height,
        bool cyFlip,
        byte* destination,
        int destinationCapacity)
    {
        VideoPixelFormat storage = StorageFormatOf(format);

        // StorageBytes throws for an unadmitted format, so Copy expects TryResolveSourceStride to
        // have accepted the format first.
        if (destinationCapacity < StorageBytes(storage, width, height))
        {
            throw new ArgumentException(
                "The ring slot is smaller than the storage layout.",
                nameof(destinationCapacity));
        }

        switch (storage)
        {
            case VideoPixelFormat.Nv12:
            {
                // The luma plane and the interleaved chroma plane share the source stride.
                CopyRows(sample, sourceStride, destination, width, width, height + (height / 2));
                break;
            }

            case VideoPixelFormat.I420:
            {
                // The chroma planes are assumed to use half the luma stride, which is the geometry
                // TryInferPlanar420Stride solves for.
                int chromaStride = sourceStride / 2;
                int chromaWidth = width / 2;
                byte* plane = sample + ((long)sourceStride * height);
                byte* secondPlane = plane + ((long)chromaStride * (height / 2));

                // YV12 is I420 with V before U; relabelling it would silently swap colours.
                bool vFirst = format == VideoFormat.YV12;
                byte* dst = destination + ((long)width * height);
                // The destination is always I420, so the plane written second lands after the
                // first quarter-size chroma plane.
                byte* dstUPlane = dst + ((long)chromaWidth * (height / 2));

                CopyRows(sample, sourceStride, destination, width, width, height);
                CopyRows(vFirst ? secondPlane : plane, chromaStride, dst, chromaWidth, chromaWidth, height / 2);
                CopyRows(vFirst ? plane : secondPlane, chromaStride, dstUPlane, chromaWidth, chromaWidth, height / 2);
                break;
            }

            case VideoPixelFormat.Bgra:
            {
                // RGB deliveries are bottom-up DIBs; RGB24 rows are widened to four bytes.
                bool widen = format == VideoFormat.RGB24;
                // When cyFlip is not set, the source row for output row y is height-1-y, so the
                // bottom-up DIB is written top-down.
                bool normalize = !cyFlip;
                int destinationStride = width * 4;

                for (int y = 0; y < height; y++)
                {
                    byte* src = sample + ((long)(normalize ? height - 1 - y : y) * sourceStride);
                    byte* dst = destination + ((long)y * destinationStride);

                    if (widen)
                    {
                        WidenBgrRow(src, dst, width);
                    }
                    else
                    {
                        // Only width*4 bytes are copied, so any source padding past the visible
                        // row is dropped.
                        Buffer.MemoryCopy(src, dst, destinationStride, destinationStride);
                    }
                }

                break;
            }

            default:
            {
                // Every remaining storage is one tightly packed plane of visible-width rows.
                // Rows, not the buffer, are the unit: a strided source is addressed by its
                // row stride while the ring slot packs at exactly the visible width, one
                // wholesale copy only when the two geometries coincide.
                int rowBytes = StorageStride(storage, width);
                CopyRows(sample, sourceStride, destination, rowBytes, rowBytes, height);
                break;
            }
        }
    }

    /// <summary>
    /// Widens one 24-bit BGR row to BGRA with an opaque alpha byte. The shuffle converts four
    /// pixels per load, and the tail is handled pixel by pixel.
    /// </summary>
    internal static unsafe void WidenBgrRow(byte* source, byte* destination, int width)
    {
        int x = 0;

        if (Vector128.IsHardwareAccelerated)
        {
            var indices = Vector128.Create(
                (byte)0, 1, 2, 0x80,
                3, 4, 5, 0x80,
                6, 7, 8, 0x80,
                9, 10, 11, 0x80);
            // This constant sets the high byte of each little-endian uint lane, which is the alpha
            // byte of each BGRA pixel.
            var opaque = Vector128.AsByte<uint>(Vector128.Create(0xFF00_0000u));

            // For example, with a width of 6 there is one vector pass for pixels 0 to 3, and
            // pixels 4 and 5 go to the scalar tail.
            while (x + 6 <= width) // the load reads 16 bytes from x*3, so two more pixels must follow the four converted
            {
                Vector128<byte> source4 = Vector128.Load(source + (x * 3));
                Vector128.Store(Vector128.Shuffle(source4, indices) | opaque, destination + (x * 4));
                x += 4;
            }
        }

        for (; x < width; x++)
        {
            destination[x * 4] = source[x * 3];
            destination[(x * 4) + 1] = source[(x * 3) + 1];
            destination[(x * 4) + 2] = source[(x * 3) + 2];
            destination[(x * 4) + 3] = 0xFF;
        }
    }

    private static bool Reject(CameraFrameRejection reason, out CameraFrameRejection rejection)
    {
        rejection = reason;

        return false;
    }

    private static unsafe void CopyRows(
        byte* source,
        int sourceStride,
        byte* destination,
        int destinationStride,
        int rowBytes,
        int rowCount)
    {
        // A single bulk copy is used only when neither side has padding, which makes the two
        // layouts byte-identical.
        if (sourceStride == rowBytes && destinationStride == rowBytes)
        {
            long total = (long)rowBytes * rowCount;

            Buffer.MemoryCopy(source, destination, total, total);

            return;
        }

        for (int y = 0; y < rowCount; y++)
        {
            Buffer.MemoryCopy(
                source + ((long)y * sourceStride),
                destination + ((long)y * destinationStride),
                destinationStride,
                rowBytes);
        }
    }
}

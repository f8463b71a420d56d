/*
 * Turns a DRM PRIME frame that FFmpeg mapped from a VAAPI surface into a DmaBufFrameDescriptor, or
 * reports why it cannot. TryDescribeMappedCore checks the AVFrame and passes its descriptor to
 * TryNormalizeCore. TryNormalizeCore picks the luma and chroma planes, checks each one through
 * TryPlane, checks the modifiers and the object layout, then lets the candidate validate itself.
 * Each rejection goes through Reject, so the caller gets false plus a reason, and descriptor stays
 * default.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Shared.FFmpeg;

internal static unsafe partial class VaapiDrmInterop
{
    /// <summary>
    /// Reads the AVDRMFrameDescriptor that a DRM PRIME mapping stores in data[0].
    /// </summary>
    private static bool TryDescribeMappedCore(
        AVFrame* mapped,
        int width,
        int height,
        VideoSurfaceDescriptor color,
        long timestampNs,
        bool requireOutputIdentity,
        out DmaBufFrameDescriptor descriptor,
        out VaapiFrameRejection rejection)
    {
        descriptor = default;
        if (mapped == null || mapped->format != (int)AVPixelFormat.AV_PIX_FMT_DRM_PRIME || mapped->data[0] == null)
        {
            rejection = VaapiFrameRejection.InvalidMappedFrame;
            return false;
        }

        // data[0] is reinterpreted as the native descriptor and passed by reference, so the checks
        // read FFmpeg's memory in place.
        return TryNormalizeCore(in *(AvDrmFrameDescriptor*)mapped->data[0], width, height, color, timestampNs,
            requireOutputIdentity, out descriptor, out rejection);
    }

    /// <summary>
    /// Accepts NV12 or P010 exported either as one two-plane layer or as separate luma and chroma
    /// layers (R8 + GR88, R16 + GR1616). Output targets must keep both planes in one object.
    /// </summary>
    private static bool TryNormalizeCore(
        in AvDrmFrameDescriptor native,
        int width,
        int height,
        VideoSurfaceDescriptor surfaceDescriptor,
        long timestampNs,
        bool requireOutputIdentity,
        out DmaBufFrameDescriptor descriptor,
        out VaapiFrameRejection rejection)
    {
        descriptor = default;
        var p010 = surfaceDescriptor.PixelFormat == VideoPixelFormat.P010;
        if (!p010 && surfaceDescriptor.PixelFormat != VideoPixelFormat.Nv12)
            return Reject(VaapiFrameRejection.InvalidSurfaceDescriptor, out rejection);
        // Both counts are bounded before any Layers or Objects entry is read. With zero layers,
        // Layers[0] would mean nothing.
        if (native.ObjectCount is < 1 or > 4 || native.LayerCount is < 1 or > 4)
            return Reject(VaapiFrameRejection.InvalidMappedFrame, out rejection);

        AvDrmPlaneDescriptor luma, chroma;
        var first = native.Layers[0];
        // Two shapes are accepted: one layer holding both planes in the combined format, or two
        // single-plane layers whose formats match luma and then chroma, such as R8 followed by
        // GR88 for NV12.
        if (native.LayerCount == 1 && first.Format == (p010 ? FormatP010 : FormatNv12) && first.PlaneCount == 2)
        {
            luma = first.Planes[0];
            chroma = first.Planes[1];
        }
        else if (native.LayerCount == 2 && first.PlaneCount == 1 && native.Layers[1].PlaneCount == 1
                 && first.Format == (p010 ? FormatR16 : FormatR8)
                 && native.Layers[1].Format == (p010 ? FormatGr1616 : FormatGr88))
        {
            luma = first.Planes[0];
            chroma = native.Layers[1].Planes[0];
        }
        else
        {
            return Reject(VaapiFrameRejection.UnsupportedLayerLayout, out rejection);
        }

        if (!TryPlane(in native, luma, out var plane0, out var modifier) ||
            !TryPlane(in native, chroma, out var plane1, out var chromaModifier))
            return Reject(VaapiFrameRejection.InvalidPlane, out rejection);
        // Output targets need both planes in the only object. A two-object export passes only when
        // requireOutputIdentity is false.
        if (requireOutputIdentity && (native.ObjectCount != 1 || luma.ObjectIndex != chroma.ObjectIndex))
            return Reject(VaapiFrameRejection.InvalidObject, out rejection);
        // Both planes must share one modifier. P010 is accepted only with the linear modifier,
        // while NV12 takes any modifier that DmaBufNv12Layout supports.
        if (modifier != chromaModifier || (p010 ? modifier != DmaBufNv12Layout.LinearModifier : !DmaBufNv12Layout.IsSupportedModifier(modifier)))
            return Reject(VaapiFrameRejection.UnsupportedModifier, out rejection);

        // The plane count is 2, and the third and fourth planes stay default.
        var candidate = new DmaBufFrameDescriptor(width, height, (int)(p010 ? FormatP010 : FormatNv12), modifier, 2,
            plane0, plane1, default, default, surfaceDescriptor, timestampNs);
        try
        {
            // Only ArgumentException and NotSupportedException become a rejection; any other
            // exception from Validate propagates.
            candidate.Validate();
        }
        catch (Exception exception) when (exception is ArgumentException or NotSupportedException)
        {
            Write($"Rejected VAAPI DRM layout: {exception.Message}");
            return Reject(VaapiFrameRejection.InvalidSurfaceDescriptor, out rejection);
        }

        descriptor = candidate;
        rejection = VaapiFrameRejection.None;
        return true;
    }

    private static bool TryPlane(in AvDrmFrameDescriptor native, AvDrmPlaneDescriptor source, out DmaBufPlane plane, out ulong modifier)
    {
        plane = default;
        modifier = 0;
        // Pitch must fit in a uint because DmaBufPlane stores it as one.
        if (source.ObjectIndex < 0 || source.ObjectIndex >= native.ObjectCount || source.Offset < 0 || source.Pitch <= 0 || source.Pitch > uint.MaxValue)
            return false;
        var owner = native.Objects[source.ObjectIndex];
        // The offset must lie inside the owning object, and the plane's length is whatever
        // remains. For example, a size of 3110400 and an offset of 2073600 give 1036800 bytes.
        if (owner.FileDescriptor < 0 || (ulong)source.Offset >= owner.Size)
            return false;
        modifier = owner.Modifier;
        plane = new DmaBufPlane(owner.FileDescriptor, (uint)source.Pitch, (ulong)source.Offset, owner.Size - (ulong)source.Offset);
        return true;
    }

    /// <summary>
    /// Lets each check end in a single return Reject(...) that sets the reason and yields false.
    /// </summary>
    private static bool Reject(VaapiFrameRejection reason, out VaapiFrameRejection rejection)
    {
        rejection = reason;
        return false;
    }
}

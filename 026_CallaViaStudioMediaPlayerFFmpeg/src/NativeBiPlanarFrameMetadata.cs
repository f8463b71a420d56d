/*
 * Decides whether a hardware-decoded frame with an NV12 or P010LE software format can be described
 * as a VideoSurfaceDescriptor, and copies color tags between frames. TryResolve checks the frame's
 * layout and then hands off to TryResolveColor, which can also be called alone to check only color
 * tags. Color resolution has two paths. The HDR10 path handles P010 when allowHdr is set and is
 * checked by Hdr10P010ColorContract. In the SDR path, every color property must map to a known
 * value and BiPlanarSdrColorContract must accept the result.
 */
using System.Runtime.CompilerServices;
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

[SkipLocalsInit]
internal static unsafe class NativeBiPlanarFrameMetadata
{
    internal static bool TryResolve(
        in AVFrame frame,
        AVPixelFormat softwareFormat,
        out VideoSurfaceDescriptor descriptor,
        bool allowHdr = false)
    {
        descriptor = default;

        var pixelFormat = softwareFormat switch
        {
            AVPixelFormat.AV_PIX_FMT_NV12 => VideoPixelFormat.Nv12,
            AVPixelFormat.AV_PIX_FMT_P010LE => VideoPixelFormat.P010,
            _ => VideoPixelFormat.Unknown
        };
        if (pixelFormat == VideoPixelFormat.Unknown) return false;
        // Accepts only VideoToolbox, VAAPI or CUDA frames with positive, even width and height.
        // OR-ing the two tests both low bits at once, so 1920x1081 fails. The area product is
        // computed in long so it cannot overflow int. The frame must have no cropping and no
        // interlaced flag; any failure returns false with descriptor still default.
        if ((frame.format != (int)AVPixelFormat.AV_PIX_FMT_VIDEOTOOLBOX
                && frame.format != (int)AVPixelFormat.AV_PIX_FMT_VAAPI
                && frame.format != (int)AVPixelFormat.AV_PIX_FMT_CUDA)
            || frame.width <= 0 || frame.height <= 0
            || ((frame.width | frame.height) & 1) != 0
            || (long)frame.width * frame.height > 536_870_911
            || frame.crop_top != 0 || frame.crop_bottom != 0
            || frame.crop_left != 0 || frame.crop_right != 0
            || (frame.flags & ffmpeg.AV_FRAME_FLAG_INTERLACED) != 0)
        {
            return false;
        }

        return TryResolveColor(frame, softwareFormat, out descriptor, allowHdr);
    }

    internal static bool TryResolveColor(
        in AVFrame frame,
        AVPixelFormat softwareFormat,
        out VideoSurfaceDescriptor descriptor,
        bool allowHdr = false)
    {
        // Set first so every early false return leaves a default descriptor.
        descriptor = default;

        var pixelFormat = softwareFormat switch
        {
            AVPixelFormat.AV_PIX_FMT_NV12 => VideoPixelFormat.Nv12,
            AVPixelFormat.AV_PIX_FMT_P010LE => VideoPixelFormat.P010,
            _ => VideoPixelFormat.Unknown
        };
        if (pixelFormat == VideoPixelFormat.Unknown) return false;

        // Every listed tag must match. A P010 frame tagged BT.2020/PQ with allowHdr false skips
        // this block and then fails below, because BT.2020 primaries map to Unknown in the SDR
        // tables.
        if (allowHdr && pixelFormat == VideoPixelFormat.P010
            && frame.color_primaries == AVColorPrimaries.AVCOL_PRI_BT2020
            && frame.color_trc == AVColorTransferCharacteristic.AVCOL_TRC_SMPTE2084
            && frame.colorspace == AVColorSpace.AVCOL_SPC_BT2020_NCL
            && frame.color_range == AVColorRange.AVCOL_RANGE_MPEG
            && frame.chroma_location is AVChromaLocation.AVCHROMA_LOC_LEFT or AVChromaLocation.AVCHROMA_LOC_CENTER)
        {
            descriptor = VideoSurfaceDescriptor.Create(
                VideoPixelFormat.P010,
                VideoColorDescriptor.Create(
                    VideoColorPrimaries.Bt2020,
                    VideoTransferCharacteristic.Pq,
                    VideoMatrixCoefficients.Bt2020NonConstant,
                    VideoColorRange.Limited,
                    frame.chroma_location == AVChromaLocation.AVCHROMA_LOC_CENTER
                        ? VideoChromaLocation.Center
                        : VideoChromaLocation.Left),
                VideoAlphaMode.Opaque);
            // descriptor is already assigned, so a contract rejection here or at the SDR return
            // yields false with a non-default descriptor; callers should go by the return value.
            return Hdr10P010ColorContract.IsSupported(ref descriptor);
        }

        var primaries = frame.color_primaries switch
        {
            AVColorPrimaries.AVCOL_PRI_BT709 => VideoColorPrimaries.Bt709,
            AVColorPrimaries.AVCOL_PRI_SMPTE170M => VideoColorPrimaries.Smpte170m,
            AVColorPrimaries.AVCOL_PRI_BT470BG => VideoColorPrimaries.Bt470bg,
            _ => VideoColorPrimaries.Unknown
        };
        var transfer = frame.color_trc switch
        {
            AVColorTransferCharacteristic.AVCOL_TRC_BT709 => VideoTransferCharacteristic.Bt709,
            AVColorTransferCharacteristic.AVCOL_TRC_SMPTE170M => VideoTransferCharacteristic.Smpte170M,
            AVColorTransferCharacteristic.AVCOL_TRC_IEC61966_2_1 => VideoTransferCharacteristic.Srgb,
            _ => VideoTransferCharacteristic.Unknown
        };
        var matrix = frame.colorspace switch
        {
            AVColorSpace.AVCOL_SPC_BT709 => VideoMatrixCoefficients.Bt709,
            AVColorSpace.AVCOL_SPC_SMPTE170M => VideoMatrixCoefficients.Smpte170m,
            AVColorSpace.AVCOL_SPC_BT470BG => VideoMatrixCoefficients.Bt470bg,
            _ => VideoMatrixCoefficients.Unknown
        };
        var range = frame.color_range switch
        {
            AVColorRange.AVCOL_RANGE_MPEG => VideoColorRange.Limited,
            AVColorRange.AVCOL_RANGE_JPEG => VideoColorRange.Full,
            _ => VideoColorRange.Unknown
        };
        var chroma = frame.chroma_location switch
        {
            AVChromaLocation.AVCHROMA_LOC_LEFT => VideoChromaLocation.Left,
            AVChromaLocation.AVCHROMA_LOC_CENTER => VideoChromaLocation.Center,
            _ => VideoChromaLocation.Unknown
        };

        // One unmapped property is enough to reject the frame, for example AVCOL_RANGE_UNSPECIFIED
        // or a chroma location other than left or center.
        if (primaries == VideoColorPrimaries.Unknown || transfer == VideoTransferCharacteristic.Unknown
            || matrix == VideoMatrixCoefficients.Unknown || range == VideoColorRange.Unknown
            || chroma == VideoChromaLocation.Unknown) return false;

        descriptor = VideoSurfaceDescriptor.Create(
            pixelFormat,
            VideoColorDescriptor.Create(primaries, transfer, matrix, range, chroma),
            VideoAlphaMode.Opaque);
        return BiPlanarSdrColorContract.IsSupported(descriptor);
    }

    /// <summary>
    /// Copies only the five color fields and leaves size, format and data untouched; destination
    /// must point to a valid frame.
    /// </summary>
    internal static void CopyColor(in AVFrame source, AVFrame* destination)
    {
        destination->colorspace = source.colorspace;
        destination->color_range = source.color_range;
        destination->color_primaries = source.color_primaries;
        destination->color_trc = source.color_trc;
        destination->chroma_location = source.chroma_location;
    }
}

/*
 * Converts software-decoded frames into BGRA Skia bitmaps with libswscale. Each frame is checked
 * for geometry, a first plane, valid colour and an SDR transfer before scaling; a cached scaler
 * keyed on source size, format and colour fields plus destination size and alpha type is reused
 * until any of those change. Failures throw rejections carrying a typed reason.
 */
using FFmpeg.AutoGen;
using SkiaSharp;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

internal sealed unsafe partial class FfmpegSoftwareVideoConverter
{
    /// <summary>
    /// Scales a decoded software frame into the BGRA destination bitmap, honouring the frame's
    /// matrix and range; the scaler is rebuilt only when the source or destination shape changes.
    /// </summary>
    internal void Convert(AVFrame* source, SKBitmap destination)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (source->width <= 0 || source->height <= 0 || destination.Width <= 0 || destination.Height <= 0)
            throw Rejected(SoftwareVideoRejectionReason.InvalidGeometry, "Software video frame has no visible geometry.");
        if (source->data[0] == null)
            throw Rejected(SoftwareVideoRejectionReason.InvalidPlane, "Software video frame has no pixel plane.");
        ValidateColor(source);
        if (IsHdr(source->color_trc))
            throw Rejected(SoftwareVideoRejectionReason.UnsupportedColor, "HDR frames are not converted by the SDR software path.");
        if (destination.ColorType != SKColorType.Bgra8888)
            throw Rejected(SoftwareVideoRejectionReason.InvalidPlane, "Software video destination must be BGRA.");

        var key = new ConversionKey(source->width, source->height, (AVPixelFormat)source->format, source->colorspace,
            source->color_range, source->color_primaries, source->color_trc, destination.Width, destination.Height, destination.AlphaType);
        // Any change in the key frees the old scaler and builds a new one; sws_freeContext accepts
        // the null it gets on first use.
        if (_context == null || key != _key)
        {
            ffmpeg.sws_freeContext(_context);
            _context = ffmpeg.sws_getContext(key.Width, key.Height, key.Format,
                key.DestinationWidth, key.DestinationHeight, AVPixelFormat.AV_PIX_FMT_BGRA,
                ffmpeg.SWS_BICUBIC, null, null, null);
            if (_context == null)
                throw Rejected(SoftwareVideoRejectionReason.NativeConversionFailed, $"No software scaler for {key.Format}.");
            // An unspecified matrix is chosen by height: a 1080-row source gets BT.709, a 576-row
            // one the default; a specified matrix is passed as its own value.
            var coefficients = ffmpeg.sws_getCoefficients(key.Matrix is AVColorSpace.AVCOL_SPC_UNSPECIFIED
                ? (key.Height > 576 ? ffmpeg.SWS_CS_ITU709 : ffmpeg.SWS_CS_DEFAULT)
                : (int)key.Matrix);
            var matrix = new int_array4();
            for (uint i = 0; i < 4; i++) matrix[i] = coefficients[i];
            int sourceFullRange = key.Range == AVColorRange.AVCOL_RANGE_JPEG ? 1 : 0;
            // Source range is full only for JPEG range; output is always full range, with
            // brightness 0 and contrast and saturation at 1 << 16, libswscale's 16.16 fixed-point
            // 1.0.
            ffmpeg.sws_setColorspaceDetails(_context, matrix, sourceFullRange, matrix, 1, 0, 1 << 16, 1 << 16);
            // The key is stored only after the scaler is configured, so a failed build leaves
            // _context null and the next call tries again.
            _key = key;
        }

        var destinationData = new byte_ptrArray4();
        var destinationStrides = new int_array4();
        destinationData[0] = (byte*)destination.GetPixels();
        destinationStrides[0] = destination.RowBytes;
        // Only the first destination plane is set because BGRA is packed; every source row from 0
        // is scaled in one call, and a non-positive row count counts as failure.
        int rows = ffmpeg.sws_scale(_context, source->data, source->linesize, 0, key.Height, destinationData, destinationStrides);
        if (rows <= 0)
            throw Rejected(SoftwareVideoRejectionReason.NativeConversionFailed, $"Software scaling failed: {rows}.");
        // Skia is told the pixel memory was written directly so it refreshes anything cached from
        // the old pixels.
        destination.NotifyPixelsChanged();
    }
}

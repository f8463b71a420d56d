/*
 * Checks whether a decoded FFmpeg frame's colour tags can be converted in software and owns the
 * native and Skia resources for that conversion. ValidateColor sends PQ or HLG frames down an HDR
 * path that demands explicit BT.2020 tags, and other frames down an SDR path whose range,
 * primaries and transfer must map to supported values. Every refusal is a
 * SoftwareVideoConversionException with a reason code.
 */
using System.Numerics;
using FFmpeg.AutoGen;
using SkiaSharp;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.MediaPlayer.FFmpeg;

/// <summary>
/// Deriving from NotSupportedException lets handlers for that type catch it; Reason names which
/// check refused the frame.
/// </summary>
internal sealed unsafe class SoftwareVideoConversionException : NotSupportedException
{
    internal SoftwareVideoConversionException(SoftwareVideoRejectionReason reason, string message) : base(message)
    {
        Reason = reason;
    }

    internal SoftwareVideoRejectionReason Reason { get; }
}

internal sealed unsafe partial class FfmpegSoftwareVideoConverter : IDisposable
{
    private SwsContext* _context;
    private ConversionKey _key;
    private AVFrame* _scratch;
    private SKPixmap? _sourcePixels;
    private SKColorSpace? _sourceColor;
    private SKColorSpace? _srgb;
    private OpaqueSoftwareVideoTransfer _opaqueTransfer;
    private FfmpegSoftwareHdrConverter? _hdrConverter;
    private bool _disposed;
    private readonly byte*[] _sourceData = new byte*[8];
    private readonly int[] _sourceStrides = new int[8];
    private readonly byte*[] _destinationData = new byte*[4];
    private readonly int[] _destinationStrides = new int[4];

    /// <summary>
    /// Value equality covers every field, so any change in size, format, colour tags or destination
    /// alpha gives an unequal key.
    /// </summary>
    private readonly record struct ConversionKey(
        int Width,
        int Height,
        AVPixelFormat Format,
        AVColorSpace Matrix,
        AVColorRange Range,
        AVColorPrimaries Primaries,
        AVColorTransferCharacteristic Transfer,
        int DestinationWidth,
        int DestinationHeight,
        SKAlphaType DestinationAlpha);

    internal FfmpegSoftwareVideoConverter()
    {
    }

    internal static void ValidateColor(AVFrame* source)
    {
        if (IsHdr(source->color_trc))
        {
            // Unspecified primaries, matrix or range are refused here, unlike the SDR path where
            // unspecified values fall back to defaults.
            if (source->color_primaries != AVColorPrimaries.AVCOL_PRI_BT2020 ||
                source->colorspace is not (AVColorSpace.AVCOL_SPC_RGB or AVColorSpace.AVCOL_SPC_BT2020_NCL) ||
                source->color_range is not (AVColorRange.AVCOL_RANGE_MPEG or AVColorRange.AVCOL_RANGE_JPEG))
                throw Rejected(
                    SoftwareVideoRejectionReason.UnsupportedColor,
                    "HDR playback requires explicit BT.2020 primaries, RGB/BT.2020 NCL matrix and range.");
            return;
        }

        if (source->color_range is not (AVColorRange.AVCOL_RANGE_UNSPECIFIED or AVColorRange.AVCOL_RANGE_MPEG or AVColorRange.AVCOL_RANGE_JPEG))
            throw Rejected(SoftwareVideoRejectionReason.UnsupportedColor, "Unsupported software video range.");
        // Results are discarded; these calls run only so unsupported values throw. The matrix is
        // not checked on this path.
        ResolvePrimaries(source->color_primaries);
        ResolveTransfer(source->color_trc);
    }

    internal static bool IsHdr(AVColorTransferCharacteristic transfer) =>
        transfer is AVColorTransferCharacteristic.AVCOL_TRC_SMPTEST2084 or AVColorTransferCharacteristic.AVCOL_TRC_ARIB_STD_B67;

    /// <summary>
    /// Unspecified primaries are treated as BT.709; values outside the listed ones throw.
    /// </summary>
    private static VideoColorPrimaries ResolvePrimaries(AVColorPrimaries primaries) => primaries switch
    {
        AVColorPrimaries.AVCOL_PRI_BT709 or AVColorPrimaries.AVCOL_PRI_UNSPECIFIED => VideoColorPrimaries.Bt709,
        AVColorPrimaries.AVCOL_PRI_SMPTE170M => VideoColorPrimaries.Rec601,
        AVColorPrimaries.AVCOL_PRI_BT470BG => VideoColorPrimaries.Bt470Bg,
        _ => throw Rejected(SoftwareVideoRejectionReason.UnsupportedColor, $"Unsupported software video primaries: {primaries}.")
    };

    /// <summary>
    /// Unspecified transfer counts as sRGB and GAMMA28 maps to BT.470BG; PQ and HLG are absent
    /// because ValidateColor returns before reaching this for HDR frames.
    /// </summary>
    private static VideoTransferCharacteristic ResolveTransfer(AVColorTransferCharacteristic transfer) => transfer switch
    {
        AVColorTransferCharacteristic.AVCOL_TRC_UNSPECIFIED or
        AVColorTransferCharacteristic.AVCOL_TRC_IEC61966_2_1 => VideoTransferCharacteristic.Srgb,
        AVColorTransferCharacteristic.AVCOL_TRC_BT709 => VideoTransferCharacteristic.Bt709,
        AVColorTransferCharacteristic.AVCOL_TRC_SMPTE170M => VideoTransferCharacteristic.Smpte170M,
        AVColorTransferCharacteristic.AVCOL_TRC_GAMMA28 => VideoTransferCharacteristic.Bt470Bg,
        _ => throw Rejected(SoftwareVideoRejectionReason.UnsupportedColor, $"Unsupported software video transfer: {transfer}.")
    };

    /// <summary>
    /// Returns rather than throws, so call sites can write throw Rejected(...) inside switch
    /// expressions.
    /// </summary>
    private static SoftwareVideoConversionException Rejected(SoftwareVideoRejectionReason reason, string message) => new(reason, message);

    private void ReleaseScratch()
    {
        // Nulls the field before freeing through a local, since av_frame_free needs a pointer's
        // address; a repeat call frees null.
        AVFrame* scratch = _scratch;
        _scratch = null;
        ffmpeg.av_frame_free(&scratch);
    }

    public void Dispose()
    {
        // The flag makes a repeat Dispose a no-op, so nothing is released twice.
        if (_disposed)
            return;
        _disposed = true;
        ffmpeg.sws_freeContext(_context);
        _context = null;
        _sourcePixels?.Dispose();
        _sourcePixels = null;
        ReleaseScratch();
        _sourceColor?.Dispose();
        _sourceColor = null;
        _srgb?.Dispose();
        _srgb = null;
        _opaqueTransfer = null;
        _hdrConverter?.Dispose();
        _hdrConverter = null;
    }
}

/*
 * Holds one fixed color description and writes it onto FFmpeg encoder contexts, frames and swscale
 * contexts. The descriptor is mapped once into FFmpeg enum values when the contract is built, and
 * each Apply call copies those cached values. ConfigureSws separately loads swscale's BT.709
 * coefficient table and installs it as both the source and destination matrix. A null native
 * pointer is reported as FfmpegVideoContractException rather than dereferenced, and each failure
 * names its operation.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Core.Media;

namespace CallaVia.Studio.Engine.FFmpeg;

/// <summary>
/// Applies CallaVia's SDR BT.709 limited-range software YUV contract without
/// depending on FFmpeg CLI defaults.
/// </summary>
internal readonly record struct SoftwareYuvColorContract : IEquatable<SoftwareYuvColorContract>
{
    public static SoftwareYuvColorContract SdrBt709Limited { get; } =
        new(VideoColorDescriptor.SdrBt709Limited);

    private readonly VideoColorDescriptor _descriptor;
    private readonly AVColorPrimaries _primaries;
    private readonly AVColorTransferCharacteristic _transfer;
    private readonly AVColorSpace _matrix;
    private readonly AVColorRange _range;
    private readonly AVChromaLocation _chromaLocation;

    /// <summary>
    /// The constructor is private, so SdrBt709Limited is the only instance. The mapping runs once
    /// here instead of on every Apply call.
    /// </summary>
    private SoftwareYuvColorContract(VideoColorDescriptor descriptor)
    {
        _descriptor = descriptor;
        var fields = FfmpegVideoColorMapper.Map(descriptor);
        _primaries = fields.Primaries;
        _transfer = fields.Transfer;
        _matrix = fields.Matrix;
        _range = fields.Range;
        _chromaLocation = fields.ChromaLocation;
    }

    public VideoColorDescriptor Descriptor => _descriptor;

    /// <summary>
    /// Sets all five color fields together so the encoder's stream metadata matches the frames that
    /// Apply(AVFrame*) tags.
    /// </summary>
    public unsafe void Apply(AVCodecContext* codecContext)
    {
        if (codecContext == null)
        {
            throw new FfmpegVideoContractException(
                FfmpegVideoContractOperation.ValidateCodecContext,
                "FFmpeg AVCodecContext is null while applying the SDR BT.709 color contract.");
        }

        codecContext->color_primaries = _primaries;
        codecContext->color_trc = _transfer;
        codecContext->colorspace = _matrix;
        codecContext->color_range = _range;
        codecContext->chroma_sample_location = _chromaLocation;
    }

    /// <summary>
    /// Frames use the field name chroma_location, while codec contexts use chroma_sample_location.
    /// Both receive the same cached value.
    /// </summary>
    public unsafe void Apply(AVFrame* frame)
    {
        if (frame == null)
        {
            throw new FfmpegVideoContractException(
                FfmpegVideoContractOperation.ValidateFrame,
                "FFmpeg AVFrame is null while applying the SDR BT.709 color contract.");
        }

        frame->color_primaries = _primaries;
        frame->color_trc = _transfer;
        frame->colorspace = _matrix;
        frame->color_range = _range;
        frame->chroma_location = _chromaLocation;
    }

    public unsafe void ConfigureSws(SwsContext* context)
    {
        ConfigureSws(context, FfmpegSoftwareYuvColorNativeApi.Instance);
    }

    /// <summary>
    /// Takes the native API as a parameter so the coefficient lookup and the libswscale call can be
    /// replaced.
    /// </summary>
    internal unsafe void ConfigureSws(
        SwsContext* context,
        ISoftwareYuvColorNativeApi nativeApi)
    {
        if (context == null)
        {
            throw new FfmpegVideoContractException(
                FfmpegVideoContractOperation.ValidateSwsContext,
                "FFmpeg SwsContext is null while configuring the SDR BT.709 color contract.");
        }

        ArgumentNullException.ThrowIfNull(nativeApi);
        var rawCoefficients = nativeApi.GetCoefficients(
            ffmpeg.SWS_CS_ITU709);
        if (rawCoefficients == null)
        {
            throw new FfmpegVideoContractException(
                FfmpegVideoContractOperation.GetBt709Coefficients,
                "FFmpeg sws_getCoefficients(SWS_CS_ITU709) returned null.");
        }

        // sws_getCoefficients returns a raw pointer to four ints. They are copied into a by-value
        // int_array4 because SetColorspaceDetails takes int_array4 arguments.
        int_array4 coefficients = default;
        for (var index = 0; index < coefficients.Length; index++)
        {
            coefficients[(uint)index] = rawCoefficients[index];
        }

        // The same BT.709 table is passed as both inverse and destination coefficients, and both
        // range arguments are 0. Brightness 0 and contrast and saturation of 1 << 16 (65536, which
        // is 1.0 in swscale's 16.16 fixed point) leave levels unscaled.
        var result = nativeApi.SetColorspaceDetails(
            context,
            coefficients,
            sourceRange: 0,
            coefficients,
            destinationRange: 0,
            brightness: 0,
            contrast: 1 << 16,
            saturation: 1 << 16);
        // The negative status is kept on the exception as well as in the message.
        if (result < 0)
        {
            throw new FfmpegVideoContractException(
                FfmpegVideoContractOperation.SetColorspaceDetails,
                "FFmpeg sws_setColorspaceDetails(BT.709 full-RGB to limited-YUV) " +
                $"failed with error {result}.",
                result);
        }
    }
}

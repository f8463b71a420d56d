/*
 * Implements IAudioEncoderFormatNativeApi by forwarding to avcodec_get_supported_config with a
 * null codec context. The returned lists therefore reflect what the codec advertises globally
 * rather than a configured instance. The private constructor leaves Instance as the only object.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal sealed class FfmpegAudioEncoderFormatNativeApi : IAudioEncoderFormatNativeApi
{
    private FfmpegAudioEncoderFormatNativeApi() {}

    public static FfmpegAudioEncoderFormatNativeApi Instance { get; } = new();

    /// <summary>
    /// FFmpeg writes the list pointer and count through the two out pointers, and its status code
    /// is returned unchanged, negative on error.
    /// </summary>
    public unsafe int GetSupportedSampleFormats(
        AVCodec* codec,
        void** configurations,
        int* configurationCount)
        => ffmpeg.avcodec_get_supported_config(
            null, // Global codec advertisement: no context and no audio-only qualifier.
            codec,
            AVCodecConfig.AV_CODEC_CONFIG_SAMPLE_FORMAT,
            0,
            configurations,
            configurationCount);

    /// <summary>
    /// Same contract as the sample-format query, but for AV_CODEC_CONFIG_SAMPLE_RATE.
    /// </summary>
    public unsafe int GetSupportedSampleRates(
        AVCodec* codec,
        void** configurations,
        int* configurationCount)
        => ffmpeg.avcodec_get_supported_config(
            null, // Global codec advertisement: no context and no audio-only qualifier.
            codec,
            AVCodecConfig.AV_CODEC_CONFIG_SAMPLE_RATE,
            0,
            configurations,
            configurationCount);
}

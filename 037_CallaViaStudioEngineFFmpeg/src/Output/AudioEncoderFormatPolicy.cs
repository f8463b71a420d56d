/*
 * Helps choose the sample format an audio encoder is opened with, before FFmpeg creates the codec
 * context. The public Select binds the FFmpeg-backed native API singleton and forwards to an
 * overload that takes the API as a parameter, so another implementation can be supplied there. The
 * remaining helpers give a preferred format per codec, sanity-check configuration lists returned
 * by FFmpeg, test membership in native int arrays, and produce a readable codec name for error
 * messages.
 */
using System.Runtime.InteropServices;
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

/// <summary>
/// Negotiates codec-advertised audio encoder formats before FFmpeg initializes an AVCodecContext.
/// </summary>
internal static partial class AudioEncoderFormatPolicy
{
    /// <summary>
    /// Forwards to the four-argument overload with FfmpegAudioEncoderFormatNativeApi.Instance.
    /// </summary>
    public static unsafe AVSampleFormat Select(
        AVCodec* codec,
        RecordingAudioCodec audioCodec,
        int requestedSampleRate)
        => Select(
            codec,
            audioCodec,
            requestedSampleRate,
            FfmpegAudioEncoderFormatNativeApi.Instance);

    /// <summary>
    /// Packed and planar variants are distinct here, e.g. Alac prefers planar S32P while Flac
    /// prefers packed S32, and Pcm24 uses 32-bit storage. Any value not listed throws
    /// ArgumentOutOfRangeException.
    /// </summary>
    private static AVSampleFormat PreferredSampleFormat(RecordingAudioCodec codec)
        => codec switch
        {
            RecordingAudioCodec.DobbyE => AVSampleFormat.AV_SAMPLE_FMT_FLTP,
            RecordingAudioCodec.Ac3 => AVSampleFormat.AV_SAMPLE_FMT_FLT,
            RecordingAudioCodec.Aac => AVSampleFormat.AV_SAMPLE_FMT_S16,
            RecordingAudioCodec.Alac => AVSampleFormat.AV_SAMPLE_FMT_S32P,
            RecordingAudioCodec.Mp3 => AVSampleFormat.AV_SAMPLE_FMT_S16,
            RecordingAudioCodec.Flac => AVSampleFormat.AV_SAMPLE_FMT_S32,
            RecordingAudioCodec.Opus => AVSampleFormat.AV_SAMPLE_FMT_FLT,
            RecordingAudioCodec.Pcm16 => AVSampleFormat.AV_SAMPLE_FMT_S16,
            RecordingAudioCodec.Pcm24 => AVSampleFormat.AV_SAMPLE_FMT_S32,
            RecordingAudioCodec.PcmFloat32 => AVSampleFormat.AV_SAMPLE_FMT_FLT,
            _ => throw new ArgumentOutOfRangeException(
                nameof(codec),
                codec,
                "Unknown recording audio codec."),
        };

    private static unsafe void ValidateConfigurationList(
        void* configurations,
        int count,
        string configurationName,
        AVCodec* codec)
    {
        // The pointer and the count must agree: null with 0 and non-null with a positive count
        // pass. A negative count, null with count 3, or non-null with count 0 throws.
        if (count < 0 || (configurations == null && count != 0) ||
            (configurations != null && count == 0))
        {
            throw new InvalidOperationException(
                $"FFmpeg returned an invalid {configurationName} count {count} " +
                $"for '{GetCodecName(codec)}'.");
        }
    }

    private static unsafe bool Contains(int* values, int count, int expected)
    {
        // Linear scan of the first count entries; count 0 returns false without reading values.
        for (var index = 0; index < count; index++)
        {
            if (values[index] == expected)
            {
                return true;
            }
        }

        return false;
    }

    /// <summary>
    /// Falls back to "unknown" when the name pointer is null or the UTF-8 conversion yields null.
    /// </summary>
    private static unsafe string GetCodecName(AVCodec* codec) =>
        codec->name == null
            ? "unknown"
            : Marshal.PtrToStringUTF8((nint)codec->name) ?? "unknown";
}

/*
 * Picks the sample format for an audio encoder after checking that the encoder supports the
 * requested sample rate. Both lists are read through the injected native API and validated before
 * use.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output;

internal static partial class AudioEncoderFormatPolicy
{
    /// <summary>
    /// The requested rate must be advertised when the codec lists rates. The codec's preferred
    /// format wins when advertised, else the first format the codec advertises; an empty list
    /// means any format.
    /// </summary>
    internal static unsafe AVSampleFormat Select(
        AVCodec* codec,
        RecordingAudioCodec audioCodec,
        int requestedSampleRate,
        IAudioEncoderFormatNativeApi api)
    {
        if (codec == null) throw new ArgumentNullException(nameof(codec));
        ArgumentNullException.ThrowIfNull(api);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(requestedSampleRate);
        var preferred = PreferredSampleFormat(audioCodec);

        void* rates = null;
        int rateCount = 0;
        Check(api.GetSupportedSampleRates(codec, &rates, &rateCount), "sample rates", codec);
        ValidateConfigurationList(rates, rateCount, "sample-rate", codec);
        // For example, a codec listing 44100 and 48000 accepts 48000 and rejects 22050, while a
        // codec listing no rates accepts any positive rate.
        if (rateCount > 0 && !Contains((int*)rates, rateCount, requestedSampleRate))
            throw new NotSupportedException(
                $"Audio encoder '{GetCodecName(codec)}' does not support {requestedSampleRate} Hz.");

        void* formats = null;
        int formatCount = 0;
        Check(api.GetSupportedSampleFormats(codec, &formats, &formatCount), "sample formats", codec);
        ValidateConfigurationList(formats, formatCount, "sample-format", codec);
        // Formats are compared as ints because the list is read as an int array, and when the
        // preferred format is missing, the first listed format is chosen.
        if (formatCount == 0 || Contains((int*)formats, formatCount, (int)preferred)) return preferred;
        return (AVSampleFormat)((int*)formats)[0];
    }

    private static unsafe void Check(int result, string query, AVCodec* codec)
    {
        // Any negative result from a list query becomes an InvalidOperationException naming the
        // query and the codec.
        if (result < 0)
            throw new InvalidOperationException(
                $"FFmpeg could not list the {query} of '{GetCodecName(codec)}': {result}.");
    }
}

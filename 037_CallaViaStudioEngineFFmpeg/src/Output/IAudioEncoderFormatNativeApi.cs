/*
 * Queries an audio encoder's supported sample formats and sample rates through native
 * configuration output pointers.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg.Output
{
    internal unsafe interface IAudioEncoderFormatNativeApi
    {
        int GetSupportedSampleFormats(AVCodec* codec, void** configurations, int* configurationCount);

        int GetSupportedSampleRates(AVCodec* codec, void** configurations, int* configurationCount);
    }
}

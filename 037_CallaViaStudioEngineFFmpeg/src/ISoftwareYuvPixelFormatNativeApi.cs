/*
 * Queries an encoder codec's supported pixel formats through native output pointers.
 */
using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg
{
    internal unsafe interface ISoftwareYuvPixelFormatNativeApi
    {
        int GetSupportedPixelFormats(AVCodec* codec, void** configurations, int* configurationCount);
    }
}

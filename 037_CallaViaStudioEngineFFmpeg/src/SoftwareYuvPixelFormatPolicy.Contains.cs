using FFmpeg.AutoGen;

namespace CallaVia.Studio.Engine.FFmpeg;

internal static partial class SoftwareYuvPixelFormatPolicy
{
    private static unsafe bool Contains(AVPixelFormat* formats, int count, AVPixelFormat expected)
    {
        for (var index = 0; index < count; index++)
            if (formats[index] == expected) return true;
        return false;
    }
}

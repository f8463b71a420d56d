/*
 * Whether audio trim data survived a remux, or which check blocked it.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Output
{
    internal enum RemuxAudioTrimResult
    {
        Preserved = 0,
        InvalidMetadata = 1,
        UnsupportedMuxer = 2,
        UnsupportedStreamTail = 3,
        UnsupportedPacketLeadingSkip = 4,
    }
}

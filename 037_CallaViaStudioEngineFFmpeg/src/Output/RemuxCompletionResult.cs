/*
 * How a remux finished, or which finishing step failed.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Output
{
    internal enum RemuxCompletionResult
    {
        Complete = 0,
        DegradedPackets = 1,
        TrailerFailed = 2,
        CloseFailed = 3,
    }
}

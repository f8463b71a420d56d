/*
 * Outcomes of submitting one frame to an encoder.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Output
{
    internal enum AvcodecSendFrameResult
    {
        Accepted = 0,
        DrainAndRetry = 1,
        EndOfStream = 2,
        Fatal = 3,
    }
}

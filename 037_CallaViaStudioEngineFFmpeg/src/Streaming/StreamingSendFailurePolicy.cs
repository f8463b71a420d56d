/*
 * Maps a failed mux write, or a managed exception, to a StreamingSendFailureDisposition:
 * stop-cancellation, transport retry or terminal. Mux failures are checked in order: AVERROR_EXIT
 * first, then local invalid-data, argument and memory errors in either code. After those, the
 * failure is retried only when the AVIO layer also reports an error. Managed failures become
 * cancellations only during a requested stop.
 */
using FFmpeg.AutoGen;
using CallaVia.Studio.Shared;

namespace CallaVia.Studio.Engine.FFmpeg.Streaming;

internal static class StreamingSendFailurePolicy
{
    internal static StreamingSendFailureDisposition ClassifyMuxWriteFailure(
        int muxResult,
        int avioError,
        bool terminalStopRequested,
        bool networkInterruptRequested)
    {
        // Only negative results can be classified; zero and positive values throw.
        if (muxResult >= 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(muxResult),
                muxResult,
                "A successful mux result cannot be classified as a send failure.");
        }

        // AVERROR_EXIT counts as cancellation only when a stop or network interrupt was requested;
        // otherwise it is terminal.
        if (muxResult == ffmpeg.AVERROR_EXIT)
        {
            return terminalStopRequested || networkInterruptRequested
                ? StreamingSendFailureDisposition.StopCancellation
                : StreamingSendFailureDisposition.Terminal;
        }

        // Local errors win over retry: an avioError of AVERROR_INVALIDDATA is Terminal even though
        // it is negative.
        if (IsLocalTerminalFailure(muxResult) || IsLocalTerminalFailure(avioError))
        {
            return StreamingSendFailureDisposition.Terminal;
        }

        // Any remaining negative avioError means the transport failed and may be retried. An
        // avioError of 0 points at the mux result alone and is Terminal.
        return avioError < 0
            ? StreamingSendFailureDisposition.RetryTransport
            : StreamingSendFailureDisposition.Terminal;
    }

    internal static StreamingSendFailureDisposition ClassifyManagedFailure(
        Exception failure,
        bool terminalStopRequested)
    {
        ArgumentNullException.ThrowIfNull(failure);

        // Only an OperationCanceledException during a requested stop counts as cancellation. Any
        // other exception, or a cancellation without a stop request, is Terminal.
        return terminalStopRequested && failure is OperationCanceledException
            ? StreamingSendFailureDisposition.StopCancellation
            : StreamingSendFailureDisposition.Terminal;
    }

    private static bool IsLocalTerminalFailure(int result) =>
        result == ffmpeg.AVERROR_INVALIDDATA ||
        result == FfmpegErrorCodes.InvalidArgument ||
        result == FfmpegErrorCodes.OutOfMemory;
}

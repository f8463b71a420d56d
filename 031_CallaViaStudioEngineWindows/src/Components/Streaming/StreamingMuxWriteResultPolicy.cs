/*
 * Maps a mux write return code to an outcome: negative values are terminal, while zero and
 * positive count as written.
 */
namespace CallaVia.Studio.Engine.Windows.Components.Streaming;

internal static class StreamingMuxWriteResultPolicy
{
    internal static StreamingMuxWriteResult Classify(int result)
    {
        if (result < 0)
        {
            return StreamingMuxWriteResult.Terminal;
        }

        return StreamingMuxWriteResult.Written;
    }
}

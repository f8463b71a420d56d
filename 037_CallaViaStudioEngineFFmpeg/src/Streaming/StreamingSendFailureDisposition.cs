/*
 * How a failed streaming send proceeds: retry, stop, or terminal.
 */
namespace CallaVia.Studio.Engine.FFmpeg.Streaming
{
    internal enum StreamingSendFailureDisposition
    {
        RetryTransport = 0,
        StopCancellation = 1,
        Terminal = 2,
    }
}

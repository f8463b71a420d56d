/*
 * Lifecycle and queue kinds for output runtime metrics. Live and the later queue names alias
 * earlier members.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal enum OutputRuntimeMetricsLifecycle
{
    Starting,
    Running,
    Stopping,
    Terminal,
    Faulted,
    Live = Running
}

internal enum OutputRuntimeQueueKind
{
    Sink,
    Encode,
    Network,
    ReadyFrame = Sink,
    VideoFrames = Encode,
    Video = Encode,
    EncoderInput = Encode
}

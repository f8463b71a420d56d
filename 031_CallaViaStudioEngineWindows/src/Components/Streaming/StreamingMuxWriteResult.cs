/*
 * Reports a streaming mux write as either written or terminal; there is no third outcome.
 */
using CallaVia.Studio.Engine.FFmpeg;
using CallaVia.Studio.Engine.Output;
using CallaVia.Studio.Engine.Windows.Output;

namespace CallaVia.Studio.Engine.Windows.Components.Streaming;

internal enum StreamingMuxWriteResult
{
    Written,
    Terminal,
}

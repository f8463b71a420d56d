/*
 * Defines two readback sink shapes: one takes a finished result immediately, while the other holds
 * pending readbacks that callers poll and then verify as drained.
 */
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

public interface INv12ImmediateReadbackSink
{
    void EmitNv12Readback(Nv12ReadbackResult result);
}

internal interface IPendingNv12ReadbackSink
{
    bool HasPendingNv12Readback { get; }

    void PollNv12Readback();

    void VerifyNv12ReadbackDrained();
}

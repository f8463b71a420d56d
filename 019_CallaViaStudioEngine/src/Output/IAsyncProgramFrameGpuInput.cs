/*
 * Extends GPU program frame input with a wake callback for completions and a drain attempt that
 * returns success.
 */
using SkiaSharp;
using CallaVia.Studio.Engine.Compositor;

namespace CallaVia.Studio.Engine.Output;

internal interface IAsyncProgramFrameGpuInput : IProgramFrameGpuInput
{
    void SetCompletionWake(Action wake);
    bool TryDrain();
}

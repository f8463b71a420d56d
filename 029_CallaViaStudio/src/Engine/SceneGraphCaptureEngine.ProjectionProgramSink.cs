/*
 * A projection sink that takes no output slot, asks for no NV12 readback or canonical NV12
 * surface, and answers false to every emit check, so frames never reach it; calling Emit directly
 * throws.
 */
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine;

public sealed partial class SceneGraphCaptureEngine : IAsyncDisposable
{
    private sealed class ProjectionProgramSink : IProgramFrameOutputSink, IGpuOutputSink
    {
        public int Slot => -1;
        public bool RequiresNv12Readback => false;
        public bool RequiresCanonicalNv12Surface => false;

        public bool ShouldEmit(long captureTimestampNs) => false;
        public bool ShouldEmit(ProgramFrameSpan programSpan, long captureTimestampNs) => false;

        public void Emit(Nv12FrameMetadata currentFrame) =>
            throw new InvalidOperationException("Projection presentation occurs before output conversion.");
    }
}

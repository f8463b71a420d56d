/*
 * Two-step handoff of a GPU program frame: reserve against an input factory and timestamp, then
 * commit a frame.
 */
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.FFmpeg.Components
{
    internal interface IProgramGpuFrameSink
    {
        ProgramFrameReservation TryReserveProgramGpuFrame(ProgramGpuInputFactory epoch, long captureTimestampNs, ProgramFrameSpan programSpan);

        bool CommitReservedProgramGpuFrame(ProgramFrameReservation reservation, ref OwnedAvFrame? frame);
    }
}

/*
 * Internal encoder contracts for feeding program frames. A prepared encoder builds a GPU input
 * preparation from a compositor backend, size and color plan, then initializes from that
 * preparation; the factory delegate shares the same build signature. CPU, GPU and NV12 encoders
 * each reserve a program frame for a capture timestamp and span, returning a
 * ProgramFrameReservation that the caller finishes or disposes. GPU input then encodes an SKImage
 * into a reservation, and a camera encoder accepts NV12 bytes with timing metadata.
 */
using SkiaSharp;
using CallaVia.Studio.Engine.Compositor;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

internal interface ICameraProgramTimingVideoEncoder
{
    bool TryEncodeTimedNv12Frame(ReadOnlySpan<byte> data, in Nv12FrameMetadata metadata);
}

internal interface IProgramEncoderPreparation : IDisposable
{
    OutputColorPlan ColorPlan { get; }
}

internal delegate IProgramEncoderPreparation ProgramEncoderPreparationFactory(
    ICompositorBackend backend,
    int width,
    int height,
    OutputColorPlan colorPlan);

internal interface IPreparedProgramVideoEncoder : IVideoEncoder, IDisposable
{
    bool WantsGpuPreparation { get; }

    IProgramEncoderPreparation PrepareGpuInput(
        ICompositorBackend backend,
        int width,
        int height,
        OutputColorPlan colorPlan);

    Task InitializePreparedAsync(
        EncoderConfig config,
        IProgramEncoderPreparation preparation,
        CancellationToken cancellationToken);
}

internal interface IProgramFrameCpuEncoder : IVideoEncoder, IDisposable
{
    ProgramFrameReservation TryReserveProgramFrame(
        int width,
        int height,
        int stride,
        long captureTimestampNs,
        ProgramFrameSpan programSpan);
}

internal interface IProgramFrameGpuEncoder : IVideoEncoder, IDisposable
{
    OutputColorPlan ColorPlan { get; }

    IProgramFrameGpuInput? TryCreateProgramGpuInput(ICompositorBackend backend);
}

internal interface IProgramFrameGpuInput : IDisposable
{
    /// <summary>
    /// A reservation whose capture timestamp is negative reports IsReserved false and cannot be
    /// finished, so check it before encoding into it.
    /// </summary>
    ProgramFrameReservation TryReserveProgramFrame(long captureTimestampNs, ProgramFrameSpan programSpan);

    bool TryEncodeProgramFrame(SKImage source, ProgramFrameReservation reservation);
}

public interface IProgramFrameNv12Consumer
{
    ProgramFrameReservation TryReserveProgramNv12Frame(
        int width,
        int height,
        long captureTimestampNs,
        ProgramFrameSpan span);
}

internal interface IProgramFrameNv12Encoder : IVideoEncoder, IDisposable
{
    ProgramFrameReservation TryReserveProgramNv12Frame(
        int width,
        int height,
        long captureTimestampNs,
        ProgramFrameSpan programSpan);
}

/*
 * Describes one GPU Program texture by its generation, timestamp, RGB surface, white level,
 * optional program span and camera timing, and carries no pixel data. The constructor checks each
 * value before storing any of them, so every constructed value meets the rules below. A default
 * value skips the constructor, leaving Generation at zero, which IsSpecified reports as
 * unspecified.
 */
using CallaVia.Studio.Core.Media;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Interfaces;

/// <summary>
/// Immutable descriptor for a GPU Program texture. It carries metadata only.
/// </summary>
public readonly record struct GpuProgramFrameMetadata
{
    public GpuProgramFrameMetadata(
        long Generation,
        long TimestampNs,
        VideoSurfaceDescriptor SurfaceDescriptor,
        float LinearWhiteNits,
        ProgramFrameSpan? ProgramSpan = null,
        CameraProgramTimingStamp CameraTiming = default)
    {
        // Generation must be at least 1, and the timestamp may be zero but not negative.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(Generation);
        ArgumentOutOfRangeException.ThrowIfNegative(TimestampNs);
        // Only a specified RGB surface is accepted; any YUV surface throws.
        if (!SurfaceDescriptor.IsSpecified || SurfaceDescriptor.IsYuv)
            throw new ArgumentException("Program metadata requires a specified RGB surface.", nameof(SurfaceDescriptor));
        bool linear = SurfaceDescriptor.Color.Transfer == VideoTransferCharacteristic.Linear;
        // A linear transfer needs Rgbaf16 storage and a finite white level above 0 and at most
        // 10000 nits: 100 passes, while 0, NaN or 12000 throw.
        if (linear && (SurfaceDescriptor.PixelFormat != VideoPixelFormat.Rgbaf16
            || !float.IsFinite(LinearWhiteNits) || LinearWhiteNits <= 0f
            || LinearWhiteNits > 10000f))
            throw new ArgumentException("Linear Program requires F16 storage and an explicit white level.", nameof(LinearWhiteNits));
        // A nonlinear transfer must pass exactly 0, so a white level exists only for linear media.
        if (!linear && LinearWhiteNits != 0f)
            throw new ArgumentException("Nonlinear Program cannot declare a linear white level.", nameof(LinearWhiteNits));
        // With a span present, the timestamp must be at or after the span's end: with an end of
        // 1000, a timestamp of 999 throws and 1000 passes.
        if (ProgramSpan is { } span && TimestampNs < span.EndTimestampNs)
            throw new ArgumentException("Program metadata requires a closed interval.", nameof(ProgramSpan));

        this.Generation = Generation;
        this.TimestampNs = TimestampNs;
        this.SurfaceDescriptor = SurfaceDescriptor;
        this.LinearWhiteNits = LinearWhiteNits;
        this.ProgramSpan = ProgramSpan;
        this.CameraTiming = CameraTiming;
    }

    public long Generation { get; }
    public long TimestampNs { get; }
    public VideoSurfaceDescriptor SurfaceDescriptor { get; }
    /// <summary>Luminance in absolute nits of a linear RGB value of 1.0; zero for nonlinear Program media.</summary>
    public float LinearWhiteNits { get; }

    /// <summary>Program interval for which the frame is current.</summary>
    public ProgramFrameSpan? ProgramSpan { get; }

    public CameraProgramTimingStamp CameraTiming { get; }

    /// <summary>Generation and surface are both concrete.</summary>
    public bool IsSpecified => Generation > 0 && SurfaceDescriptor.IsSpecified;
}

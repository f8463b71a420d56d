using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// A GPU output sink.  Receives the GPU slot's current frame metadata
/// after each rendered frame.
/// </summary>
public interface IGpuOutputSink
{
    int Slot { get; }

    /// <summary>
    /// True when the sink requires NV12-readable GPU frames.
    /// </summary>
    bool RequiresNv12Readback { get; }

    /// <summary>
    /// True when this sink may have an unstaged source frame replaced before
    /// readback.
    /// </summary>
    bool AllowNv12ReadbackDrop => true;
    bool SupportsTerminalNv12Readback => false;
    /// <summary>
    /// True when the sink requires the canonical NV12 surface.
    /// </summary>
    bool RequiresCanonicalNv12Surface => true;

    /// <summary>
    /// Gates frame delivery for the given capture timestamp.
    /// </summary>
    bool ShouldEmit(long captureTimestampNs);

    /// <summary>
    /// Called after each successfully rendered GPU frame.
    /// </summary>
    void Emit(Nv12FrameMetadata currentFrame);

    /// <summary>
    /// Called when NV12 readback output has been staged for a frame.
    /// The default implementation does nothing.
    /// </summary>
    void TrackStagedNv12Frame(Nv12FrameMetadata metadata) { }

    /// <summary>
    /// Offers a completed NV12 readback to the sink.  Returning false means
    /// the sink did not consume the frame.
    /// </summary>
    bool TryEmitTerminalNv12Readback(Nv12ReadbackResult result) => false;
}

internal sealed class FrameCadenceGpuOutputSink : Nv12OutputSink
{
    /// <summary>
    /// Only the last eight staged timestamps are remembered; a readback for an older frame no
    /// longer matches and is refused.
    /// </summary>
    private const int TerminalAdmissionCapacity = 8;
    private readonly Action<Nv12FrameMetadata> _emit;
    private readonly Action<Nv12ReadbackResult>? _terminalNv12Readback;
    private readonly long[]? _terminalAdmissionTimestamps;
    private readonly int _cadenceNumerator;
    private readonly int _cadenceDenominator;
    private long _cadenceAccumulator;
    private int _terminalAdmissionWriteIndex;
    private int _terminalAdmissionCount;

    public FrameCadenceGpuOutputSink(
        int slot,
        Action<Nv12FrameMetadata> emit,
        int cadenceNumerator,
        int cadenceDenominator,
        Func<bool> requiresNv12Readback,
        Func<bool> requiresCanonicalNv12Surface,
        Action<Nv12PipelineFailure>? pipelineFailure = null,
        Action<Nv12ReadbackResult>? terminalNv12Readback = null,
        bool allowNv12ReadbackDrop = true)
        : base(
            slot,
            requiresNv12Readback,
            requiresCanonicalNv12Surface,
            pipelineFailure,
            allowNv12ReadbackDrop)
    {
        if (cadenceNumerator < 1)
            throw new ArgumentOutOfRangeException(nameof(cadenceNumerator),
                cadenceNumerator,
                "Cadence numerator must be positive.");

        // Requiring denominator at least numerator caps output at one frame per input frame.
        if (cadenceDenominator < cadenceNumerator)
            throw new ArgumentOutOfRangeException(nameof(cadenceDenominator),
                cadenceDenominator,
                "Cadence denominator must be greater than or equal to the numerator.");

        _emit = emit ?? throw new ArgumentNullException(nameof(emit));
        _terminalNv12Readback = terminalNv12Readback;
        _terminalAdmissionTimestamps =
            terminalNv12Readback is null ? null : new long[TerminalAdmissionCapacity];
        _cadenceNumerator = cadenceNumerator;
        _cadenceDenominator = cadenceDenominator;

        // Preserve the existing phase: the first eligible frame at a cadence
        // boundary emits immediately rather than waiting for the first tick.
        _cadenceAccumulator = cadenceDenominator - cadenceNumerator;
    }

    public override bool SupportsTerminalNv12Readback =>
        _terminalNv12Readback is not null;

    public override bool ShouldEmit(long captureTimestampNs)
    {
        // Each input frame adds numerator; an emission subtracts denominator. For 2/5 the pattern
        // emits two frames in every five with no drift.
        _cadenceAccumulator += _cadenceNumerator;
        if (_cadenceAccumulator < _cadenceDenominator)
            return false;

        // Carry the residual cadence remainder across emissions.
        _cadenceAccumulator -= _cadenceDenominator;
        return true;
    }

    public override void Emit(Nv12FrameMetadata currentFrame) => _emit(currentFrame);

    public override void TrackStagedNv12Frame(Nv12FrameMetadata metadata)
    {
        var timestamps = _terminalAdmissionTimestamps;
        if (timestamps is null)
            return;

        // Ring buffer: the write index wraps modulo capacity and the count saturates at capacity,
        // so the oldest timestamp is overwritten.
        timestamps[_terminalAdmissionWriteIndex] = metadata.TimestampNs;
        _terminalAdmissionWriteIndex = (_terminalAdmissionWriteIndex + 1) % timestamps.Length;
        if (_terminalAdmissionCount < timestamps.Length)
            _terminalAdmissionCount++;
    }

    public override bool TryEmitTerminalNv12Readback(Nv12ReadbackResult result)
    {
        var terminalNv12Readback = _terminalNv12Readback;
        var timestamps = _terminalAdmissionTimestamps;
        if (terminalNv12Readback is null || timestamps is null || !result.IsReady)
            return false;

        var index = _terminalAdmissionWriteIndex;
        // Walks backwards from the newest entry so the most recent frame with a given timestamp is
        // matched first.
        for (var offset = 0; offset < _terminalAdmissionCount; offset++)
        {
            index = (index - 1 + timestamps.Length) % timestamps.Length;
            if (timestamps[index] != result.Metadata.TimestampNs)
                continue;

            // Consume the matching timestamp so duplicate timestamps cannot
            // route two completed readbacks here.
            timestamps[index] = long.MinValue;
            terminalNv12Readback(result);
            return true;
        }

        return false;
    }
}

/// <summary>
/// Shared NV12 admission and readback-failure routing for GPU output sinks.
/// Strategy-specific emission remains abstract.
/// </summary>
internal abstract class Nv12OutputSink : IGpuOutputSink, INv12PipelineFailureSink
{
    private readonly Func<bool> _requiresNv12Readback;
    private readonly Func<bool> _requiresCanonicalNv12Surface;
    private readonly Action<Nv12PipelineFailure>? _pipelineFailure;
    private int _pipelineFailureSignaled;

    protected Nv12OutputSink(
        int slot,
        Func<bool> requiresNv12Readback,
        Func<bool> requiresCanonicalNv12Surface,
        Action<Nv12PipelineFailure>? pipelineFailure,
        bool allowNv12ReadbackDrop)
    {
        Slot = slot;
        _requiresNv12Readback = requiresNv12Readback
            ?? throw new ArgumentNullException(nameof(requiresNv12Readback));
        _requiresCanonicalNv12Surface = requiresCanonicalNv12Surface
            ?? throw new ArgumentNullException(nameof(requiresCanonicalNv12Surface));
        _pipelineFailure = pipelineFailure;
        AllowNv12ReadbackDrop = allowNv12ReadbackDrop;
    }

    public int Slot { get; }

    public virtual bool RequiresNv12Readback =>
        _requiresNv12Readback();

    public bool AllowNv12ReadbackDrop { get; }

    public bool RequiresCanonicalNv12Surface =>
        _requiresCanonicalNv12Surface();

    /// <summary>
    /// Forwards the first NV12 pipeline failure at most once for the
    /// sink's lifetime.
    /// </summary>
    public void OnNv12PipelineFailure(Nv12PipelineFailure failure)
    {
        // The exchange also runs when no callback is set, so a failure arriving with a null route
        // still uses up the single signal.
        if (Interlocked.Exchange(ref _pipelineFailureSignaled, 1) == 0)
            _pipelineFailure?.Invoke(failure);
    }

    public abstract bool SupportsTerminalNv12Readback { get; }
    public abstract bool ShouldEmit(long captureTimestampNs);
    public abstract void Emit(Nv12FrameMetadata currentFrame);
    public abstract void TrackStagedNv12Frame(Nv12FrameMetadata metadata);
    public abstract bool TryEmitTerminalNv12Readback(Nv12ReadbackResult result);
}

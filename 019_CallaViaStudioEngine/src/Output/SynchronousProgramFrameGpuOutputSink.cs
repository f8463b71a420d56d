using System;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Directly admits a solved Program interval to its in-process
/// frame consumer. Generation and explicit output-slot checks reject
/// replay; the consumer admission returns false for an inactive stop
/// decision.
/// </summary>
internal sealed class SynchronousProgramFrameGpuOutputSink : Nv12OutputSink, IProgramFrameOutputSink, IGpuOutputSink
{
    /// <summary>
    /// Sampler built with a ratio of one, so each admitted Program interval maps to its own output
    /// slots without duplication or decimation.
    /// </summary>
    private readonly OutputFrameSampler _sampler;
    private readonly Func<Nv12FrameMetadata, OutputFrameSpan, bool> _emit;
    private readonly Action<long>? _accepted;
    private readonly Action<long>? _dropped;
    private readonly Func<bool>? _isActive;
    private ProgramFrameSpan? _program;
    private OutputFrameSpan _output;
    private long _captureTimestampNs;
    private long _latestGeneration;
    /// <summary>
    /// Starts at -1 so that a first interval whose FirstSlot is zero is still admitted.
    /// </summary>
    private long _latestProgramSlot = -1;

    internal SynchronousProgramFrameGpuOutputSink(
        int slot, int fps, Func<Nv12FrameMetadata, OutputFrameSpan, bool> emit,
        Func<bool> requiresCanonicalNv12Surface,
        Action<Nv12PipelineFailure>? pipelineFailure = null, Action<long>? presentationsAccepted = null,
        Action<long>? presentationsDropped = null, Func<bool>? isActive = null)
        : base(slot, () => false, requiresCanonicalNv12Surface, pipelineFailure,
            presentationsDropped is not null)
    {
        // Program timestamps are authoritative; no local clock starts
        // behind. One slot per admitted Program interval prevents both
        // duplication and arbitrary decimation from resampling a sparse
        // program's already-absent intervals.
        _sampler = new OutputFrameSampler(fps, 1);
        _emit = emit ?? throw new ArgumentNullException(nameof(emit));
        _accepted = presentationsAccepted;
        _dropped = presentationsDropped;
        _isActive = isActive;
    }

    // This output installs no terminal NV12 readback consumer of its own;
    // it takes the sampled frame's readback rather than supplying one.
    public override bool SupportsTerminalNv12Readback => false;

    /// <summary>
    /// The timestamp-only overload is refused; this sink can only decide against a closed Program
    /// interval.
    /// </summary>
    public override bool ShouldEmit(long captureTimestampNs) =>
        throw new InvalidOperationException(
            "A Program sink requires a closed Program interval.");

    public bool ShouldEmit(ProgramFrameSpan programSpan, long captureTimestampNs)
    {
        // An inactive consumer declines before validation, so a stopped output rejects even
        // malformed intervals quietly.
        if (_isActive?.Invoke() == false) return false;
        if (programSpan.RateNumerator <= 0 || programSpan.RateDenominator <= 0 ||
            programSpan.SlotCount <= 0 || captureTimestampNs < programSpan.EndTimestampNs)
            throw new ArgumentException(
                "A closed, constructed Program interval is required.", nameof(programSpan));
        // Slots must strictly increase; a replayed or earlier interval is rejected before any
        // state changes.
        if (programSpan.FirstSlot <= _latestProgramSlot) return false;
        _latestProgramSlot = programSpan.FirstSlot;
        _output = _sampler.Map(programSpan);
        // An interval that maps to zero output slots leaves nothing admitted, so a following Emit
        // call throws.
        _program = _output.SlotCount > 0 ? programSpan : null;
        _captureTimestampNs = captureTimestampNs;
        return _program is not null;
    }

    public override void Emit(Nv12FrameMetadata currentFrame)
    {
        if (_isActive?.Invoke() == false) return;
        // Emit must follow a successful ShouldEmit for the same interval and capture timestamp,
        // with a strictly newer generation.
        if (_program is not { } admittedProgram ||
            currentFrame.ProgramSpan != admittedProgram ||
            currentFrame.TimestampNs != _captureTimestampNs ||
            currentFrame.Generation <= _latestGeneration)
            throw new InvalidOperationException(
                "Current metadata must match the admitted Program interval without replay.");
        // Cleared before the consumer runs, so each admission is emitted at most once even if the
        // consumer throws.
        _program = null;
        _latestGeneration = currentFrame.Generation;
        // Without a drop callback the consumer is treated as lossless and a rejection becomes an
        // exception.
        if (_emit(currentFrame, _output)) _accepted?.Invoke(_output.SlotCount);
        else if (_dropped is not null) _dropped(_output.SlotCount);
        else throw new InvalidOperationException(
            "The lossless Program consumer rejected its admitted frame.");
    }

    public override void TrackStagedNv12Frame(Nv12FrameMetadata metadata) =>
        throw new InvalidOperationException(
            "This output owns synchronous fixed-size readback, not canvas staging.");

    public override bool TryEmitTerminalNv12Readback(Nv12ReadbackResult result) => false;
}

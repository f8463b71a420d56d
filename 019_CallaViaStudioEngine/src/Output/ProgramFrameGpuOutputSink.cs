using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Owns Program slot admission and NV12 generation matching for native GPU output.
/// </summary>
internal sealed class ProgramFrameGpuOutputSink : Nv12OutputSink, IProgramFrameOutputSink, IGpuOutputSink, IPendingNv12ReadbackSink
{
    /// <summary>
    /// Bounds how many staged generations may await readback at once; a ninth staged generation
    /// throws in TrackStagedNv12Frame instead of overwriting a pending one.
    /// </summary>
    private const int AdmissionCapacity = 8;
    private readonly OutputFrameSampler _sampler;
    private readonly Func<Nv12ReadbackResult> _readback;
    private readonly Func<Nv12ReadbackResult, OutputFrameSpan?, bool> _consumeReadback;
    private readonly Action<long>? _presentationsAccepted;
    private readonly Action<long>? _presentationsDropped;
    private ProgramFrameSpan? _stagingSpan;
    private long _stagingCaptureTimestampNs;
    private OutputFrameSpan _stagingOutput;
    private long _latestStagedGeneration;
    private int _pendingCount;
    private readonly Admission?[] _admissions = new Admission?[AdmissionCapacity];
    /// <summary>
    /// Starts at -1 so a span whose first slot is zero is still admitted; slots at or below this
    /// value are rejected as replays.
    /// </summary>
    private long _latestAttemptedProgramSlot = -1;

    /// <summary>
    /// Initializes a bounded sink without changing the base NV12 callback contract.
    /// </summary>
    /// <param name="slot">The fixed Program output slot.</param>
    /// <param name="outputFrameRateNumerator">The output frame-rate numerator.</param>
    /// <param name="outputFrameRateDenominator">The output frame-rate denominator.</param>
    /// <param name="readback">The residency-scoped terminal readback poll.</param>
    /// <param name="consumeReadback">The residency-scoped delivery target that owns source recycling.</param>
    public ProgramFrameGpuOutputSink(
        int slot,
        int outputFrameRateNumerator,
        int outputFrameRateDenominator,
        Func<Nv12ReadbackResult> readback,
        Func<Nv12ReadbackResult, OutputFrameSpan?, bool> consumeReadback,
        Action<Nv12PipelineFailure>? pipelineFailure = null,
        Action<long>? presentationsAccepted = null,
        bool allowNv12ReadbackDrop = false,
        Action<long>? presentationsDropped = null)
        : base(slot, () => true, () => true, pipelineFailure, allowNv12ReadbackDrop)
    {
        _sampler = new OutputFrameSampler(outputFrameRateNumerator, outputFrameRateDenominator);
        _readback = readback ?? throw new ArgumentNullException(nameof(readback));
        _consumeReadback = consumeReadback ?? throw new ArgumentNullException(nameof(consumeReadback));
        _presentationsAccepted = presentationsAccepted;
        // With drops allowed, every dropped admission reports its slot count through this
        // callback, so the callback is required up front rather than checked at drop time.
        if (allowNv12ReadbackDrop) ArgumentNullException.ThrowIfNull(presentationsDropped);
        _presentationsDropped = presentationsDropped;
    }

    /// <summary>
    /// Indicates the sink polls its final NV12 frame without owning shutdown drain.
    /// </summary>
    public override bool SupportsTerminalNv12Readback => true;

    /// <summary>
    /// Indicates whether owned Program NV12 generations still await terminal readback.
    /// </summary>
    public bool HasPendingNv12Readback => _pendingCount != 0;

    /// <summary>
    /// Rejects closed-interval admission through the legacy timestamp-only contract.
    /// </summary>
    /// <param name="captureTimestampNs">The attempted capture timestamp.</param>
    /// <returns>This method never returns.</returns>
    public override bool ShouldEmit(long captureTimestampNs) =>
        throw new InvalidOperationException("A CPU program sink requires a closed program interval.");

    /// <summary>
    /// Maps and admits the complete closed Program interval before GPU encoding.
    /// </summary>
    /// <param name="programSpan">The constructed, nonempty Program interval.</param>
    /// <param name="captureTimestampNs">The clock-owned capture timestamp.</param>
    /// <returns><see langword="true"/> when an owned presentation should be committed.</returns>
    public bool ShouldEmit(ProgramFrameSpan programSpan, long captureTimestampNs)
    {
        if (programSpan.RateNumerator <= 0 || programSpan.RateDenominator <= 0 || programSpan.SlotCount <= 0)
            throw new ArgumentException("A constructed, nonempty program span is required.", nameof(programSpan));
        if (captureTimestampNs < programSpan.EndTimestampNs)
            throw new ArgumentException("The program interval must be closed before capture.", nameof(captureTimestampNs));

        // Mapping happens before the replay check, so the sampler sees every offered span,
        // including ones then rejected as replays.
        var presentation = _sampler.Map(programSpan);
        // Even a span that maps to zero output slots advances this mark, so the same source slots
        // are never offered twice.
        if (programSpan.FirstSlot <= _latestAttemptedProgramSlot) return false;
        _latestAttemptedProgramSlot = programSpan.FirstSlot;
        // A zero-slot presentation clears staging, so a later TrackStagedNv12Frame throws unless a
        // span with output slots was admitted first.
        _stagingSpan = presentation.SlotCount > 0 ? programSpan : null;
        _stagingCaptureTimestampNs = captureTimestampNs;
        _stagingOutput = presentation;
        return presentation.SlotCount > 0;
    }

    /// <summary>
    /// Attaches the committed Program slot accounting to the exact staged NV12 generation.
    /// </summary>
    /// <param name="metadata">The metadata returned by a native GPU encoder.</param>
    public override void TrackStagedNv12Frame(Nv12FrameMetadata metadata)
    {
        // The metadata must carry the exact span and timestamp admitted last, tying each
        // generation to one admission decision.
        if (_stagingSpan is not { } stagingSpan ||
            metadata.ProgramSpan != stagingSpan ||
            metadata.TimestampNs != _stagingCaptureTimestampNs)
            throw new InvalidOperationException("The staged generation must match this sink's current program admission.");
        // Generations must strictly increase; the drop sweep in TryConsumeReadback relies on this
        // order to treat lower generations as superseded.
        if (metadata.Generation <= _latestStagedGeneration)
            throw new InvalidOperationException("Staged NV12 generations must advance without replay.");

        for (var index = 0; index < _admissions.Length; index++)
        {
            if (_admissions[index] is not null) continue;
            _admissions[index] = new Admission(metadata, _stagingOutput);
            _pendingCount++;
            _latestStagedGeneration = metadata.Generation;
            // Clearing staging means one admission can be tracked only once; a second track call
            // for the same span throws.
            _stagingSpan = null;
            return;
        }

        throw new InvalidOperationException("The CPU program readback admission ledger is full; pending generations cannot be overwritten.");
    }

    /// <summary>
    /// Keeps the legacy tick entry as a caller convenience; its Frame argument is not admissible.
    /// </summary>
    /// <param name="currentFrame">The caller-supplied current frame metadata.</param>
    public override void Emit(Nv12FrameMetadata currentFrame) => PollNv12Readback();

    /// <summary>
    /// Polls the residency-owned final NV12 readback and reconciles its exact metadata.
    /// </summary>
    public void PollNv12Readback()
    {
        var result = _readback();
        if (!result.IsReady)
        {
            // The consumer is told about every non-ready poll, with no output span, before any
            // drop or failure handling.
            _consumeReadback(result, null);
            // A generation of zero or less names no staged frame, so only positive generations are
            // looked up and dropped.
            if (AllowNv12ReadbackDrop && result.Metadata.Generation > 0) DropSelectedGeneration(result.Metadata);
            // In lossless mode a failed or lost readback is fatal; other non-ready statuses just
            // return and are polled again.
            if (!AllowNv12ReadbackDrop && result.Status is Nv12ReadbackStatus.Failed or Nv12ReadbackStatus.Lost)
                throw new InvalidOperationException($"Lossless CPU program readback failed: {result.Status}.");
            return;
        }

        TryConsumeReadback(result, terminal: false);
    }

    /// <summary>
    /// Verifies external final NV12 delivery left no owned CPU program generation unresolved.
    /// </summary>
    public void VerifyNv12ReadbackDrained()
    {
        if (_pendingCount != 0)
            throw new InvalidOperationException($"The physical NV12 readback drain left {_pendingCount} owned CPU program generation(s) undelivered.");
    }

    /// <summary>
    /// Delivers an external terminal readback without weakening generation accounting.
    /// </summary>
    /// <param name="result">The completed readback.</param>
    /// <returns><see langword="true"/> when a pending generation was delivered.</returns>
    public override bool TryEmitTerminalNv12Readback(Nv12ReadbackResult result) =>
        result.IsReady && TryConsumeReadback(result, terminal: true);

    private bool TryConsumeReadback(Nv12ReadbackResult result, bool terminal)
    {
        // With drops allowed, any pending generation older than the ready one is dropped first,
        // since it is taken to be superseded.
        if (AllowNv12ReadbackDrop)
        {
            for (var index = 0; index < _admissions.Length; index++)
            {
                if (_admissions[index] is not { } waitingAdmission || waitingAdmission.Metadata.Generation >= result.Metadata.Generation) continue;
                DropAdmission(index, waitingAdmission);
            }
        }

        for (var index = 0; index < _admissions.Length; index++)
        {
            if (_admissions[index] is not { } admission || admission.Metadata != result.Metadata) continue;
            // The admission is removed before the consumer runs, so a rejected readback is not
            // retried; it counts neither as accepted nor as dropped.
            _admissions[index] = null;
            _pendingCount--;
            if (!_consumeReadback(result, admission.Output))
            {
                // A terminal readback has no later poll to recover it, so rejection there throws
                // instead of returning false.
                if (terminal) throw new InvalidOperationException("The encoder rejected an admitted terminal CPU program frame.");
                return false;
            }

            _presentationsAccepted?.Invoke(admission.Output.SlotCount);
            return true;
        }

        // No admission matched, for example a generation never tracked or one already dropped.
        return false;
    }

    private void DropSelectedGeneration(Nv12FrameMetadata metadata)
    {
        for (var index = 0; index < _admissions.Length; index++)
        {
            if (_admissions[index] is not { } admission || admission.Metadata != metadata) continue;
            DropAdmission(index, admission);
            return;
        }
    }

    private void DropAdmission(int index, Admission admission)
    {
        _admissions[index] = null;
        _pendingCount--;
        // The null-forgiving call is safe only because the constructor requires this callback
        // whenever drops are allowed, and drops happen only then.
        _presentationsDropped!(admission.Output.SlotCount);
    }

    /// <summary>
    /// Owns one staged NV12 generation and its immutable Program output presentation.
    /// </summary>
    private readonly record struct Admission(Nv12FrameMetadata Metadata, OutputFrameSpan Output);
}

/*
 * Publishes live program frames to a virtual camera in a fixed order: ShouldEmit admits one closed
 * program interval, TrackStagedNv12Frame may record the staged frame for it, and Emit publishes
 * that frame through _publishCurrent and then polls for readbacks. When the canvas consumer
 * requires readback, each staged frame also takes one of eight admission slots, which stays
 * occupied until a readback result with equal metadata arrives. A matching result frees that slot
 * and every older one, and publishes the canvas image through _publishCanvas only if it is newer
 * than the last publication. Once _isActive reports false or a publishing or readback callback
 * throws, the sink retires for good and every entry point becomes a no-op.
 */
using CallaVia.Studio.Domain;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Output;

/// <summary>
/// Admits live program intervals for virtual-camera CPU consumption and verifies
/// exact correspondence between staged and read-back generations before
/// publishing the NV12 image. This sink never repeats its newest image. A
/// pending CPU slot is published from its own readback; when no free admission
/// slot exists it fails closed rather than attributing a later canvas state to
/// that slot.
/// </summary>
internal sealed class VirtualCameraProgramFrameSink
    : Nv12OutputSink, IProgramFrameOutputSink, IGpuOutputSink,
      IPendingNv12ReadbackSink
{
    /// <summary>
    /// Maps each program span to output slots; a mapped span with zero slots means the interval is
    /// accepted as attempted but not emitted.
    /// </summary>
    private readonly OutputFrameSampler _sampler;
    private readonly Func<bool> _isActive;
    private readonly Func<bool> _requiresCanvasReadback;
    private readonly Func<Nv12FrameMetadata, bool> _publishCurrent;
    private readonly Func<Nv12ReadbackResult> _readback;
    private readonly Func<Nv12ReadbackResult, bool> _publishCanvas;

    // A full table is an admission failure, not permission to retire and skip
    // an owned intermediate interval.
    private const int AdmissionCapacity = 8;
    private ProgramFrameSpan? _currentProgramSpan;
    private long _currentCaptureTimestampNs;
    private OutputFrameSpan _currentOutput;
    private Nv12FrameMetadata? _currentStagedMetadata;
    /// <summary>
    /// Starts at -1 so that a first span with FirstSlot 0 still passes the strictly-increasing slot
    /// check.
    /// </summary>
    private long _latestAttemptedProgramSlot = -1L;
    /// <summary>
    /// The newest staged generation, the newest emitted or retired generation, and the newest
    /// generation actually published; each only moves forward, and the last one stops an older
    /// readback from replacing a newer image.
    /// </summary>
    private long _latestStagedGeneration;
    private long _latestEmittedGeneration;
    private long _lastPublishedGeneration;
    /// <summary>
    /// Number of non-null entries in _admissions; it must be changed together with the table, and a
    /// slot must be cleared for the count to drop.
    /// </summary>
    private int _pendingCount;
    /// <summary>
    /// True from a ShouldEmit that admitted an interval until Emit, retirement, or a readback of
    /// the staged frame consumes it.
    /// </summary>
    private bool _currentEmissionPending;
    private bool _retired;
    private readonly Admission?[] _admissions = new Admission?[AdmissionCapacity];

    /// <summary>
    /// Pairs the staged metadata with the output span mapped for its interval; readback results are
    /// matched against Metadata by equality.
    /// </summary>
    private readonly record struct Admission(Nv12FrameMetadata Metadata, OutputFrameSpan Output);

    public VirtualCameraProgramFrameSink(
        int fps,
        Func<bool> isActive,
        Func<bool> requiresCanvasReadback,
        Func<Nv12FrameMetadata, bool> publishCurrent,
        Func<Nv12ReadbackResult> readback,
        Func<Nv12ReadbackResult, bool> publishCanvas,
        Action<Nv12PipelineFailure>? pipelineFailure = null)
        : base(
            slot: 2,
            requiresNv12Readback: requiresCanvasReadback,
            requiresCanonicalNv12Surface: static () => true,
            pipelineFailure: pipelineFailure,
            allowNv12ReadbackDrop: false)
    {
        _sampler = new OutputFrameSampler(fps, 1);
        _isActive = isActive ?? throw new ArgumentNullException(nameof(isActive));
        _requiresCanvasReadback = requiresCanvasReadback;
        _publishCurrent = publishCurrent
            ?? throw new ArgumentNullException(nameof(publishCurrent));
        _readback = readback ?? throw new ArgumentNullException(nameof(readback));
        _publishCanvas = publishCanvas
            ?? throw new ArgumentNullException(nameof(publishCanvas));
    }

    public override bool SupportsTerminalNv12Readback => true;

    /// <summary>
    /// Readback stays required while any slot is pending, even after the canvas consumer stops
    /// asking for it, so that owned slots can still drain.
    /// </summary>
    public override bool RequiresNv12Readback =>
        IsIncarnationActive()
        && (_pendingCount > 0 || _requiresCanvasReadback());

    public bool HasPendingNv12Readback => IsIncarnationActive() && _pendingCount > 0;

    /// <summary>
    /// The timestamp-only overload always throws; callers must supply a program span.
    /// </summary>
    public override bool ShouldEmit(long captureTimestampNs) =>
        throw new InvalidOperationException(
            "A virtual-camera program sink requires a closed program interval.");

    public bool ShouldEmit(
        ProgramFrameSpan programSpan,
        long captureTimestampNs)
    {
        if (!IsIncarnationActive()) return false;
        if (programSpan.RateNumerator <= 0
            || programSpan.RateDenominator <= 0
            || programSpan.SlotCount <= 0L)
        {
            throw new ArgumentException(
                "A constructed, nonempty program span is required.",
                nameof(programSpan));
        }
        // Capture must be at or after the interval's end, so a capture timestamp earlier than
        // EndTimestampNs throws.
        if (captureTimestampNs < programSpan.EndTimestampNs)
        {
            throw new ArgumentException(
                "The program interval must be closed before capture.",
                nameof(captureTimestampNs));
        }

        OutputFrameSpan output = _sampler.Map(programSpan);
        // Example: after FirstSlot 10 has been attempted, a span with FirstSlot 10 or 7 returns
        // false and leaves all current admission state untouched.
        if (programSpan.FirstSlot <= _latestAttemptedProgramSlot)
        {
            // Render drops may return an older program after a newer object was
            // attempted. Never submit backwards or duplicate that slot.
            return false;
        }
        _latestAttemptedProgramSlot = programSpan.FirstSlot;
        // The span is kept only when it maps to output, so a null here makes
        // ValidateCurrentAdmission reject later callbacks for a non-emitting interval.
        _currentProgramSpan = output.SlotCount != 0 ? programSpan : null;
        _currentCaptureTimestampNs = captureTimestampNs;
        _currentOutput = output;
        // Clearing the staged metadata lets each admission be staged at most once.
        _currentStagedMetadata = null;
        // Publish exactly this admission decision for the program interval;
        // the later emit callback does not decide again.
        _currentEmissionPending = output.SlotCount != 0;
        return _currentEmissionPending;
    }

    public override void TrackStagedNv12Frame(Nv12FrameMetadata metadata)
    {
        if (!IsIncarnationActive()) return;
        ValidateCurrentAdmission(metadata);
        // Example: after generation 5 has been staged, staging generation 5 or 4 throws, and so
        // does a second stage for the same admission.
        if (_currentStagedMetadata is not null
            || metadata.Generation <= _latestStagedGeneration)
        {
            throw new InvalidOperationException(
                "Staged virtual-camera generations must advance without replay.");
        }

        if (!_requiresCanvasReadback())
        {
            // No CPU consumer is active. Do not occupy an admission slot with
            // an unnecessary canvas copy.
            _latestStagedGeneration = metadata.Generation;
            _currentStagedMetadata = metadata;
            return;
        }

        // Takes the first free slot; state changes only when a slot is found, so the full-table
        // throw below leaves the counters and current admission unchanged.
        for (var i = 0; i < _admissions.Length; i++)
        {
            if (_admissions[i] is not null) continue;
            _admissions[i] = new Admission(metadata, _currentOutput);
            _pendingCount++;
            _latestStagedGeneration = metadata.Generation;
            _currentStagedMetadata = metadata;
            return;
        }

        throw new InvalidOperationException(
            "The virtual-camera readback admission ledger is full; pending generations cannot be overwritten.");
    }

    public override void Emit(Nv12FrameMetadata currentFrame)
    {
        if (!IsIncarnationActive()) return;

        // With no admission pending, publication is skipped, but readbacks are still polled so
        // that earlier slots keep draining.
        if (_currentEmissionPending)
        {
            ValidateCurrentAdmission(currentFrame);
            // If nothing was staged for this admission, only the admission check applies;
            // otherwise the emitted metadata must equal the staged metadata exactly.
            if (_currentStagedMetadata is { } staged
                && staged != currentFrame)
            {
                throw new InvalidOperationException(
                    "The emitted metadata differs from the staged virtual-camera admission.");
            }

            // The admission is consumed before the callback runs, so a publish that returns false
            // is not retried, and it leaves _lastPublishedGeneration unchanged.
            _currentEmissionPending = false;
            _latestEmittedGeneration = currentFrame.Generation;
            // A failed publication retires this incarnation before rethrowing.
            try
            {
                if (_publishCurrent(currentFrame))
                    _lastPublishedGeneration = currentFrame.Generation;
            }
            catch
            {
                RetireIncarnation();
                throw;
            }
        }

        // Runs after the current frame's publication, so a later check against
        // _lastPublishedGeneration stops any older canvas readback completed here from overriding
        // that frame.
        PollNv12Readback();
    }

    public void PollNv12Readback()
    {
        // Each poll fetches one readback result and consumes at most one matching slot, along with
        // older slots.
        if (!IsIncarnationActive() || _pendingCount <= 0) return;
        try
        {
            TryConsumeReadback(_readback());
        }
        catch
        {
            RetireIncarnation();
            throw;
        }
    }

    public override bool TryEmitTerminalNv12Readback(Nv12ReadbackResult result)
    {
        if (!IsIncarnationActive()) return false;
        try
        {
            // Returns false when the result's status is not consumable or its metadata matches no
            // pending slot.
            return TryConsumeReadback(result);
        }
        catch
        {
            // The publication callback has failed directly; retire the active
            // incarnation before rethrowing.
            RetireIncarnation();
            throw;
        }
    }

    public void VerifyNv12ReadbackDrained()
    {
        if (!IsIncarnationActive()) return;
        // Reports slots that are still owned; after retirement it returns silently, because
        // retirement already discarded the slots.
        if (_pendingCount > 0)
        {
            throw new InvalidOperationException(
                $"The physical NV12 readback drain left {_pendingCount} owned virtual-camera generation(s) unaccounted for.");
        }
    }

    private void ValidateCurrentAdmission(Nv12FrameMetadata metadata)
    {
        // Every callback for one render result must agree exactly with the
        // current, unconsumed program admission.
        if (!_currentEmissionPending
            || _currentProgramSpan is not { } currentSpan
            || metadata.ProgramSpan != currentSpan
            || metadata.TimestampNs != _currentCaptureTimestampNs
            || metadata.Generation <= _latestEmittedGeneration)
        {
            throw new InvalidOperationException(
                "The current generation must match this camera's unconsumed program admission.");
        }
    }

    private bool TryConsumeReadback(Nv12ReadbackResult result)
    {
        // A result with any other status returns false and leaves every slot pending.
        if (result.Status != Nv12ReadbackStatus.Ready
            && result.Status != Nv12ReadbackStatus.Recovered
            && result.Status != Nv12ReadbackStatus.Missed
            && result.Status != Nv12ReadbackStatus.Cold)
        {
            return false;
        }

        for (var i = 0; i < _admissions.Length; i++)
        {
            if (_admissions[i] is not { } admission
                || admission.Metadata != result.Metadata)
            {
                continue;
            }

            // Example: slots hold generations 3, 4 and 6; a result for 4 clears 3 and 4 and leaves
            // 6, dropping _pendingCount from 3 to 1. Missed or Cold results clear slots the same
            // way but publish nothing.
            RetireThroughGeneration(admission.Metadata.Generation);
            if (result.IsReady)
            {
                // Render/stage may advance the newest admission before this
                // physical slot finishes. Never let that older image replace a
                // newer publication.
                if (admission.Metadata.Generation > _lastPublishedGeneration
                    && _publishCanvas(result))
                    _lastPublishedGeneration = admission.Metadata.Generation;
            }
            // Returns true whenever a slot matched, whether or not anything was published.
            return true;
        }

        return false;
    }

    private void RetireThroughGeneration(long generation)
    {
        for (var i = 0; i < _admissions.Length; i++)
        {
            if (_admissions[i] is not { } admission
                || admission.Metadata.Generation > generation)
            {
                continue;
            }

            // A readback of the frame currently staged also consumes the current admission, so a
            // later Emit for it only polls and does not publish again.
            if (_currentStagedMetadata == admission.Metadata)
            {
                _currentEmissionPending = false;
                _latestEmittedGeneration = Math.Max(
                    _latestEmittedGeneration,
                    admission.Metadata.Generation);
            }
            _admissions[i] = null;
            _pendingCount--;
        }
    }

    private bool IsIncarnationActive()
    {
        if (_retired) return false;
        // Inactivity is detected lazily on each call, and the sink then retires permanently, even
        // if _isActive later returns true again.
        if (_isActive()) return true;
        RetireIncarnation();
        return false;
    }

    private void RetireIncarnation()
    {
        // Pending slots are discarded rather than drained or published, and _pendingCount is reset
        // to zero along with them.
        _retired = true;
        // This intentionally does not try to publish or drain the camera.
        _currentEmissionPending = false;
        _currentProgramSpan = null;
        _currentStagedMetadata = null;
        Array.Clear(_admissions);
        _pendingCount = 0;
    }
}

/*
 * Feeds frames to a shared D3D11 video encoder backend and decides, frame by frame, whether each
 * one advances the encoder's output grid. Frames are timed in one of two ways. Capture timestamps
 * are paced by SharedEncoderCadenceAdmission, and closed program-frame spans are mapped to output
 * slots by OutputFrameSampler. Whichever mode is used first is latched, and the other then throws.
 * Admission and generation bookkeeping run under _submitLock, while observers live in a
 * copy-on-write array and are called after that lock is released. Each observer registration
 * counts its in-flight callbacks so that unsubscribing can wait for them to finish.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Interfaces;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed class D3D11SharedVideoEncoderGpuSink :
    IProgramSurfaceOutputSink,
    IProgramFrameOutputSink,
    IGpuOutputSink,
    INv12PipelineFailureSink
{
    /// <summary>
    /// Values of _timingMode. It starts unset, and RequireTimingMode latches it on first use;
    /// nothing shown resets it.
    /// </summary>
    private const int TimingModeUnset = 0;
    private const int TimingModeCaptureTime = 1;
    private const int TimingModeProgramGrid = 2;

    /// <summary>
    /// Backend that admits surfaces or program frames, performs the actual submission and receives
    /// keyframe requests and pipeline failures.
    /// </summary>
    private readonly ID3D11SharedVideoEncoderSubmissionBackend _owner;
    /// <summary>
    /// Paces capture-time input only; program-grid frames never consult or commit it.
    /// </summary>
    private readonly SharedEncoderCadenceAdmission _cadence;
    /// <summary>
    /// Maps closed program spans to output slots at the encoder frame rate, used only in
    /// program-grid mode.
    /// </summary>
    private readonly OutputFrameSampler _programSampler;
    private int _timingMode;
    /// <summary>
    /// _submitLock guards the timing mode, cadence and generation fields; _observerLock only
    /// serializes changes to the observer array.
    /// </summary>
    private readonly Lock _submitLock = new();
    private readonly Lock _observerLock = new();
    /// <summary>
    /// Highest program FirstSlot seen by the program-span ShouldEmit overload; -1 lets slot 0 be
    /// admitted first.
    /// </summary>
    private long _latestAttemptedProgramSlot = -1;
    /// <summary>
    /// Replaced wholesale under _observerLock and read with Volatile.Read, so publishers iterate a
    /// stable snapshot without taking the lock.
    /// </summary>
    private SharedGpuSubmissionObserverRegistration[] _submissionObservers = [];
    /// <summary>
    /// Generation of the newest surface that was queued or deliberately skipped for cadence; any
    /// frame at or below it is treated as a repeat.
    /// </summary>
    private long _latestSurfaceGeneration = -1;
    /// <summary>
    /// Last output position queued: the mapped LastSlot in program-grid mode, or the frame
    /// generation otherwise; -1 before anything is queued.
    /// </summary>
    private long _latestQueuedGeneration = -1;
    /// <summary>
    /// Capture timestamps of the first and latest queued frames, used only in the stop diagnostic.
    /// </summary>
    private long _firstQueuedCaptureTimestampNs = -1;
    private long _lastQueuedCaptureTimestampNs = -1;

    internal D3D11SharedVideoEncoderGpuSink(
        ID3D11SharedVideoEncoderSubmissionBackend owner,
        int frameRateNumerator,
        int frameRateDenominator)
    {
        _owner = owner ?? throw new ArgumentNullException(nameof(owner));
        _cadence = new SharedEncoderCadenceAdmission(
            frameRateNumerator,
            frameRateDenominator);
        _programSampler = new OutputFrameSampler(
            frameRateNumerator,
            frameRateDenominator);
    }

    public int Slot => 0;
    public bool RequiresNv12Readback => false;
    public bool RequiresCanonicalNv12Surface => _owner.RequiresCanonicalNv12Surface;

    /// <summary>
    /// Capture-time admission: latches that mode and asks the cadence tracker whether this render
    /// timestamp starts a new frame slot.
    /// </summary>
    public bool ShouldEmit(long captureTimestampNs)
    {
        lock (_submitLock)
        {
            RequireTimingMode(program: false);
            return _cadence.TryAdmitRender(captureTimestampNs);
        }
    }

    /// <summary>
    /// Program-grid admission: the span must already be closed (capture timestamp at or past its
    /// end), and each FirstSlot is admitted at most once, in increasing order.
    /// </summary>
    public bool ShouldEmit(ProgramFrameSpan programSpan, long captureTimestampNs)
    {
        lock (_submitLock)
        {
            RequireTimingMode(program: true);
            if (captureTimestampNs < programSpan.EndTimestampNs)
            {
                throw new InvalidOperationException(
                    "A program interval must be closed before video admission.");
            }

            var outputSpan = _programSampler.Map(programSpan);
            // For example, after FirstSlot 5 was attempted, a span starting at 5 or 4 returns
            // false.
            if (programSpan.FirstSlot <= _latestAttemptedProgramSlot)
            {
                return false;
            }

            // Recorded even when the mapped span has no output slots, so a retry of the same span
            // is refused as well.
            _latestAttemptedProgramSlot = programSpan.FirstSlot;
            return outputSpan.SlotCount > 0;
        }
    }

    /// <summary>
    /// Throws if a mode is already latched and differs; otherwise fixes the mode for the sink's
    /// lifetime.
    /// </summary>
    private void RequireTimingMode(bool program)
    {
        var mode = program ? TimingModeProgramGrid : TimingModeCaptureTime;
        if (_timingMode != TimingModeUnset && _timingMode != mode)
        {
            throw new InvalidOperationException(
                "A shared encoder cannot mix program-grid and capture-time inputs.");
        }

        _timingMode = mode;
    }

    public void Emit(Nv12FrameMetadata currentFrame)
    {
        SubmitCore(currentFrame, applyTimestampCadence: true);
    }

    public void EmitProgram(GpuProgramFrameMetadata programFrame)
    {
        // TryAdmitProgram in SubmitCore overwrites this default frame through its out parameter
        // before any field of it is read.
        SubmitCore(default, applyTimestampCadence: true, programFrame);
    }

    /// <summary>
    /// Returns one past the latest queued generation; e.g. after slot 41 was queued this returns
    /// 42. It throws rather than overflowing at long.MaxValue.
    /// </summary>
    internal long GetOutputAttachmentActivationGeneration()
    {
        lock (_submitLock)
        {
            if (_latestQueuedGeneration == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "Shared encoder canvas generation space is exhausted.");
            }

            return _latestQueuedGeneration + 1;
        }
    }

    /// <summary>
    /// Moves cutoffGeneration once, from its long.MaxValue sentinel to the latest queued
    /// generation. Only the winning call logs, and every call returns the value the cutoff holds
    /// afterwards. Holding _submitLock keeps a submission from advancing the generation between the
    /// read and the exchange.
    /// </summary>
    internal long PublishTerminalDrainGeneration(ref long cutoffGeneration)
    {
        lock (_submitLock)
        {
            var latestGeneration = _latestQueuedGeneration;
            var original = Interlocked.CompareExchange(
                ref cutoffGeneration,
                latestGeneration,
                long.MaxValue);
            if (original == long.MaxValue)
            {
                DiagnosticsLogger.Log(
                    "SharedVideoStop",
                    $"generation={latestGeneration}, firstCaptureNs={_firstQueuedCaptureTimestampNs}, " +
                    $"lastCaptureNs={_lastQueuedCaptureTimestampNs}");
            }

            return original == long.MaxValue ? latestGeneration : original;
        }
    }

    /// <summary>
    /// Requests a keyframe at or after the next generation to be queued, using the same overflow
    /// guard as GetOutputAttachmentActivationGeneration.
    /// </summary>
    internal void RequestKeyframe()
    {
        lock (_submitLock)
        {
            if (_latestQueuedGeneration == long.MaxValue)
            {
                throw new InvalidOperationException(
                    "Shared encoder canvas generation space is exhausted.");
            }

            _owner.RequestKeyframeAtOrAfter(_latestQueuedGeneration + 1);
        }
    }

    internal SharedGpuFrameSubmissionResult Submit(Nv12FrameMetadata frame)
    {
        return SubmitCore(frame, applyTimestampCadence: true);
    }

    /// <summary>
    /// Appends by copying the array with one extra slot. The returned handle removes the observer
    /// on Dispose, and a second Dispose does nothing.
    /// </summary>
    internal IDisposable Subscribe(
        Action<Nv12FrameMetadata, SharedGpuFrameSubmissionResult> observer)
    {
        ArgumentNullException.ThrowIfNull(observer);
        var registration = new SharedGpuSubmissionObserverRegistration(observer);
        lock (_observerLock)
        {
            var current = _submissionObservers;
            var next = new SharedGpuSubmissionObserverRegistration[current.Length + 1];
            Array.Copy(current, next, current.Length);
            next[^1] = registration;
            Volatile.Write(ref _submissionObservers, next);
        }

        return new SharedGpuSubmissionSubscription(this, registration);
    }

    /// <summary>
    /// Steps run in a fixed order: backend admission, then rejection of repeated generations, then
    /// the timing-mode latch and cadence check. Only an accepted, due submission advances the
    /// queued generation and commits the cadence.
    /// </summary>
    private SharedGpuFrameSubmissionResult SubmitCore(
        Nv12FrameMetadata frame,
        bool applyTimestampCadence,
        GpuProgramFrameMetadata? programFrame = null)
    {
        SharedGpuFrameSubmissionResult result;
        lock (_submitLock)
        {
            GpuFrameSubmissionResult preflightResult;
            var admitted = programFrame is { } program
                ? _owner.TryAdmitProgram(program, out frame, out preflightResult)
                : _owner.TryAdmitSurface(frame.SurfaceDescriptor, out preflightResult);
            // The backend refused the frame, so its preflight result is reported with the
            // unchanged queued generation and nothing queued.
            if (!admitted)
            {
                result = new SharedGpuFrameSubmissionResult(
                    preflightResult,
                    _latestQueuedGeneration,
                    false);
            }
            else if (frame.Generation <= _latestSurfaceGeneration)
            {
                // A stale or repeated generation is reported as accepted but is not queued.
                result = new SharedGpuFrameSubmissionResult(
                    GpuFrameSubmissionResult.Accepted(),
                    _latestQueuedGeneration,
                    false);
            }
            else
            {
                // Latched only here, so refused or repeated frames never fix the timing mode.
                RequireTimingMode(frame.ProgramSpan.HasValue);
                OutputFrameSpan? outputSpan = null;
                if (frame.ProgramSpan is { } programSpan)
                {
                    if (frame.TimestampNs < programSpan.EndTimestampNs)
                    {
                        throw new InvalidOperationException(
                            "An open program interval cannot be submitted.");
                    }

                    outputSpan = _programSampler.Map(programSpan);
                }

                // A program frame is due when it maps to at least one slot beyond the last queued
                // one; e.g. with slot 9 queued, a span of slots 10..11 is due and 8..9 is not.
                // Capture-time frames ask the cadence tracker unless cadence is disabled.
                var cadenceDue = outputSpan.HasValue
                    ? outputSpan.Value.SlotCount > 0 &&
                      outputSpan.Value.FirstSlot > _latestQueuedGeneration
                    : !applyTimestampCadence || _cadence.IsDue(frame.TimestampNs);
                // A frame that is not due never reaches the backend but still reports accepted.
                var submissionResult = cadenceDue
                    ? _owner.Submit(frame, outputSpan)
                    : GpuFrameSubmissionResult.Accepted();
                if (submissionResult.IsAccepted && cadenceDue)
                {
                    // Only capture-time frames commit, and only after the backend accepted them,
                    // so a rejected submission leaves the slot open for the next frame.
                    if (applyTimestampCadence && !outputSpan.HasValue)
                    {
                        _cadence.Commit(frame.TimestampNs);
                    }

                    _latestSurfaceGeneration = frame.Generation;
                    // In program-grid mode this advances to the span's last slot; e.g. a span of
                    // slots 10..12 sets 12, so the next span must start at 13.
                    _latestQueuedGeneration = outputSpan?.LastSlot ?? frame.Generation;
                    if (_firstQueuedCaptureTimestampNs < 0)
                    {
                        _firstQueuedCaptureTimestampNs = frame.TimestampNs;
                    }

                    _lastQueuedCaptureTimestampNs = frame.TimestampNs;
                }
                else if (!cadenceDue)
                {
                    // A frame skipped by cadence still consumes its generation. A due frame the
                    // backend rejected leaves both generations unchanged and can be submitted
                    // again.
                    _latestSurfaceGeneration = frame.Generation;
                }

                result = new SharedGpuFrameSubmissionResult(
                    submissionResult,
                    _latestQueuedGeneration,
                    submissionResult.IsAccepted && cadenceDue);
            }
        }

        // Runs outside _submitLock on a snapshot; a registration that has started closing declines
        // the call.
        foreach (var observer in Volatile.Read(ref _submissionObservers))
        {
            observer.TryInvoke(frame, result);
        }

        return result;
    }

    /// <summary>
    /// Rebuilds the array without the registration by copying the parts before and after its index.
    /// An unknown registration returns early without waiting.
    /// </summary>
    private void Unsubscribe(SharedGpuSubmissionObserverRegistration registration)
    {
        lock (_observerLock)
        {
            var current = _submissionObservers;
            var index = Array.IndexOf(current, registration);
            if (index < 0) return;
            var next = new SharedGpuSubmissionObserverRegistration[current.Length - 1];
            if (index > 0)
            {
                Array.Copy(current, 0, next, 0, index);
            }
            if (index < current.Length - 1)
            {
                Array.Copy(
                    current,
                    index + 1,
                    next,
                    index,
                    current.Length - index - 1);
            }

            Volatile.Write(ref _submissionObservers, next);
        }

        // Remove future publishers first, then wait out publications that may have
        // copied the old array before this removal completed.
        registration.StopAcceptingAndWait();
    }

    public void OnNv12PipelineFailure(Nv12PipelineFailure failure)
    {
        _owner.ReportNv12PipelineFailure(failure);
    }

    private sealed class SharedGpuSubmissionSubscription : IDisposable
    {
        private SharedGpuSubmissionClaim? _claim;

        internal SharedGpuSubmissionSubscription(
            D3D11SharedVideoEncoderGpuSink owner,
            SharedGpuSubmissionObserverRegistration registration)
        {
            _claim = new SharedGpuSubmissionClaim(owner, registration);
        }

        /// <summary>
        /// Interlocked.Exchange gives the claim to exactly one caller, so concurrent or repeated
        /// disposal unsubscribes only once.
        /// </summary>
        public void Dispose()
        {
            var claim = Interlocked.Exchange(
                ref _claim,
                null);
            claim?.Owner.Unsubscribe(claim.Registration);
        }
    }

    private sealed class SharedGpuSubmissionClaim
    {
        internal SharedGpuSubmissionClaim(
            D3D11SharedVideoEncoderGpuSink owner,
            SharedGpuSubmissionObserverRegistration registration)
        {
            Owner = owner;
            Registration = registration;
        }

        internal D3D11SharedVideoEncoderGpuSink Owner { get; }
        internal SharedGpuSubmissionObserverRegistration Registration { get; }
    }
}

/// <summary>
/// Gates one observer callback. _state holds the in-flight call count in its low 31 bits and
/// ClosedFlag in the sign bit, so closing and counting share one atomic word.
/// </summary>
internal sealed class SharedGpuSubmissionObserverRegistration
{
    private const int ClosedFlag = unchecked((int)0x8000_0000);

    private readonly Action<Nv12FrameMetadata, SharedGpuFrameSubmissionResult> _callback;
    private int _state;
    /// <summary>
    /// Set once the registration is closed and no callback remains in flight.
    /// </summary>
    private readonly ManualResetEventSlim _drained = new(false);

    internal SharedGpuSubmissionObserverRegistration(
        Action<Nv12FrameMetadata, SharedGpuFrameSubmissionResult> callback)
    {
        _callback = callback ?? throw new ArgumentNullException(nameof(callback));
    }

    internal bool TryInvoke(
        Nv12FrameMetadata frame,
        SharedGpuFrameSubmissionResult outcome)
    {
        if (!TryEnter())
        {
            return false;
        }

        try
        {
            _callback(frame, outcome);
            return true;
        }
        finally
        {
            Exit();
        }
    }

    /// <summary>
    /// Sets ClosedFlag atomically. If no call was in flight at that moment, this method sets the
    /// event itself; otherwise the last Exit does. For example, with two calls running, state goes
    /// 0x80000002, then 0x80000001, then exactly ClosedFlag, which sets the event.
    /// </summary>
    internal void StopAcceptingAndWait()
    {
        if ((Interlocked.Or(ref _state, ClosedFlag) & int.MaxValue) == 0)
        {
            _drained.Set();
        }

        _drained.Wait();
    }

    /// <summary>
    /// Increments the count by compare-exchange unless ClosedFlag is set, retrying when another
    /// thread changed _state in between. A count of int.MaxValue throws, because one more would
    /// carry into the flag bit.
    /// </summary>
    private bool TryEnter()
    {
        int current;
        do
        {
            current = Volatile.Read(ref _state);
            if ((current & ClosedFlag) != 0)
            {
                return false;
            }

            if (current == int.MaxValue)
            {
                throw new InvalidOperationException(
                    "Shared GPU submission observer in-flight count overflowed.");
            }
        }
        while (Interlocked.CompareExchange(ref _state, current + 1, current) != current);

        return true;
    }

    private void Exit()
    {
        // The decrement lands exactly on ClosedFlag only when the registration is closed and this
        // was the last in-flight call.
        if (Interlocked.Decrement(ref _state) == ClosedFlag)
        {
            _drained.Set();
        }
    }
}

/// <summary>
/// Tracks frame-rate slots for capture-time input with two cursors. The committed anchor and slot
/// are advanced by Commit once the encoder accepts a frame. The render timestamps are advanced by
/// TryAdmitRender.
/// </summary>
internal sealed class SharedEncoderCadenceAdmission
{
    private readonly int _frameRateNumerator;
    private readonly int _frameRateDenominator;
    private long _anchorTimestampNs;
    private long _latestCadenceSlot;
    private bool _hasAdmission;
    private long _firstRenderTimestampNs = -1;
    private long _latestRenderTimestampNs = -1;

    internal SharedEncoderCadenceAdmission(int frameRateNumerator, int frameRateDenominator)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRateNumerator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRateDenominator);
        _frameRateNumerator = frameRateNumerator;
        _frameRateDenominator = frameRateDenominator;
    }

    /// <summary>
    /// Admits a render only if it is due against the committed cadence and falls in a later slot
    /// than the previous admitted render. Slots are measured from the committed anchor, else from
    /// the first render, else from this timestamp.
    /// </summary>
    internal bool TryAdmitRender(long captureTimestampNs)
    {
        if (!IsDue(captureTimestampNs))
        {
            return false;
        }

        var anchorTimestampNs = _hasAdmission ? _anchorTimestampNs :
            _firstRenderTimestampNs >= 0 ? _firstRenderTimestampNs :
            captureTimestampNs;
        // A timestamp before the anchor cannot be slotted, so it is refused rather than given a
        // negative elapsed time.
        if (captureTimestampNs < anchorTimestampNs)
        {
            return false;
        }

        var cadenceSlot = VideoPtsPolicy.QuantizeTimestampNs(
            captureTimestampNs - anchorTimestampNs,
            _frameRateNumerator,
            _frameRateDenominator);
        // Only a previous render at or after the anchor is compared; an earlier one cannot block
        // this slot.
        if (_latestRenderTimestampNs >= anchorTimestampNs &&
            cadenceSlot <= VideoPtsPolicy.QuantizeTimestampNs(
                _latestRenderTimestampNs - anchorTimestampNs,
                _frameRateNumerator,
                _frameRateDenominator))
        {
            return false;
        }

        if (_firstRenderTimestampNs < 0)
        {
            _firstRenderTimestampNs = captureTimestampNs;
        }

        _latestRenderTimestampNs = captureTimestampNs;
        return true;
    }

    /// <summary>
    /// Before any commit, every non-negative timestamp is due. Afterwards a timestamp must be
    /// strictly after the anchor and quantize to a slot beyond the last committed one.
    /// </summary>
    internal bool IsDue(long captureTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(captureTimestampNs);

        if (!_hasAdmission)
        {
            return true;
        }

        // A later output-context clock domain can restart near zero.
        if (captureTimestampNs <= _anchorTimestampNs)
        {
            return false;
        }

        return ResolveCadenceSlot(captureTimestampNs) > _latestCadenceSlot;
    }

    /// <summary>
    /// The first commit fixes the anchor at slot 0. Later commits must advance the slot and throw
    /// otherwise, so IsDue should be checked first.
    /// </summary>
    internal void Commit(long captureTimestampNs)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(captureTimestampNs);

        if (!_hasAdmission)
        {
            _anchorTimestampNs = captureTimestampNs;
            _latestCadenceSlot = 0;
            _hasAdmission = true;
            return;
        }

        var cadenceSlot = ResolveCadenceSlot(captureTimestampNs);
        if (cadenceSlot <= _latestCadenceSlot)
        {
            throw new InvalidOperationException(
                $"Capture timestamp {captureTimestampNs} does not advance the shared encoder " +
                $"cadence beyond slot {_latestCadenceSlot}.");
        }

        _latestCadenceSlot = cadenceSlot;
    }

    private long ResolveCadenceSlot(long captureTimestampNs)
    {
        // checked turns an overflowing subtraction into an OverflowException instead of a wrapped
        // elapsed value.
        var elapsed = checked(captureTimestampNs - _anchorTimestampNs);
        if (elapsed < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(captureTimestampNs));
        }

        return VideoPtsPolicy.QuantizeTimestampNs(
            elapsed,
            _frameRateNumerator,
            _frameRateDenominator);
    }
}

/*
 * Records this thread's cumulative allocated-byte counter at a fixed sequence of checkpoints
 * during each calibration tick and formats the differences into a text report. The constructor
 * installs the instance as the thread's current capture and registers a renderer callback that
 * maps renderer stages onto tick stages. A caller arms a slot with ArmNextTick, the tick opens a
 * TickScope with BeginTick, intermediate stages arrive through Mark or the renderer callback, and
 * disposing the scope records Exit. An out-of-order stage, a double arm or an exhausted buffer
 * sets an invalid flag, and Describe and Reset then throw.
 */
using CallaVia.Studio.Engine.Windows.Diagnostics;

namespace CallaVia.Studio.Services;

/// <summary>
/// Current-thread capture of allocated-byte counters at the calibration tick's
/// checkpoints. All buffers are allocated up front and the capture fails closed
/// on misuse.
/// </summary>
internal sealed class CalibrationTickAllocationCapture : IDisposable
{
    /// <summary>
    /// Each stage owns one bit of a tick's mask; CompleteMask has bits 0 to 19 set (0xFFFFF),
    /// meaning every checkpoint was recorded.
    /// </summary>
    private const int StageCount = 20;
    private const uint CompleteMask = (1u << StageCount) - 1u;
    /// <summary>
    /// ThreadStatic, so each thread has at most one current capture and the static entry points see
    /// only the calling thread's capture.
    /// </summary>
    [ThreadStatic] private static CalibrationTickAllocationCapture? _current;

    /// <summary>
    /// Flat array of capacity times StageCount counters; the value for tick i at stage s is stored
    /// at i*20+s.
    /// </summary>
    private readonly long[] _counters;
    private readonly uint[] _masks;
    private readonly RenderFrameAllocationObserver.Registration _rendererRegistration;
    private readonly int _ownerThread = Environment.CurrentManagedThreadId;
    /// <summary>
    /// _armed and _active hold slot indices, with -1 meaning none; _count is the number of slots
    /// handed out since the last Reset.
    /// </summary>
    private int _armed = -1;
    private int _active = -1;
    private int _count;
    private int _nextStage;
    private bool _invalid;
    private bool _disposed;

    internal CalibrationTickAllocationCapture(int capacity)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(capacity);
        // Ensures every stage bit fits in the uint masks.
        ArgumentOutOfRangeException.ThrowIfGreaterThanOrEqual(StageCount, 32);
        // The capacity is bounded, so the capture fails rather than drops.
        if (capacity > 100 || _current != null)
            throw new InvalidOperationException("Calibration observation requires a single bounded current-thread owner.");
        // With capacity capped at 100, this array holds at most 2000 longs.
        _counters = new long[checked(capacity * StageCount)];
        _masks = new uint[capacity];
        _rendererRegistration = RenderFrameAllocationObserver.Install(RecordRendererStage);
        _current = this;
    }

    internal static bool IsInstrumentationAvailable => false;

    internal void ArmNextTick()
    {
        RequireOwner();
        // Misuse here marks the capture invalid instead of throwing; the error surfaces later in
        // Describe or Reset.
        if (_armed >= 0 || _active >= 0 || _count >= _masks.Length)
        {
            _invalid = true;
            return;
        }
        // Slots are handed out in order; with capacity 3, a fourth ArmNextTick before Reset
        // invalidates the capture.
        _armed = _count++;
    }

    internal void Reset()
    {
        RequireOwner();
        if (_invalid || _armed >= 0 || _active >= 0)
            throw new InvalidOperationException("An incomplete calibration observation cannot be reset.");
        // Reset clears only when every used slot has all 20 bits, so partial data is never
        // discarded without an error.
        for (int i = 0; i < _count; i++)
            if (_masks[i] != CompleteMask)
                throw new InvalidOperationException("A calibration tick with missing checkpoints cannot be reset.");
        Array.Clear(_counters);
        Array.Clear(_masks);
        _count = 0;
    }

    internal static TickScope BeginTick()
    {
        var capture = _current;
        // Returns a default scope when no capture is installed or no slot is armed; disposing that
        // scope does nothing.
        if (capture == null || capture._armed < 0) return default;
        // A nested BeginTick while a tick is active invalidates the capture.
        if (capture._active >= 0)
        {
            capture._invalid = true;
            return default;
        }
        capture._active = capture._armed;
        capture._armed = -1;
        capture._nextStage = 0;
        capture.Record(CalibrationTickAllocationStage.Entry);
        return new TickScope(capture);
    }

    /// <summary>
    /// Because of the Conditional attribute, calls to Mark are dropped unless DEBUG is defined.
    /// </summary>
    [System.Diagnostics.Conditional("DEBUG")]
    internal static void Mark(CalibrationTickAllocationStage stage) => _current?.Record(stage);

    private void Record(CalibrationTickAllocationStage stage)
    {
        if (_active < 0) return;
        int value = (int)stage;
        // The stage must equal the next expected index, so checkpoints must arrive in enum order
        // with none skipped; after stages 0 and 1, recording stage 3 invalidates the capture.
        if ((uint)value >= StageCount || value != _nextStage)
        {
            _invalid = true;
            return;
        }
        // Stores the thread's cumulative byte total; Describe takes the differences later.
        _counters[_active * StageCount + value] = GC.GetAllocatedBytesForCurrentThread();
        _masks[_active] |= 1u << value;
        _nextStage++;
    }

    /// <summary>
    /// Translates the renderer's checkpoints into tick stages; an unlisted renderer stage
    /// invalidates the capture.
    /// </summary>
    private void RecordRendererStage(RenderFrameAllocationStage stage)
    {
        switch (stage)
        {
            case RenderFrameAllocationStage.AfterPollAndJournal:
                Record(CalibrationTickAllocationStage.AfterRendererPollAndJournal);
                break;
            case RenderFrameAllocationStage.AfterCameraReadSelectionAndDrain:
                Record(CalibrationTickAllocationStage.AfterRendererReadAndDrain);
                break;
            case RenderFrameAllocationStage.AfterFxPrepassAndSnapshot:
                Record(CalibrationTickAllocationStage.AfterRendererPrepassAndSnapshot);
                break;
            case RenderFrameAllocationStage.AfterDeviceBeginFrame:
                Record(CalibrationTickAllocationStage.AfterRendererDeviceBeginFrame);
                break;
            case RenderFrameAllocationStage.AfterItemTraversalAndPrepared:
                Record(CalibrationTickAllocationStage.AfterRendererItems);
                break;
            case RenderFrameAllocationStage.AfterCameraStatusAndPreparation:
                Record(CalibrationTickAllocationStage.AfterRendererPreparation);
                break;
            case RenderFrameAllocationStage.AfterCompositorCoreReturn:
                Record(CalibrationTickAllocationStage.AfterRendererCoreReturn);
                break;
            case RenderFrameAllocationStage.AfterPreviewIncludingStateTrim:
                Record(CalibrationTickAllocationStage.AfterRendererPreviewAndTrim);
                break;
            case RenderFrameAllocationStage.AfterFlushSubmitted:
                Record(CalibrationTickAllocationStage.AfterRendererFlushSubmitted);
                break;
            case RenderFrameAllocationStage.AfterCacheProofPublication:
                Record(CalibrationTickAllocationStage.AfterRendererCachePublish);
                break;
            default:
                _invalid = true;
                break;
        }
    }

    internal string Describe(string window, ReadOnlySpan<long> outerDeltas)
    {
        RequireOwner();
        // Requires a valid, idle capture and exactly one outer delta for each recorded tick.
        if (_invalid || _active >= 0 || _armed >= 0 || _count != outerDeltas.Length)
            throw new InvalidOperationException("Calibration phase observation is incomplete or its bounded buffer was exhausted.");
        var sb = new System.Text.StringBuilder(
                "CalibrationTickPhases/v2 window=").Append(window).Append("; ticks=").Append(_count);
        for (int i = 0; i < _count; i++)
        {
            if (_masks[i] != CompleteMask)
                throw new InvalidOperationException($"Calibration phase observation is missing checkpoints: tick={i}, mask={_masks[i]}.");
            var values = _counters.AsSpan(i * StageCount, StageCount);
            // Exit minus Entry. For example, Entry 1000 and Exit 1384 give 384; an outer delta of
            // 512 then leaves 128 recorded outside the checkpoints.
            long checkpointDelta = values[^1] - values[0];
            long outsideDelta = outerDeltas[i] - checkpointDelta;
            // Ticks whose three totals are all zero are left out of the summary.
            if (outerDeltas[i] != 0 || checkpointDelta != 0 || outsideDelta != 0)
                sb.Append("; tick=").Append(i).Append(" outer=").Append(outerDeltas[i])
                    .Append(" exitMinusEntry=").Append(checkpointDelta)
                    .Append(" outerMinusExitEntry=").Append(outsideDelta);
            for (int s = 1; s < StageCount; s++)
            {
                // Only non-zero stage-to-stage differences are listed, each labelled with both
                // stage names.
                long delta = values[s] - values[s - 1];
                if (delta != 0)
                    sb.Append(" [").Append((CalibrationTickAllocationStage)(s - 1))
                        .Append(" -> ").Append((CalibrationTickAllocationStage)s).Append('=').Append(delta).Append(']');
            }
        }
        return sb.Append("; counter boundaries are not object or allocator attribution.").ToString();
    }

    public void Dispose()
    {
        if (_disposed) return;
        RequireOwner();
        // Dispose unregisters even when an earlier observation was invalid.
        _rendererRegistration.Dispose();
        // Clearing the thread-static lets a new capture be constructed on this thread.
        _current = null;
        _disposed = true;
    }

    private void RequireOwner()
    {
        // Throws after disposal, on any other thread, or when this instance is no longer the
        // thread's current capture.
        if (_disposed || Environment.CurrentManagedThreadId != _ownerThread || !ReferenceEquals(_current, this))
            throw new InvalidOperationException("Calibration observation must remain on its installed synchronous thread.");
        // Also requires the renderer callback registration to still be current.
        _rendererRegistration.RequireCurrent();
    }

    internal readonly ref struct TickScope
    {
        private readonly CalibrationTickAllocationCapture? _capture;

        public TickScope(CalibrationTickAllocationCapture capture)
        {
            _capture = capture;
        }

        public void Dispose()
        {
            // A default scope returned by BeginTick has no capture and does nothing.
            if (_capture == null) return;
            _capture.Record(CalibrationTickAllocationStage.Exit);
            // Clearing _active after Exit lets ArmNextTick and BeginTick accept the next tick.
            _capture._active = -1;
        }
    }
}

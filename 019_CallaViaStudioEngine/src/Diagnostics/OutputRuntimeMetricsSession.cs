/*
 * Collects live and final metrics for one output session. Pipeline threads report counters, queue
 * depths, the encoder name and the video format through a writer admission gate. CompleteTerminal,
 * CompleteFaulted and Dispose each close that gate and wait for in-flight writers to leave. The
 * two Complete methods then freeze a final snapshot and hand it to the registry; Dispose removes
 * the session from the registry's active set instead. Observe and ReadPublished serve readers:
 * both return the frozen snapshot once it exists. Before that, Observe captures the live state
 * with blocking reads, while ReadPublished uses only non-blocking reads.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Pairs a session's identity (session id, output id, kind) with one metrics snapshot; the Complete
/// methods return it and pass it to the registry.
/// </summary>
internal readonly record struct OutputRuntimeMetricsObservation(
    long SessionId,
    int OutputId,
    OutputSessionKind Kind,
    OutputRuntimeMetricsSnapshot Snapshot);

/// <summary>
/// Carries a set of per-session observations together with a count of terminal-snapshot evictions.
/// </summary>
internal readonly record struct OutputRuntimeMetricsRegistrySnapshot(
    OutputRuntimeMetricsObservation[] Outputs,
    long TerminalSnapshotEvictions);

/// <summary>
/// Thrown whenever a caller breaks a usage rule of the session: a bad lifecycle transition, a write
/// after admission closed, an out-of-range value, or a terminal publication from the wrong state.
/// </summary>
internal sealed class OutputRuntimeMetricsContractException
    : InvalidOperationException
{
    internal OutputRuntimeMetricsContractException(string message)
        : base(message) { }
}

/// <summary>
/// Optional callbacks that run right after a writer is admitted and right after admission is
/// closed, giving a caller a fixed point to run code at those two moments, for example to force a
/// particular thread interleaving.
/// </summary>
internal sealed class OutputRuntimeMetricsConcurrencyHooks
{
    internal OutputRuntimeMetricsConcurrencyHooks(
        Action? writerAdmitted,
        Action? writerAdmissionClosed)
    {
        WriterAdmitted = writerAdmitted;
        WriterAdmissionClosed = writerAdmissionClosed;
    }

    internal Action? WriterAdmitted { get; }
    internal Action? WriterAdmissionClosed { get; }
}

internal sealed class OutputRuntimeMetricsSession : IDisposable
{
    /// <summary>
    /// The admission-closed flag is bit 30 (1073741824), so the mask allows at most 1073741823
    /// concurrent writers in the low bits.
    /// </summary>
    private const int WriterAdmissionClosed = 1 << 30;
    private const int WriterCountMask = WriterAdmissionClosed - 1;

    private readonly OutputRuntimeMetricsRegistry _registry;
    private readonly OutputRuntimeMetricsConcurrencyHooks? _concurrencyHooks;
    /// <summary>
    /// Serializes CompleteTerminal, CompleteFaulted and Dispose, so only one of them closes
    /// admission and decides the session's end.
    /// </summary>
    private readonly Lock _terminalLock = new();
    /// <summary>
    /// Guards the nullable struct in _streamDelay, which cannot be written atomically, so a reader
    /// never sees half of an update.
    /// </summary>
    private readonly Lock _streamDelayLock = new();
    /// <summary>
    /// Holds an OutputRuntimeMetricsLifecycle value as an int so it can be changed with
    /// Interlocked.CompareExchange.
    /// </summary>
    private int _lifecycle;
    /// <summary>
    /// Set to 1 only after _terminalSnapshot has been fully written; readers check it before they
    /// touch the snapshot.
    /// </summary>
    private int _terminal;
    private int _disposed;
    // Count low bits plus one high admission-close bit. This makes closure and
    // writer admission one atomic state so no writer can enter after close.
    private int _writerState;
    /// <summary>
    /// Monotonic counters, changed only with Interlocked calls made while a writer is admitted.
    /// </summary>
    private long _renderAttempted;
    private long _renderLagged;
    private long _downloadFailed;
    private long _sinkQueueDropped;
    private long _encodeSkipped;
    private long _encoded;
    private long _muxDropped;
    private long _networkDropped;
    private long _consumeFailed;
    /// <summary>
    /// Depth and high-watermark pairs, written through PublishQueueDepth and read through
    /// ReadQueueCoherent.
    /// </summary>
    private int _sinkQueueDepth;
    private int _sinkQueueHighWatermark;
    private int _encodeQueueDepth;
    private int _encodeQueueHighWatermark;
    private int _networkQueueDepth;
    private int _networkQueueHighWatermark;
    private long _programGpuFrames;
    private long _programCpuReadbacks;
    private long _programSharedConversions;
    private long _programCpuFrameCopies;
    private long _legacyCpuFallbackFrames;
    private long _rawObserverReadbacks;
    private OutputStreamDelayMetrics? _streamDelay;
    /// <summary>
    /// Written once under _terminalLock, and always before _terminal is set.
    /// </summary>
    private OutputRuntimeMetricsSnapshot _terminalSnapshot;
    /// <summary>
    /// Together with _videoFormat, written once by a compare-exchange from null.
    /// </summary>
    private string? _openedEncoder;
    private OutputVideoFormatSnapshot? _videoFormat;

    internal OutputRuntimeMetricsSession(
        OutputRuntimeMetricsRegistry registry,
        long sessionId,
        int outputId,
        OutputSessionKind kind,
        OutputRuntimeMetricsConcurrencyHooks? concurrencyHooks,
        RecordingStartupMetrics? recordingStartup = null)
    {
        _registry = registry;
        _concurrencyHooks = concurrencyHooks;
        SessionId = sessionId;
        OutputId = outputId;
        Kind = kind;
        RecordingStartup = recordingStartup;
        // The startup ledger is marked attached as soon as a session wraps it.
        recordingStartup?.MarkAttached();
    }

    internal long SessionId { get; }
    internal int OutputId { get; }
    internal OutputSessionKind Kind { get; }
    internal RecordingStartupMetrics? RecordingStartup { get; }

    /// <summary>
    /// Succeeds only from Starting; from any other state it throws and names the actual state.
    /// </summary>
    internal void MarkRunning()
    {
        Transition(
            OutputRuntimeMetricsLifecycle.Starting,
            OutputRuntimeMetricsLifecycle.Running);
    }

    /// <summary>
    /// Idempotent: any state before Stopping moves to Stopping, and Stopping, Terminal or Faulted
    /// are left as they are.
    /// </summary>
    internal void MarkStopping()
    {
        while (true)
        {
            var current = (OutputRuntimeMetricsLifecycle)Volatile.Read(ref _lifecycle);
            if (current is OutputRuntimeMetricsLifecycle.Stopping
                or OutputRuntimeMetricsLifecycle.Terminal
                or OutputRuntimeMetricsLifecycle.Faulted)
            {
                return;
            }

            // The exchange fails if another thread changed the lifecycle after the read; the loop
            // then rereads and decides again.
            if (Interlocked.CompareExchange(
                    ref _lifecycle,
                    (int)OutputRuntimeMetricsLifecycle.Stopping,
                    (int)current) == (int)current)
            {
                return;
            }
        }
    }

    /// <summary>
    /// Each of these goes through the writer gate, so after admission closes every call throws
    /// instead of changing a counter.
    /// </summary>
    internal void ReportRenderAttempted() => Increment(ref _renderAttempted);
    internal void AddRenderLagged(long count) => Add(ref _renderLagged, count);
    internal void ReportDownloadFailed() => Increment(ref _downloadFailed);
    internal void AddSinkQueueDropped(long count = 1) => Add(ref _sinkQueueDropped, count);
    internal void AddEncodeSkipped(long count = 1) => Add(ref _encodeSkipped, count);
    internal void ReportEncoded() => Increment(ref _encoded);
    internal void AddMuxDropped(long count = 1) => Add(ref _muxDropped, count);
    internal void AddNetworkDropped(long count = 1) => Add(ref _networkDropped, count);
    internal void ReportConsumeFailed() => Increment(ref _consumeFailed);
    internal void ReportProgramGpuFrame() => Increment(ref _programGpuFrames);
    internal void ReportProgramCpuReadback() => Increment(ref _programCpuReadbacks);
    internal void ReportProgramSharedConversion() => Increment(ref _programSharedConversions);
    internal void ReportProgramCpuFrameCopy() => Increment(ref _programCpuFrameCopies);
    internal void ReportLegacyCpuFallbackFrame() => Increment(ref _legacyCpuFallbackFrames);
    internal void ReportRawObserverReadback() => Increment(ref _rawObserverReadbacks);

    /// <summary>
    /// Validates the values, then stores them under the stream-delay lock without passing the
    /// writer gate. For example, pending 3 with peak 2, or a budget of 0, throws.
    /// </summary>
    internal void SetStreamDelay(in OutputStreamDelayMetrics metrics)
    {
        if (metrics.PendingPackets < 0 ||
            metrics.PeakPackets < metrics.PendingPackets ||
            metrics.PendingBytes < 0 ||
            metrics.PeakBytes < metrics.PendingBytes ||
            metrics.BudgetBytes <= 0)
        {
            throw new OutputRuntimeMetricsContractException(
                "Stream delay metrics require 0 <= pending <= peak and a positive budget.");
        }
        using var scope = _streamDelayLock.EnterScope();
        _streamDelay = metrics;
    }

    /// <summary>
    /// Validation runs inside the admitted section, so a rejected call still holds a writer slot
    /// until the finally block releases it.
    /// </summary>
    internal void SetQueueDepth(
        OutputRuntimeQueueKind queueKind,
        int depth,
        int highWatermark)
    {
        EnterWriter();
        try
        {
            // For example, depth 5 with high-watermark 4 throws, while depth 0 with high-watermark
            // 0 is accepted.
            if (depth < 0 || highWatermark < depth)
            {
                throw new OutputRuntimeMetricsContractException(
                    $"{queueKind} queue requires 0 <= depth <= high-watermark.");
            }

            switch (queueKind)
            {
                case OutputRuntimeQueueKind.Sink:
                    PublishQueueDepth(
                        ref _sinkQueueDepth,
                        ref _sinkQueueHighWatermark,
                        depth,
                        highWatermark);
                    break;
                case OutputRuntimeQueueKind.Encode:
                    PublishQueueDepth(
                        ref _encodeQueueDepth,
                        ref _encodeQueueHighWatermark,
                        depth,
                        highWatermark);
                    break;
                case OutputRuntimeQueueKind.Network:
                    PublishQueueDepth(
                        ref _networkQueueDepth,
                        ref _networkQueueHighWatermark,
                        depth,
                        highWatermark);
                    break;
                default:
                    throw new ArgumentOutOfRangeException(
                        nameof(queueKind),
                        queueKind,
                        "Unsupported output runtime queue kind.");
            }
        }
        finally
        {
            ExitWriter();
        }
    }

    /// <summary>
    /// Once the terminal flag is set this returns the frozen snapshot. Before that it captures the
    /// live state, which may wait on the stream-delay lock and spin until each queue pair reads
    /// consistently.
    /// </summary>
    internal OutputRuntimeMetricsObservation Observe()
    {
        // The flag is read with Volatile.Read before the snapshot, so the snapshot written before
        // the flag is visible here.
        var snapshot = Volatile.Read(ref _terminal) != 0
            ? _terminalSnapshot
            : Capture(
                (OutputRuntimeMetricsLifecycle)Volatile.Read(ref _lifecycle));
        return new OutputRuntimeMetricsObservation(
            SessionId,
            OutputId,
            Kind,
            snapshot);
    }

    /// <summary>
    /// Non-blocking read for polling: queue pairs are read once with no retry, and the stream-delay
    /// lock is only tried. The result records whether the delay was read and whether the queue
    /// pairs passed the coherence check.
    /// </summary>
    internal OutputRuntimePublishedObservation ReadPublished()
    {
        if (Volatile.Read(ref _terminal) != 0)
        {
            var terminal = new OutputRuntimeMetricsObservation(
                SessionId,
                OutputId,
                Kind,
                _terminalSnapshot);
            return OutputRuntimePublishedObservation.FromTerminal(in terminal);
        }

        var lifecycle = (OutputRuntimeMetricsLifecycle)Volatile.Read(ref _lifecycle);
        var ready = new OutputRuntimeMetricsSnapshot(
            lifecycle,
            Interlocked.Read(ref _renderAttempted),
            Interlocked.Read(ref _renderLagged),
            Interlocked.Read(ref _downloadFailed),
            Interlocked.Read(ref _sinkQueueDropped),
            Interlocked.Read(ref _encodeSkipped),
            Interlocked.Read(ref _encoded),
            Interlocked.Read(ref _muxDropped),
            Interlocked.Read(ref _networkDropped),
            Interlocked.Read(ref _consumeFailed),
            Volatile.Read(ref _sinkQueueDepth),
            Volatile.Read(ref _sinkQueueHighWatermark),
            Volatile.Read(ref _encodeQueueDepth),
            Volatile.Read(ref _encodeQueueHighWatermark),
            Volatile.Read(ref _networkQueueDepth),
            Volatile.Read(ref _networkQueueHighWatermark))
        {
            VideoFormat = Volatile.Read(ref _videoFormat),
            OpenedEncoder = Volatile.Read(ref _openedEncoder),
            ProgramPath = new OutputProgramPathMetrics(
                Interlocked.Read(ref _programGpuFrames),
                Interlocked.Read(ref _programCpuReadbacks),
                Interlocked.Read(ref _programSharedConversions),
                Interlocked.Read(ref _programCpuFrameCopies),
                Interlocked.Read(ref _legacyCpuFallbackFrames),
                Interlocked.Read(ref _rawObserverReadbacks))
        };

        // If another thread holds the lock, StreamDelay keeps its default and delayAvailable is
        // false, rather than waiting.
        var delayAvailable = _streamDelayLock.TryEnter();
        if (delayAvailable)
        {
            try
            {
                ready = ready with { StreamDelay = _streamDelay };
            }
            finally
            {
                _streamDelayLock.Exit();
            }
        }

        // The queue fields above were read without retry, so the coherence verdict goes out with
        // the data and the consumer can judge it.
        return new OutputRuntimePublishedObservation(
            SessionId,
            OutputId,
            Kind,
            ready,
            delayAvailable,
            OutputRuntimePublishedObservation.QueuePairsAreCoherent(ready),
            IsTerminal: false);
    }

    /// <summary>
    /// Requires Stopping, and returns the frozen snapshot if a terminal or faulted one already
    /// exists. If any queue depth is non-zero it reopens admission and throws with lifecycle still
    /// Stopping, so producers can drain and the call can be made again.
    /// </summary>
    internal OutputRuntimeMetricsObservation CompleteTerminal()
    {
        using var scope = _terminalLock.EnterScope();
        if (Volatile.Read(ref _terminal) != 0)
        {
            return Observe();
        }
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new OutputRuntimeMetricsContractException(
                $"Output metrics session {SessionId} was disposed before terminal publication.");
        }

        var lifecycle = (OutputRuntimeMetricsLifecycle)Volatile.Read(ref _lifecycle);
        if (lifecycle != OutputRuntimeMetricsLifecycle.Stopping)
        {
            throw new OutputRuntimeMetricsContractException(
                $"Output metrics session {SessionId} cannot publish terminal evidence from {lifecycle}; " +
                "the lifecycle owner must enter Stopping first.");
        }

        // Closing admission before the capture keeps any counter from changing between capture and
        // publication.
        CloseWriterAdmissionAndWait();
        var terminal = Capture(OutputRuntimeMetricsLifecycle.Stopping);
        if (terminal.SinkQueueDepth != 0 ||
            terminal.EncodeQueueDepth != 0 ||
            terminal.NetworkQueueDepth != 0)
        {
            // Reopened before the throw; otherwise every later report would fail and the queues
            // could never drain to zero.
            ReopenWriterAdmission();
            throw new OutputRuntimeMetricsContractException(
                $"Output metrics session {SessionId} cannot publish terminal evidence with " +
                $"non-zero queue depths: sink={terminal.SinkQueueDepth}, " +
                $"encode={terminal.EncodeQueueDepth}, " +
                $"network={terminal.NetworkQueueDepth}.");
        }

        // Capture ran with Stopping, so the startup ledger was only snapshotted; the frozen copy
        // replaces the lifecycle with Terminal and completes the ledger.
        Volatile.Write(ref _lifecycle, (int)OutputRuntimeMetricsLifecycle.Terminal);
        _terminalSnapshot = terminal with
        {
            Lifecycle = OutputRuntimeMetricsLifecycle.Terminal,
            RecordingStartup = RecordingStartup?.Complete(MonotonicClock.NowNs)
        };
        // The flag is published last, so a concurrent reader sees either this full snapshot or the
        // live path.
        Volatile.Write(ref _terminal, 1);
        var published = new OutputRuntimeMetricsObservation(
            SessionId,
            OutputId,
            Kind,
            _terminalSnapshot);
        // The registry is notified while _terminalLock is still held, so no concurrent Dispose or
        // Complete call can run in between.
        _registry.Complete(this, published);
        return published;
    }

    /// <summary>
    /// Unlike CompleteTerminal, this accepts any non-terminal lifecycle and any queue depths.
    /// Lifecycle is set to Faulted before Capture, so Capture completes the startup ledger instead
    /// of snapshotting it.
    /// </summary>
    internal OutputRuntimeMetricsObservation CompleteFaulted()
    {
        using var scope = _terminalLock.EnterScope();
        if (Volatile.Read(ref _terminal) != 0)
        {
            return Observe();
        }
        if (Volatile.Read(ref _disposed) != 0)
        {
            throw new OutputRuntimeMetricsContractException(
                $"Output metrics session {SessionId} was disposed before fault publication.");
        }

        CloseWriterAdmissionAndWait();
        Volatile.Write(ref _lifecycle, (int)OutputRuntimeMetricsLifecycle.Faulted);
        _terminalSnapshot = Capture(OutputRuntimeMetricsLifecycle.Faulted);
        Volatile.Write(ref _terminal, 1);
        var published = new OutputRuntimeMetricsObservation(
            SessionId,
            OutputId,
            Kind,
            _terminalSnapshot);
        _registry.Complete(this, published);
        return published;
    }

    /// <summary>
    /// Does nothing if a terminal snapshot exists or Dispose already ran. Otherwise it closes
    /// admission, completes the startup ledger and removes the session from the registry's active
    /// set without publishing a snapshot; later Complete calls then throw.
    /// </summary>
    public void Dispose()
    {
        using var scope = _terminalLock.EnterScope();
        // Because of the short-circuit, the exchange runs only when no terminal snapshot exists,
        // so a completed session never gets _disposed set.
        if (Volatile.Read(ref _terminal) != 0 ||
            Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            return;
        }
        CloseWriterAdmissionAndWait();
        RecordingStartup?.Complete(MonotonicClock.NowNs);
        _registry.RemoveActive(SessionId);
    }

    /// <summary>
    /// A single compare-exchange; on failure the exception reports the state that was actually
    /// found.
    /// </summary>
    private void Transition(
        OutputRuntimeMetricsLifecycle expected,
        OutputRuntimeMetricsLifecycle next)
    {
        var actual = Interlocked.CompareExchange(ref _lifecycle, (int)next, (int)expected);
        if (actual != (int)expected)
        {
            throw new OutputRuntimeMetricsContractException(
                $"Output metrics session {SessionId} cannot transition from " +
                $"{(OutputRuntimeMetricsLifecycle)actual} to {next}.");
        }
    }

    private void Increment(ref long counter)
    {
        EnterWriter();
        try
        {
            Interlocked.Increment(ref counter);
        }
        finally
        {
            ExitWriter();
        }
    }

    /// <summary>
    /// The count check runs inside the admitted section; a zero or negative count throws and the
    /// finally still releases the slot.
    /// </summary>
    private void Add(ref long counter, long count)
    {
        EnterWriter();
        try
        {
            ArgumentOutOfRangeException.ThrowIfNegativeOrZero(count);
            Interlocked.Add(ref counter, count);
        }
        finally
        {
            ExitWriter();
        }
    }

    /// <summary>
    /// Compare-exchange loop that adds one to the writer count, unless the closed bit is set or the
    /// count is already at the mask.
    /// </summary>
    private void EnterWriter()
    {
        while (true)
        {
            var current = Volatile.Read(ref _writerState);
            if ((current & WriterAdmissionClosed) != 0)
            {
                throw new OutputRuntimeMetricsContractException(
                    $"Output metrics session {SessionId} is terminal or disposed.");
            }
            // At 1073741823 writers another increment would carry into the closed bit, so the call
            // is refused instead.
            if ((current & WriterCountMask) == WriterCountMask)
            {
                throw new OutputRuntimeMetricsContractException(
                    $"Output metrics session {SessionId} has too many concurrent writers.");
            }

            var expected = current;
            // Both checks above passed, so adding one cannot set the closed bit.
            var next = current + 1;
            if (Interlocked.CompareExchange(ref _writerState, next, expected) == expected)
            {
                break;
            }
        }

        // The hook runs only after admission. If it throws, the slot is given back so a later
        // close does not wait forever on a writer that never entered.
        try
        {
            _concurrencyHooks?.WriterAdmitted?.Invoke();
        }
        catch
        {
            Interlocked.Decrement(ref _writerState);
            throw;
        }
    }

    /// <summary>
    /// A decrement from a zero count borrows into every low bit. For example, 0x40000000 (closed,
    /// no writers) becomes 0x3FFFFFFF, which matches the mask and is reported as underflow.
    /// </summary>
    private void ExitWriter()
    {
        var before = Interlocked.Decrement(ref _writerState);
        if ((before & WriterCountMask) == WriterCountMask)
        {
            throw new OutputRuntimeMetricsContractException(
                $"Output metrics session {SessionId} writer count underflowed.");
        }
    }

    /// <summary>
    /// Called only while _terminalLock is held. After the closed bit is set no new writer can
    /// enter, so the spin ends once every admitted writer has called ExitWriter.
    /// </summary>
    private void CloseWriterAdmissionAndWait()
    {
        // Leave the low count bits untouched; Exit owns them. Setting this
        // high bit is the single linearization point for writer admission.
        Interlocked.Or(ref _writerState, WriterAdmissionClosed);
        _concurrencyHooks?.WriterAdmissionClosed?.Invoke();
        var spin = new SpinWait();
        while ((Volatile.Read(ref _writerState) & WriterCountMask) != 0)
        {
            spin.SpinOnce();
        }
    }

    private void ReopenWriterAdmission()
    {
        // The AND clears only the closed bit and keeps the count; the returned prior value shows
        // whether admission was actually closed.
        var before = Interlocked.And(ref _writerState, WriterCountMask);
        if ((before & WriterAdmissionClosed) == 0)
        {
            throw new OutputRuntimeMetricsContractException(
                $"Output metrics session {SessionId} writer admission was not closed.");
        }
    }

    /// <summary>
    /// Each queue pair is read consistently, but the counters are read one at a time. On a live
    /// session they may come from slightly different moments; once admission is closed they no
    /// longer change.
    /// </summary>
    private OutputRuntimeMetricsSnapshot Capture(OutputRuntimeMetricsLifecycle lifecycle)
    {
        var (sinkDepth, sinkHighWatermark) = ReadQueueCoherent(
            ref _sinkQueueDepth,
            ref _sinkQueueHighWatermark);
        var (encodeDepth, encodeHighWatermark) = ReadQueueCoherent(
            ref _encodeQueueDepth,
            ref _encodeQueueHighWatermark);
        var (networkDepth, networkHighWatermark) = ReadQueueCoherent(
            ref _networkQueueDepth,
            ref _networkQueueHighWatermark);

        return new OutputRuntimeMetricsSnapshot(
            lifecycle,
            Interlocked.Read(ref _renderAttempted),
            Interlocked.Read(ref _renderLagged),
            Interlocked.Read(ref _downloadFailed),
            Interlocked.Read(ref _sinkQueueDropped),
            Interlocked.Read(ref _encodeSkipped),
            Interlocked.Read(ref _encoded),
            Interlocked.Read(ref _muxDropped),
            Interlocked.Read(ref _networkDropped),
            Interlocked.Read(ref _consumeFailed),
            sinkDepth,
            sinkHighWatermark,
            encodeDepth,
            encodeHighWatermark,
            networkDepth,
            networkHighWatermark)
        {
            VideoFormat = Volatile.Read(ref _videoFormat),
            OpenedEncoder = Volatile.Read(ref _openedEncoder),
            // Terminal lifecycles expose only the completed immutable
            // evidence. Polling them must not resurrect the live mutable
            // startup ledger behind a temporarily stale registry entry.
            RecordingStartup = lifecycle is OutputRuntimeMetricsLifecycle.Terminal
                or OutputRuntimeMetricsLifecycle.Faulted
                ? RecordingStartup?.Complete(MonotonicClock.NowNs)
                : RecordingStartup?.Snapshot(MonotonicClock.NowNs),
            StreamDelay = ReadStreamDelay(),
            ProgramPath = new OutputProgramPathMetrics(
                Interlocked.Read(ref _programGpuFrames),
                Interlocked.Read(ref _programCpuReadbacks),
                Interlocked.Read(ref _programSharedConversions),
                Interlocked.Read(ref _programCpuFrameCopies),
                Interlocked.Read(ref _legacyCpuFallbackFrames),
                Interlocked.Read(ref _rawObserverReadbacks))
        };
    }

    /// <summary>
    /// Unlike the TryEnter in ReadPublished, this waits for the lock.
    /// </summary>
    private OutputStreamDelayMetrics? ReadStreamDelay()
    {
        using var scope = _streamDelayLock.EnterScope();
        return _streamDelay;
    }

    /// <summary>
    /// Raises the stored high-watermark, never lowers it, and only then writes the depth, so a
    /// reader that sees the new depth also sees a watermark at least as large. For example, with 10
    /// stored, a call with depth 3 and watermark 8 leaves 10 and sets depth 3.
    /// </summary>
    private static void PublishQueueDepth(
        ref int currentField,
        ref int highWatermarkField,
        int depth,
        int highWatermark)
    {
        var observedHighWatermark = Volatile.Read(ref highWatermarkField);
        while (highWatermark > observedHighWatermark)
        {
            var exchanged = Interlocked.CompareExchange(
                ref highWatermarkField,
                highWatermark,
                observedHighWatermark);
            if (exchanged == observedHighWatermark)
            {
                break;
            }
            // Another writer changed the value; retry against what it stored until the stored
            // value is at least the requested one.
            observedHighWatermark = exchanged;
        }

        Volatile.Write(ref currentField, depth);
    }

    /// <summary>
    /// Reads the watermark, then the depth, then the watermark again, and accepts only if the
    /// watermark did not change and depth does not exceed it; otherwise it spins and retries.
    /// </summary>
    private static (int Depth, int HighWatermark) ReadQueueCoherent(
        ref int currentField,
        ref int highWatermarkField)
    {
        var spin = new SpinWait();
        while (true)
        {
            var highWatermark = Volatile.Read(ref highWatermarkField);
            var depth = Volatile.Read(ref currentField);
            var confirmedHighWatermark = Volatile.Read(ref highWatermarkField);
            if (highWatermark == confirmedHighWatermark &&
                depth <= confirmedHighWatermark)
            {
                return (depth, confirmedHighWatermark);
            }
            spin.SpinOnce();
        }
    }

    /// <summary>
    /// The name is validated before admission. Publishing the same name again (ordinal comparison)
    /// is accepted; a different name throws.
    /// </summary>
    internal void PublishOpenedEncoder(string openedEncoder)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(openedEncoder);
        EnterWriter();
        try
        {
            var existing = Interlocked.CompareExchange(
                ref _openedEncoder,
                openedEncoder,
                null);
            if (existing is not null &&
                !string.Equals(existing, openedEncoder, StringComparison.Ordinal))
            {
                throw new OutputRuntimeMetricsContractException(
                    "An active output session cannot change its opened encoder.");
            }
        }
        finally
        {
            ExitWriter();
        }
    }

    /// <summary>
    /// All four values must be positive. The first format is stored by a compare-exchange from
    /// null; a later call throws when the stored format compares unequal under !=.
    /// </summary>
    internal void PublishVideoFormat(
        int width,
        int height,
        int frameRateNumerator,
        int frameRateDenominator)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(width);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(height);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRateNumerator);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(frameRateDenominator);
        var format = new OutputVideoFormatSnapshot(
            width,
            height,
            frameRateNumerator,
            frameRateDenominator);
        EnterWriter();
        try
        {
            var existing = Interlocked.CompareExchange(
                ref _videoFormat,
                format,
                null);
            if (existing is not null && existing != format)
            {
                throw new OutputRuntimeMetricsContractException(
                    "An active output session cannot change its negotiated video format.");
            }
        }
        finally
        {
            ExitWriter();
        }
    }
}

/*
 * Keeps a fixed ring of at most 256 metadata records for warning-or-higher log events, each
 * stamped with a rising sequence number, so readers can page through recent diagnostics.
 * BeginInitialization opens a new epoch: it clears the ring and returns a GUID that sinks,
 * completion, failure and shutdown calls must present, so calls tied to an older epoch are ignored
 * or counted as stale drops. Emit and TryCapturePage only try the lock and never wait: a busy
 * producer drops its event, and a busy reader gets an empty page flagged busy. Drop and failure
 * counters use Interlocked, so pages can report them without holding the lock.
 */
using System.Threading;
using Serilog;
using Serilog.Events;

namespace CallaVia.Studio.Engine.Diagnostics;

/// <summary>
/// Mirrors metadata after one Serilog dispatch into a bounded ring. Failed
/// initialization leaves the mirror Faulted.
/// </summary>
internal sealed class RuntimeDiagnosticLogSource
{
    /// <summary>
    /// Ring size; once full, each append overwrites the oldest entry.
    /// </summary>
    internal const int Capacity = 256;
    internal const int MaximumReadCount = 64;
    internal const int MaximumProducerEventsPerSecond = 256;
    /// <summary>
    /// One second in nanoseconds, the window for the full-ring rate check in Emit.
    /// </summary>
    private const long RateWindowNs = 1_000_000_000;

    /// <summary>
    /// Guards the ring, _head, _count, _sequence, the epoch fields and the initialization state;
    /// the counters below are also changed without it, which is why they use Interlocked.
    /// </summary>
    private readonly Lock _gate = new();
    private readonly RuntimeDiagnosticLogEvent[] _events = new RuntimeDiagnosticLogEvent[Capacity];
    /// <summary>
    /// _epochId is what sinks must match; _epoch is its "N" string form that readers compare
    /// against expectedEpoch, and it stays null until the first BeginInitialization.
    /// </summary>
    private Guid _epochId;
    private string? _epoch;
    private int _lifecycle;
    /// <summary>
    /// Index of the oldest retained entry; _count entries run forward from here, wrapping at
    /// Capacity.
    /// </summary>
    private int _head;
    private int _count;
    /// <summary>
    /// Last sequence handed out; it resets per epoch, so the first stored event is 1.
    /// </summary>
    private long _sequence;
    private long _overwriteCount;
    /// <summary>
    /// The drop and failure counters are not reset by BeginInitialization, so they accumulate
    /// across epochs, unlike _overwriteCount.
    /// </summary>
    private long _dropCount;
    private long _busyDropCount;
    private long _rateLimitedCount;
    private long _producerFailureCount;
    private long _staleSinkCount;
    private long _inactiveDropCount;
    private int _lastFailure;
    private RuntimeDiagnosticLogFailure _initFailure;
    private RuntimeLogStorageFailureReason? _storageFailure;
    private bool _retentionIncomplete;
    private int _preservedEntries;

    /// <summary>
    /// Returns the new epoch GUID; sinks created with an earlier GUID start counting as stale.
    /// </summary>
    internal Guid BeginInitialization()
    {
        using var scope = _gate.EnterScope();
        // Retention clearing and sink-epoch replacement are one ordered edge.
        _epochId = Guid.NewGuid();
        Volatile.Write(ref _epoch, _epochId.ToString("N"));
        Array.Clear(_events);
        _head = _count = 0;
        _sequence = _overwriteCount = 0;
        _initFailure = RuntimeDiagnosticLogFailure.None;
        _storageFailure = null;
        _retentionIncomplete = false;
        _preservedEntries = 0;
        Volatile.Write(ref _lifecycle, (int)RuntimeDiagnosticLogLifecycle.Starting);
        return _epochId;
    }

    internal RuntimeDiagnosticLogSink CreateSink(Guid epoch) => new(this, epoch);

    /// <summary>
    /// Does nothing unless the epoch matches and is still Starting, so a late completion after a
    /// failure or a newer epoch is ignored.
    /// </summary>
    internal void CompleteInitialization(
        Guid epoch,
        bool retentionIncomplete = false,
        int preservedEntries = 0)
    {
        using var scope = _gate.EnterScope();
        if (epoch != _epochId
            || _lifecycle != (int)RuntimeDiagnosticLogLifecycle.Starting)
            return;
        _retentionIncomplete = retentionIncomplete;
        _preservedEntries = preservedEntries;
        Volatile.Write(ref _lifecycle, (int)RuntimeDiagnosticLogLifecycle.Active);
    }

    /// <summary>
    /// Only the epoch is checked, not the lifecycle, so this also faults an Active epoch; the
    /// failure event goes straight to Append, bypassing the level and rate checks in Emit.
    /// </summary>
    internal void FailInitialization(
        Guid epoch,
        RuntimeDiagnosticLogFailure failure,
        Exception error)
    {
        using var scope = _gate.EnterScope();
        if (epoch != _epochId)
            return;
        _initFailure = failure;
        Volatile.Write(ref _lastFailure, (int)failure);
        // An exception's own storage reason wins; otherwise a StorageUnavailable failure maps to
        // that reason, and anything else clears it.
        _storageFailure = error is RuntimeLogStorageException storage
            ? storage.Reason
            : failure == RuntimeDiagnosticLogFailure.StorageUnavailable
            ? RuntimeLogStorageFailureReason.StorageUnavailable
            : null;
        var metadata = RuntimeDiagnosticLogSink.ExceptionMetadata(error);
        Append(new RuntimeDiagnosticLogEvent(
            0,
            DateTimeOffset.UtcNow,
            MonotonicClock.NowNs,
            LogEventLevel.Error,
            RuntimeDiagnosticTemplateFamily.ErrorMessage,
            RuntimeDiagnosticComponent.Logger,
            error is not null,
            metadata.Type,
            metadata.HResult,
            RuntimeDiagnosticEventOrigin.InitializationFailure));
        Volatile.Write(ref _lifecycle, (int)RuntimeDiagnosticLogLifecycle.Faulted);
    }

    /// <summary>
    /// Does nothing before any BeginInitialization has run; once Closed, Emit counts events as
    /// inactive drops.
    /// </summary>
    internal void Shutdown(Guid epoch)
    {
        using var scope = _gate.EnterScope();
        if (epoch == _epochId && _epoch is not null)
            Volatile.Write(ref _lifecycle, (int)RuntimeDiagnosticLogLifecycle.Closed);
    }

    /// <summary>
    /// Lock-free, so it can be called while another thread holds the gate.
    /// </summary>
    internal void ReportProducerFailure(
        RuntimeDiagnosticLogFailure failure =
            RuntimeDiagnosticLogFailure.ProducerFailed)
    {
        Interlocked.Increment(ref _producerFailureCount);
        Volatile.Write(ref _lastFailure, (int)failure);
    }

    internal void Emit(Guid epoch, LogEvent logEvent)
    {
        // An out-of-range level counts as a producer failure, while levels below Warning are
        // dropped without being counted.
        if (logEvent.Level is < LogEventLevel.Verbose or > LogEventLevel.Fatal)
        {
            ReportProducerFailure();
            return;
        }
        if (logEvent.Level < LogEventLevel.Warning) return;
        if (!_gate.TryEnter())
        {
            Interlocked.Increment(ref _busyDropCount);
            Interlocked.Increment(ref _dropCount);
            return;
        }
        try
        {
            if (epoch != _epochId)
            {
                Interlocked.Increment(ref _staleSinkCount);
                Interlocked.Increment(ref _dropCount);
                return;
            }
            var lifecycle = (RuntimeDiagnosticLogLifecycle)_lifecycle;
            if (lifecycle is not RuntimeDiagnosticLogLifecycle.Starting
                and not RuntimeDiagnosticLogLifecycle.Active)
            {
                Interlocked.Increment(ref _inactiveDropCount);
                Interlocked.Increment(ref _dropCount);
                return;
            }
            var now = MonotonicClock.NowNs;
            // A full ring whose oldest entry is under a second old means 256 events arrived within
            // a second, so new ones are dropped; for example, if 256 events were stored over 0.4
            // s, one at 0.5 s is dropped, and once the oldest is over a second old the append
            // overwrites it.
            if (_count == Capacity
                && now - _events[_head].SourceRecordedMonoNs < RateWindowNs)
            {
                Interlocked.Increment(ref _rateLimitedCount);
                Interlocked.Increment(ref _dropCount);
                return;
            }
            Append(RuntimeDiagnosticLogSink.Metadata(logEvent, now));
        }
        finally
        {
            _gate.Exit();
        }
    }

    /// <summary>
    /// afterSequence is the last sequence the caller has already seen; the page returns up to limit
    /// rows after it and a next cursor.
    /// </summary>
    internal RuntimeDiagnosticLogPage TryCapturePage(
        long afterSequence,
        int limit,
        string? expectedEpoch,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(afterSequence);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(limit, MaximumReadCount);
        cancellationToken.ThrowIfCancellationRequested();
        if (!_gate.TryEnter())
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A dispatch producer may hold the mirror; do not wait behind it.
            return Page(
                afterSequence,
                [],
                null,
                null,
                true,
                false,
                0,
                false);
        }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            var oldest = _count == 0 ? (long?)null : _events[_head].Sequence;
            // Because && binds tighter than ||, a cursor ahead of the latest sequence (for example
            // one left over from an earlier epoch) is stale even when no expected epoch is given.
            if (expectedEpoch is not null
                && !string.Equals(expectedEpoch, _epoch, StringComparison.Ordinal)
                || afterSequence > _sequence)
            {
                return Page(
                    afterSequence,
                    [],
                    oldest,
                    _sequence,
                    false,
                    true,
                    0,
                    false);
            }
            // Counts entries lost between the cursor and the oldest retained one; with oldest 300
            // and afterSequence 250, the gap is 49 (sequences 251 to 299).
            var gap = oldest is long first && afterSequence < first - 1
                ? first - 1 - afterSequence
                : 0;
            // With oldest 300 and afterSequence 310, the offset is 11 and the first row is 311; a
            // cursor behind the oldest clamps to 0.
            var firstRowOffset = oldest is long o
                ? (int)Math.Clamp(afterSequence - o + 1, 0, _count)
                : 0;
            var rows = new RuntimeDiagnosticLogEvent[
                Math.Min(limit, _count - firstRowOffset)];
            for (var i = 0; i < rows.Length; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                rows[i] = _events[(_head + firstRowOffset + i) % Capacity];
            }
            cancellationToken.ThrowIfCancellationRequested();
            // hasMore is true when newer entries remain past the last returned row.
            var next = rows.Length == 0 ? afterSequence : rows[^1].Sequence;
            return Page(
                next,
                rows,
                oldest,
                _sequence,
                false,
                false,
                gap,
                next < _sequence);
        }
        finally
        {
            _gate.Exit();
        }
    }

    /// <summary>
    /// Caller holds the gate; checked makes sequence overflow throw. When the ring is full, tail
    /// equals _head, so the oldest entry is overwritten and _head advances.
    /// </summary>
    private void Append(RuntimeDiagnosticLogEvent metadata)
    {
        _sequence = checked(_sequence + 1);
        var tail = (_head + _count) % Capacity;
        _events[tail] = metadata with { Sequence = _sequence };
        if (_count == Capacity)
        {
            _head = (_head + 1) % Capacity;
            _overwriteCount++;
        }
        else
        {
            _count++;
        }
    }

    /// <summary>
    /// On a busy page, the fields only safe to read under the lock are reported as defaults, and
    /// only the Volatile and Interlocked values are real.
    /// </summary>
    private RuntimeDiagnosticLogPage Page(
        long next,
        RuntimeDiagnosticLogEvent[] rows,
        long? oldest,
        long? latest,
        bool busy,
        bool stale,
        long gap,
        bool hasMore) =>
        new(
            Volatile.Read(ref _epoch),
            (RuntimeDiagnosticLogLifecycle)Volatile.Read(ref _lifecycle),
            rows,
            oldest,
            latest,
            next,
            hasMore,
            gap != 0,
            gap,
            busy ? 0 : _overwriteCount,
            Interlocked.Read(ref _dropCount),
            Interlocked.Read(ref _busyDropCount),
            Interlocked.Read(ref _rateLimitedCount),
            Interlocked.Read(ref _producerFailureCount),
            Interlocked.Read(ref _staleSinkCount),
            Interlocked.Read(ref _inactiveDropCount),
            busy,
            stale,
            busy ? RuntimeDiagnosticLogFailure.None : _initFailure,
            (RuntimeDiagnosticLogFailure)Volatile.Read(ref _lastFailure),
            busy ? null : _storageFailure,
            !busy && _retentionIncomplete,
            busy ? 0 : _preservedEntries);
}

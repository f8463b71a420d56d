/*
 * Keeps the last 64 rendered warning-to-fatal log lines for paged reading while capture is allowed
 * and the current logger epoch is initializing or ready. A producer first takes a ticket from
 * TryBeginRecord and then passes it to TryPublish. Each ResetCapture, caused by an access change,
 * a new initialization, a failure or a shutdown, bumps the generation and clears the ring, which
 * turns outstanding tickets stale. Readers page by sequence cursor through TryCapturePage and can
 * pass the text epoch to detect resets. Every path uses TryEnter on one lock, so contention drops
 * work and counts it rather than blocking.
 */
using Serilog.Events;

namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed class RuntimeRenderedLogSource
{
    /// <summary>
    /// When the ring is full, a new record replaces the oldest one only if that record is at least
    /// one second old. For example, if 64 records arrive between 0 s and 0.5 s, a publish at 0.8 s
    /// is dropped as rate-limited, and one at 1.1 s overwrites the record from 0 s.
    /// </summary>
    internal const int Capacity = 64; private const long RateWindowNs = 1_000_000_000L;
    private readonly Lock _gate = new(); private readonly RuntimeRenderedLogRecord[] _records = new RuntimeRenderedLogRecord[Capacity];
    private Guid _loggerId; private string? _loggerEpoch, _textEpoch; private int _allowed, _lifecycle; private long _generation;
    /// <summary>
    /// ResetCapture sets _sequence and _overwriteCount back to zero, but in this code the drop
    /// counters are never reset.
    /// </summary>
    private int _head, _count; private long _sequence, _overwriteCount, _dropCount, _busyDropCount, _rateLimitedCount, _staleTicketCount, _inactiveDropCount, _producerFailureCount;
    public RuntimeRenderedLogSource(bool processOptIn) => ProcessOptIn = processOptIn;
    internal bool ProcessOptIn { get; } internal long Generation => Volatile.Read(in _generation); internal bool CaptureEnabled => Volatile.Read(in _allowed) != 0;
    /// <summary>
    /// Only the exact string "1" opts in; null, "true" or " 1" do not.
    /// </summary>
    internal static bool ParseProcessOptIn(string? value) => string.Equals(value, "1", StringComparison.Ordinal);
    /// <summary>
    /// Capture needs both the process opt-in and this flag. Every call resets capture, even when
    /// the value does not change.
    /// </summary>
    internal void SetAccess(bool allowed) { using var _ = _gate.EnterScope(); Volatile.Write(ref _allowed, ProcessOptIn && allowed ? 1 : 0); ResetCapture(); }
    /// <summary>
    /// A non-null _loggerEpoch string marks that initialization has begun; Transition ignores every
    /// request until then. The lifecycle is written before ResetCapture, so the reset sees an
    /// active state and issues a text epoch.
    /// </summary>
    internal void BeginInitialization(Guid loggerEpoch) { using var _ = _gate.EnterScope(); _loggerId = loggerEpoch; Volatile.Write(ref _loggerEpoch, loggerEpoch.ToString("N")); Volatile.Write(ref _lifecycle, (int)RuntimeDiagnosticLogLifecycle.Initializing); ResetCapture(); }
    internal void CompleteInitialization(Guid loggerEpoch) => Transition(loggerEpoch, RuntimeDiagnosticLogLifecycle.Ready); internal void FailInitialization(Guid loggerEpoch) => Transition(loggerEpoch, RuntimeDiagnosticLogLifecycle.Failed);
    internal void Shutdown(Guid loggerEpoch) => Transition(loggerEpoch, RuntimeDiagnosticLogLifecycle.Shutdown);
    /// <summary>
    /// Ignores requests for any other epoch, and allows Ready only from Initializing. Failed and
    /// Shutdown are accepted from any state and clear the buffer.
    /// </summary>
    private void Transition(Guid loggerEpoch, RuntimeDiagnosticLogLifecycle lifecycle)
    { using var _ = _gate.EnterScope(); if (_loggerEpoch is null || loggerEpoch != _loggerId || (lifecycle == RuntimeDiagnosticLogLifecycle.Ready && _lifecycle != (int)RuntimeDiagnosticLogLifecycle.Initializing)) return; Volatile.Write(ref _lifecycle, (int)lifecycle); if (lifecycle is RuntimeDiagnosticLogLifecycle.Failed or RuntimeDiagnosticLogLifecycle.Shutdown) ResetCapture(); }
    /// <summary>
    /// A fresh text epoch exists only while capture is enabled and active; otherwise it is null, so
    /// a reader holding an old epoch sees its page as stale.
    /// </summary>
    private void ResetCapture() { Interlocked.Increment(ref _generation); Array.Clear(_records); _head = _count = 0; _sequence = _overwriteCount = 0; Volatile.Write(ref _textEpoch, CaptureEnabled && Active ? Guid.NewGuid().ToString("N") : null); }
    private bool Active => (RuntimeDiagnosticLogLifecycle)Volatile.Read(in _lifecycle) is RuntimeDiagnosticLogLifecycle.Initializing or RuntimeDiagnosticLogLifecycle.Ready;
    internal RuntimeRenderedLogTicket TryBeginRecord(Guid loggerEpoch)
    {
        // A lock-free early exit; the flag is checked again under the lock.
        if (!CaptureEnabled) return default;
        if (!_gate.TryEnter()) { Drop(ref _busyDropCount); return default; }
        // A default ticket has Valid false, so TryPublish ignores it.
        try { if (loggerEpoch != _loggerId) { Drop(ref _staleTicketCount); return default; } if (!CaptureEnabled || !Active) { Drop(ref _inactiveDropCount); return default; } return new(loggerEpoch, _generation, true); }
        finally { _gate.Exit(); }
    }
    internal void TryPublish(RuntimeRenderedLogTicket ticket, DateTimeOffset timestamp, LogEventLevel level, ReadOnlySpan<char> text, bool eventTruncated)
    {
        if (!ticket.Valid) return; if (!_gate.TryEnter()) { Drop(ref _busyDropCount); return; }
        try
        {
            if (ticket.LoggerEpoch != _loggerId || ticket.Generation != _generation) { Drop(ref _staleTicketCount); return; }
            if (!CaptureEnabled || !Active) { Drop(ref _inactiveDropCount); return; }
            // Levels outside Warning..Fatal and texts longer than 8,192 characters count as
            // producer failures, not as inactive drops.
            if (level is < LogEventLevel.Warning or > LogEventLevel.Fatal || text.Length > 8_192) { ReportProducerFailure(); return; }
            long now = MonotonicClock.NowNs; if (_count == Capacity && now - _records[_head].SourceRecordedMonoNs < RateWindowNs) { Drop(ref _rateLimitedCount); return; }
            // Example: with head 60 and count 10, the target is 70 % 64 = 6. When the ring is full
            // the target equals head, so the oldest slot is overwritten. The checked add throws
            // instead of wrapping the sequence.
            string copied = text.ToString(); long sequence = checked(_sequence + 1); int target = (_head + _count) % Capacity;
            _records[target] = new(sequence, timestamp, now, level, copied, eventTruncated); _sequence = sequence;
            if (_count == Capacity) { _head = (_head + 1) % Capacity; _overwriteCount++; } else _count++;
        }
        finally { _gate.Exit(); }
    }
    internal void ReportProducerFailure() => Drop(ref _producerFailureCount);
    /// <summary>
    /// Each drop increments its own reason and the total, so _dropCount is the sum of all reasons.
    /// </summary>
    private void Drop(ref long reason) { Interlocked.Increment(ref reason); Interlocked.Increment(ref _dropCount); }
    internal bool IsCurrent(long generation) => generation == Volatile.Read(in _generation);
    internal RuntimeRenderedLogPage TryCapturePage(long afterSequence, int limit, int maximumCharacters, string? expectedTextEpoch, System.Threading.CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(afterSequence); ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit); ArgumentOutOfRangeException.ThrowIfGreaterThan(limit, 32);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(maximumCharacters); ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumCharacters, 32_768); cancellationToken.ThrowIfCancellationRequested();
        // While the lock is busy, the caller gets an empty busy page with its cursor unchanged and
        // no sequence bounds.
        if (!_gate.TryEnter()) { cancellationToken.ThrowIfCancellationRequested(); return Page(afterSequence, Array.Empty<RuntimeRenderedLogRecord>(), null, null, true, false, 0, false, false, null, 0); }
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Because && binds tighter than ||, a cursor beyond the latest sequence is stale even
            // when no epoch was given; this happens when sequences restart after a reset.
            long? oldest = _count == 0 ? null : _records[_head].Sequence; bool stale = expectedTextEpoch is not null && !string.Equals(expectedTextEpoch, _textEpoch, StringComparison.Ordinal) || afterSequence > _sequence;
            if (stale) return Page(afterSequence, Array.Empty<RuntimeRenderedLogRecord>(), oldest, _sequence, false, true, 0, false, false, null, 0);
            // Counts records lost to overwrite. Example: with the oldest at 10 and the cursor at
            // 3, records 4 to 9 are gone, so the gap is 6.
            long gap = oldest is not null && afterSequence < oldest.Value - 1 ? oldest.Value - 1 - afterSequence : 0;
            // Example: with the oldest at 10 and the cursor at 12, first is 3, so reading starts
            // at sequence 13; a cursor of 3 clamps to 0.
            int first = oldest is null ? 0 : (int)Math.Clamp(afterSequence - oldest.Value + 1, 0, _count); int available = Math.Min(limit, _count - first);
            var rows = new List<RuntimeRenderedLogRecord>(available); int characters = 0; bool budgetLimited = false; int? required = null;
            for (int i = 0; i < available; i++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                RuntimeRenderedLogRecord row = _records[(_head + first + i) % Capacity];
                // Stops at the first row that exceeds the remaining character budget. If that is
                // the very first row, its length is reported as required, so the caller can retry
                // with a larger budget.
                if (row.Text.Length > maximumCharacters - characters) { budgetLimited = true; if (rows.Count == 0) required = row.Text.Length; break; }
                rows.Add(row); characters += row.Text.Length;
            }
            // The next cursor is the last returned sequence, or the unchanged cursor when no row
            // fits.
            cancellationToken.ThrowIfCancellationRequested(); long next = rows.Count == 0 ? afterSequence : rows[^1].Sequence;
            return Page(next, rows.ToArray(), oldest, _sequence, false, false, gap, next < _sequence, budgetLimited, required, characters);
        }
        finally { _gate.Exit(); }
    }
    /// <summary>
    /// Reports the overwrite count as 0 on busy pages, which are built without holding the lock.
    /// </summary>
    private RuntimeRenderedLogPage Page(long next, RuntimeRenderedLogRecord[] rows, long? oldest, long? latest, bool busy, bool stale, long gap, bool hasMore, bool budgetLimited, int? required, int characters)
        => new(Volatile.Read(in _loggerEpoch), Volatile.Read(in _textEpoch), Volatile.Read(in _generation), (RuntimeDiagnosticLogLifecycle)Volatile.Read(in _lifecycle), ProcessOptIn, CaptureEnabled, rows,
            oldest, latest, next, hasMore, gap != 0, gap, busy ? 0 : _overwriteCount, Interlocked.Read(in _dropCount), Interlocked.Read(in _busyDropCount), Interlocked.Read(in _rateLimitedCount),
            Interlocked.Read(in _staleTicketCount), Interlocked.Read(in _inactiveDropCount), Interlocked.Read(in _producerFailureCount), busy, stale, budgetLimited, required, characters);
}

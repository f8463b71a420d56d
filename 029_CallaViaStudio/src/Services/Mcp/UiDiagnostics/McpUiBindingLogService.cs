/*
 * Runs time-limited, bounded captures of binding log metadata from an Avalonia binding log source
 * and hands their events to callers page by page through a sequence cursor. Start checks bounds,
 * access and source attachment, registers the capture, subscribes Record, and only then activates
 * it with a monotonic deadline and a one-shot timer. Poll and Stop call Refresh first, so changes
 * to access, source or expiry end the capture before a snapshot is taken. Each ending goes through
 * End, which queues one CleanupAsync per capture to retire the lease, drain the timer and source,
 * and move published captures into a bounded history. Capture state is read and written under the
 * single _gate lock, while source, access and resolver calls run outside it.
 */
using CallaVia.Studio.Mcp.UiDiagnostics;
using Avalonia;

namespace CallaVia.Studio.Services.Mcp.UiDiagnostics;

internal sealed class McpUiBindingLogService : IDisposable
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Captures that have not finished cleanup, including ended ones; Start refuses a new capture
    /// once eight are here.
    /// </summary>
    private readonly Dictionary<string, Capture> _live = new(StringComparer.Ordinal);
    /// <summary>
    /// Published captures whose cleanup finished, kept so Poll and Stop still find them;
    /// _completedOrder keeps insertion order so CleanupAsync can evict the oldest once MaxHistory
    /// is reached.
    /// </summary>
    private readonly Dictionary<string, Capture> _completed = new(StringComparer.Ordinal);
    private readonly Queue<string> _completedOrder = new();
    private readonly Func<bool> _allowed;
    /// <summary>
    /// Read at Start and stored in the capture; CheckStart and Refresh end the capture when the
    /// current value differs.
    /// </summary>
    private readonly Func<long> _generation;
    private readonly Func<McpAvaloniaBindingLogSource?> _source;
    /// <summary>
    /// Completed while _live is empty; Start swaps in a pending source when the first live capture
    /// is added, and CleanupAsync completes it when the last one is removed.
    /// </summary>
    private TaskCompletionSource _idle;
    private bool _disposed;

    /// <summary>
    /// Carries an error code out of the middle of Start so that its catch block can end the
    /// half-built capture and return that code.
    /// </summary>
    private sealed class StartException(string code) : Exception
    {
        internal string Code => code;
    }

    public McpUiBindingLogService(Func<bool> allowed, Func<long> generation, Func<McpAvaloniaBindingLogSource?> source)
    {
        _allowed = allowed;
        _generation = generation;
        _source = source;
        // Starts completed so WaitForIdleAsync returns at once before any capture exists.
        _idle = CompletedSignal();
    }

    /// <summary>
    /// Counts live entries, which include ended captures still waiting for cleanup.
    /// </summary>
    internal int HeldCount { get { using var _ = _gate.EnterScope(); return _live.Count; } }

    internal int CompletedCount { get { using var _ = _gate.EnterScope(); return _completed.Count; } }

    internal int PendingCleanupCount { get { using var _ = _gate.EnterScope(); return _live.Values.Count(capture => capture.Ended); } }

    internal bool IsAvailable
    {
        get
        {
            // An exception from the support check or the source provider is reported as
            // unavailable rather than thrown.
            try { return McpAvalonia12Diagnostics.IsSupported && _source()?.IsAttached == true; }
            catch (Exception) { return false; }
        }
    }

    /// <summary>
    /// Waits until no capture is live, then for the cleanup tasks recorded on completed captures;
    /// the tasks are copied under the lock and awaited outside it, and null CleanupTask values are
    /// filtered out.
    /// </summary>
    internal async Task WaitForIdleAsync(CancellationToken cancellationToken)
    {
        Task liveWork;
        using (_gate.EnterScope()) liveWork = _idle.Task;
        await liveWork.WaitAsync(cancellationToken).ConfigureAwait(false);

        Task[] cleanupWork;
        using (_gate.EnterScope())
            cleanupWork = _completed.Values.Select(capture => capture.CleanupTask).OfType<Task>().ToArray();
        await Task.WhenAll(cleanupWork).WaitAsync(cancellationToken).ConfigureAwait(false);
    }

    internal McpUiDiagnosticsResult Start(int durationMs, int capacity, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // Example: durationMs 0 or 60001, or capacity 300, fails before any capture is created, so
        // there is nothing to end.
        if (durationMs is < 1 or > 60_000 || capacity is < 1 or > 256) return Error("UI_BINDING_LOG_INVALID_ARGUMENT");
        Capture? created = null;
        try
        {
            if (!McpAvalonia12Diagnostics.IsSupported) return Error("UI_BINDING_LOG_UNAVAILABLE");
            // Read before the access check and kept in the capture, so CheckStart detects an
            // access change that happens at any later point in Start.
            var generation = _generation();
            if (!_allowed()) return Error("UI_BINDING_LOG_ACCESS_RETIRED");
            var source = _source();
            if (source?.IsAttached != true) return Error("UI_BINDING_LOG_UNAVAILABLE");

            using (_gate.EnterScope())
            {
                if (_disposed) return Error("UI_BINDING_LOG_ACCESS_RETIRED");
                if (_live.Count >= 8) return Error("UI_BINDING_LOG_LIMIT");
                created = new Capture(this, source, generation, capacity);
                // The first live capture makes the idle signal pending until CleanupAsync empties
                // _live again.
                if (_live.Count == 0) _idle = new(TaskCreationOptions.RunContinuationsAsynchronously);
                _live.Add(created.Id, created);
            }

            var capture = created;
            // Record ignores callbacks until Active is set below, so events that arrive between
            // subscribing and activation are not stored.
            var lease = source.Subscribe(metadata => Record(capture, metadata));
            // Stored under the lock because CleanupAsync reads the lease under the lock once Setup
            // completes.
            using (_gate.EnterScope()) created.Lease = lease;
            // Rechecks cancellation, access, generation and source identity after subscribing; a
            // failure throws so the catch blocks end the capture.
            CheckStart(created, cancellationToken);

            using (_gate.EnterScope())
            {
                if (created.Ended || _disposed) throw new StartException("UI_BINDING_LOG_ACCESS_RETIRED");
                created.Started = System.Diagnostics.Stopwatch.GetTimestamp();
                // Deadline in Stopwatch ticks; durationMs is widened to long by Frequency.
                // Example: 5000 ms at 10,000,000 ticks per second gives 50,000,000 ticks after
                // Started.
                created.Deadline = created.Started + durationMs * System.Diagnostics.Stopwatch.Frequency / 1000;
                created.ExpiresAt = DateTimeOffset.UtcNow.AddMilliseconds(durationMs);
                created.Active = true;
                // Arms the one-shot timer; OnTimer re-arms it if it fires before the monotonic
                // deadline.
                created.Timer.Change(durationMs, Timeout.Infinite);
                // Only published captures are moved into the completed history by CleanupAsync; a
                // capture that fails before this point is dropped and later polls as unknown.
                created.Published = true;
            }

            // allowExpired lets a capture that already expired, through a very short duration,
            // still return success, while any other end reason fails the start.
            CheckStart(created, cancellationToken, true);
            Snapshot snapshot;
            // With limit zero no events are returned; hasMore is set if anything was already
            // recorded, otherwise the cursor is the latest sequence.
            using (_gate.EnterScope()) snapshot = SnapshotLocked(created, 0, 0);
            return Result(snapshot);
        }
        catch (OperationCanceledException) when (cancellationToken.IsCancellationRequested)
        {
            // Only cancellation of the caller's token is rethrown, after the capture is ended and
            // cleared.
            if (created is not null) End(created, "start_cancelled", clear: true);
            throw;
        }
        catch (StartException ex)
        {
            if (created is not null) End(created, "start_failed", clear: true);
            return Error(ex.Code);
        }
        catch (Exception)
        {
            // Any other failure, including one from Subscribe, ends the capture and maps to the
            // generic start error.
            if (created is not null) End(created, "start_failed", clear: true);
            return Error("UI_BINDING_LOG_START_FAILED");
        }
        finally
        {
            // Releases CleanupAsync, which waits on Setup, so the lease is retired only after
            // Start has stored it and settled the capture.
            created?.Setup.TrySetResult();
        }
    }

    internal McpUiDiagnosticsResult Poll(string captureId, long afterSequence, int limit, CancellationToken cancellationToken, Func<AvaloniaObject, string?>? resolveNode = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        // afterSequence is the last sequence the caller has seen, with 0 meaning from the start; a
        // page holds 1 to 200 events.
        if (!ValidId(captureId) || afterSequence < 0 || limit is < 1 or > 200) return Error("UI_BINDING_LOG_INVALID_ARGUMENT");
        var capture = Find(captureId);
        if (capture is null) return Error("UI_BINDING_LOG_UNKNOWN");
        // May end the capture, so the snapshot reflects the current access, source and expiry.
        Refresh(capture);
        Snapshot snapshot;
        using (_gate.EnterScope())
        {
            // A cursor beyond the latest assigned sequence cannot come from an earlier response.
            if (afterSequence > capture.Latest) return Error("UI_BINDING_LOG_INVALID_ARGUMENT");
            snapshot = SnapshotLocked(capture, afterSequence, limit);
        }
        McpUiDiagnosticsResult result;
        // The resolver runs outside the lock on the copied snapshot, so it can take any time and
        // the capture can change meanwhile.
        try { result = Result(snapshot, resolveNode); }
        catch (Exception)
        {
            // A resolver failure still refreshes the capture, and cancellation of the caller's
            // token takes precedence over the mapping error.
            Refresh(capture);
            cancellationToken.ThrowIfCancellationRequested();
            return Error("UI_BINDING_LOG_MAPPING_FAILED");
        }
        cancellationToken.ThrowIfCancellationRequested();
        Refresh(capture);
        var withheld = false;
        using (_gate.EnterScope())
        {
            // Revision moves on every clear and on the first end; after a clear the resolved
            // result may still hold discarded events.
            if (snapshot.Revision != capture.Revision)
            {
                // The capture changed while the resolver ran. Take a fresh snapshot and
                // bypass the resolver instead of reusing stale mappings.
                snapshot = SnapshotLocked(capture, afterSequence, limit);
                withheld = true;
            }
        }
        // In the refreshed result every nodeIdState is not_requested.
        return withheld ? Result(snapshot) : result;
    }

    internal McpUiDiagnosticsResult Stop(string captureId, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!ValidId(captureId)) return Error("UI_BINDING_LOG_INVALID_ARGUMENT");
        var capture = Find(captureId);
        if (capture is null) return Error("UI_BINDING_LOG_UNKNOWN");
        Refresh(capture);
        // Stop does not clear the buffer, so the events stay pollable; an already ended capture
        // keeps its first reason.
        End(capture, "stopped", clear: false);
        Snapshot snapshot;
        // Using Latest as the cursor with limit zero returns status only: no events, no gap, and
        // the next sequence equal to Latest.
        using (_gate.EnterScope()) snapshot = SnapshotLocked(capture, capture.Latest, 0);
        return Result(snapshot);
    }

    /// <summary>
    /// Ends and clears every live capture, and also clears the buffers of completed ones, which can
    /// still be found.
    /// </summary>
    internal void RetireAll() => EndAll("access_changed", disposing: false);

    /// <summary>
    /// Also sets _disposed, so a later Start fails and a Start already under way aborts at its next
    /// check.
    /// </summary>
    public void Dispose() => EndAll("disposed", disposing: true);

    private void CheckStart(Capture capture, CancellationToken cancellationToken, bool allowExpired = false)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (!_allowed() || _generation() != capture.Generation) throw new StartException("UI_BINDING_LOG_ACCESS_RETIRED");
        var source = _source();
        // A provider that now returns a different source instance counts as unavailable even if
        // that instance is attached.
        if (!ReferenceEquals(source, capture.Source) || source?.IsAttached != true) throw new StartException("UI_BINDING_LOG_UNAVAILABLE");
        cancellationToken.ThrowIfCancellationRequested();
        using var _ = _gate.EnterScope();
        if (_disposed || (capture.Ended && (!allowExpired || capture.EndReason != "expired"))) throw new StartException("UI_BINDING_LOG_ACCESS_RETIRED");
    }

    private Capture? Find(string captureId)
    {
        using var _ = _gate.EnterScope();
        // CleanupAsync removes a capture from _live and adds it to _completed under one lock, so a
        // published capture is always found in one of the two.
        return _live.TryGetValue(captureId, out var live) || _completed.TryGetValue(captureId, out live) ? live : null;
    }

    private void Refresh(Capture capture)
    {
        try
        {
            // Access and source changes clear the buffer; expiry does not, so expired events stay
            // readable.
            if (!_allowed() || _generation() != capture.Generation) { End(capture, "access_changed", clear: true); return; }
            if (!ReferenceEquals(_source(), capture.Source) || !capture.Source.IsAttached) { End(capture, "source_detached", clear: true); return; }
        }
        catch (Exception) { End(capture, "access_check_failed", clear: true); return; }
        if (capture.Lease?.CallbackFailed == true) { End(capture, "source_callback_failed", clear: true); return; }
        bool expired;
        using (_gate.EnterScope())
            expired = capture.Active && System.Diagnostics.Stopwatch.GetTimestamp() >= capture.Deadline;
        if (expired) End(capture, "expired", clear: false);
    }

    private void Record(Capture capture, McpAvaloniaBindingLogSource.Metadata metadata)
    {
        bool expired;
        using (_gate.EnterScope())
        {
            // Callbacks before activation or after the end are ignored without counting a drop.
            if (capture.Ended || !capture.Active) return;
            var now = System.Diagnostics.Stopwatch.GetTimestamp();
            if (now >= capture.Deadline) expired = true;
            else
            {
                // The sequence is taken before the rate check, so an event dropped for rate still
                // uses a number and shows up as a cursor gap.
                var sequence = ++capture.Latest;
                // RateTicks is a circular queue of accepted timestamps; entries one second old or
                // more are removed from its head.
                while (capture.RateCount != 0 &&
                    now - capture.RateTicks[capture.RateHead] >= System.Diagnostics.Stopwatch.Frequency)
                {
                    capture.RateHead = (capture.RateHead + 1) % capture.RateTicks.Length;
                    capture.RateCount--;
                }
                // Example: 256 events accepted within the last second make the 257th a rate drop
                // until the oldest timestamp ages out.
                if (capture.RateCount >= Capture.MaxRecordAttemptsPerSecond) { capture.DropRate++; return; }
                capture.RateTicks[(capture.RateHead + capture.RateCount) % capture.RateTicks.Length] = now;
                capture.RateCount++;
                // Head marks the oldest retained event. Example: capacity 3 holding 1, 2, 3 at
                // Head 0 writes 4 at index 0 and moves Head to 1, leaving 2, 3, 4 and one capacity
                // drop.
                var index = (capture.Head + capture.Count) % capture.Ring.Length;
                if (capture.Count == capture.Ring.Length) { capture.Head = (capture.Head + 1) % capture.Ring.Length; capture.DropCapacity++; }
                else capture.Count++;
                capture.Ring[index] = new(sequence, DateTimeOffset.UtcNow, now, metadata);
                expired = false;
            }
        }
        // An event at or past the deadline is discarded and ends the capture as expired without
        // clearing it.
        if (expired) End(capture, "expired", clear: false);
    }

    private void OnTimer(Capture capture)
    {
        using (_gate.EnterScope())
        {
            if (capture.Ended) return;
            var remaining = capture.Deadline - System.Diagnostics.Stopwatch.GetTimestamp();
            // A timer that fires early is re-armed for the remaining time, rounded up to whole
            // milliseconds and at least 1; example: 15,000 ticks left at 10,000,000 per second
            // re-arms for 2 ms.
            if (remaining > 0)
            {
                capture.Timer.Change((int)Math.Max(1, Math.Ceiling(remaining * 1000.0 / System.Diagnostics.Stopwatch.Frequency)), Timeout.Infinite);
                return;
            }
        }
        End(capture, "expired", clear: false);
    }

    private void EndAll(string reason, bool disposing)
    {
        Capture[] live;
        using (_gate.EnterScope())
        {
            // Set before the live set is copied, so a Start running concurrently fails its later
            // _disposed checks.
            if (disposing) _disposed = true;
            live = _live.Values.ToArray();
            foreach (var capture in _completed.Values) ClearLocked(capture);
        }
        // Ends each capture outside the lock, working on the copied array because cleanup removes
        // entries from _live.
        foreach (var capture in live) End(capture, reason, clear: true);
    }

    private void End(Capture capture, string reason, bool clear)
    {
        var queueCleanup = false;
        Task cleanupTask;
        using (_gate.EnterScope())
        {
            // Clearing is applied even when the capture already ended, so a later access change
            // wipes a stopped or expired buffer.
            if (clear) ClearLocked(capture);
            // The first end reason is kept, and Revision moves only on that first end.
            if (!capture.Ended) { capture.Ended = true; capture.Active = false; capture.EndReason = reason; capture.Revision++; }
            // Cleanup starts at most once per capture, however many times End runs.
            if (!capture.CleanupQueued) { capture.CleanupQueued = true; queueCleanup = true; }
        }
        if (!queueCleanup) return;

        cleanupTask = CleanupAsync(capture);
        using (_gate.EnterScope()) capture.CleanupTask = cleanupTask;
    }

    private async Task CleanupAsync(Capture capture)
    {
        try
        {
            // Wait until the owning start operation has finished before retiring its lease.
            await capture.Setup.Task.ConfigureAwait(false);
            McpAvaloniaBindingLogSource.Lease? lease;
            using (_gate.EnterScope()) lease = capture.Lease;
            // Retires the lease, then waits for the timer disposal and the lease drain together.
            lease?.Retire();
            await Task.WhenAll(capture.Timer.DisposeAsync().AsTask(), lease?.Drain ?? Task.CompletedTask).ConfigureAwait(false);
            using (_gate.EnterScope())
            {
                capture.TimerDrained = true;
                capture.SourceDrained = true;
                capture.CleanupComplete = true;
                _live.Remove(capture.Id);
                if (capture.Published)
                {
                    // Evicts the oldest ids until fewer than 16 remain; an evicted capture then
                    // polls as unknown.
                    while (_completed.Count >= Capture.MaxHistory && _completedOrder.TryDequeue(out var older))
                        _completed.Remove(older);
                    _completed[capture.Id] = capture;
                    _completedOrder.Enqueue(capture.Id);
                }
                if (_live.Count == 0) _idle.TrySetResult();
            }
        }
        catch (Exception) { using (_gate.EnterScope()) capture.CleanupIssue = "binding_log_cleanup_failed"; }
    }

    /// <summary>
    /// Caller must hold _gate. Drops the retained events and the rate window but keeps Latest and
    /// the drop counters, so sequences keep rising after a clear.
    /// </summary>
    private static void ClearLocked(Capture capture)
    {
        Array.Clear(capture.Ring);
        Array.Clear(capture.RateTicks);
        capture.Count = capture.Head = capture.RateHead = capture.RateCount = 0;
        capture.Revision++;
    }

    /// <summary>
    /// Caller must hold _gate. Example: after 2, ring holding 4, 5, 6, limit 2 returns 4 and 5 with
    /// gap true because 3 is missing, hasMore true and next 5.
    /// </summary>
    private static Snapshot SnapshotLocked(Capture capture, long after, int limit)
    {
        var events = new List<EventSlot>(Math.Min(capture.Count, limit));
        var hasMore = false;
        // The requested sequence is the cursor; resume immediately after it.
        var next = after;
        var gap = false;
        // Iterate from the oldest retained entry.
        foreach (var offset in Enumerable.Range(0, capture.Count))
        {
            var slot = capture.Ring[(capture.Head + offset) % capture.Ring.Length];
            if (slot.Sequence <= after) continue;
            if (events.Count >= limit) { hasMore = true; break; }
            if (slot.Sequence > next + 1) gap = true;
            events.Add(slot);
            next = slot.Sequence;
        }

        if (!hasMore)
        {
            // With no further page, any sequence after the last returned event was dropped:
            // report it as a gap and advance the cursor to the latest sequence.
            gap |= capture.Latest > next;
            next = capture.Latest;
        }

        // With nothing retained the first available sequence is one past Latest, so a new capture
        // reports 1 and a cleared one reports the next unassigned number.
        var first = capture.Count == 0 ? capture.Latest + 1 : capture.Ring[capture.Head].Sequence;
        // PendingCleanup is true from End until CleanupAsync finishes.
        return new(capture.Id, capture.Ended ? "ended" : "active", capture.EndReason,
            events.ToArray(), first, capture.Latest, next, gap, hasMore,
            capture.DropRate, capture.DropCapacity, capture.Ended && !capture.CleanupComplete,
            capture.CleanupComplete, capture.TimerDrained,
            capture.SourceDrained, capture.ExpiresAt, capture.CleanupIssue, capture.Revision);
    }

    private static McpUiDiagnosticsResult Result(Snapshot snapshot, Func<AvaloniaObject, string?>? resolveNode = null) =>
        McpUiDiagnosticsResult.Success(new
        {
            captureId = snapshot.CaptureId,
            state = snapshot.State,
            endReason = snapshot.EndReason,
            events = snapshot.Events.Select(evt =>
            {
                string? nodeId = null;
                // Without a resolver each event reports not_requested; with one, a collected weak
                // target stays target_collected.
                var nodeIdState = resolveNode is null ? "not_requested" : "target_collected";
                if (resolveNode is not null && evt.Metadata.Target.TryGetTarget(out var target))
                {
                    nodeId = resolveNode(target);
                    // A resolved id must be 1 to 128 ASCII letters, digits, colons, underscores,
                    // hyphens or dots; anything else is reported as unavailable.
                    if (nodeId is not { Length: > 0 and <= 128 } || nodeId.Any(character =>
                        !char.IsAsciiLetterOrDigit(character) && character is not ':' and not '_' and not '-' and not '.'))
                        nodeId = null;
                    nodeIdState = nodeId is null ? "unavailable" : "current";
                }
                // TimestampTicks are monotonic and meaningful only within this capture.
                return new
                {
                    sequence = evt.Sequence,
                    timestampUtc = evt.TimestampUtc,
                    timestampTicks = evt.TimestampTicks,
                    templateKind = evt.Metadata.TemplateKind,
                    level = evt.Metadata.Level,
                    source = evt.Metadata.SourceType,
                    property = evt.Metadata.PropertyName,
                    ownerType = evt.Metadata.OwnerType,
                    nodeId,
                    nodeIdState,
                    bindingObjectContentTransferred = false,
                    valueContentTransferred = false
                };
            }).ToArray(),
            firstAvailableSequence = snapshot.FirstAvailableSequence,
            latestSequence = snapshot.LatestSequence,
            nextSequence = snapshot.NextSequence,
            cursorGap = snapshot.CursorGap,
            hasMore = snapshot.HasMore,
            dropRate = snapshot.DropRate,
            dropCapacity = snapshot.DropCapacity,
            dropTotal = snapshot.DropRate + snapshot.DropCapacity,
            pendingCleanup = snapshot.PendingCleanup,
            cleanupComplete = snapshot.CleanupComplete,
            timerDrained = snapshot.TimerDrained,
            sourceDrained = snapshot.SourceDrained,
            expiresAtUtc = snapshot.ExpiresAtUtc,
            cleanupIssue = snapshot.CleanupIssue,
            clock = "dotnet_stopwatch",
            clockFrequency = System.Diagnostics.Stopwatch.Frequency,
            exceptionContentTransferred = false,
            bindingObjectContentTransferred = false,
            eventTypeTransferred = false,
            valueContentTransferred = false,
            rootContentTransferred = false,
            automatic = true
        });

    /// <summary>
    /// Accepts only the N format that Capture.Id produces: 32 hex digits without separators.
    /// </summary>
    private static bool ValidId(string? captureId) =>
        Guid.TryParseExact(captureId, "N", out var parsed) && parsed != Guid.Empty;

    /// <summary>
    /// All errors share one generic message; only the code tells them apart.
    /// </summary>
    private static McpUiDiagnosticsResult Error(string code) =>
        McpUiDiagnosticsResult.Error(code, "The binding metadata capture request could not be completed. Check identity, bounds, access, source attachment and pending cleanup.");

    private static TaskCompletionSource CompletedSignal()
    {
        var source = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        source.SetResult();
        return source;
    }

    private sealed class Capture
    {
        /// <summary>
        /// Size of the rate window and the most events accepted in any one-second span.
        /// </summary>
        internal const int MaxRecordAttemptsPerSecond = 256;
        internal const int MaxHistory = 16;

        internal Capture(McpUiBindingLogService owner, McpAvaloniaBindingLogSource source, long generation, int capacity)
        {
            Source = source;
            Generation = generation;
            Ring = new EventSlot[capacity];
            // The timer starts disarmed; Start arms it once the capture is active, and
            // CleanupAsync disposes it.
            Timer = new(_ => owner.OnTimer(this), null, Timeout.Infinite, Timeout.Infinite);
        }

        internal string Id { get; } = Guid.NewGuid().ToString("N");
        internal McpAvaloniaBindingLogSource Source { get; }
        internal long Generation { get; }
        internal EventSlot[] Ring { get; }
        internal long[] RateTicks { get; } = new long[MaxRecordAttemptsPerSecond];
        /// <summary>
        /// Completed in Start's finally block; CleanupAsync waits on it.
        /// </summary>
        internal TaskCompletionSource Setup { get; } = new(TaskCreationOptions.RunContinuationsAsynchronously);
        internal McpAvaloniaBindingLogSource.Lease? Lease;
        internal Task? CleanupTask;
        internal Timer Timer { get; }
        // Monotonic time owns operational duration; UTC remains publication/provenance metadata.
        internal long Started;
        internal long Deadline;
        internal int RateHead;
        internal int RateCount;
        internal DateTimeOffset ExpiresAt;
        internal bool Active, Ended, Published, CleanupQueued;
        internal bool CleanupComplete, TimerDrained, SourceDrained;
        internal string? EndReason;
        internal string? CleanupIssue;
        internal int Head, Count;
        /// <summary>
        /// Last sequence assigned, including numbers dropped for rate; clearing never resets it.
        /// </summary>
        internal long Latest;
        internal long DropRate, DropCapacity, Revision;
    }

    private sealed record EventSlot(
        long Sequence,
        DateTimeOffset TimestampUtc,
        long TimestampTicks,
        McpAvaloniaBindingLogSource.Metadata Metadata);

    /// <summary>
    /// Taken under the lock so that Result can build the response outside it.
    /// </summary>
    private sealed record Snapshot(
        string CaptureId,
        string State,
        string? EndReason,
        EventSlot[] Events,
        long FirstAvailableSequence,
        long LatestSequence,
        long NextSequence,
        bool CursorGap,
        bool HasMore,
        long DropRate,
        long DropCapacity,
        bool PendingCleanup,
        bool CleanupComplete,
        bool TimerDrained,
        bool SourceDrained,
        DateTimeOffset ExpiresAtUtc,
        string? CleanupIssue,
        long Revision);
}

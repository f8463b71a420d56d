
/*
 * Tracks output metrics sessions from registration to completion, keeping live sessions in a
 * dictionary and in a linked list in registration order, and keeping finished sessions'
 * observations in a bounded queue. Every membership change happens under one lock and advances a
 * revision counter, which paged readers use to detect stale cursors and concurrent changes.
 * Register creates sessions. Complete moves a session's final observation into the terminal queue
 * and evicts the oldest when the queue is full, while RemoveActive drops a session and retains
 * nothing. TryCapturePublishedPage never blocks: it copies references under the lock and reads
 * live session values after releasing it. Snapshot returns live and retained observations sorted
 * by session id, together with the eviction count.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

internal sealed class OutputRuntimeMetricsRegistry
{
    /// <summary>
    /// Besides being the default retention, this is also the fixed upper bound on page size in
    /// TryCapturePublishedPage, whatever capacity is configured.
    /// </summary>
    private const int DefaultTerminalRetentionCapacity = 64;

    private readonly Lock _lock = new();
    private readonly Dictionary<long, OutputRuntimeMetricsSession> _active = new();
    /// <summary>
    /// Holds the same sessions as _active, in registration order, so that pages can walk them in a
    /// stable sequence.
    /// </summary>
    private readonly LinkedList<OutputRuntimeMetricsSession> _publishedActive = new();
    /// <summary>
    /// Maps a session id to its list node so removal does not need to scan the list; it must change
    /// together with _publishedActive.
    /// </summary>
    private readonly Dictionary<long, LinkedListNode<OutputRuntimeMetricsSession>> _publishedActiveNodes = new();
    /// <summary>
    /// Oldest first; Complete keeps it at or below _terminalRetentionCapacity.
    /// </summary>
    private readonly Queue<OutputRuntimeMetricsObservation> _terminal = new();
    private readonly int _terminalRetentionCapacity;
    /// <summary>
    /// Invoked after the page lock is released and before live sessions are read.
    /// </summary>
    private readonly Action? _publishedMembershipCaptured;
    private long _nextSessionId;
    private long _terminalSnapshotEvictions;
    /// <summary>
    /// Written with Volatile so that readers that skip or fail the lock see a current value.
    /// </summary>
    private long _membershipRevision;

    internal OutputRuntimeMetricsRegistry(
        int terminalRetentionCapacity = DefaultTerminalRetentionCapacity,
        Action? publishedMembershipCaptured = null)
    {
        // A capacity of zero would make Complete's eviction loop dequeue from an empty queue.
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(terminalRetentionCapacity);
        _terminalRetentionCapacity = terminalRetentionCapacity;
        _publishedMembershipCaptured = publishedMembershipCaptured;
    }

    internal OutputRuntimeMetricsSession Register(
        int outputId,
        OutputSessionKind kind,
        OutputRuntimeMetricsConcurrencyHooks? concurrencyHooks = null,
        RecordingStartupMetrics? recordingStartup = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputId);
        if (!Enum.IsDefined(kind))
        {
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Unsupported output runtime metrics kind.");
        }

        using var _ = _lock.EnterScope();
        // Ids start at 1 and only grow; checked throws on overflow instead of wrapping into a
        // duplicate id.
        var sessionId = checked(_nextSessionId + 1);
        _nextSessionId = sessionId;
        var session = new OutputRuntimeMetricsSession(
            this,
            sessionId,
            outputId,
            kind,
            concurrencyHooks,
            recordingStartup);
        _active.Add(sessionId, session);
        var node = _publishedActive.AddLast(session);
        _publishedActiveNodes.Add(sessionId, node);
        // The session enters all three collections under the same lock before the revision moves,
        // so readers never see a partial membership.
        AdvanceMembershipRevision();
        return session;
    }

    internal OutputRuntimePublishedPage TryCapturePublishedPage(
        int offset,
        int limit,
        long? expectedRevision,
        CancellationToken cancellationToken)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        // Offsets above 4096 are rejected, which is why the page is marked truncated rather than
        // given a next offset past that point.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, 4096);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(limit, DefaultTerminalRetentionCapacity);
        if (expectedRevision is < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(expectedRevision));
        }

        cancellationToken.ThrowIfCancellationRequested();
        // Under contention the reader gets a Busy page with no items and no total instead of
        // waiting.
        if (!_lock.TryEnter())
        {
            cancellationToken.ThrowIfCancellationRequested();
            return new OutputRuntimePublishedPage(
                Volatile.Read(ref _membershipRevision),
                offset,
                null,
                null,
                Busy: true,
                StaleCursor: false,
                Truncated: false,
                MembershipChangedDuringRead: false,
                [],
                null);
        }

        OutputRuntimeMetricsSession?[] liveDescriptors;
        OutputRuntimePublishedObservation[] slots;
        long revision;
        long evictionSnapshot;
        int total;
        int? nextOffset;
        bool truncated;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            revision = _membershipRevision;
            evictionSnapshot = _terminalSnapshotEvictions;
            // Positions run over live sessions first and then terminal observations.
            total = checked(_active.Count + _terminal.Count);
            // A null expectedRevision skips this check, while a mismatch returns the total but no
            // items so the caller can restart.
            if (expectedRevision is { } expected && expected != revision)
            {
                cancellationToken.ThrowIfCancellationRequested();
                return new OutputRuntimePublishedPage(
                    revision,
                    offset,
                    total,
                    null,
                    Busy: false,
                    StaleCursor: true,
                    Truncated: false,
                    MembershipChangedDuringRead: false,
                    [],
                    evictionSnapshot);
            }

            // For example, with total 10, offset 8 and limit 5, this selects 2, and offset 12
            // selects 0.
            var selected = Math.Min(limit, Math.Max(0, total - offset));
            // Both arrays share an index: live positions get a descriptor now and a slot later,
            // while terminal positions get a slot now and keep a null descriptor.
            liveDescriptors = new OutputRuntimeMetricsSession[selected];
            slots = new OutputRuntimePublishedObservation[selected];
            var scanned = 0;
            var slotCount = 0;
            // Copy descriptors only while both sets are protected.
            if (selected > 0)
            {
                for (var node = _publishedActive.First; node is not null; node = node.Next)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    // scanned keeps counting across both loops, so offset applies to the combined
                    // sequence.
                    if (scanned++ < offset)
                    {
                        continue;
                    }
                    liveDescriptors[slotCount++] = node.Value;
                    if (slotCount == selected)
                    {
                        break;
                    }
                }

                if (slotCount < selected)
                {
                    foreach (var observation in _terminal)
                    {
                        cancellationToken.ThrowIfCancellationRequested();
                        if (scanned++ < offset)
                        {
                            continue;
                        }
                        slots[slotCount++] = OutputRuntimePublishedObservation.FromTerminal(observation);
                        if (slotCount == selected)
                        {
                            break;
                        }
                    }
                }
            }
            // For example, offset 0, limit 64 and total 100 give nextOffset 64, whereas offset
            // 4090, 10 selected and total 20 exceed 4096 and give Truncated with no nextOffset.
            var returnedUpperBound = offset + selected;
            var moreRetained = returnedUpperBound < total;
            truncated = moreRetained && returnedUpperBound > 4096;
            nextOffset = moreRetained && !truncated ? returnedUpperBound : null;
        }
        finally
        {
            _lock.Exit();
        }

        _publishedMembershipCaptured?.Invoke();
        // Maintain the retained membership order while reading its private slots lock-free.
        cancellationToken.ThrowIfCancellationRequested();
        // Live values are read without the lock, so they may be newer than the captured
        // membership.
        for (var i = 0; i < liveDescriptors.Length; i++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var live = liveDescriptors[i];
            if (live is not null)
            {
                slots[i] = live.ReadPublished();
            }
        }

        cancellationToken.ThrowIfCancellationRequested();
        return new OutputRuntimePublishedPage(
            revision,
            offset,
            total,
            nextOffset,
            Busy: false,
            StaleCursor: false,
            Truncated: truncated,
            MembershipChangedDuringRead: Volatile.Read(ref _membershipRevision) != revision,
            slots,
            evictionSnapshot);
    }

    internal OutputRuntimeMetricsRegistrySnapshot Snapshot()
    {
        OutputRuntimeMetricsSession[] activeSessions;
        OutputRuntimeMetricsObservation[] retainedTerminal;
        long evictions;
        using (_lock.EnterScope())
        {
            activeSessions = _active.Values.OrderBy(session => session.SessionId).ToArray();
            retainedTerminal = _terminal.ToArray();
            evictions = _terminalSnapshotEvictions;
        }

        var observations = new OutputRuntimeMetricsObservation[activeSessions.Length + retainedTerminal.Length];
        for (var i = 0; i < activeSessions.Length; i++)
        {
            // Observe runs outside the lock on sessions that may already have completed.
            observations[i] = activeSessions[i].Observe();
        }
        Array.Copy(retainedTerminal, 0, observations, activeSessions.Length, retainedTerminal.Length);
        // Terminal ids can be lower than live ones because sessions complete out of registration
        // order, hence the final merge sort.
        Array.Sort(observations, static (left, right) => left.SessionId.CompareTo(right.SessionId));
        return new OutputRuntimeMetricsRegistrySnapshot(observations, evictions);
    }

    internal void Complete(
        OutputRuntimeMetricsSession session,
        OutputRuntimeMetricsObservation observation)
    {
        using var _ = _lock.EnterScope();
        // A repeated Complete, or one after RemoveActive, is ignored and its observation is
        // dropped.
        if (!_active.Remove(session.SessionId))
        {
            return;
        }

        RemovePublishedActive(session.SessionId);
        // This evicts oldest entries until there is room, counting each one so readers can tell
        // the history was cut.
        while (_terminal.Count >= _terminalRetentionCapacity)
        {
            _terminal.Dequeue();
            _terminalSnapshotEvictions = checked(_terminalSnapshotEvictions + 1);
        }

        _terminal.Enqueue(observation);
        AdvanceMembershipRevision();
    }

    internal void RemoveActive(long sessionId)
    {
        using var _ = _lock.EnterScope();
        // Removal keeps no terminal record, and the revision advances only when a session was
        // actually present.
        if (_active.Remove(sessionId))
        {
            RemovePublishedActive(sessionId);
            AdvanceMembershipRevision();
        }
    }

    /// <summary>
    /// Callers hold the lock, so the plain read is consistent, and the volatile write serves
    /// lock-free readers.
    /// </summary>
    private void AdvanceMembershipRevision() =>
        Volatile.Write(ref _membershipRevision, checked(_membershipRevision + 1));

    /// <summary>
    /// The caller must hold the lock.
    /// </summary>
    private void RemovePublishedActive(long sessionId)
    {
        if (_publishedActiveNodes.Remove(sessionId, out var node))
        {
            _publishedActive.Remove(node);
        }
    }
}

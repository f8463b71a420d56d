/*
 * Keeps one diagnostics journal for each registered audio driver and serves them either as paged
 * published statuses or as full snapshots. Register and Unregister change membership under one
 * lock and bump a revision counter. Journals are held in an id-keyed dictionary and also in a
 * linked list kept in registration order, with a node map so removal needs no search. Paging holds
 * the lock only long enough to pin the journal references for one page. It then reads their
 * statuses outside the lock and reports whether membership changed in the meantime.
 */
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Output;

internal sealed class AudioDiagnosticsRegistry
{
    private readonly Lock _sync = new();
    private readonly Dictionary<int, AudioDiagnosticsJournal> _journals = [];
    private readonly LinkedList<AudioDiagnosticsJournal> _membership = [];
    private readonly Dictionary<int, LinkedListNode<AudioDiagnosticsJournal>> _membershipNodes = [];
    private readonly int _journalCapacity;
    private readonly int _historyCapacity;
    /// <summary>
    /// Invoked by TryCapturePublishedPage after the lock is released and before any pinned journal
    /// is read.
    /// </summary>
    private readonly Action? _publishedMembershipCaptured;
    /// <summary>
    /// Last issued driver id. Ids start at 1 and are never reused; Register throws
    /// OverflowException once the int range is used up.
    /// </summary>
    private int _nextId;
    /// <summary>
    /// Bumped by every Register and by every Unregister that removed a journal.
    /// TryCapturePublishedPage reads it both inside and outside the lock, hence the Interlocked
    /// access.
    /// </summary>
    private long _membershipRevision;

    internal AudioDiagnosticsRegistry(
        int journalCapacity = 2048,
        int historyCapacity = 600,
        Action? publishedMembershipCaptured = null)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(journalCapacity);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(historyCapacity);
        _journalCapacity = journalCapacity;
        _historyCapacity = historyCapacity;
        _publishedMembershipCaptured = publishedMembershipCaptured;
    }

    internal (int DriverId, AudioDiagnosticsJournal Journal) Register()
    {
        using var _ = _sync.EnterScope();
        var driverId = checked(++_nextId);
        var journal = new AudioDiagnosticsJournal(driverId, _journalCapacity, _historyCapacity);
        _journals.Add(driverId, journal);
        // List order is registration order, and the page offsets in TryCapturePublishedPage index
        // into it.
        _membershipNodes.Add(driverId, _membership.AddLast(journal));
        Interlocked.Increment(ref _membershipRevision);
        return (driverId, journal);
    }

    internal void Unregister(int driverId)
    {
        using var _ = _sync.EnterScope();
        // An unknown or already removed id is a no-op and leaves the revision unchanged.
        if (_journals.Remove(driverId))
        {
            _membership.Remove(_membershipNodes[driverId]);
            _membershipNodes.Remove(driverId);
            Interlocked.Increment(ref _membershipRevision);
        }
    }

    internal AudioDiagnosticsPublishedPage TryCapturePublishedPage(
        int offset,
        int limit,
        long? expectedRevision,
        CancellationToken cancellationToken = default)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(offset);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(offset, 4096);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(limit);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(limit, 64);
        if (expectedRevision is < 0)
            throw new ArgumentOutOfRangeException(nameof(expectedRevision));

        cancellationToken.ThrowIfCancellationRequested();

        // Never waits: while Register, Unregister or another capture holds the lock, it returns a
        // Busy page with no revision, no total and no statuses.
        if (!_sync.TryEnter())
        {
            cancellationToken.ThrowIfCancellationRequested();
            return new AudioDiagnosticsPublishedPage(
                RegistryRevision: null,
                offset,
                TotalCount: null,
                NextOffset: null,
                Busy: true,
                false,
                false,
                false,
                Array.Empty<AudioDiagnosticsPublishedStatus>());
        }

        AudioDiagnosticsJournal[] pinnedJournals;
        long revisionBeforePublish;
        int total;
        int? nextOffset;
        bool pageLimitExceeded;
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            revisionBeforePublish = Interlocked.Read(ref _membershipRevision);
            total = _membership.Count;
            // A stale expected revision yields an empty page carrying the current revision and
            // total, with the first unnamed flag set, so the caller gets no page shifted by
            // membership changes.
            if (expectedRevision is { } expected && expected != revisionBeforePublish)
            {
                return new AudioDiagnosticsPublishedPage(
                    revisionBeforePublish,
                    offset,
                    total,
                    NextOffset: null,
                    Busy: false,
                    true,
                    false,
                    false,
                    Array.Empty<AudioDiagnosticsPublishedStatus>());
            }

            // With total 10, offset 8 and limit 64, count is 2; an offset of 12 gives count 0 and
            // an empty page.
            var count = Math.Min(limit, Math.Max(0, total - offset));
            pinnedJournals = new AudioDiagnosticsJournal[count];
            if (count > 0)
            {
                var node = _membership.First;
                // Walks from the head past offset nodes, so cost grows with offset; the 4096 cap
                // on offset bounds that walk.
                for (var position = 0; position < offset + count; position++)
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (position >= offset)
                    {
                        pinnedJournals[position - offset] = node!.Value;
                    }
                    node = node!.Next;
                }
            }

            var nextOffsetCandidate = offset + count;
            // With offset 4096, limit 64 and total 5000, the candidate is 4160. That is above
            // 4096, so the limit flag is set and no next offset is returned, because it would be
            // rejected on the next call.
            pageLimitExceeded = nextOffsetCandidate < total
                && nextOffsetCandidate > 4096;
            nextOffset = nextOffsetCandidate < total
                && !pageLimitExceeded
                ? nextOffsetCandidate
                : null;
        }
        finally
        {
            _sync.Exit();
        }

        cancellationToken.ThrowIfCancellationRequested();
        _publishedMembershipCaptured?.Invoke();
        cancellationToken.ThrowIfCancellationRequested();

        var statuses = new AudioDiagnosticsPublishedStatus[pinnedJournals.Length];
        // Journals unregistered after pinning are still read, which is why membership is rechecked
        // afterwards.
        for (var index = 0; index < pinnedJournals.Length; index++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            pinnedJournals[index].TryReadPublishedStatus(out statuses[index], cancellationToken);
        }
        cancellationToken.ThrowIfCancellationRequested();

        // The final flag reports whether membership changed between pinning and the end of the
        // status reads.
        var revisionAfterPublish = Interlocked.Read(ref _membershipRevision);
        return new AudioDiagnosticsPublishedPage(
            revisionBeforePublish,
            offset,
            total,
            nextOffset,
            Busy: false,
            false,
            pageLimitExceeded,
            revisionAfterPublish != revisionBeforePublish,
            statuses);
    }

    internal IReadOnlyList<AudioDiagnosticsSnapshot> CaptureSnapshots(bool includeHistory)
    {
        AudioDiagnosticsJournal[] journals;
        using (_sync.EnterScope())
        {
            // Only the references are copied under the lock; the snapshots are taken outside it,
            // all stamped with one shared capture time.
            journals = _journals.Values.ToArray();
        }

        var capturedAt = MonotonicClock.NowNs;
        return Array.AsReadOnly(journals
            .Select(journal => journal.CaptureSnapshot(capturedAt, includeHistory))
            .ToArray());
    }
}

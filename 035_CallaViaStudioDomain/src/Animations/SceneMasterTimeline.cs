/*
 * Keeps master triggers in an immutable array sorted by Time, with a version counter bumped on
 * each change. Writers replace the array reference. Readers copy that reference once, so an
 * enumeration keeps seeing the array it started with.
 */
using System.Collections.Immutable;
using System;
using System.Collections.Generic;
using System.Threading;
using System.Runtime.CompilerServices;

namespace CallaVia.Studio.Domain.Animations;

public sealed class SceneMasterTimeline
{
    private ImmutableArray<MasterTrigger> _triggers = [];
    private long _version;

    public ImmutableArray<MasterTrigger> Triggers => _triggers;
    public long Version => Interlocked.Read(ref _version);
    public bool AutoLoop { get; set; }
    public TimeSpan Duration { get; set; } = TimeSpan.FromSeconds(10);
    public bool IsEmpty => _triggers.IsEmpty;
    public int Count => _triggers.Length;

    /// <summary>
    /// Inserts after any triggers with the same time, so equal times keep insertion order, and
    /// returns the index used.
    /// </summary>
    public int Add(MasterTrigger trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        int idx = FindInsertIndex(_triggers, trigger.Time);
        _triggers = _triggers.Insert(idx, trigger);
        Interlocked.Increment(ref _version);
        return idx;
    }

    public void RemoveAt(int index)
    {
        _triggers = _triggers.RemoveAt(index);
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// Neither Replace nor ReplaceAll re-sorts. Callers must keep triggers in time order, which
    /// both range queries rely on to stop early.
    /// </summary>
    public void Replace(int index, MasterTrigger trigger)
    {
        ArgumentNullException.ThrowIfNull(trigger);
        _triggers = _triggers.SetItem(index, trigger);
        Interlocked.Increment(ref _version);
    }

    /// <summary>Atomic wholesale replacement.</summary>
    public void ReplaceAll(ImmutableArray<MasterTrigger> snapshot)
    {
        _triggers = snapshot;
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// Clearing an empty timeline leaves the version unchanged.
    /// </summary>
    public void Clear()
    {
        if (_triggers.IsEmpty) return;
        _triggers = [];
        Interlocked.Increment(ref _version);
    }

    /// <summary>
    /// Yields triggers whose Time is at most time, stopping at the first later one.
    /// </summary>
    public IEnumerable<MasterTrigger> GetTriggersUpTo(TimeSpan time)
    {
        var snapshot = _triggers;
        for (int i = 0; i < snapshot.Length; i++)
        {
            if (snapshot[i].Time > time) yield break;
            yield return snapshot[i];
        }
    }

    /// <summary>
    /// Yields triggers with from &lt;= Time &lt; to.
    /// </summary>
    public IEnumerable<MasterTrigger> GetTriggersInRange(TimeSpan from, TimeSpan to)
    {
        var snapshot = _triggers;
        for (int i = 0; i < snapshot.Length; i++)
        {
            var t = snapshot[i].Time;
            if (t >= to) yield break;
            if (t >= from) yield return snapshot[i];
        }
    }

    /// <summary>
    /// Upper-bound binary search; the unsigned shift keeps the midpoint right even if lo + hi
    /// overflows. For times 1s,2s,2s,5s and 2s: mid 2 (2s) sets lo to 3, mid 3 (5s) sets hi to 3,
    /// and the result is 3.
    /// </summary>
    private static int FindInsertIndex(ImmutableArray<MasterTrigger> arr, TimeSpan time)
    {
        int lo = 0, hi = arr.Length;
        while (lo < hi)
        {
            int mid = (lo + hi) >>> 1;
            if (arr[mid].Time <= time) lo = mid + 1;
            else hi = mid;
        }
        return lo;
    }
}

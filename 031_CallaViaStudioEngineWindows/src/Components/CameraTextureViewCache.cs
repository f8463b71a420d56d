/*
 * Caches view bundles keyed by native texture pointer and slice, up to a fixed capacity, and owns
 * every bundle it holds: each is disposed when evicted, swept or cleared. Find marks entries as
 * used with a caller-supplied stamp, Add evicts the entry with the lowest stamp when the cache is
 * full, and SweepStale drops entries that have been idle too long. SetProducer clears the cache
 * whenever the owner, decoder or device values change.
 */
using System.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components;

/// <summary>
/// Retains plane-view pairs for a session's fixed camera textures. All views
/// are dropped when the producer changes.
/// </summary>
internal sealed class CameraTextureViewCache<TViews> where TViews : class, IDisposable
{
    private readonly Entry[] _entries;
    private int _count;
    private long _ownerGeneration;
    private long _decoderGeneration;
    private long _deviceEpoch;
    private long _capacityEvictions;
    private bool _thrashReported;

    public CameraTextureViewCache(int capacity)
    {
        // Capacity must be at least one so the array has a slot for Add to fill after evicting.
        ArgumentOutOfRangeException.ThrowIfLessThan(capacity, 1);
        _entries = new Entry[capacity];
    }

    public int Count => _count;
    public int Capacity => _entries.Length;
    public long CapacityEvictions => _capacityEvictions;

    public bool SetProducer(long ownerGeneration, long decoderGeneration, long deviceEpoch)
    {
        if (ownerGeneration == _ownerGeneration && decoderGeneration == _decoderGeneration &&
            deviceEpoch == _deviceEpoch)
        {
            // An unchanged producer keeps the entries. Clear stores zeros, so SetProducer(0, 0, 0)
            // on a fresh cache returns false.
            return false;
        }
        Clear();
        _ownerGeneration = ownerGeneration;
        _decoderGeneration = decoderGeneration;
        _deviceEpoch = deviceEpoch;
        return true;
    }

    public TViews? Find(nint texture, int slice, long stamp)
    {
        TViews? found = null;
        for (var index = 0; index < _count; index++)
        {
            ref var entry = ref _entries[index];
            // Every entry for the same texture gets the new stamp whatever its slice, so touching
            // one slice keeps its sibling slices from eviction and sweeping. Only the matching
            // slice is returned.
            if (entry.Texture != texture) continue;
            entry.LastBoundStamp = stamp;
            if (entry.Slice == slice) found = entry.Views;
        }
        return found;
    }

    public void Add(nint texture, int slice, long stamp, TViews views)
    {
        ArgumentNullException.ThrowIfNull(views);
        if (_count == _entries.Length)
        {
            // Linear search for the lowest stamp. On ties the earliest index wins.
            var oldest = 0;
            for (var index = 1; index < _count; index++)
            {
                if (_entries[index].LastBoundStamp < _entries[oldest].LastBoundStamp)
                    oldest = index;
            }
            RemoveAt(oldest);
            // Warns once after evictions exceed twice the capacity, e.g. on the ninth eviction
            // with capacity 4. Clear rearms the warning.
            if (++_capacityEvictions > 2L * _entries.Length && !_thrashReported)
            {
                _thrashReported = true;
                Trace.TraceWarning(
                    $"[CameraTextureViewCache] The camera rotates more than {_entries.Length} texture slices; plane views are recreated as they rotate.");
            }
        }
        _entries[_count++] = new Entry
        {
            Texture = texture,
            Slice = slice,
            LastBoundStamp = stamp,
            Views = views
        };
    }

    /// <summary>
    /// Removes entries unused for more than <paramref name="staleAfterStamps"/>
    /// stamps, except the one holding <paramref name="keep"/>.
    /// </summary>
    public int SweepStale(long stamp, long staleAfterStamps, TViews? keep)
    {
        var removed = 0;
        // Walks backwards because RemoveAt moves the last entry into the freed slot, and that
        // entry has then already been checked.
        for (var index = _count - 1; index >= 0; index--)
        {
            ref var entry = ref _entries[index];
            // An entry survives while its age is at most staleAfterStamps: at stamp 100 with a
            // limit of 30, stamp 70 stays and 69 goes.
            if (stamp - entry.LastBoundStamp <= staleAfterStamps || ReferenceEquals(entry.Views, keep))
                continue;
            RemoveAt(index);
            removed++;
        }
        return removed;
    }

    public void Clear()
    {
        for (var index = 0; index < _count; index++)
        {
            _entries[index].Views.Dispose();
            _entries[index] = default;
        }
        _count = 0;
        _ownerGeneration = 0;
        _decoderGeneration = 0;
        _deviceEpoch = 0;
        _capacityEvictions = 0;
        _thrashReported = false;
    }

    /// <summary>
    /// Swap-with-last removal runs in O(1) and does not keep entry order.
    /// </summary>
    private void RemoveAt(int index)
    {
        _entries[index].Views.Dispose();
        var last = _count - 1;
        _entries[index] = _entries[last];
        _entries[last] = default;
        _count = last;
    }

    private struct Entry
    {
        public nint Texture;
        public int Slice;
        public long LastBoundStamp;
        public TViews Views;
    }
}

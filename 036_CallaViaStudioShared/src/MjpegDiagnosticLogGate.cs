using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;

namespace CallaVia.Studio.Shared;

// Gates repeated MJPEG decoder warnings. A gated line from a registered
// AVCodecContext is admitted unless the same context logged the same format
// at the same level within the interval. The suppressed count is handed back
// on the next admission or by Reset. Log callbacks may arrive concurrently,
// so the mutable state is locked.
internal sealed class MjpegDiagnosticLogGate {
    // Upper bound on distinct site/context entries. When the table is full,
    // the entry with the oldest admission timestamp is evicted.
    internal const int Capacity = 192;
    /// <summary>
    /// Upper bound on registered contexts. Register refuses a new context once this many are held,
    /// so its lines are never gated.
    /// </summary>
    internal const int ContextCapacity = 64;

    internal readonly record struct Summary(int Level, string Format, long Suppressed);

    private readonly record struct Key(nint Context, int Level, string Format);
    private sealed class Entry(long timestamp)
    {
        internal long Timestamp = timestamp;
        internal long Suppressed;
    }

    private readonly long _interval;
    private readonly Lock _sync = new();
    private readonly Dictionary<Key, Entry> _entries = new(Capacity);
    private readonly HashSet<nint> _contexts = new(ContextCapacity);

    internal MjpegDiagnosticLogGate(long interval)
    {
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(interval);
        _interval = interval;
    }

    internal int Count
    {
        get
        {
            using (_sync.EnterScope())
            {
                return _entries.Count;
            }
        }
    }

    // Registers a context for gating. Contexts beyond ContextCapacity are
    // refused, and their lines pass ungated.
    internal bool Register(nint context)
    {
        ArgumentOutOfRangeException.ThrowIfZero(context);

        using (_sync.EnterScope())
        {
            if (_contexts.Contains(context))
            {
                return true;
            }

            return _contexts.Count < ContextCapacity && _contexts.Add(context);
        }
    }

    /// <summary>
    /// Returns true when the line should be logged. Lines that are not gated always pass with
    /// suppressed 0. These are a null context, a level outside 16..24 (error through warning), a
    /// format other than the three listed, or an unregistered context.
    /// </summary>
    internal bool TryAdmit(nint context, int level, string format, long timestamp, out long suppressed)
    {
        suppressed = 0;

        if (context == 0
            || level is < 16 or > 24
            || format is not ("EOI missing, emulating\n"
                or "Found EOI before any SOF, ignoring\n"
                or "overread %d\n"))
        {
            return true;
        }

        Key key = new(context, level, format);
        using (_sync.EnterScope())
        {
            if (!_contexts.Contains(context))
            {
                return true;
            }

            if (_entries.TryGetValue(key, out Entry? entry))
            {
                // A timestamp earlier than the stored one is treated as outside the window, so a
                // clock step backwards admits the line instead of muting it. With an interval of
                // 100 and a stored time of 1000, times 1000..1099 are suppressed.
                if (timestamp >= entry.Timestamp && timestamp - entry.Timestamp < _interval)
                {
                    // The count saturates at long.MaxValue rather than wrapping negative.
                    if (entry.Suppressed < long.MaxValue)
                    {
                        entry.Suppressed++;
                    }
                    return false;
                }

                // The reported count covers only lines dropped since the last admission of this
                // key. The window restarts from this admission.
                suppressed = entry.Suppressed;
                entry.Suppressed = 0;
                entry.Timestamp = timestamp;
                return true;
            }

            // Eviction happens only when a new key must be inserted, so the table never exceeds
            // Capacity.
            if (_entries.Count == Capacity)
            {
                Key eviction = default;
                long oldest = long.MaxValue;
                foreach ((Key candidate, Entry candidateEntry) in _entries)
                {
                    // Uses <= so that a tie goes to the last entry enumerated. This also means an
                    // entry is always chosen, even when every timestamp is long.MaxValue.
                    if (candidateEntry.Timestamp <= oldest)
                    {
                        eviction = candidate;
                        oldest = candidateEntry.Timestamp;
                    }
                }

                // Any suppressed count on the evicted entry is dropped without being reported.
                _entries.Remove(eviction);
            }

            _entries.Add(key, new Entry(timestamp));
            return true;
        }
    }

    /// <summary>
    /// Unregisters the context and returns the nonzero suppressed counts for its entries before
    /// removing them. An unknown context yields an empty array.
    /// </summary>
    internal Summary[] Reset(nint context)
    {
        using (_sync.EnterScope())
        {
            _contexts.Remove(context);
            List<Summary> discarded = [];
            // The matching keys are copied first because removing entries during enumeration of
            // the dictionary's keys would throw.
            foreach (Key key in _entries.Keys.Where(k => k.Context == context).ToArray())
            {
                Entry entry = _entries[key];
                if (entry.Suppressed != 0)
                {
                    discarded.Add(new Summary(key.Level, key.Format, entry.Suppressed));
                }

                _entries.Remove(key);
            }

            return discarded.ToArray();
        }
    }
}

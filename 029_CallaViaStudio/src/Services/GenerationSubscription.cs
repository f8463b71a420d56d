/*
 * Holds one current owner together with the subscription made for it under a rising generation
 * number. Acquire swaps owners and disposes the previous subscription only after leaving the lock.
 * Retain and TryRetain hand out leases that block replacement and defer disposal. The final lease
 * release carries out a disposal requested meanwhile. Callbacks can use IsCurrent to tell a stale
 * generation from the live one. All fields are read and written only under the single lock.
 */
namespace CallaVia.Studio.Services;

/// <summary>
/// Serializes generation replacement with operation-scoped retention so callbacks
/// and terminal cleanup cannot interleave across owner swaps.
/// </summary>
internal sealed class GenerationSubscription<TOwner> : IDisposable
    where TOwner : class
{
    private readonly Lock _lock = new();
    private TOwner? _owner;
    private IDisposable? _subscription;
    private long _generation;
    /// <summary>
    /// Never reset, unlike _generation, so each Acquire that reaches subscribe uses a number not
    /// issued before.
    /// </summary>
    private long _nextGeneration;
    private int _retainCount;
    private bool _disposeRequested;

    internal long Acquire(
        TOwner owner,
        Func<TOwner, long, IDisposable> subscribe)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(subscribe);

        IDisposable? oldSubscription;
        long newGeneration;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposeRequested, this);
            if (ReferenceEquals(_owner, owner))
            {
                // Re-acquiring with the same owner returns the existing generation without calling
                // subscribe again.
                return _generation;
            }
            // Replacement is refused while leases are outstanding, but a first acquire with no
            // owner proceeds.
            if (_owner is not null && _retainCount != 0)
            {
                throw new InvalidOperationException(
                    $"Cannot replace generation {_generation} while " +
                    $"{_retainCount} active operation(s) retain its " +
                    "lifecycle subscription.");
            }

            // The first call yields 1, and checked throws rather than wrapping on overflow.
            newGeneration = checked(_nextGeneration + 1);
            _nextGeneration = newGeneration;
            // If subscribe throws or returns null, owner and subscription stay unchanged, but the
            // generation number it was given is used up.
            var newSubscription = subscribe(
                owner,
                newGeneration) ?? throw new InvalidOperationException(
                "Generation subscription factory returned null.");
            oldSubscription = _subscription;
            _owner = owner;
            _subscription = newSubscription;
            _generation = newGeneration;
        }

        // The previous subscription is disposed outside the lock, after the new one is already
        // published.
        oldSubscription?.Dispose();
        return newGeneration;
    }

    internal IDisposable Retain(long generation)
    {
        if (!TryRetain(generation, out var lease))
        {
            throw new InvalidOperationException(
                $"Generation {generation} is not the current subscribed owner.");
        }
        return lease!;
    }

    /// <summary>
    /// Returns false for a stale generation or after detachment, with the count left untouched.
    /// </summary>
    internal bool TryRetain(long generation, out IDisposable? lease)
    {
        lock (_lock)
        {
            if (_owner is null || _generation != generation)
            {
                lease = null;
                return false;
            }
            _retainCount = checked(_retainCount + 1);
        }
        lease = new GenerationLease(this, generation);
        return true;
    }

    internal bool IsCurrent(long generation)
    {
        lock (_lock)
        {
            return _owner is not null && _generation == generation;
        }
    }

    public void Dispose()
    {
        IDisposable? detached = null;
        lock (_lock)
        {
            if (_disposeRequested)
            {
                return;
            }
            _disposeRequested = true;
            // An operation that owns provider side effects keeps this lease
            // until its provider completion has reconciled. The final release
            // then consumes the requested disposal without admitting a new
            // generation into the partially torn-down owner.
            if (_retainCount == 0)
            {
                detached = DetachLocked();
            }
        }
        detached?.Dispose();
    }

    private void Release(long generation)
    {
        IDisposable? detached = null;
        lock (_lock)
        {
            // A release for a generation already detached or replaced is ignored, because
            // DetachLocked reset the count.
            if (_owner is null || _generation != generation)
            {
                return;
            }
            if (_retainCount <= 0)
            {
                throw new InvalidOperationException(
                    $"Generation {generation} retention underflow.");
            }
            _retainCount--;
            if (_retainCount == 0 && _disposeRequested)
            {
                detached = DetachLocked();
            }
        }
        detached?.Dispose();
    }

    private IDisposable? DetachLocked()
    {
        var subscription = _subscription;
        _subscription = null;
        _owner = null;
        // Issued generations start at 1, so zero never matches a caller's number after detachment.
        _generation = 0;
        _retainCount = 0;
        return subscription;
    }

    private sealed class GenerationLease : IDisposable
    {
        private Action? _release;

        internal GenerationLease(
            GenerationSubscription<TOwner> owner,
            long generation)
        {
            _release = () => owner.Release(generation);
        }

        public void Dispose()
        {
            // The exchange ensures repeated or concurrent Dispose calls release the count once
            // only.
            Interlocked.Exchange(ref _release, null)?.Invoke();
        }
    }
}

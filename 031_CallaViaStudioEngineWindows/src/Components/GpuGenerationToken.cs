/*
 * Hands out counted leases for one GPU generation and stops granting them once the generation is
 * poisoned or disposed. Each lease goes back to its source exactly once when disposed, and
 * PoisonAndDrainAsync returns a task that completes when the count of outstanding leases reaches
 * zero. A lease wraps values in tokens, and Use on a token returns its value only while the source
 * is unpoisoned, the lease is undisposed and the caller's generation matches. The expected order
 * is to acquire a lease, create tokens, use them, and then dispose the lease.
 */
namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed class GpuGenerationLeaseSource : IAsyncDisposable
{
    private readonly object _sync = new();
    /// <summary>
    /// The drain task is completed while _sync is held, in Release and in PoisonAndDrainAsync.
    /// RunContinuationsAsynchronously queues awaiting continuations instead of running them inline
    /// under that lock.
    /// </summary>
    private readonly TaskCompletionSource _drainCompletion =
        new(TaskCreationOptions.RunContinuationsAsynchronously);

    /// <summary>
    /// These are int flags (0 or 1) so they work with Volatile and Interlocked. _poisoned and
    /// _disposed are only ever set and never cleared.
    /// </summary>
    private int _poisoned;
    private int _activeLeaseCount;
    private int _disposed;

    internal GpuGenerationLeaseSource(long generation)
    {
        // Zero is a valid generation; only negative values are rejected.
        ArgumentOutOfRangeException.ThrowIfNegative(generation);
        Generation = generation;
    }

    internal long Generation { get; }

    internal bool IsPoisoned => Volatile.Read(ref _poisoned) != 0;

    internal bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    internal int ActiveLeaseCount
    {
        get
        {
            lock (_sync)
            {
                return _activeLeaseCount;
            }
        }
    }

    /// <summary>
    /// Returns null rather than throwing once the source is poisoned or disposed. The check and the
    /// increment share the lock used by poisoning, so once the drain is seen as complete no new
    /// lease is counted. checked throws OverflowException past int.MaxValue.
    /// </summary>
    internal GpuGenerationLease? TryAcquire(string ownerIdentity)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(ownerIdentity);
        lock (_sync)
        {
            if (_poisoned != 0 || _disposed != 0)
            {
                return null;
            }
            var lease = new GpuGenerationLease(this, Generation, ownerIdentity);
            _activeLeaseCount = checked(_activeLeaseCount + 1);
            return lease;
        }
    }

    /// <summary>
    /// Poisoning is permanent. With no leases outstanding the drain completes at once; otherwise
    /// the last Release completes it. Repeated calls return the same underlying task.
    /// </summary>
    internal Task PoisonAndDrainAsync(CancellationToken cancellationToken)
    {
        Task drain;
        lock (_sync)
        {
            Volatile.Write(ref _poisoned, 1);
            if (_activeLeaseCount == 0)
            {
                _drainCompletion.TrySetResult();
            }
            drain = _drainCompletion.Task;
        }

        // A cancelled token only abandons this wait: the source stays poisoned and the drain still
        // completes later. CancellationToken.None returns the raw task.
        return cancellationToken.CanBeCanceled ? drain.WaitAsync(cancellationToken) : drain;
    }

    public async ValueTask DisposeAsync()
    {
        // Only the first caller poisons. Later callers just await the same drain task.
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
        {
            await _drainCompletion.Task.ConfigureAwait(false);
            return;
        }
        await PoisonAndDrainAsync(CancellationToken.None).ConfigureAwait(false);
    }

    /// <summary>
    /// A lease is released only through its own Dispose, which guarantees one release per lease.
    /// The underflow check catches a count that would go below zero.
    /// </summary>
    internal void Release(GpuGenerationLease lease)
    {
        ArgumentNullException.ThrowIfNull(lease);
        if (!ReferenceEquals(lease.Source, this))
        {
            throw new InvalidOperationException(
                "A GPU generation lease can be released only to its source.");
        }

        lock (_sync)
        {
            if (_activeLeaseCount <= 0)
            {
                throw new InvalidOperationException(
                    $"GPU generation {Generation} lease count underflow.");
            }
            _activeLeaseCount--;
            if (_poisoned != 0 && _activeLeaseCount == 0)
            {
                _drainCompletion.TrySetResult();
            }
        }
    }
}

/// <summary>RAII proof that a generation stayed live while a GPU token was used.</summary>
internal sealed class GpuGenerationLease : IDisposable
{
    private int _disposed;

    internal GpuGenerationLease(GpuGenerationLeaseSource source, long generation, string ownerIdentity)
    {
        Source = source;
        Generation = generation;
        OwnerIdentity = ownerIdentity;
    }

    internal GpuGenerationLeaseSource Source { get; }
    internal long Generation { get; }
    internal string OwnerIdentity { get; }
    internal bool IsDisposed => Volatile.Read(ref _disposed) != 0;

    /// <summary>
    /// This check covers only token creation. Use checks again, because the lease can be disposed
    /// after the token exists.
    /// </summary>
    internal GpuGenerationToken<T> CreateToken<T>(T value)
    {
        ObjectDisposedException.ThrowIf(IsDisposed, this);
        return new GpuGenerationToken<T>(this, value);
    }

    public void Dispose()
    {
        // Interlocked.Exchange makes the first Dispose the only one that calls Release, so
        // disposing twice never decrements twice.
        if (Interlocked.Exchange(ref _disposed, 1) == 0)
        {
            Source.Release(this);
        }
    }
}

/// <summary>A GPU-local handle that never crosses the Render/Control async boundary.</summary>
internal sealed class GpuGenerationToken<T>
{
    private readonly GpuGenerationLease _lease;
    private readonly T _value;

    internal GpuGenerationToken(GpuGenerationLease lease, T value)
    {
        _lease = lease;
        _value = value;
    }

    /// <summary>
    /// The generation is supplied by the caller on every use. For example, a lease for generation 5
    /// used with 6 throws, and so does a matching 5 once the source is poisoned or the lease
    /// disposed.
    /// </summary>
    internal T Use(long publishedGeneration)
    {
        if (_lease.Source.IsPoisoned
            || _lease.IsDisposed
            || publishedGeneration != _lease.Generation)
        {
            throw new StaleGpuGenerationException(
                _lease.Generation,
                publishedGeneration,
                _lease.OwnerIdentity);
        }
        return _value;
    }
}

/// <summary>
/// One exception type covers all three causes: poisoned source, disposed lease and mismatched
/// generation. TokenGeneration can therefore equal PublishedGeneration.
/// </summary>
internal sealed class StaleGpuGenerationException : InvalidOperationException
{
    internal StaleGpuGenerationException(
        long tokenGeneration,
        long publishedGeneration,
        string ownerIdentity)
        : base($"GPU token '{ownerIdentity}' belongs to generation {tokenGeneration}, " +
               $"but published generation is {publishedGeneration} or the token is poisoned.")
    {
        TokenGeneration = tokenGeneration;
        PublishedGeneration = publishedGeneration;
        OwnerIdentity = ownerIdentity;
    }

    internal long TokenGeneration { get; }
    internal long PublishedGeneration { get; }
    internal string OwnerIdentity { get; }
}

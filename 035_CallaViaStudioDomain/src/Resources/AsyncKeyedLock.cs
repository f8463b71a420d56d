/*
 * Each key maps to an Entry holding a one-slot semaphore and a count of callers that hold it or
 * wait on it. AcquireAsync first adds itself to the count and then waits. Disposing the returned
 * Lease frees the semaphore and drops the count. Count changes and retirement both happen under
 * the entry's LifetimeSync. Because of that, an acquirer that fetched an entry just as it was
 * being removed sees Retired and retries.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;

namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Serializes asynchronous critical sections by key without retaining retired keys.
/// Entries are removed when their final reference is released.
/// </summary>
internal sealed class AsyncKeyedLock<TKey>
{
    private readonly ConcurrentDictionary<TKey, Entry> _entries;

    public AsyncKeyedLock(IEqualityComparer<TKey>? comparer = null)
    {
        _entries = new ConcurrentDictionary<TKey, Entry>(comparer ?? EqualityComparer<TKey>.Default);
    }

    public async ValueTask<Lease> AcquireAsync(TKey key, CancellationToken cancellationToken = default)
    {
        Entry entry;
        while (true)
        {
            entry = _entries.GetOrAdd(key, static _ => new Entry());

            lock (entry.LifetimeSync)
            {
                // A retired entry has already left the dictionary, so looping lets GetOrAdd find
                // or create its replacement.
                if (entry.Retired)
                {
                    continue;
                }

                // The caller is counted before it waits, so a waiter keeps the entry alive while
                // an earlier holder releases it.
                entry.ReferenceCount++;
            }

            break;
        }

        try
        {
            await entry.Semaphore.WaitAsync(cancellationToken);
            return new Lease(this, key, entry);
        }
        catch
        {
            // A cancelled or failed wait gives back the reference taken above; the semaphore was
            // never acquired, so it is not released.
            ReleaseReference(key, entry);
            throw;
        }
    }

    internal int ActiveKeyCount => _entries.Count;

    private void Release(TKey key, Entry entry)
    {
        entry.Semaphore.Release();
        ReleaseReference(key, entry);
    }

    private void ReleaseReference(TKey key, Entry entry)
    {
        var retireSemaphore = false;
        lock (entry.LifetimeSync)
        {
            entry.ReferenceCount--;
            if (entry.ReferenceCount < 0)
            {
                throw new InvalidOperationException("Async keyed lock reference count underflow.");
            }

            // Example: holder A and waiter B make the count 2; A's dispose leaves 1 and B runs;
            // B's dispose reaches 0, retires the entry and removes it.
            if (entry.ReferenceCount == 0)
            {
                entry.Retired = true;
                if (!_entries.TryRemove(key, out var removedEntry) || !ReferenceEquals(removedEntry, entry))
                {
                    throw new InvalidOperationException("Async keyed lock entry changed before retirement.");
                }
                retireSemaphore = true;
            }
        }

        if (retireSemaphore)
        {
            // Runs outside the lock; a count of zero means no holder or waiter remains, and
            // retirement keeps new acquirers away.
            entry.Semaphore.Dispose();
        }
    }

    internal sealed class Entry
    {
        public System.Threading.SemaphoreSlim Semaphore { get; } = new(1, 1);

        public System.Threading.Lock LifetimeSync { get; } = new();

        public int ReferenceCount { get; set; }

        public bool Retired { get; set; }
    }

    public sealed class Lease : IDisposable
    {
        private AsyncKeyedLock<TKey>? _owner;
        private readonly TKey _key;
        private readonly Entry _entry;

        internal Lease(AsyncKeyedLock<TKey> owner, TKey key, Entry entry)
        {
            _owner = owner;
            _key = key;
            _entry = entry;
        }

        public void Dispose()
        {
            // Exchange clears the owner, so only the first Dispose releases and later calls do
            // nothing.
            Interlocked.Exchange(ref _owner, null)?.Release(_key, _entry);
        }
    }
}

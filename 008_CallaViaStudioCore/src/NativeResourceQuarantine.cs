using System.Collections.Concurrent;
using System.Diagnostics;

namespace CallaVia.Studio.Core;

/// <summary>Immutable diagnostic state of the native resource quarantine.</summary>
public readonly record struct NativeResourceQuarantineSnapshot(
    int Owners,
    long EstimatedBytes,
    string? FirstCategory,
    string? FirstFailure);

/// <summary>Owner-stable process quarantine for unreclaimable native resources.</summary>
public static class NativeResourceQuarantine
{
    /// <summary>
    /// Keys compare by reference, so two owners that are equal by value are still retained
    /// separately, and a retained owner is never removed, which keeps it reachable for the life of
    /// the process.
    /// </summary>
    private static readonly ConcurrentDictionary<object, NativeResourceQuarantineEntry> s_retained =
        new(ReferenceEqualityComparer.Instance);
    /// <summary>
    /// Running total of byte estimates from successful additions only; it never decreases.
    /// </summary>
    private static long s_estimatedBytes;
    /// <summary>
    /// Set once by the first successful retention and never replaced, so the snapshot always
    /// reports the earliest failure.
    /// </summary>
    private static NativeResourceQuarantineEntry? s_first;

    public static int RetainedOwnerCount => s_retained.Count;

    /// <summary>Reports whether the exact owner is still process-retained.</summary>
    public static bool IsRetained(object owner) { ArgumentNullException.ThrowIfNull(owner); return s_retained.ContainsKey(owner); }

    public static NativeResourceQuarantineSnapshot Snapshot
    {
        get
        {
            // Count, bytes and first entry are read separately, so a snapshot taken during a
            // concurrent retention may combine values from before and after it.
            NativeResourceQuarantineEntry? first = Volatile.Read(ref s_first);
            return new(
                s_retained.Count,
                Interlocked.Read(ref s_estimatedBytes),
                first?.Category,
                first is null ? null : first.Failure.GetType().Name + ": " + first.Failure.Message);
        }
    }

    /// <summary>
    /// Handlers run after storage is updated; an exception from a handler is traced and never
    /// undoes the retention.
    /// </summary>
    public static event Action<NativeResourceQuarantineEntry>? Retained;

    /// <summary>
    /// Retains an owner for process lifetime. Returns false for duplicates. A false return is not
    /// a safety decision: callers must drop their ordinary reference and continue retaining the
    /// underlying resource independently.
    /// </summary>
    public static bool Retain(object owner, Exception failure, string category, long estimatedBytes = 0)
        => RetainCore(owner, failure, category, estimatedBytes, deferNotification: false);

    /// <summary>
    /// Retains an owner for cross-platform finalizer fallback paths. The caller receives control
    /// once storage is updated, so no application callback runs on the finalizer thread.
    /// </summary>
    public static bool RetainDeferredNotification(
        object owner,
        Exception failure,
        string category,
        long estimatedBytes = 0)
        => RetainCore(owner, failure, category, estimatedBytes, deferNotification: true);

    private static bool RetainCore(
        object owner,
        Exception failure,
        string category,
        long estimatedBytes,
        bool deferNotification)
    {
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(failure);
        ArgumentException.ThrowIfNullOrWhiteSpace(category);
        ArgumentOutOfRangeException.ThrowIfNegative(estimatedBytes);
        var entry = new NativeResourceQuarantineEntry(category, owner.GetType().Name, failure, estimatedBytes);
        // A duplicate returns false before any byte count or notification, so each owner is
        // counted and announced at most once.
        if (!s_retained.TryAdd(owner, entry))
            return false;
        // Only the reference thread that adds the owner contributes its byte estimate; concurrent
        // attempts to retain the same native owner cannot double count it.
        Interlocked.Add(ref s_estimatedBytes, estimatedBytes);
        // Only sets the entry when none exists yet, so concurrent first retentions cannot
        // overwrite each other.
        Interlocked.CompareExchange(ref s_first, entry, null);
        // Copying the delegate once means handlers added or removed during dispatch do not change
        // this notification.
        Action<NativeResourceQuarantineEntry>? handlers = Retained;
        if (handlers is not null && deferNotification)
        {
            try
            {
                // Deferred dispatch keeps application handlers off the calling thread; a rejected
                // or failing queue only loses the notification, not the retention.
                if (!ThreadPool.QueueUserWorkItem(
                    static state => Notify(state.Handlers, state.Entry),
                    (Handlers: handlers, Entry: entry),
                    preferLocal: false))
                    Trace.TraceError("Native resource quarantine notification dispatch was rejected; owner remains retained.");
            }
            catch (Exception notificationFailure)
            {
                Trace.TraceError($"Native resource quarantine notification dispatch failed; owner remains retained: {notificationFailure}");
            }
        }
        else if (handlers is not null)
        {
            Notify(handlers, entry);
        }
        return true;
    }

    private static void Notify(Action<NativeResourceQuarantineEntry> handlers, NativeResourceQuarantineEntry entry)
    {
        // Each handler is invoked separately so one failing observer does not stop the later ones.
        foreach (Action<NativeResourceQuarantineEntry> handler in handlers.GetInvocationList().Cast<Action<NativeResourceQuarantineEntry>>())
        {
            try { handler(entry); }
            catch (Exception observerFailure)
            {
                // The native object remains retained; failing diagnostics cannot retry an
                // abandoned operation or affect the already-completed quarantine transaction.
                Trace.TraceError($"Native resource quarantine observer failed: {observerFailure}");
            }
        }
    }
}

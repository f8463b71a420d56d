/*
 * Shares encoder sessions between outputs that ask for the same low-delay encoder key, and counts
 * claims on each session. ReserveAsync reuses or creates an entry under a lock, waits for it to be
 * ready and returns a reservation. Release and terminal-drain calls update the counts; the session
 * is stopped once no claims remain or every remaining claim is draining. StopAsync marks the
 * registry stopped and stops every entry it still tracks, and all callers get the same task.
 */
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components;

internal sealed class SharedVideoEncoderConfiguration
{
    internal SharedVideoEncoderConfiguration(
        SharedVideoEncoderSessionRegistry registry,
        long adapterLuid,
        OutputVideoTransform videoTransform)
    {
        // A null registry or an adapter LUID of zero is rejected at construction.
        Registry = registry ?? throw new ArgumentNullException(nameof(registry));
        if (adapterLuid == 0)
            throw new ArgumentOutOfRangeException(nameof(adapterLuid));
        AdapterLuid = adapterLuid;
        // The transform is rebuilt through OutputVideoTransform.Create rather than stored as
        // given, so whatever Create checks also applies here.
        VideoTransform = OutputVideoTransform.Create(
            videoTransform.Width,
            videoTransform.Height,
            videoTransform.ScaleKernel,
            videoTransform.ScaleFilter,
            videoTransform.Surface,
            videoTransform.Hdr10Output);
    }

    internal SharedVideoEncoderSessionRegistry Registry { get; }

    internal long AdapterLuid { get; }

    internal OutputVideoTransform VideoTransform { get; }
}

internal sealed class SharedVideoEncoderSessionRegistry : IAsyncDisposable
{
    private readonly ISharedVideoEncoderBackendFactory _factory;
    private readonly Lock _sync = new();
    /// <summary>
    /// Only shared (low-delay) sessions are keyed here; _epochs tracks every live entry, shared or
    /// not, so StopAsync can reach all of them.
    /// </summary>
    private readonly Dictionary<EncoderShareKey, SessionRecord> _sessions = new();
    private readonly HashSet<SharedVideoEncoderSessionEntry> _epochs = new();
    private Task? _stopTask;
    private int _stopped;

    internal SharedVideoEncoderSessionRegistry(ISharedVideoEncoderBackendFactory factory)
    {
        ArgumentNullException.ThrowIfNull(factory);
        _factory = factory;
    }

    internal int SessionCount
    {
        get
        {
            using var scope = _sync.EnterScope();
            return _sessions.Count;
        }
    }

    internal async Task<SharedVideoEncoderReservation> ReserveAsync(EncoderShareKey key)
    {
        // Only keys equal to the one Create builds from their own descriptor are accepted, so
        // equal encoders map to the same dictionary entry.
        if (EncoderShareKey.Create(key.Descriptor) != key)
            throw new ArgumentException("Encoder registry keys must contain a canonical resolved descriptor.", nameof(key));
        SessionRecord record;
        bool created;
        using (var scope = _sync.EnterScope())
        {
            ObjectDisposedException.ThrowIf(Volatile.Read(in _stopped) != 0, this);
            var isShared = key.Descriptor.LowDelay;
            // Non-low-delay keys always get a private entry; a mapped entry that no longer accepts
            // work is replaced by a fresh record under the same key.
            if (!isShared || !_sessions.TryGetValue(key, out record!) || !record.Entry.IsAccepting)
            {
                record = new SessionRecord(new SharedVideoEncoderSessionEntry(key, _factory, OnEntryTerminal));
                if (isShared)
                    _sessions[key] = record;
                _epochs.Add(record.Entry);
                created = true;
            }
            else
            {
                created = false;
            }
            // The claim is counted under the lock before any await, so a concurrent release cannot
            // close the session while this caller waits for it.
            record.Claims++;
        }

        if (created)
            record.Entry.BeginInitialize();
        try
        {
            await record.Entry.Ready.ConfigureAwait(false);
            record.Entry.ThrowIfNotAccepting();
            return new SharedVideoEncoderReservation(this, record);
        }
        catch (Exception failure)
        {
            // The claim taken above is released before the original exception is rethrown; a
            // failure during that cleanup is only logged.
            await ReleasePreservingFailureAsync(record, failure).ConfigureAwait(false);
            throw;
        }
    }

    internal Task ReleaseAsync(
        SessionRecord record,
        SharedPacketOutputAttachment? attachment,
        long drainGeneration,
        bool terminalDrainAnnounced)
    {
        ArgumentNullException.ThrowIfNull(record);
        bool shouldClose;
        bool shouldDrain;
        using (var scope = _sync.EnterScope())
        {
            if (record.Claims <= 0)
                throw new InvalidOperationException("Encoder session claim released more than once.");
            record.Claims--;
            if (terminalDrainAnnounced)
            {
                record.DrainingClaims--;
                if (record.DrainingClaims < 0)
                    throw new InvalidOperationException("Encoder session terminal drain released more than once.");
            }
            shouldClose = record.Claims == 0;
            // Drain when all remaining claims have announced a terminal drain; for example Claims
            // 3 and DrainingClaims 2 become 2 and 2 after a non-draining release.
            shouldDrain = !shouldClose && record.DrainingClaims > 0 && record.DrainingClaims == record.Claims;
            // The key is removed only if it still maps to this record, since a replacement session
            // may already be there.
            if ((shouldClose || shouldDrain) && _sessions.TryGetValue(record.Entry.Key, out var current) && ReferenceEquals(current, record))
                _sessions.Remove(record.Entry.Key);
        }

        if (!shouldClose && !shouldDrain)
            return attachment?.DetachAfterGenerationAsync(drainGeneration) ?? Task.CompletedTask;
        return record.Entry.StopAsync();
    }

    internal Task BeginTerminalDrainAsync(SessionRecord record, long drainGeneration)
    {
        ArgumentNullException.ThrowIfNull(record);
        bool shouldStop;
        using (var scope = _sync.EnterScope())
        {
            if (record.Claims <= 0)
                throw new ObjectDisposedException(nameof(SharedVideoEncoderReservation));
            record.DrainingClaims++;
            if (record.DrainingClaims > record.Claims)
            {
                record.DrainingClaims--;
                throw new InvalidOperationException("Encoder session terminal drain announced more than once.");
            }
            // Once every claim is draining, the entry is stopped and unmapped, so later
            // reservations build a new session; otherwise the caller waits for its generation to
            // finish.
            shouldStop = record.DrainingClaims == record.Claims;
            if (shouldStop && _sessions.TryGetValue(record.Entry.Key, out var current) && ReferenceEquals(current, record))
                _sessions.Remove(record.Entry.Key);
        }
        return shouldStop ? record.Entry.StopAsync() : record.Entry.WaitForGenerationCompletedAsync(drainGeneration);
    }

    internal Task StopAsync()
    {
        // Fast path without the lock; the check is repeated under the lock so only one caller
        // creates the stop task.
        var existing = Volatile.Read(ref _stopTask);
        if (existing is not null)
            return existing;

        TaskCompletionSource owner;
        SharedVideoEncoderSessionEntry[] entries;
        using (var scope = _sync.EnterScope())
        {
            if (_stopTask is not null)
                return _stopTask;
            // Setting _stopped under the lock makes later ReserveAsync calls throw
            // ObjectDisposedException.
            Volatile.Write(ref _stopped, 1);
            entries = _epochs.ToArray();
            _sessions.Clear();
            // Continuations run asynchronously, so completing the task inside RunStopAsync does
            // not run awaiting callers inline.
            owner = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            existing = owner.Task;
            Volatile.Write(ref _stopTask, existing);
        }

        // Stopping runs outside the lock; its outcome reaches callers only through the shared
        // task.
        _ = RunStopAsync(entries, owner);
        return existing;
    }

    public ValueTask DisposeAsync() => new(StopAsync());

    private async Task RunStopAsync(
        SharedVideoEncoderSessionEntry[] entries,
        TaskCompletionSource owner)
    {
        try
        {
            var stops = new Task[entries.Length];
            // All entries are asked to stop before any is awaited, so they stop concurrently.
            for (var index = 0; index < entries.Length; index++)
                stops[index] = entries[index].StopAsync();
            try
            {
                await Task.WhenAll(stops).ConfigureAwait(false);
                owner.TrySetResult();
            }
            catch
            {
                // Exceptions from each faulted stop are flattened into one AggregateException,
                // rather than only the first one WhenAll would rethrow.
                var failures = new List<Exception>();
                for (var index = 0; index < stops.Length; index++)
                {
                    var aggregate = stops[index].Exception;
                    if (aggregate is not null)
                        failures.AddRange(aggregate.Flatten().InnerExceptions);
                }
                owner.TrySetException(new AggregateException(failures));
            }
        }
        catch (Exception ownerFailure)
        {
            // Catches a StopAsync call that throws synchronously, so the shared task is still
            // completed.
            owner.TrySetException(ownerFailure);
        }
    }

    private async Task ReleasePreservingFailureAsync(SessionRecord record, Exception originalFailure)
    {
        try
        {
            await ReleaseAsync(record, attachment: null, drainGeneration: -1, terminalDrainAnnounced: false)
                .ConfigureAwait(false);
        }
        catch (Exception cleanupFailure)
        {
            DiagnosticsLogger.Error(
                nameof(SharedVideoEncoderSessionRegistry),
                $"Session cleanup after {originalFailure.GetType().Name} failed: {cleanupFailure}");
        }
    }

    /// <summary>
    /// Called back by an entry once it becomes terminal; the entry is removed from the map only if
    /// it is still the mapped one, and always removed from _epochs.
    /// </summary>
    private void OnEntryTerminal(SharedVideoEncoderSessionEntry entry)
    {
        using var scope = _sync.EnterScope();
        if (_sessions.TryGetValue(entry.Key, out var current) && ReferenceEquals(current.Entry, entry))
            _sessions.Remove(entry.Key);
        _epochs.Remove(entry);
    }

    /// <summary>
    /// Per-session claim counts, read and changed under _sync in ReserveAsync, ReleaseAsync and
    /// BeginTerminalDrainAsync.
    /// </summary>
    internal sealed class SessionRecord
    {
        internal SessionRecord(SharedVideoEncoderSessionEntry entry)
        {
            Entry = entry;
        }

        internal SharedVideoEncoderSessionEntry Entry { get; }
        /// <summary>
        /// Number of outstanding reservations on this entry.
        /// </summary>
        internal int Claims { get; set; }
        /// <summary>
        /// Number of those reservations that have announced a terminal drain;
        /// BeginTerminalDrainAsync keeps it no higher than Claims.
        /// </summary>
        internal int DrainingClaims { get; set; }
    }
}

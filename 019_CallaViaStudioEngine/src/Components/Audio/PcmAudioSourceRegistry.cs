/*
 * Shares one PcmAudioCaptureSession per endpoint identity among reference-counted leases. Acquire
 * creates the session through the source factory on first use; later calls update its volume and
 * restart it, and every call hands out a new lease. Disposing the last lease disposes the session
 * and removes the entry. An entry whose teardown threw stays in the dictionary with a zero count
 * and blocks new acquires until a release succeeds. Dispose tears down every session whatever its
 * count.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.Components.Audio;

/// <summary>Refcounted registry that runs one capture source per endpoint for all of its leases.</summary>
public sealed class PcmAudioSourceRegistry : IAudioSourceRegistry
{
    private readonly Lock _lock = new();
    private readonly Dictionary<AudioEndpointIdentity, Entry> _sources = [];
    private readonly Func<AudioEndpointIdentity, double, IAudioCaptureSource> _sourceFactory;
    private bool _closing;

    public PcmAudioSourceRegistry(Func<AudioEndpointIdentity, double, IAudioCaptureSource> sourceFactory)
    {
        ArgumentNullException.ThrowIfNull(sourceFactory);
        _sourceFactory = sourceFactory;
    }

    public IAudioSourceLease Acquire(AudioEndpointIdentity identity, double volume = 1d)
    {
        AudioEndpointIdentity.ThrowIfInvalid(identity);
        using (_lock.EnterScope())
        {
            ObjectDisposedException.ThrowIf(_closing, this);
            _sources.TryGetValue(identity, out var entry);
            // A session kept after a failed startup cleanup is disposed again here; if that
            // throws, the exception propagates and the entry stays.
            if (entry is not null && entry.RefCount == 0 && entry.StartupRecovery)
            {
                entry.Session.Dispose();
                _sources.Remove(identity);
                entry = null;
            }

            if (entry is null)
            {
                // The session takes ownership of a stopped source; if the constructor fails without a
                // retained owner, it has already disposed the source, and a running source it refuses
                // is left to its owner.
                var source = _sourceFactory(identity, volume) ?? throw new InvalidOperationException(
                    "PCM source factory returned null.");
                try
                {
                    entry = new Entry(new PcmAudioCaptureSession(identity, source, volume));
                }
                catch (PcmAudioCaptureSession.StartupCleanupException retained)
                {
                    // The native owner cannot be released safely after a cleanup-start failure.
                    // Retain only that private owner so a future exact Dispose can drain it; a new
                    // Acquire must not create similarly leaked parallel device generations.
                    _sources.Add(identity, new Entry(retained.Session, startupRecovery: true));
                    throw;
                }

                _sources.Add(identity, entry);
            }
            else
            {
                // A zero count here means the last release's session Dispose threw; that lease
                // must be disposed again before the endpoint can be reused.
                if (entry.RefCount == 0)
                    throw new InvalidOperationException(
                        "Previous PCM session teardown is incomplete; retry its release before acquiring this endpoint.");
                // The latest acquirer's volume replaces the shared session's volume for every
                // lease.
                entry.Session.Volume = volume;
                entry.Session.EnsureStarted();
            }

            // checked makes a count past int.MaxValue throw instead of wrapping.
            entry.RefCount = checked(entry.RefCount + 1);
            return new Lease(this, identity, entry);
        }
    }

    private void ReleaseInternal(AudioEndpointIdentity identity, Entry expected, ref bool released)
    {
        using (_lock.EnterScope())
        {
            // A lease whose entry was replaced or removed, for example by registry Dispose, does
            // nothing.
            if (!_sources.TryGetValue(identity, out var entry) || !ReferenceEquals(entry, expected)) return;

            // The ref flag lets a lease retry after a throwing session Dispose without
            // decrementing twice: the first call takes the count from 1 to 0 and throws, and the
            // retry skips the decrement and disposes again.
            if (!released)
            {
                entry.RefCount--;
                released = true;
            }

            if (entry.RefCount != 0) return;
            entry.Session.Dispose();
            _sources.Remove(identity);
        }
    }

    public Task<IAudioSourceLease> PrewarmAsync(AudioEndpointIdentity identity, double volume = 1d)
    {
        AudioEndpointIdentity.ThrowIfInvalid(identity);
        // The closed check runs synchronously, so a closed registry throws from PrewarmAsync
        // itself; Acquire checks again on the pool thread.
        using (_lock.EnterScope()) ObjectDisposedException.ThrowIf(_closing, this);
        return Task.Run(() => Acquire(identity, volume));
    }

    public void Dispose()
    {
        List<Exception>? failures = null;
        using (_lock.EnterScope())
        {
            _closing = true;
            // Keys are copied because entries are removed inside the loop; a session whose Dispose
            // throws keeps its entry, and the remaining sessions are still tried.
            foreach (var identity in _sources.Keys.ToArray())
            {
                try
                {
                    _sources[identity].Session.Dispose();
                    _sources.Remove(identity);
                }
                catch (Exception failure) { (failures ??= []).Add(failure); }
            }
        }

        // Thrown after the lock is released and carries every session failure.
        if (failures is not null)
            throw new InvalidOperationException("PCM registry remains owned; native cleanup is incomplete.", new AggregateException(failures));
    }

    private sealed class Entry
    {
        internal Entry(PcmAudioCaptureSession session, bool startupRecovery = false)
        {
            Session = session;
            StartupRecovery = startupRecovery;
        }

        public PcmAudioCaptureSession Session { get; }
        public bool StartupRecovery { get; }
        /// <summary>
        /// Changed only under the registry lock.
        /// </summary>
        public int RefCount;
    }

    private sealed class Lease(
        PcmAudioSourceRegistry registry, AudioEndpointIdentity identity, Entry entry) : IAudioSourceLease
    {
        public IAudioCaptureSession Session => entry.Session;
        private readonly Lock _gate = new();
        /// <summary>
        /// _released records that the count was already decremented; _disposed is set only after
        /// ReleaseInternal returns, so a release that throws can be retried.
        /// </summary>
        private bool _released;
        private bool _disposed;

        public void Dispose()
        {
            // The per-lease gate serializes concurrent Dispose calls on the same lease.
            using var gate = _gate.EnterScope();
            if (_disposed) return;
            registry.ReleaseInternal(identity, entry, ref _released);
            _disposed = true;
        }
    }
}

/*
 * Hands out disposable leases on audio capture sessions, keeping one shared session per endpoint
 * identity and counting its leases under a lock. Acquire raises the count under the lock and then
 * builds the session lazily outside it. If building fails, the count is rolled back. Afterwards it
 * checks again that the registry is not disposed and the entry is still current. Release, called
 * only from a lease's Dispose, lowers the count and disposes the session at zero. Registry Dispose
 * empties the table and disposes every entry's session.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using NAudio.Wave;
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Diagnostics;
using CallaVia.Studio.Engine.Output;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// Shares one capture session among all active leases for the same endpoint.
/// Sessions are reference-counted and disposed when the last lease is released.
/// </summary>
public sealed class AudioSourceRegistry : IAudioSourceRegistry
{
    /// <summary>
    /// Called only through an entry's Lazy, with the identity and the volume passed by the acquirer
    /// that created the entry.
    /// </summary>
    private readonly Func<AudioEndpointIdentity, double, IAudioCaptureSession> _providerFactory;
    private readonly Lock _lock = new();
    private readonly Dictionary<AudioEndpointIdentity, Entry> _sources = [];
    private bool _disposed;

    /// <summary>
    /// System loopback identities get a SystemAudioCaptureSession, and every other identity gets a
    /// WasapiAudioProvider.
    /// </summary>
    public AudioSourceRegistry()
        : this((identity, volume) => identity.CaptureKind == AudioEndpointCaptureKind.SystemLoopback
            ? new SystemAudioCaptureSession(volume)
            : new WasapiAudioProvider(identity, volume))
    {
    }

    internal AudioSourceRegistry(
        Func<AudioEndpointIdentity, double, IAudioCaptureSession> providerFactory)
    {
        _providerFactory = providerFactory
            ?? throw new ArgumentNullException(nameof(providerFactory));
    }

    public IAudioSourceLease Acquire(AudioEndpointIdentity identity, double volume = 1.0)
    {
        // This quick check avoids taking the lock on a disposed registry. It is repeated inside
        // the lock because Dispose can run in between.
        ObjectDisposedException.ThrowIf(_disposed, this);

        Entry entry;
        lock (_lock)
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!_sources.TryGetValue(identity, out entry!))
            {
                entry = new Entry(identity, volume, _providerFactory);
                _sources.Add(identity, entry);
            }
            // The count is taken before the session exists. This keeps a concurrent Release of
            // another lease from removing the entry while this call is still building the session.
            entry.RefCount++;
        }

        IAudioCaptureSession provider;
        try
        {
            // Avoid locking the registry while WASAPI resolves the endpoint:
            // a disconnected endpoint can block here for the COM timeout.
            provider = entry.Provider.Value;
            // Volume is set on every acquire, so the latest acquirer's value applies to all leases
            // sharing the session. For example, leases taken at 1.0 and then 0.5 both hear 0.5.
            provider.Volume = volume;
        }
        catch
        {
            RollBackFailedAcquire(identity, entry);
            throw;
        }

        lock (_lock)
        {
            // The entry counted earlier must still be the one in the table. Otherwise a registry
            // Dispose or a rollback has replaced or dropped it.
            if (_disposed
                || !_sources.TryGetValue(identity, out var current)
                || !ReferenceEquals(current, entry))
            {
                throw new ObjectDisposedException(
                    nameof(AudioSourceRegistry),
                    "The registry was disposed while the WASAPI session was initializing.");
            }
        }

        return new Lease(this, identity, provider);
    }

    public Task<IAudioSourceLease> PrewarmAsync(
        AudioEndpointIdentity identity,
        double volume = 1.0)
        => Task.Run(() => Acquire(identity, volume));

    public void Dispose()
    {
        var entries = new List<Entry>();
        lock (_lock)
        {
            if (_disposed)
            {
                return;
            }
            _disposed = true;
            foreach (var entry in _sources.Values)
            {
                entries.Add(entry);
            }
            _sources.Clear();
        }

        foreach (var entry in entries)
        {
            try
            {
                // Reading Value builds sessions that were never created. Each failure is logged so
                // the remaining entries still get disposed.
                entry.Provider.Value.Dispose();
            }
            catch (Exception ex)
            {
                DiagnosticsLogger.Error(
                    nameof(AudioSourceRegistry),
                    $"WASAPI session initialization/disposal failed while disposing the registry: {ex}");
            }
        }
    }

    private void Release(AudioEndpointIdentity identity)
    {
        IAudioCaptureSession? toDispose = null;
        lock (_lock)
        {
            if (!_sources.TryGetValue(identity, out var entry))
            {
                // A lease may outlive the registry during application
                // shutdown. Disposing the registry must not turn that late,
                // otherwise-valid release into an exception.
                if (_disposed)
                {
                    return;
                }

                throw new InvalidOperationException(
                    $"No WASAPI registry entry exists for endpoint '{identity.EndpointId}' ({identity.CaptureKind}).");
            }
            if (entry.RefCount <= 0)
            {
                throw new InvalidOperationException("WASAPI registry refcount is already zero.");
            }

            entry.RefCount--;
            if (entry.RefCount == 0)
            {
                _sources.Remove(identity);
                // An endpoint can fail before lazy provider initialization has
                // created a session. Avoid forcing COM/device initialization
                // during cleanup just to discover that no session exists.
                if (entry.Provider.IsValueCreated)
                {
                    toDispose = entry.Provider.Value;
                }
            }
        }

        // Disposal runs outside the lock so that a slow session teardown does not block other
        // Acquire or Release calls.
        toDispose?.Dispose();
    }

    /// <summary>
    /// In ExecutionAndPublication mode, Lazy caches a factory exception. Removing the entry once
    /// its count reaches zero lets a later Acquire start over with a fresh Lazy instead of
    /// rethrowing the cached failure.
    /// </summary>
    private void RollBackFailedAcquire(AudioEndpointIdentity identity, Entry failedEntry)
    {
        lock (_lock)
        {
            // If the entry was already removed or replaced, for example by a registry Dispose,
            // there is no count left to undo.
            if (!_sources.TryGetValue(identity, out var current)
                || !ReferenceEquals(current, failedEntry))
            {
                return;
            }
            failedEntry.RefCount--;
            if (failedEntry.RefCount == 0)
            {
                _sources.Remove(identity);
            }
        }
    }

    private sealed class Entry
    {
        internal Entry(
            AudioEndpointIdentity identity,
            double volume,
            Func<AudioEndpointIdentity, double, IAudioCaptureSession> providerFactory)
        {
            // Concurrent acquirers of the same entry run the factory at most once and all receive
            // the same session or the same exception.
            Provider = new Lazy<IAudioCaptureSession>(
                () => providerFactory(identity, volume),
                LazyThreadSafetyMode.ExecutionAndPublication);
        }

        internal Lazy<IAudioCaptureSession> Provider { get; }
        /// <summary>
        /// Changed only while holding the registry lock.
        /// </summary>
        internal int RefCount;
    }

    private sealed class Lease : IAudioSourceLease
    {
        private readonly AudioSourceRegistry _registry;
        private readonly AudioEndpointIdentity _identity;
        private int _disposed;

        internal Lease(
            AudioSourceRegistry registry,
            AudioEndpointIdentity identity,
            IAudioCaptureSession provider)
        {
            _registry = registry;
            _identity = identity;
            Session = provider;
        }

        public IAudioCaptureSession Session { get; }

        public void Dispose()
        {
            // The atomic swap makes repeated or concurrent Dispose calls on one lease release its
            // count exactly once.
            if (Interlocked.Exchange(ref _disposed, 1) != 0)
            {
                return;
            }
            _registry.Release(_identity);
        }
    }
}

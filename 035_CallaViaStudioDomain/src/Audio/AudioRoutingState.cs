/*
 * Owns the live routing configuration and counts how many outputs hold each bus, so a bus in use
 * cannot vanish from whatever configuration is published. Readers get the current snapshot without
 * locking, while every write, lease change and pending-change step runs under one lock. A project
 * transaction calls BeginConfigurationChange to publish a candidate at once. It then either calls
 * Commit to keep the candidate or simply calls Dispose to fall back to the previous snapshot.
 * While a change is pending, direct assignment and a second change are refused.
 */
namespace CallaVia.Studio.Domain.Audio;

/// <summary>
/// Lock-published routing snapshot with reference-counted required bus leases.
/// </summary>
public sealed class AudioRoutingState
{
    private readonly Lock _gate = new();
    /// <summary>
    /// Maps a bus id to its number of live leases; an id is present only while its count is at
    /// least 1.
    /// </summary>
    private readonly Dictionary<string, int> _users = new(StringComparer.Ordinal);
    private AudioRoutingConfiguration _configuration =
        AudioRoutingConfiguration.CreateDefault();
    private ConfigurationChange? _configurationChange;

    public AudioRoutingConfiguration Configuration
    {
        get => Volatile.Read(ref _configuration);
        set
        {
            ArgumentNullException.ThrowIfNull(value);
            using var gate = _gate.EnterScope();
            if (_configurationChange is not null)
            {
                throw new InvalidOperationException(
                    "Audio routing is being published by a project transaction.");
            }
            // Every leased bus must survive the new configuration; otherwise an output would route
            // to a bus that no longer exists.
            foreach (var required in _users.Keys)
            {
                if (value.FindBus(required) is null)
                {
                    throw new InvalidOperationException(
                        $"Audio bus '{required}' is in use by an output.");
                }
            }
            Volatile.Write(ref _configuration, value);
        }
    }

    public bool HasLeases
    {
        get
        {
            using var gate = _gate.EnterScope();
            return _users.Count != 0;
        }
    }

    public bool IsInUse(string busId)
    {
        using var gate = _gate.EnterScope();
        return _users.ContainsKey(busId);
    }

    public IDisposable Acquire(string busId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(busId);
        using var gate = _gate.EnterScope();
        if (_configuration.FindBus(busId) is null)
        {
            throw new InvalidOperationException(
                $"Audio bus '{busId}' does not exist.");
        }
        // During a pending change, the bus must also exist in the snapshot that Dispose would
        // restore. A bus added only by the candidate would disappear on rollback while still
        // leased.
        if (_configurationChange is { } change && change.Previous.FindBus(busId) is null)
        {
            throw new InvalidOperationException(
                "An uncommitted audio bus cannot be acquired by an output.");
        }
        _users.TryGetValue(busId, out var count);
        // checked makes an overflowing count throw instead of wrapping.
        _users[busId] = checked(count + 1);
        return new BusLease(this, busId);
    }

    private void Release(string busId)
    {
        using var gate = _gate.EnterScope();
        var count = _users[busId];
        // Removing the entry at one keeps HasLeases and IsInUse false once the last lease is gone.
        if (count == 1) _users.Remove(busId);
        else _users[busId] = count - 1;
    }

    /// <summary>
    /// Publishes a candidate before project persistence while keeping leases stable.
    /// </summary>
    internal ConfigurationChange BeginConfigurationChange(
        AudioRoutingConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        using var gate = _gate.EnterScope();
        if (_configurationChange is not null)
        {
            throw new InvalidOperationException(
                "Audio routing publication cannot be nested.");
        }
        foreach (var required in _users.Keys)
        {
            if (configuration.FindBus(required) is null)
            {
                throw new InvalidOperationException(
                    $"Audio bus '{required}' is in use by an output.");
            }
        }
        // The current snapshot is saved before the candidate is written, so that Dispose or
        // Restore can bring it back.
        var change = new ConfigurationChange(this, _configuration);
        _configurationChange = change;
        Volatile.Write(ref _configuration, configuration);
        return change;
    }

    private sealed class BusLease : IDisposable
    {
        private string _busId;
        private AudioRoutingState? _owner;
        public BusLease(AudioRoutingState owner, string busId)
        {
            _busId = busId;
            _owner = owner;
        }
        /// <summary>
        /// Exchange clears the owner exactly once, so a second Dispose, even from another thread,
        /// does not release again.
        /// </summary>
        public void Dispose() => Interlocked.Exchange(ref _owner, null)
            ?.Release(_busId);
    }

    internal sealed class ConfigurationChange : IDisposable
    {
        private bool _committed;
        private bool _disposed;
        private AudioRoutingState? _owner;
        public ConfigurationChange(AudioRoutingState owner,
            AudioRoutingConfiguration previous)
        {
            _owner = owner;
            Previous = previous;
        }
        internal AudioRoutingConfiguration Previous { get; }
        internal void Commit()
        {
            using var gate = _owner!._gate.EnterScope();
            ObjectDisposedException.ThrowIf(_disposed, this);
            _committed = true;
        }
        /// <summary>
        /// Brings back the previous snapshot but leaves the change pending; Dispose must still be
        /// called to clear it.
        /// </summary>
        internal void Restore()
        {
            using var gate = _owner!._gate.EnterScope();
            ObjectDisposedException.ThrowIf(_disposed, this);
            Volatile.Write(ref _owner._configuration, Previous);
        }
        public void Dispose()
        {
            using var gate = _owner!._gate.EnterScope();
            if (_disposed) return;
            // Without Commit, disposing reverts; after Commit, the candidate stays published.
            // Either way, the pending change is cleared and later Dispose calls do nothing.
            if (!_committed) Volatile.Write(ref _owner._configuration, Previous);
            _owner._configurationChange = null;
            _disposed = true;
        }
    }
}

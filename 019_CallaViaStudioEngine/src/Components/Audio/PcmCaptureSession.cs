/*
 * Defines the contracts for shared audio capture: a registry hands out leases on capture sessions,
 * and each session gives out named consumers that read audio from it. PcmCaptureHandle takes one
 * lease when it is constructed and holds it until Dispose. It passes consumer requests through to
 * the leased session. One lock orders CreateConsumer, Start, Stop and Dispose, while IsRunning can
 * be read without taking that lock.
 */
using System.Runtime.CompilerServices;
using Serilog;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Components.Audio;

public interface IAudioCaptureSession : IDisposable
{
    AudioEndpointIdentity Identity { get; }
    bool IsActive { get; }
    double Volume { get; set; }

    IAudioConsumer Connect(string consumerName, double bufferSeconds = 2);

}

public interface IAudioConsumer : IAudioProvider, IAudioProviderTimestamped, IDisposable
{
    string Name { get; }
}

public interface IAudioSourceRegistry : IDisposable
{
    IAudioSourceLease Acquire(AudioEndpointIdentity identity, double volume = 1.0);
    Task<IAudioSourceLease> PrewarmAsync(AudioEndpointIdentity identity, double volume = 1.0);
}

public interface IAudioSourceLease : IDisposable
{
    IAudioCaptureSession Session { get; }
}

internal interface IAudioPacketConsumerOwner
{
    AudioEndpointIdentity Identity { get; }

    bool HasCaptureFailure { get; }

    void ThrowIfCaptureFaulted();

    void Disconnect(AudioPacketConsumer consumer);
}

/// <summary>
/// The constructor acquires the lease immediately, so a new handle already reports running. There
/// is no separate open step before CreateConsumer.
/// </summary>
public sealed class PcmCaptureHandle : IAudioCaptureHandle
{
    private readonly IAudioSourceLease _lease;
    private readonly AudioEndpointIdentity _identity;
    /// <summary>
    /// Volatile because the IsRunning getter reads it outside _lifecycleGate. _disposed is only
    /// touched under the lock.
    /// </summary>
    private volatile bool _closing;
    private bool _disposed;
    private int _running;
    private readonly Lock _lifecycleGate = new();

    public PcmCaptureHandle(IAudioSourceRegistry registry, AudioEndpointIdentity identity)
    {
        ArgumentNullException.ThrowIfNull(registry);
        AudioEndpointIdentity.ThrowIfInvalid(identity);
        // Process loopback and process exclusion are rejected before any lease is acquired, so a
        // failed construction holds nothing that needs releasing.
        if (identity.CaptureKind is AudioEndpointCaptureKind.ProcessLoopback or
            AudioEndpointCaptureKind.ProcessExclude)
        {
            throw new PlatformNotSupportedException(
                "Process-specific audio capture requires Windows process loopback; the PCM backends do not provide it.");
        }
        _identity = identity;
        _lease = registry.Acquire(_identity);
        IsRunning = true;
    }

    public IAudioProvider CreateConsumer(string consumerName)
    {
        using var _ = _lifecycleGate.EnterScope();
        ObjectDisposedException.ThrowIf(_closing, this);
        // Uses the session's default buffer length of two seconds for every consumer created here.
        return _lease.Session.Connect(consumerName);
    }

    public bool IsRunning
    {
        // Running needs three things at once: the handle is not closing, it has not been stopped,
        // and the leased session still reports itself active. Start only sets the flag, so it
        // cannot make an inactive session count as running.
        get => !_closing && Volatile.Read(ref _running) != 0 && _lease.Session.IsActive;
        private set => Volatile.Write(ref _running, value ? 1 : 0);
    }

    public void Start()
    {
        using var _ = _lifecycleGate.EnterScope();
        ObjectDisposedException.ThrowIf(_closing, this);
        IsRunning = true;
    }

    public void Stop()
    {
        using var _ = _lifecycleGate.EnterScope();
        // A Stop during or after Dispose is ignored rather than throwing. Start in the same state
        // throws ObjectDisposedException.
        if (_closing)
        {
            return;
        }
        IsRunning = false;
    }

    public void Dispose()
    {
        using var _ = _lifecycleGate.EnterScope();
        if (_disposed)
        {
            return;
        }
        // _closing is set before the lease is released, so a concurrent IsRunning reads false
        // before the session goes away. A repeated Dispose returns at the _disposed check without
        // releasing the lease a second time.
        _closing = true;
        IsRunning = false;
        _lease.Dispose();
        _disposed = true;
    }
}

/*
 * Exposes a capture endpoint by acquiring a registry lease in the constructor and letting
 * consumers connect to the leased session with a two-second buffer. Start and Stop only toggle a
 * running flag under _lifecycleLock. IsRunning also requires the handle to be undisposed and the
 * session to be active. Partial coverage is reported only for system-audio sessions.
 */
using System.Runtime.ExceptionServices;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

public sealed partial class WasapiCaptureHandle : IAudioCaptureHandle, IDisposable, IAudioCaptureCoverage
{
    private readonly Engine.Components.Audio.IAudioSourceLease _lease;
    private readonly AudioEndpointIdentity _identity;
    private readonly System.Threading.Lock _lifecycleLock = new();
    private int _disposed;
    private int _isRunning;
    private ExceptionDispatchInfo? _applicationDisposeFailure;

    public WasapiCaptureHandle(Engine.Components.Audio.IAudioSourceRegistry registry, AudioEndpointIdentity identity)
    {
        if (registry is null)
        {
            throw new ArgumentNullException(nameof(registry));
        }

        AudioEndpointIdentity.ThrowIfInvalid(identity, nameof(identity));
        _identity = identity;
        // The source is shared through the registry lease.
        _lease = registry.Acquire(_identity);
        // The handle begins running, so Start is needed only after Stop.
        Volatile.Write(ref _isRunning, 1);
    }

    public IAudioProvider CreateConsumer(string consumerName)
    {
        using var _ = _lifecycleLock.EnterScope();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        return _lease.Session.Connect(consumerName, bufferSeconds: 2);
    }

    public bool IsRunning => Volatile.Read(ref _isRunning) != 0
        && Volatile.Read(ref _disposed) == 0
        && _lease.Session.IsActive;

    bool IAudioCaptureCoverage.HasPartialCapture => _lease.Session is SystemAudioCaptureSession session
        && !session.Coverage.IsComplete;

    public void Start()
    {
        using var _ = _lifecycleLock.EnterScope();
        ObjectDisposedException.ThrowIf(Volatile.Read(ref _disposed) != 0, this);
        Volatile.Write(ref _isRunning, 1);
    }

    public void Stop()
    {
        using var _ = _lifecycleLock.EnterScope();
        // Stop after disposal returns quietly, whereas CreateConsumer and Start throw
        // ObjectDisposedException.
        if (Volatile.Read(ref _disposed) != 0)
        {
            return;
        }

        Volatile.Write(ref _isRunning, 0);
    }
}

/*
 * Connects one WASAPI capture source to any number of packet consumers. The constructor subscribes
 * to the source's packet and fault events and starts it; if Start throws, it undoes the
 * subscriptions and disposes the source. The consumer list is a copy-on-write array: Connect and
 * Disconnect replace it under a lock, while capture callbacks read a snapshot without locking. A
 * fault callback either records a fatal failure or flushes every consumer for recovery, and each
 * delivered packet clears the fault state. Dispose marks the provider disposed and invalidates the
 * consumers before it detaches from the source and disposes it.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Components.Audio;
using CallaVia.Studio.Engine.Diagnostics;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

public sealed class WasapiAudioProvider : IAudioCaptureSession, IAudioPacketConsumerOwner
{
    private readonly IWasapiAudioCaptureSource _source;
    private readonly System.Threading.Lock _consumersLock = new();
    private readonly WasapiCaptureFaultState _captureFault = new();
    /// <summary>
    /// Always replaced whole and never changed in place, so a snapshot that a callback is looping
    /// over stays consistent.
    /// </summary>
    private AudioPacketConsumer[] _consumers = [];
    /// <summary>
    /// Volatile so that callbacks on the capture thread see disposal without taking the lock.
    /// </summary>
    private volatile bool _disposed;

    public WasapiAudioProvider(AudioEndpointIdentity identity, double volume = 1.0)
        : this(new AudioCaptureSource(identity, volume))
    {
    }

    internal WasapiAudioProvider(IWasapiAudioCaptureSource source)
    {
        _source = source ?? throw new ArgumentNullException(nameof(source));
        _source.PacketReady += OnPacketReady;
        _source.CaptureFaulted += OnCaptureFaulted;
        try
        {
            _source.Start();
        }
        catch
        {
            _source.PacketReady -= OnPacketReady;
            _source.CaptureFaulted -= OnCaptureFaulted;
            _source.Dispose();
            throw;
        }
    }

    public AudioEndpointIdentity Identity => _source.Identity;
    public string DeviceName => Identity.EndpointId;
    public bool IsActive => !_disposed && _source.IsCapturing;
    internal WasapiProductionCapabilityManifest CapabilityManifest
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return WasapiProductionCapabilityManifest.Create(
                Identity,
                _source.CaptureFormat);
        }
    }

    internal WasapiNativeCaptureEvidenceSnapshot NativeCaptureEvidence
    {
        get
        {
            ObjectDisposedException.ThrowIf(_disposed, this);
            return _source.NativeCaptureEvidence;
        }
    }

    public double Volume
    {
        get => _source.Volume;
        set => _source.Volume = value;
    }

    public IAudioConsumer Connect(string consumerName, double bufferSeconds = 2.0)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        ArgumentException.ThrowIfNullOrWhiteSpace(consumerName);
        // Every consumer is created for 48000 Hz stereo.
        var consumer = new AudioPacketConsumer(this, consumerName, 48000, 2, bufferSeconds);
        using (_consumersLock.EnterScope())
        {
            // Checked again under the lock because Dispose may run between the first check and
            // this point. Without it, a consumer could be added after Dispose emptied the list and
            // would never be invalidated.
            ObjectDisposedException.ThrowIf(_disposed, this);
            var current = _consumers;
            var next = new AudioPacketConsumer[current.Length + 1];
            current.CopyTo(next, 0);
            next[^1] = consumer;
            Volatile.Write(ref _consumers, next);
        }

        return consumer;
    }

    void IAudioPacketConsumerOwner.Disconnect(AudioPacketConsumer consumer)
    {
        Disconnect(consumer);
    }

    internal void Disconnect(AudioPacketConsumer consumer)
    {
        using (_consumersLock.EnterScope())
        {
            var current = _consumers;
            // A consumer that is unknown or already removed is ignored, so repeated Disconnect
            // calls are harmless.
            var index = Array.IndexOf(current, consumer);
            if (index < 0)
            {
                return;
            }

            if (current.Length == 1)
            {
                Volatile.Write(ref _consumers, Array.Empty<AudioPacketConsumer>());
                return;
            }

            // For example, removing index 1 from [A,B,C]: the first copy takes A, the second
            // copies C into index 1, giving [A,C].
            var next = new AudioPacketConsumer[current.Length - 1];
            if (index > 0)
            {
                Array.Copy(current, 0, next, 0, index);
            }

            if (index < current.Length - 1)
            {
                Array.Copy(current, index + 1, next, index, current.Length - index - 1);
            }

            Volatile.Write(ref _consumers, next);
        }
    }

    bool IAudioPacketConsumerOwner.HasCaptureFailure => HasCaptureFailure;
    void IAudioPacketConsumerOwner.ThrowIfCaptureFaulted() => ThrowIfCaptureFaulted();

    internal bool HasCaptureFailure => _captureFault.HasFailure;

    internal void ThrowIfCaptureFaulted() => _captureFault.ThrowIfFatal();

    public void Dispose()
    {
        // Fast path only; the check under the lock makes sure a single caller performs the
        // teardown.
        if (_disposed)
        {
            return;
        }

        AudioPacketConsumer[] disposedConsumers;
        using (_consumersLock.EnterScope())
        {
            if (_disposed)
            {
                return;
            }

            _disposed = true;
            disposedConsumers = _consumers;
            Volatile.Write(ref _consumers, Array.Empty<AudioPacketConsumer>());
        }

        foreach (var consumer in disposedConsumers)
        {
            // Runs outside the lock, on the snapshot that was taken when the list was emptied.
            consumer.InvalidateFromParent();
        }

        // Event -= is not an atomic barrier. Close the source only after the
        // provider has made every still-running callback a no-op and detached all
        // consumers.
        _source.PacketReady -= OnPacketReady;
        _source.CaptureFaulted -= OnCaptureFaulted;
        _source.Dispose();
    }

    private void OnPacketReady(ReadOnlySpan<float> samples, in AudioPacketTiming timing)
    {
        // A callback already running when Dispose starts sees the flag and delivers nothing
        // further.
        if (_disposed || samples.IsEmpty)
        {
            return;
        }

        foreach (var consumer in Volatile.Read(ref _consumers))
        {
            consumer.PushPacket(samples, timing);
        }

        // Reached only after a non-empty packet has been pushed to every consumer in the snapshot.
        _captureFault.ClearAfterPacket();
    }

    private void OnCaptureFaulted(WasapiCaptureUnavailableException failure)
    {
        if (!WasapiCaptureBackend.IsRecoverableFailureReason(failure.Reason))
        {
            // The inner exception, when present, is what gets recorded and logged as the cause.
            var mappedFailure = failure.InnerException ?? failure;
            _captureFault.ReportFatal(mappedFailure);
            DiagnosticsLogger.Error(
                "AudioCapture",
                $"WASAPI endpoint '{failure.Identity.EndpointId}' ({failure.Identity.CaptureKind}) terminated after a non-recoverable runtime failure: {mappedFailure}");
            return;
        }

        // A recoverable failure is recorded without ending capture.
        _captureFault.ReportRecoverable(failure);

        // Flush stale frames delayed by the failure so that fresh capture
        // resumes with an explicit source-local discontinuity.
        foreach (var consumer in Volatile.Read(ref _consumers))
        {
            consumer.RecoverFromCaptureFault();
        }

        DiagnosticsLogger.Warn(
            "AudioCapture",
            $"WASAPI endpoint '{failure.Identity.EndpointId}' ({failure.Identity.CaptureKind}) failed: {failure.Reason}, HRESULT=0x{unchecked((uint)failure.HResult):X8}. Consumer rings were flushed and will emit source-local silence/discontinuity until fresh PCM arrives from the same exact endpoint.");
    }
}

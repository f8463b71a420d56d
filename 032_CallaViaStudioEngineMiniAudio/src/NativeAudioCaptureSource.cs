/*
 * Capture source that opens a NativeAudioDevice for an endpoint and forwards its buffers as
 * SamplesReady events. The native callback supplies two floats per frame. Capture copies them in
 * chunks into one reused 960-float buffer, applies the current volume, and raises the event with
 * the chunk's frame count. It stops early once capture is no longer active. Start, Stop, Dispose
 * and the status properties all delegate to the device.
 */
using CallaVia.Studio.Audio;
using CallaVia.Studio.Engine.Interfaces;

namespace CallaVia.Studio.Engine.MiniAudio;

public sealed class NativeAudioCaptureSource : IAudioCaptureSource
{
    private readonly NativeAudioDevice _device;
    private double _volume;
    /// <summary>
    /// Reused for every chunk, so subscribers must copy samples before returning.
    /// </summary>
    private readonly float[] _packet = new float[960];

    public NativeAudioCaptureSource(
        AudioEndpointIdentity identity,
        double volume = 1.0)
    {
        AudioEndpointIdentity.ThrowIfInvalid(identity, nameof(identity));
        Volume = volume;
        _device = new NativeAudioDevice(
            identity.EndpointId,
            identity.CaptureKind,
            Capture,
            null);
    }

    public event Action<float[], int>? SamplesReady;
    public bool IsCapturing => _device.IsActive;
    public long Generation => _device.Generation;
    public Exception? Failure => _device.Failure;
    public double Volume
    {
        get => Volatile.Read(ref _volume);
        set
        {
            // Accepts finite values from 0 up to float.MaxValue, so the cast to float in Capture
            // stays finite.
            if (!double.IsFinite(value) || value is < 0 or > float.MaxValue)
                throw new ArgumentOutOfRangeException(nameof(value));
            Volatile.Write(ref _volume, value);
        }
    }

    public void Start() => _device.Start();

    public void Stop() => _device.Stop();

    private unsafe void Capture(nint _, nint input, uint frameCount)
    {
        if (input == 0) throw new InvalidDataException("Native capture callback has no input buffer.");
        var source = new ReadOnlySpan<float>(
            (void*)input,
            checked((int)frameCount * 2));
        while (!source.IsEmpty && IsCapturing)
        {
            var count = Math.Min(source.Length, _packet.Length);
            source[..count].CopyTo(_packet);
            // Read per chunk, so a volume change takes effect at the next chunk.
            var volume = (float)Volume;
            if (volume != 1)
            {
                for (var i = 0; i < count; i++) _packet[i] *= volume;
            }
            // Example: frameCount 600 gives 1200 floats, sent as 960 floats (480 frames) then 240
            // floats (120 frames).
            SamplesReady?.Invoke(_packet, count / 2);
            source = source[count..];
        }
    }

    public void Dispose() => _device.Dispose();
}

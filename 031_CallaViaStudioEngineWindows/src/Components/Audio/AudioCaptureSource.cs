/*
 * Wraps a WASAPI capture backend for one endpoint and turns each raw packet into interleaved float
 * samples scaled by the current volume. The backend calls OnPacket on its own thread with the
 * packet bytes and format. OnPacket decodes them into a reused buffer and raises PacketReady with
 * a span over that buffer, so a handler must copy any data it keeps after the call. Backend faults
 * pass through CaptureFaulted unchanged.
 */
using System.Buffers.Binary;
using CallaVia.Studio.Audio;

namespace CallaVia.Studio.Engine.Windows.Components.Audio;

/// <summary>
/// WASAPI capture of one endpoint, decoded to interleaved float samples at the endpoint's rate and
/// channel count, with the volume applied.
/// </summary>
internal sealed class AudioCaptureSource : IWasapiAudioCaptureSource
{
    private readonly WasapiCaptureBackend _backend;
    /// <summary>
    /// Grows to the largest packet seen and is never shrunk; the next packet overwrites the span
    /// handed out by PacketReady.
    /// </summary>
    private float[] _samples = [];
    private double _volume;

    public AudioCaptureSource(AudioEndpointIdentity identity, double volume)
    {
        Identity = identity;
        _volume = volume;
        _backend = new WasapiCaptureBackend(identity, WasapiNativeCaptureSessionFactory.Instance, OnPacket);
        _backend.CaptureFaulted += failure => CaptureFaulted?.Invoke(failure);
    }

    public AudioEndpointIdentity Identity { get; }
    public bool IsCapturing => _backend.IsRunning;
    public WasapiCaptureFormat CaptureFormat => _backend.Format;
    public WasapiNativeCaptureEvidenceSnapshot NativeCaptureEvidence => _backend.NativeCaptureEvidence;

    public double Volume
    {
        // Volatile because the setter runs on a caller's thread while OnPacket reads the value on
        // the capture thread.
        get => Volatile.Read(ref _volume);
        set => Volatile.Write(ref _volume, value);
    }

    public event AudioPacketReadyHandler? PacketReady;
    public event Action<WasapiCaptureUnavailableException>? CaptureFaulted;

    public void Start() => _backend.Start();

    private void OnPacket(ReadOnlySpan<byte> data, WasapiCaptureFormat format, in AudioPacketTiming timing)
    {
        var bytesPerSample = format.BitsPerSample / 8;
        // Integer division drops a trailing partial sample: 14 bytes of 24-bit audio give 4
        // samples, and the last 2 bytes are ignored.
        var count = data.Length / bytesPerSample;
        if (_samples.Length < count)
            _samples = new float[count];
        var gain = (float)Volume;
        for (var i = 0; i < count; i++)
        {
            var sample = data.Slice(i * bytesPerSample, bytesPerSample);
            // The 24-bit case puts the three bytes into the top of an int and shifts right by 8,
            // which sign-extends them. Each integer width is divided by its full-scale magnitude
            // (2^15, 2^23, 2^31), so results fall in [-1, 1). Any other width decodes as silence.
            _samples[i] = gain * (format.Encoding == WasapiSampleEncoding.IeeeFloat
                ? BinaryPrimitives.ReadSingleLittleEndian(sample)
                : bytesPerSample switch
                {
                    2 => BinaryPrimitives.ReadInt16LittleEndian(sample) / 32768f,
                    3 => ((sample[0] << 8 | sample[1] << 16 | sample[2] << 24) >> 8) / 8388608f,
                    4 => BinaryPrimitives.ReadInt32LittleEndian(sample) / 2147483648f,
                    _ => 0f,
                });
        }

        PacketReady?.Invoke(_samples.AsSpan(0, count), in timing);
    }

    public void Dispose() => _backend.Dispose();
}

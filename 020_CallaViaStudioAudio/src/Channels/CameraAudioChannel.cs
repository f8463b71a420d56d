/*
 * Exposes a camera's built-in microphone as a fixed, non-removable audio source. Each
 * CreateRecordingProvider call takes a new consumer from the capture handle and wraps it in a
 * filter chain that owns it. The chain created last is published with a volatile write and feeds
 * the level meter.
 */
using CallaVia.Studio.Audio.Filters;

namespace CallaVia.Studio.Audio.Channels;

/// <summary>
/// Capture-канал с микрофона камеры (yellow icon).
/// </summary>
public sealed class CameraAudioChannel : AudioChannelBase
{
    public CameraAudioChannel(string id, string name, string deviceId, IAudioCaptureHandle handle)
        : base(id, name, device: null, persistentDeviceId: deviceId)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(deviceId);
        Handle = handle ?? throw new ArgumentNullException(nameof(handle));
        // The handle is required and checked above, so the channel starts available even though
        // capture has not yet started.
        IsAvailable = true;   // захват ещё не начат, но capability есть
    }

    internal IAudioCaptureHandle Handle { get; }
    public string DeviceId => PersistentDeviceId;

    public override AudioChannelKind Kind => AudioChannelKind.CameraAudio;
    public override bool IsRemovable => false;
    private FilterChainAudioProvider _chain;

    /// <summary>
    /// Before any provider has been created, the meter reports the default level.
    /// </summary>
    public override SourcePeakLevel CurrentLevel => Volatile.Read(ref _chain)?.OutputLevel ?? default;

    public override IAudioProvider CreateRecordingProvider(string consumerName)
    {
        var raw = Handle.CreateConsumer(consumerName);
        Sidechain.SourceMuted = Muted;
        var chain = new FilterChainAudioProvider(raw, Filters, Sidechain, ownsRaw: true);
        Volatile.Write(ref _chain, chain);
        return chain;
    }
}

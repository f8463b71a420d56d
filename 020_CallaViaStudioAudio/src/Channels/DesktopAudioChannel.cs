/*
 * Loopback capture of a render endpoint. Its capture identity pairs the persisted endpoint id with
 * the loopback capture kind. It is null when the persisted id is null or empty, for example when
 * the channel was built without a device and without an id.
 */
namespace CallaVia.Studio.Audio.Channels;

/// <summary>
/// WASAPI render-endpoint loopback source. This type structurally implies
/// <see cref="AudioChannelKind.DesktopAudio"/>.
/// </summary>
public sealed class DesktopAudioChannel : CaptureAudioChannel
{
    public DesktopAudioChannel(string id, string name, AudioDevice device,
        IAudioCaptureHandle handle = null, string persistentDeviceId = null)
        : base(id, name, device, handle, persistentDeviceId) { }

    public override AudioChannelKind Kind => AudioChannelKind.DesktopAudio;
    internal override AudioEndpointIdentity? CaptureIdentity =>
        string.IsNullOrEmpty(PersistentDeviceId)
            ? null
            : new(PersistentDeviceId, AudioEndpointCaptureKind.Loopback);
}

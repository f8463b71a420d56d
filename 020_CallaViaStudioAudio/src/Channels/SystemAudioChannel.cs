namespace CallaVia.Studio.Audio.Channels;

/// <summary>
/// The whole system mix without CallaVia's own process tree. Its capture key is the fixed
/// <see cref="AudioEndpointIdentity.SystemExcludingSelf"/>, never an endpoint.
/// </summary>
public sealed class SystemAudioChannel : CaptureAudioChannel
{
    public SystemAudioChannel(string id, string name, IAudioCaptureHandle handle)
        : base(id, name, null, handle) { }

    public override AudioChannelKind Kind => AudioChannelKind.SystemAudio;

    internal override AudioEndpointIdentity? CaptureIdentity => AudioEndpointIdentity.SystemExcludingSelf;
}

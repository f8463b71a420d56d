/*
 * Represents a capture channel tied to one executable. The path given to the constructor becomes
 * an application-kind endpoint identity, and that identity also backs ExecutablePath and
 * CaptureIdentity. Availability and CaptureError can only be set from inside the assembly, and
 * they raise a change notification only when the new value differs from the stored one.
 */
namespace CallaVia.Studio.Audio.Channels;

/// <summary>Capture channel bound to one executable's audio.</summary>
public sealed class ApplicationAudioChannel : CaptureAudioChannel
{
    private readonly AudioEndpointIdentity _identity;
    private ApplicationAudioAvailability _availability;
    private string? _captureError;

    public ApplicationAudioChannel(string id, string name, string executablePath) : base(id, name, null, null, executablePath) =>
        _identity = new AudioEndpointIdentity(executablePath, AudioEndpointCaptureKind.Application);
    public override AudioChannelKind Kind => AudioChannelKind.ApplicationAudio;
    public string ExecutablePath => _identity.EndpointId;
    internal override AudioEndpointIdentity? CaptureIdentity => _identity;

    public ApplicationAudioAvailability Availability
    {
        get => _availability;
        internal set { if (_availability != value) { _availability = value; RaisePropertyChanged(); } }
    }

    public string? CaptureError
    {
        get => _captureError;
        internal set { if (_captureError != value) { _captureError = value; RaisePropertyChanged(); } }
    }
}

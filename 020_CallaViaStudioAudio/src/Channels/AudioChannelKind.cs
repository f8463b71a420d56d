namespace CallaVia.Studio.Audio;

/// <summary>What feeds a mixer channel; persisted with each standalone row.</summary>
public enum AudioChannelKind
{
    Microphone,
    DesktopAudio,
    /// <summary>Same as <see cref="DesktopAudio"/>: a render endpoint's loopback.</summary>
    Loopback = DesktopAudio,
    CameraAudio,
    ElementAudio,
    SystemAudio,
    ApplicationAudio,
    Master,
    RecordableSource,
}

/// <summary>How a microphone's input channels become the channel's signal.</summary>
public enum AudioInputChannelMode
{
    Mono,
    Stereo,
    Input1Mono,
    Input2Mono,
    MixMono,
}

namespace CallaVia.Studio.Audio;

/// <summary>Whether one application's audio can be captured now.</summary>
public enum ApplicationAudioAvailability
{
    NotRunning,
    Ready,
    /// <summary>Same as <see cref="Ready"/>: the catalog found one capturable instance.</summary>
    Available = Ready,
    Supported = Ready,
    Ambiguous,
    MetadataUnavailable,
    OverlappingCapture,
    Unavailable,
    Unsupported,
    Error,
}

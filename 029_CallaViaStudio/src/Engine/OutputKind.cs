namespace CallaVia.Studio.Engine;

/// <summary>
/// Recording is the default value.
/// </summary>
enum OutputKind
{
    Recording,
    Streaming,
    VCam,
    Projection,
    // Names used by the audio-attach failure route for the same kinds.
    Video = Recording,
    VirtualCamera = VCam,
}

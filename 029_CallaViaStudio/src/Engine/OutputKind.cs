namespace CallaVia.Studio.Engine;

/// <summary>
/// Recording is the default value.
/// </summary>
enum OutputKind
{
    Recording,
    Streaming,
    VCam,
    Projection
}

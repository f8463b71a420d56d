/*
 * Holds the video path, subtitle path, language and an init-only output directory for one mux.
 */
namespace CallaVia.Studio.Engine.Interfaces;

public sealed record SubtitleMuxRequest(
    string SourceVideoPath,
    string SubtitlePath,
    string Language)
{
    public string OutputDirectory { get; init; }
}

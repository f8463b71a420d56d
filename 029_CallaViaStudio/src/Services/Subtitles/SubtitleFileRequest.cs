/*
 * Immutable record with a video path, an optional language hint and model, the existing-subtitle
 * policy and a local-model flag.
 */
using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Services.Subtitles;

public sealed record SubtitleFileRequest(
    string VideoPath,
    string? LanguageHint,
    SubtitleModelEntry? Model,
    ExistingSubtitlePolicy ExistingSubtitlePolicy,
    bool RequireLocalModels)
{
    /// <summary>
    /// Not positional: it is set only by an object initializer and stays null when omitted.
    /// </summary>
    public string? OutputDirectory { get; init; }
}

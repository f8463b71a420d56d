/*
 * Immutable record with the same five positional inputs as the file request but no output
 * directory.
 */
using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Services.Subtitles;

public sealed record VideoTranscriptRequest(
    string VideoPath,
    string? LanguageHint,
    SubtitleModelEntry? Model,
    ExistingSubtitlePolicy ExistingSubtitlePolicy,
    bool RequireLocalModels);

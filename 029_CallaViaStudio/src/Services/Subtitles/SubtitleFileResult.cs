/*
 * Immutable result holding the written subtitle path, its cue count and the source.
 */
namespace CallaVia.Studio.Services.Subtitles;

public sealed record SubtitleFileResult(
    string SrtPath,
    int CueCount,
    VideoTranscriptSource Source);

/*
 * Immutable result pairing read-only subtitle segments with the transcript source they came from.
 */
using CallaVia.Studio.Domain.Subtitles;

namespace CallaVia.Studio.Services.Subtitles;

public sealed record VideoTranscriptResult(
    IReadOnlyList<SubtitleSegment> Segments,
    VideoTranscriptSource Source);

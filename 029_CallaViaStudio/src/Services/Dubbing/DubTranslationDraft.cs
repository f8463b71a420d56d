/*
 * Groups SRT path, segments, transcript source and failed translation count.
 */
namespace CallaVia.Studio.Services.Dubbing;
public sealed record DubTranslationDraft(string SrtPath, IReadOnlyList<Domain.Subtitles.SubtitleSegment> Segments, DubTranscriptSource TranscriptSource, int FailedTranslationCount);

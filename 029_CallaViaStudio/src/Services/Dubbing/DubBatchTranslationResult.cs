/*
 * Holds translated segments, SRT text, output path and failed segment count.
 */
using CallaVia.Studio.Domain.Subtitles;
namespace CallaVia.Studio.Services.Dubbing;
public sealed record DubBatchTranslationResult(
    IReadOnlyList<SubtitleSegment> Segments, string SrtContent, string OutputPath, int FailedSegmentCount);

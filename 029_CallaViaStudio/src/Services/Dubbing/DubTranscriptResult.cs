using CallaVia.Studio.Domain.Subtitles;
namespace CallaVia.Studio.Services.Dubbing; public sealed record DubTranscriptResult(IReadOnlyList<SubtitleSegment> Segments, DubTranscriptSource Source);

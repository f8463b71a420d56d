using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>One direct dubbing run of a packaged video.</summary>
public sealed record DubbingRequest(
    string InputVideoPath,
    string? SourceLanguage,
    string TargetLanguage,
    string? Voice,
    string OutputPath,
    DubbingTrackMode TrackMode,
    SubtitleModelEntry? AsrModel = null);

/// <summary>Progress of a dubbing phase: <see cref="Completed"/> of <see cref="Total"/> units.</summary>
public readonly record struct DubbingProgress(DubbingPhase Phase, int Completed, int Total);

/// <summary>
/// A finished dub: the output file, its segment count, the largest onset drift after alignment,
/// how many segments kept the source text, and the round-trip WER when it was measured.
/// </summary>
public sealed record DubbingResult(
    string OutputPath,
    int SegmentCount,
    long MaxStartDriftNs,
    int FailedTranslationCount,
    DubWerResult? RoundTrip);

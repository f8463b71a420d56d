using CallaVia.Studio.Domain.Subtitles;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Translates cues in batches within the shared 16 384-token budget (50 hours of cues
/// fit in ≤400 calls vs the removed 1×1 path's ~1000).
/// </summary>
public interface IDubBatchTranslator
{
    /// <summary>
    /// Segments are grouped into batches under the 16 384-token budget; when outputSrtPath is
    /// given, the translated SRT is written there.
    /// </summary>
    Task<DubBatchTranslationResult> TranslateAsync(
        IReadOnlyList<SubtitleSegment> segments,
        string sourceLanguage,
        string targetLanguage,
        string? outputSrtPath = null,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default);
}

using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Sources the dubbing pipeline's original transcript. Prefers a co-located .srt
/// sidecar (<see cref="DubTranscriptSource.SrtSidecar"/>) and falls back to a licensed ASR model
/// (<see cref="DubTranscriptSource.ReAsr"/>) only when no usable sidecar exists; a sidecar
/// containing exactly one non-blank cue is treated as unusable and falls through to re-ASR.
/// </summary>
public interface IDubTranscriptProvider
{
    /// <summary>
    /// A sidecar with exactly one non-blank cue is unusable and falls through to ASR with asrModel.
    /// </summary>
    Task<DubTranscriptResult> GetTranscriptAsync(
        string videoPath,
        string? languageHint = null,
        SubtitleModelEntry? asrModel = null,
        CancellationToken cancellationToken = default);
}

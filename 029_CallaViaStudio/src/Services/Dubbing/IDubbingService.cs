using CallaVia.Studio.Engine.Subtitles.Registry;

namespace CallaVia.Studio.Services.Dubbing;

/// <summary>
/// Direct and translation-edit dubbing orchestration. RunAsync is direct dubbing
/// (transcript → translate → synthesize → mux); PrepareTranslationAsync/SynthesizeFromTranslationAsync
/// split translation editing across two IO-backed phases so the edited SRT goes through the same
/// cue reader the transcript came from, and the file path stays on the host-IO side.
/// </summary>
public interface IDubbingService
{
    /// <summary>Direct dubbing of a packaged video (.vlv or loose .mp4).</summary>
    Task<DubbingResult> RunAsync(
        DubbingRequest request,
        IProgress<DubbingProgress>? progress = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Phase 1 of translation-edit dubbing: transcript → batch translate → write the
    /// translated mono mix-down segment SRT at <paramref name="outputSrtPath"/> for user editing.
    /// No synthesis — the user edits and reloads the returned SRT without losing the transcript
    /// or shared session.
    /// </summary>
    Task<DubTranslationDraft> PrepareTranslationAsync(
        string inputVideoPath,
        string? sourceLanguage,
        string targetLanguage,
        string outputSrtPath,
        IProgress<DubbingProgress>? progress = null,
        SubtitleModelEntry? asrModel = null,
        CancellationToken cancellationToken = default);

    /// <summary>
    /// Phase 2 of translation-edit dubbing: resume from the user's edited SRT and synthesize,
    /// align, and mux (no re-transcript, no re-translation). The voice is resolved per-segment
    /// at the synthesis call site — the project-local VoiceProfile library value when the cue's
    /// name tag hits it, else the global default manual voice we own outright.
    /// </summary>
    Task<DubbingResult> SynthesizeFromTranslationAsync(
        string inputVideoPath,
        string editedSrtPath,
        string? sourceLanguage,
        string targetLanguage,
        string? voice,
        string outputPath,
        IProgress<DubbingProgress>? progress = null,
        CancellationToken cancellationToken = default);
}

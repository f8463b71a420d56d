/*
 * Declares the subtitle file and transcript services together with the enums that describe
 * subtitle jobs. A transcript can come from an existing SRT file or from recognition.
 */
namespace CallaVia.Studio.Services.Subtitles;

public enum ExistingSubtitlePolicy { UseVerifiedExisting, ForceRecognition, ReplaceVerifiedExistingOnly }

public interface ISubtitleFileService {
    Task<SubtitleFileResult> CreateAsync(SubtitleFileRequest request, CancellationToken cancellationToken = default);
}

public interface IVideoTranscriptService {
    Task<VideoTranscriptResult> GetTranscriptAsync(VideoTranscriptRequest request, CancellationToken cancellationToken = default);
}

/// <summary>
/// Generate is another name for GenerateSubtitles.
/// </summary>
public enum SubtitleJobOperation { GenerateSubtitles, AttachSoftSubs, Generate = GenerateSubtitles }

/// <summary>
/// Both aliases equal WaitingForDependency, the zero value, so a new job state starts as waiting.
/// </summary>
public enum SubtitleJobState { WaitingForDependency, Queued, Running, Completed, Failed, Waiting = WaitingForDependency, WaitingForSubtitleFile = WaitingForDependency }

public enum VideoTranscriptSource { ExistingSrt, Recognition }

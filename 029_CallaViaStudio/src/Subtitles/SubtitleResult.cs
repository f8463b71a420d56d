namespace CallaVia.Studio.Subtitles;

/// <summary>
/// Outcome of a subtitle run: the SRT written, the whole recognised text, and how long it took.
/// </summary>
public sealed record SubtitleResult(string SrtFilePath, string FullTranscription, TimeSpan ProcessingDuration);

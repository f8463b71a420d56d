namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// Пара путей для sidecar-субтитров: staging-файл и целевой файл.
/// </summary>
public sealed record SubtitleMuxMetadataStaging(string StagingPath, string TargetPath);

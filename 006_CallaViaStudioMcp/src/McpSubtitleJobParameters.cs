namespace CallaVia.Studio.Mcp;

/// <summary>
/// Parameters of a subtitle application job, carried as JSON inside the job request.
/// SubtitlePath is null when subtitles are to be generated rather than attached.
/// </summary>
public sealed record McpSubtitleJobParameters(string VideoPath, string OutputDirectory, string? SubtitlePath);

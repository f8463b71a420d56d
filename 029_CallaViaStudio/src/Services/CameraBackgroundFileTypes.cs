namespace CallaVia.Studio.Services;

/// <summary>Which files the camera background plays as moving media rather than as a still picture.</summary>
public static class CameraBackgroundFileTypes
{
    private static readonly string[] MediaExtensions = [".mp4", ".mov", ".m4v", ".webm", ".mkv", ".avi", ".wmv", ".gif"];

    /// <summary>File-picker patterns of the media files.</summary>
    public static IReadOnlyList<string> MediaPatterns { get; } = [.. MediaExtensions.Select(extension => "*" + extension)];

    public static bool IsMedia(string? path) =>
        !string.IsNullOrEmpty(path) && MediaExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

namespace CallaVia.Studio.Services;

/// <summary>
/// File types a camera background accepts: still images, and media (video or animated GIF) that
/// plays behind the camera.
/// </summary>
public static class CameraBackgroundFileTypes
{
    private static readonly string[] ImageExtensions = [".png", ".jpg", ".jpeg", ".bmp", ".webp"];
    private static readonly string[] MediaExtensions = [".mp4", ".mov", ".webm", ".mkv", ".avi", ".m4v", ".gif"];

    public static IReadOnlyList<string> MediaPatterns { get; } = [.. MediaExtensions.Select(extension => "*" + extension)];

    public static bool IsImage(string? path) => HasExtension(path, ImageExtensions);

    public static bool IsMedia(string? path) => HasExtension(path, MediaExtensions);

    private static bool HasExtension(string? path, string[] extensions) =>
        !string.IsNullOrWhiteSpace(path) && extensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase);
}

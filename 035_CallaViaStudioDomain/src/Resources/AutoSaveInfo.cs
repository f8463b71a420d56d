namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Information about an autosave file
/// </summary>
public record AutoSaveInfo
{
    /// <summary>
    /// Presentation identifier
    /// </summary>
    public string PresentationId { get; init; } = string.Empty;
    
    /// <summary>
    /// Full path to the autosave file
    /// </summary>
    public string FilePath { get; init; } = string.Empty;
    
    /// <summary>
    /// Size of the autosave file in bytes
    /// </summary>
    public long FileSize { get; init; }
    
    /// <summary>
    /// Timestamp of the last save
    /// </summary>
    public DateTime LastSaveTime { get; init; }
    
    /// <summary>
    /// Whether the autosave file exists and is accessible
    /// </summary>
    public bool Exists { get; init; }
    
    /// <summary>
    /// Get formatted file size string (B, KB, MB, etc.)
    /// </summary>
    public string FormattedSize => FormatFileSize(FileSize);
    
    /// <summary>
    /// Helper method for formatting file sizes
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        // A negative size cannot come from a real file, so it is shown as unknown instead of being
        // scaled.
        if (bytes < 0)
            return "Unknown";

        if (bytes == 0)
            return "0 B";

        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        int order = 0;
        double size = bytes;

        // Dividing stops at TB, so very large sizes stay in TB with a large number; for example,
        // 1536 bytes becomes 1.5 KB.
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }

        // Up to two decimals are shown and trailing zeros are dropped, so 1048576 bytes prints as
        // "1 MB".
        return $"{size:0.##} {sizes[order]}";
    }
    
    /// <summary>
    /// Age of the autosave file
    /// </summary>
    public TimeSpan Age => DateTime.UtcNow - LastSaveTime;
}

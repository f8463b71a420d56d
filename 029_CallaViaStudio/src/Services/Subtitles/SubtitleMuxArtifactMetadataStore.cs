using System.Security.Cryptography;
using System.Text.Json;

namespace CallaVia.Studio.Engine.Subtitles;

/// <summary>
/// The sidecar of a soft-subtitled rendition (for example take.subtitled.mp4): which recording
/// (path, length, write time) and which SRT bytes (SHA-256) were muxed into it. The rendition is
/// current only while both still match.
/// </summary>
public static class SubtitleMuxArtifactMetadataStore
{
    private sealed record Metadata(
        string VideoPath,
        long VideoLength,
        long VideoLastWriteTimeUtcTicks,
        string SubtitleSha256);

    public static string GetMetadataPath(string muxedPath) => muxedPath + ".callavia-mux.json";

    public static bool IsCurrent(string videoPath, string subtitlePath, string muxedPath)
    {
        var metadataPath = GetMetadataPath(muxedPath);
        var video = new FileInfo(videoPath);
        if (!video.Exists || !File.Exists(subtitlePath) || !File.Exists(muxedPath) || !File.Exists(metadataPath))
            return false;
        try
        {
            var metadata = JsonSerializer.Deserialize<Metadata>(File.ReadAllText(metadataPath));
            if (metadata is null) return false;
            using var subtitle = File.OpenRead(subtitlePath);
            return string.Equals(metadata.VideoPath, video.FullName,
                       OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
                && metadata.VideoLength == video.Length
                && metadata.VideoLastWriteTimeUtcTicks == video.LastWriteTimeUtc.Ticks
                && string.Equals(metadata.SubtitleSha256, Convert.ToHexString(SHA256.HashData(subtitle)), StringComparison.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is JsonException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }
}

using System.Security.Cryptography;
using System.Text.Json;

namespace CallaVia.Studio.Services.Subtitles;

/// <summary>The recording an SRT was made from, as seen on disk: full path, length and last write time.</summary>
public sealed record SubtitleSourceIdentity(string Path, long Length, long LastWriteTimeUtcTicks);

/// <summary>A metadata sidecar written to a staging name, waiting to be moved onto <see cref="TargetPath"/>.</summary>
public sealed record SubtitleMetadataStaging(string StagingPath, string TargetPath);

/// <summary>
/// The ownership sidecar of a generated SRT: which recording (by identity) and which exact bytes
/// (by SHA-256) it holds. An SRT counts as CallaVia's own and current only when the sidecar still
/// matches both.
/// </summary>
public sealed class SubtitleArtifactMetadataStore
{
    private const int SchemaVersion = 1;

    private sealed record Metadata(
        int Version,
        string SourcePath,
        long SourceLength,
        long SourceLastWriteTimeUtcTicks,
        string ContentSha256,
        string? ModelId,
        string? Language);

    public static string GetMetadataPath(string srtPath) => srtPath + ".callavia.json";

    public static SubtitleSourceIdentity CaptureSource(string videoPath)
    {
        var info = new FileInfo(videoPath);
        if (!info.Exists) throw new FileNotFoundException("The source recording does not exist.", videoPath);
        return new SubtitleSourceIdentity(info.FullName, info.Length, info.LastWriteTimeUtc.Ticks);
    }

    public static bool SameSource(SubtitleSourceIdentity expected, SubtitleSourceIdentity actual) =>
        string.Equals(expected.Path, actual.Path, OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal)
        && expected.Length == actual.Length
        && expected.LastWriteTimeUtcTicks == actual.LastWriteTimeUtcTicks;

    public static async Task<string> ComputeHashAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        return Convert.ToHexString(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }

    public async Task<bool> IsOwnedAndCurrentAsync(string videoPath, string srtPath, CancellationToken cancellationToken)
    {
        var metadataPath = GetMetadataPath(srtPath);
        if (!File.Exists(srtPath) || !File.Exists(metadataPath) || !File.Exists(videoPath)) return false;
        Metadata? metadata;
        try
        {
            await using var stream = File.OpenRead(metadataPath);
            metadata = await JsonSerializer.DeserializeAsync<Metadata>(stream, cancellationToken: cancellationToken).ConfigureAwait(false);
        }
        catch (JsonException)
        {
            return false;
        }
        if (metadata is null || metadata.Version != SchemaVersion) return false;
        var recorded = new SubtitleSourceIdentity(metadata.SourcePath, metadata.SourceLength, metadata.SourceLastWriteTimeUtcTicks);
        return SameSource(recorded, CaptureSource(videoPath))
            && string.Equals(metadata.ContentSha256, await ComputeHashAsync(srtPath, cancellationToken).ConfigureAwait(false), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Writes the sidecar for <paramref name="srtPath"/> under a unique staging name in the same directory.</summary>
    public async Task<SubtitleMetadataStaging> CreateStagingAsync(
        string srtPath,
        SubtitleSourceIdentity source,
        string contentSha256,
        string? modelId,
        string? language,
        CancellationToken cancellationToken)
    {
        var target = GetMetadataPath(srtPath);
        var staging = System.IO.Path.Combine(
            System.IO.Path.GetDirectoryName(target) ?? string.Empty,
            $"{System.IO.Path.GetFileName(target)}.{Guid.NewGuid():N}.part");
        var metadata = new Metadata(SchemaVersion, source.Path, source.Length, source.LastWriteTimeUtcTicks, contentSha256, modelId, language);
        await using (var stream = new FileStream(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough))
        {
            await JsonSerializer.SerializeAsync(stream, metadata, cancellationToken: cancellationToken).ConfigureAwait(false);
            stream.Flush(flushToDisk: true);
        }
        return new SubtitleMetadataStaging(staging, target);
    }

    // Publication points of the SRT and of its sidecar; nothing has to happen there outside tests.
    public void BeforeSrtPublish(string srtPath)
    {
    }

    public void BeforePublishStaging(SubtitleMetadataStaging staging)
    {
    }
}

/*
 * Scans the staged folder's resources/ tree, hashing each file into an index entry, then writes
 * exchange/resources.json and after it exchange/snapshot.json. The snapshot's manifest references
 * carry the SHA-256 of project.json and of the exact index bytes written. Both documents share one
 * generation value, and the snapshot must come after the index because it embeds the index digest.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace CallaVia.Studio.Services.ProjectSync.Exchange;

/// <summary>
/// Adds the exchange metadata to a staged project folder (project.json and resources/): the
/// resource index exchange/resources.json and the v2 envelope exchange/snapshot.json, both with a
/// fresh generation, so the zipped folder passes ProjectSyncExchangeArchiveValidator.
/// </summary>
internal static class ProjectSyncExchangeArchiveWriter
{
    /// <summary>
    /// Compact output; the index digest is taken over these serialized bytes, so it always matches
    /// the written file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new() { WriteIndented = false };

    internal static async Task WriteAsync(
        string stagingDirectory,
        CancellationToken cancellationToken,
        IReadOnlyDictionary<string, string>? mediaTypes = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(stagingDirectory);
        string root = Path.GetFullPath(stagingDirectory);
        string projectPath = Path.Combine(root, "project.json");
        if (!File.Exists(projectPath)) throw new FileNotFoundException("The staged project has no project.json.", projectPath);
        // One generation ties the index to the envelope; the snapshot id below is a separate GUID.
        string generation = Guid.NewGuid().ToString("D");
        var resources = new List<ProjectSyncResourceEntry>();
        string resourceRoot = Path.Combine(root, "resources");
        if (Directory.Exists(resourceRoot))
        {
            foreach (string file in Directory.EnumerateFiles(resourceRoot, "*", SearchOption.AllDirectories))
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Made relative to the staging root, so every logical path starts with resources/;
                // on Windows resources\img\a.png becomes resources/img/a.png, the form the path
                // rules check and the mediaTypes keys must use.
                string logical = Path.GetRelativePath(root, file).Replace(Path.DirectorySeparatorChar, '/');
                // Throws on a non-canonical path before anything under exchange/ is written.
                ProjectSyncExchangePathRules.ValidateCanonicalResourcePath(logical);
                resources.Add(new ProjectSyncResourceEntry
                {
                    Path = logical,
                    Length = new FileInfo(file).Length,
                    Sha256 = await HashFileAsync(file, cancellationToken).ConfigureAwait(false),
                    MediaType = mediaTypes is not null && mediaTypes.TryGetValue(logical, out var mediaType) ? mediaType : null
                });
            }
        }
        // Ordinal sorting makes the index independent of enumeration order, so the same folder
        // yields the same index apart from the generation.
        resources.Sort(static (left, right) => string.CompareOrdinal(left.Path, right.Path));
        byte[] index = JsonSerializer.SerializeToUtf8Bytes(new ProjectSyncResourceIndex { Generation = generation, Resources = resources }, Json);
        Directory.CreateDirectory(Path.Combine(root, "exchange"));
        // These in-memory bytes are hashed again for the envelope, so its index digest matches
        // this file exactly.
        await File.WriteAllBytesAsync(Path.Combine(root, "exchange", "resources.json"), index, cancellationToken).ConfigureAwait(false);
        var envelope = new ProjectSyncSnapshotEnvelopeV2
        {
            SnapshotId = Guid.NewGuid().ToString("D"),
            Generation = generation,
            Producer = "studio",
            Manifests = new ProjectSyncManifestSetV2
            {
                Project = new ProjectSyncManifestReference { Path = "project.json", Sha256 = await HashFileAsync(projectPath, cancellationToken).ConfigureAwait(false) },
                Resources = new ProjectSyncManifestReference { Path = "exchange/resources.json", Sha256 = Convert.ToHexStringLower(SHA256.HashData(index)) }
            }
        };
        await File.WriteAllBytesAsync(Path.Combine(root, "exchange", "snapshot.json"), JsonSerializer.SerializeToUtf8Bytes(envelope, Json), cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Streams the file instead of loading it; the lower-case hex matches the 64-character
    /// lower-case form ProjectSyncPersistenceValidation requires.
    /// </summary>
    private static async Task<string> HashFileAsync(string path, CancellationToken cancellationToken)
    {
        await using var stream = File.OpenRead(path);
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(stream, cancellationToken).ConfigureAwait(false));
    }
}

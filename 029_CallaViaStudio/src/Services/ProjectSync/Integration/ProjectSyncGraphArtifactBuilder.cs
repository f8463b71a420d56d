/*
 * Reads project.json from the committed zip, validates and canonicalizes it, then stores a
 * settings object, one object per slide in array order and one object per resources/ file in
 * ordinal order. The collected entries and slide order become the root manifest, itself stored as
 * an object whose SHA-256 is the graph's root digest. StoreAsync names each object by its digest
 * and writes through a temporary file plus rename, so a repeated save skips objects already
 * present.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Services.ProjectSync.Workspace;

namespace CallaVia.Studio.Services.ProjectSync.Integration;

/// <summary>
/// Splits a committed project archive into the graph-3 objects the cloud stores: one canonical
/// settings object, one canonical object per slide, one object per resource file, and the root
/// manifest that lists them. Objects are kept by SHA-256 under the object root, so unchanged
/// slides and resources are stored once across saves.
/// </summary>
internal sealed class ProjectSyncGraphArtifactBuilder(string objectRoot, IProjectSyncSaveFaultInjector? saveFaults = null)
{
    /// <summary>
    /// Media type recorded for the settings and slide objects.
    /// </summary>
    private const string DocumentMediaType = "application/json";
    private readonly string _objectRoot = Path.GetFullPath(objectRoot);

    /// <summary>
    /// The baseline root is the cloud head the save builds on; a save whose graph equals it yields
    /// the same root digest, which publishers treat as no content change.
    /// </summary>
    internal async Task<ProjectSyncGraphArtifact> BuildAsync(
        CommittedProjectArtifact artifact,
        IReadOnlyDictionary<string, string> opaqueMediaTypes,
        CancellationToken cancellationToken,
        string? baselineRootSha256 = null)
    {
        ArgumentNullException.ThrowIfNull(artifact);
        Directory.CreateDirectory(_objectRoot);
        // Asynchronous reads with an 80 KiB buffer; other readers may open the file meanwhile,
        // writers may not.
        await using var source = new FileStream(artifact.ImmutablePath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, useAsync: true);
        using var archive = new ZipArchive(source, ZipArchiveMode.Read, leaveOpen: false);
        // A zip without project.json fails with archive_invalid; a top level that is not a JSON
        // object fails with format_unsupported below.
        var projectEntry = archive.GetEntry("project.json") ?? throw new ProjectSyncGraphCanonicalizationException("archive_invalid");
        byte[] raw = await ReadAsync(projectEntry, cancellationToken).ConfigureAwait(false);
        // Raw checks run on the bytes before parsing, and Apply rewrites the parsed tree in place,
        // so canonicalProject and every slide below come from the canonical form.
        ProjectSyncGraphCanonicalizationV2.ValidateRaw(raw);
        var project = JsonNode.Parse(raw) as JsonObject ?? throw new ProjectSyncGraphCanonicalizationException("format_unsupported");
        ProjectSyncGraphCanonicalizationV2.Apply(project);
        byte[] canonicalProject = JsonSerializer.SerializeToUtf8Bytes(project);

        var entries = new List<ProjectSyncGraphEntry>();
        var slideOrder = new List<string>();
        entries.Add(new("settings.json", "settings", await StoreAsync(ProjectSyncGraphObjectCodec.EncodeSettings(canonicalProject), DocumentMediaType, cancellationToken).ConfigureAwait(false)));
        // A missing or non-array slides member yields no slides; slideOrder keeps the array order.
        foreach (var slide in project["slides"] as JsonArray ?? [])
        {
            string? id = slide?["id"]?.GetValue<string>();
            // The round trip through ToString("D") accepts only the lower-case hyphenated form: an
            // upper-case id parses but prints lower-case and is rejected, as is a repeated id.
            if (id is null || !Guid.TryParseExact(id, "D", out var guid) || guid.ToString("D") != id || slideOrder.Contains(id))
                throw new ProjectSyncGraphCanonicalizationException("format_unsupported");
            slideOrder.Add(id);
            byte[] encoded = ProjectSyncGraphObjectCodec.Encode(JsonSerializer.SerializeToUtf8Bytes(slide));
            entries.Add(new($"slides/{id}.json", "slide", await StoreAsync(encoded, DocumentMediaType, cancellationToken).ConfigureAwait(false)));
        }
        // Directory entries end with '/' and are skipped; ordinal sorting keeps entry order, and
        // so the manifest bytes, independent of archive order.
        foreach (var entry in archive.Entries.Where(entry => entry.FullName.StartsWith("resources/", StringComparison.Ordinal) && !entry.FullName.EndsWith('/'))
                     .OrderBy(entry => entry.FullName, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // A declared media type wins over the extension guess and also forces the opaque role
            // below.
            string mediaType = opaqueMediaTypes.TryGetValue(entry.FullName, out var declared) ? declared : MediaTypeOf(entry.FullName);
            var stored = await StoreAsync(await ReadAsync(entry, cancellationToken).ConfigureAwait(false), mediaType, cancellationToken).ConfigureAwait(false);
            entries.Add(new(entry.FullName, RoleOf(mediaType, opaqueMediaTypes.ContainsKey(entry.FullName)), stored));
        }

        // Keys appear in alphabetical order and entries in a fixed order, so an unchanged graph
        // serializes to the same bytes and the same root digest.
        byte[] manifest = ProjectSyncGraphObjectCodec.Encode(JsonSerializer.SerializeToUtf8Bytes(new Dictionary<string, object>
        {
            ["canonicalizationVersion"] = 2,
            ["entries"] = entries.Select(entry => new Dictionary<string, object>
            {
                ["logicalPath"] = entry.LogicalPath,
                ["object"] = new Dictionary<string, object> { ["length"] = entry.Object.Length, ["mediaType"] = entry.Object.MediaType, ["sha256"] = entry.Object.Sha256 },
                ["role"] = entry.Role
            }).ToArray(),
            ["formatVersion"] = 3,
            ["schemaVersion"] = 1,
            ["securityPolicyVersion"] = 1,
            ["serializationVersion"] = 1,
            ["slideOrder"] = slideOrder
        }));
        var root = await StoreAsync(manifest, Cloud.ProjectSyncCloudProtocol.RootMediaType, cancellationToken).ConfigureAwait(false);
        // A match is only logged; the artifact is returned either way.
        if (root.Sha256 == baselineRootSha256)
            ProjectSyncDiagnostics.Log(nameof(ProjectSyncGraphArtifactBuilder), "graph_unchanged", outcome: "baseline");
        return new ProjectSyncGraphArtifact(root.Sha256, slideOrder, entries, _objectRoot, ProjectSyncGraphObjectCodec.Version);
    }

    /// <summary>
    /// Buffers the whole entry in memory.
    /// </summary>
    private static async Task<byte[]> ReadAsync(ZipArchiveEntry entry, CancellationToken cancellationToken)
    {
        using var buffer = new MemoryStream();
        await using (var input = entry.Open()) await input.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
        return buffer.ToArray();
    }

    private async Task<ProjectSyncGraphObject> StoreAsync(byte[] bytes, string mediaType, CancellationToken cancellationToken)
    {
        string sha256 = Convert.ToHexStringLower(SHA256.HashData(bytes));
        string path = Path.Combine(_objectRoot, sha256);
        // An object with the same digest and length is reused; a missing one or one of another
        // length is rewritten.
        if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
        {
            // A unique temporary name per call keeps concurrent writers of the same digest apart;
            // the rename then replaces any existing file.
            string partial = Path.Combine(_objectRoot, $".{sha256}.{Guid.NewGuid():N}.tmp");
            await File.WriteAllBytesAsync(partial, bytes, cancellationToken).ConfigureAwait(false);
            // The fault injector sees the temporary file after it is written and before it is
            // moved into place.
            saveFaults?.Reach(ProjectSyncSaveFaultPoint.ArtifactChunkWritten, partial);
            File.Move(partial, path, overwrite: true);
        }
        return new ProjectSyncGraphObject(sha256, bytes.Length, mediaType);
    }

    /// <summary>
    /// Example: an undeclared resources/a.ogg maps to audio/ogg and role media; a declared resource
    /// is opaque whatever its type, and unknown types fall to opaque.
    /// </summary>
    private static string RoleOf(string mediaType, bool declaredOpaque) =>
        declaredOpaque ? "opaque"
        : mediaType.StartsWith("image/", StringComparison.Ordinal) ? "image"
        : mediaType.StartsWith("video/", StringComparison.Ordinal) || mediaType.StartsWith("audio/", StringComparison.Ordinal) ? "media"
        : mediaType.StartsWith("font/", StringComparison.Ordinal) ? "font"
        : "opaque";

    /// <summary>
    /// Extensions are lower-cased, so .PNG maps like .png; an unlisted extension, or none, gives
    /// application/octet-stream.
    /// </summary>
    private static string MediaTypeOf(string path) => Path.GetExtension(path).ToLowerInvariant() switch
    {
        ".png" => "image/png",
        ".jpg" or ".jpeg" => "image/jpeg",
        ".gif" => "image/gif",
        ".webp" => "image/webp",
        ".svg" => "image/svg+xml",
        ".bmp" => "image/bmp",
        ".mp4" => "video/mp4",
        ".webm" => "video/webm",
        ".mov" => "video/quicktime",
        ".mp3" => "audio/mpeg",
        ".wav" => "audio/wav",
        ".ogg" => "audio/ogg",
        ".ttf" => "font/ttf",
        ".otf" => "font/otf",
        ".woff" => "font/woff",
        ".woff2" => "font/woff2",
        _ => "application/octet-stream"
    };
}

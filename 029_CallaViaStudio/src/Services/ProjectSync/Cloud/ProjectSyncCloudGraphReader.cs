/*
 * Downloads one cloud revision into a local store where each object file is named by its SHA-256,
 * then builds a zip archive from it. ReadAsync fetches and checks the root manifest, validates it
 * with ParseManifest, then fetches each distinct object it lists through EnsureAsync, which
 * resumes partial downloads and checks length and hash before moving a file into place.
 * ComposeArchiveAsync takes the resulting graph and builds project.json from settings and ordered
 * slides through ComposeProjectJson, copies resources into a staging folder, writes the exchange
 * manifest, zips the folder and validates the result. The object directory is the only state
 * shared between these steps.
 */
using System.Buffers;
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using CallaVia.Studio.Services.ProjectSync.Exchange;
using CallaVia.Studio.Services.ProjectSync.Integration;

namespace CallaVia.Studio.Services.ProjectSync.Cloud;

/// <summary>
/// Resolves and composes cloud graph-3 revisions locally. The service provides only
/// content-addressed blobs; presentation structure, policy and paths remain a client concern.
/// </summary>
internal sealed class ProjectSyncCloudGraphReader
{
    /// <summary>
    /// The strict options reject trailing commas, comments, duplicate property names and nesting
    /// deeper than 64; they are used for the manifest, settings, slides and the restored document
    /// alike.
    /// </summary>
    private static readonly JsonDocumentOptions StrictJson = new() { AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow, MaxDepth = 64, AllowDuplicateProperties = false };
    private const long MaximumManifestBytes = 1024 * 1024;
    /// <summary>
    /// This 200 MiB cap applies to each object and also to the summed resource bytes and the summed
    /// slide and settings bytes in ParseManifest.
    /// </summary>
    private const long MaximumObjectBytes = 200L * 1024 * 1024;
    /// <summary>
    /// Caps the length of both the slideOrder and the entries arrays.
    /// </summary>
    private const int MaximumEntries = 10_000;
    /// <summary>
    /// Slide and settings entries feed project.json; the other four roles must live under
    /// resources/ and are copied as files.
    /// </summary>
    private static readonly HashSet<string> Roles = new(StringComparer.Ordinal) { "slide", "settings", "image", "media", "font", "opaque" };
    private readonly ProjectSyncCloudGateway _cloud;
    private readonly string _objects;

    internal ProjectSyncCloudGraphReader(ProjectSyncCloudGateway cloud, string objectDirectory)
    {
        _cloud = cloud ?? throw new ArgumentNullException(nameof(cloud));
        ArgumentException.ThrowIfNullOrWhiteSpace(objectDirectory);
        // Resolved to a full path so that final and partial object paths are absolute;
        // CreateDirectory does nothing if the folder already exists.
        _objects = Path.GetFullPath(objectDirectory);
        Directory.CreateDirectory(_objects);
    }

    /// <summary>
    /// Fetches and verifies only the root manifest blob, without parsing it, using the same length
    /// bounds as ReadAsync.
    /// </summary>
    internal async Task EnsureManifestAsync(Guid projectId, ProjectSyncCloudHead head, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(head);
        // A manifest length of zero or less, or above 1 MiB, is rejected before any download
        // starts.
        if (head.Root.Length is <= 0 or > MaximumManifestBytes) throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest length is out of range.");
        await EnsureAsync(projectId, head.RevisionId, head.Root, cancellationToken).ConfigureAwait(false);
    }

    internal async Task<ProjectSyncCloudRevisionGraph> ReadAsync(Guid projectId, ProjectSyncCloudHead head, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(head);
        if (head.Root.Length is <= 0 or > MaximumManifestBytes) throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest length is out of range.");
        // Only fresh downloads are counted: a cached object that verifies adds 0 bytes and no
        // object, so a fully cached revision reports 0 and 0.
        long bytes = 0; int objects = 0;
        (long writtenBytes, bool wroteObject) = await EnsureAsync(projectId, head.RevisionId, head.Root, cancellationToken).ConfigureAwait(false);
        bytes += writtenBytes; objects += wroteObject ? 1 : 0;
        (IReadOnlyList<string> order, IReadOnlyList<ProjectSyncGraphEntry> entries) = ParseManifest(await File.ReadAllBytesAsync(ObjectPath(head.Root.Sha256), cancellationToken).ConfigureAwait(false), head.Root.Sha256);
        // DistinctBy on the hash means an object shared by several entries is fetched once; for
        // example, three entries with one hash lead to a single EnsureAsync call.
        foreach (ProjectSyncGraphObject item in entries.Select(entry => entry.Object).DistinctBy(item => item.Sha256, StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            (writtenBytes, wroteObject) = await EnsureAsync(projectId, head.RevisionId, new ProjectSyncCloudObjectRef(item.Sha256, item.Length, item.MediaType), cancellationToken).ConfigureAwait(false);
            bytes += writtenBytes; objects += wroteObject ? 1 : 0;
        }
        return new ProjectSyncCloudRevisionGraph(head.RevisionId, head.Root, order, entries, _objects, bytes, objects);
    }

    /// <summary>
    /// The staging folder gets a fresh GUID name under workRoot and is removed in the finally block
    /// whether composing succeeds or fails; archivePath must not exist yet.
    /// </summary>
    internal static async Task ComposeArchiveAsync(ProjectSyncCloudRevisionGraph graph, string archivePath, string workRoot, CancellationToken cancellationToken, string? restoreMetadataFrom = null)
    {
        ArgumentNullException.ThrowIfNull(graph);
        ArgumentException.ThrowIfNullOrWhiteSpace(archivePath);
        ArgumentException.ThrowIfNullOrWhiteSpace(workRoot);
        string ObjectFile(ProjectSyncGraphObject item) => Path.Combine(graph.ObjectDirectory, item.Sha256);
        string staging = Path.Combine(Path.GetFullPath(workRoot), $".compose.{Guid.NewGuid():N}");
        Directory.CreateDirectory(staging);
        try
        {
            // Single depends on ParseManifest having guaranteed exactly one settings entry; an
            // unvalidated graph without one would throw here.
            byte[] settingsBytes = await File.ReadAllBytesAsync(ObjectFile(graph.Entries.Single(entry => entry.Role == "settings").Object), cancellationToken).ConfigureAwait(false);
            List<byte[]> slides = new(graph.SlideOrder.Count);
            foreach (string slideId in graph.SlideOrder)
            {
                // ParseManifest's set check makes sure each slide ID has exactly one entry at
                // slides/{id}.json; the bytes are collected in slideOrder order, which becomes the
                // array order in project.json.
                ProjectSyncGraphEntry entry = graph.Entries.Single(entry => entry.Role == "slide" && entry.LogicalPath == $"slides/{slideId}.json");
                slides.Add(await File.ReadAllBytesAsync(ObjectFile(entry.Object), cancellationToken).ConfigureAwait(false));
            }
            IReadOnlyDictionary<string, string> restored = restoreMetadataFrom is null ? new Dictionary<string, string>(StringComparer.Ordinal) : await ReadRestorableSettingsAsync(restoreMetadataFrom, cancellationToken).ConfigureAwait(false);
            await File.WriteAllBytesAsync(Path.Combine(staging, "project.json"), ComposeProjectJson(settingsBytes, slides, restored), cancellationToken).ConfigureAwait(false);
            Dictionary<string, string> extended = new(StringComparer.Ordinal);
            // Resource entries are grouped by path because ParseManifest allows one path under
            // several resource roles only when they share a hash, so each path is copied once from
            // the first entry.
            foreach (IGrouping<string, ProjectSyncGraphEntry> duplicate in graph.Entries.Where(entry => entry.Role is not ("slide" or "settings")).GroupBy(entry => entry.LogicalPath, StringComparer.Ordinal))
            {
                cancellationToken.ThrowIfCancellationRequested();
                ProjectSyncGraphEntry entry = duplicate.First();
                // The logical path is turned into a native path, and the resolved full path must
                // then sit strictly inside the staging folder as a second check beyond
                // ValidatePath's rejection of dot segments.
                string destination = Path.Combine(staging, entry.LogicalPath.Replace('/', Path.DirectorySeparatorChar));
                string fullDestination = Path.GetFullPath(destination);
                if (!fullDestination.StartsWith(Path.GetFullPath(staging) + Path.DirectorySeparatorChar, StringComparison.Ordinal))
                    throw new ProjectSyncCloudFormatException("graph_invalid", "Resource path escapes the archive.");
                Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
                // With overwrite set to false, any file already at the destination raises
                // IOException; resource paths all start with resources/, so they cannot collide
                // with project.json.
                File.Copy(ObjectFile(entry.Object), destination, overwrite: false);
                // Maps each logical path to its media type for the exchange archive writer.
                extended[entry.LogicalPath] = entry.Object.MediaType;
            }
            // The exchange writer works on the staging folder before zipping; a null result from
            // the validator afterwards is treated as a missing manifest.
            await ProjectSyncExchangeArchiveWriter.WriteAsync(staging, cancellationToken, extended).ConfigureAwait(false);
            if (File.Exists(archivePath)) throw new IOException("Pull staging archive path is already occupied.");
            ZipFile.CreateFromDirectory(staging, archivePath, CompressionLevel.Optimal, includeBaseDirectory: false);
            if (await ProjectSyncExchangeArchiveValidator.ValidateIfPresentAsync(archivePath, cancellationToken).ConfigureAwait(false) is null)
                throw new InvalidDataException("Composed pull archive is missing its exchange manifest.");
        }
        finally
        {
            // Cleanup errors are swallowed so they cannot hide the original exception or undo a
            // successful compose; the staging folder may then be left behind.
            try { Directory.Delete(staging, recursive: true); } catch (Exception exc) when (exc is IOException or UnauthorizedAccessException) { }
        }
    }

    /// <summary>
    /// The output is the top-level settings properties copied verbatim, then restored fields that
    /// settings lacks, then a slides array of the raw slide bytes. Example: settings {"a":1},
    /// restored b as "x", one slide {"id":"s","elements":[]} gives
    /// {"a":1,"b":"x","slides":[{"id":"s","elements":[]}]}.
    /// </summary>
    internal static byte[] ComposeProjectJson(byte[] settings, IReadOnlyList<byte[]> slides, IReadOnlyDictionary<string, string>? restored = null)
    {
        ArgumentNullException.ThrowIfNull(settings);
        ArgumentNullException.ThrowIfNull(slides);
        using JsonDocument document = JsonDocument.Parse(settings, StrictJson);
        if (document.RootElement.ValueKind != JsonValueKind.Object)
            throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud settings must be a JSON object.");
        // The starting capacity is the input sizes plus 64 bytes for the braces and the slides
        // key; the buffer grows if that is too small.
        ArrayBufferWriter<byte> buffer = new(settings.Length + slides.Sum(static slide => slide.Length) + 64);
        using (Utf8JsonWriter writer = new(buffer))
        {
            writer.WriteStartObject();
            foreach (JsonProperty property in document.RootElement.EnumerateObject())
            {
                // A slides property in settings would duplicate the appended array, so it is
                // rejected rather than overwritten.
                if (property.NameEquals("slides")) throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud settings cannot carry slides.");
                // Input validation is skipped because the raw text comes from a document that was
                // just parsed strictly.
                writer.WritePropertyName(property.Name); writer.WriteRawValue(property.Value.GetRawText(), skipInputValidation: true);
            }
            foreach ((string field, string raw) in restored ?? new Dictionary<string, string>())
                if (!document.RootElement.TryGetProperty(field, out _)) { writer.WritePropertyName(field); writer.WriteRawValue(raw, skipInputValidation: false); }
            writer.WriteStartArray("slides");
            foreach (byte[] slide in slides)
            {
                using JsonDocument parsed = JsonDocument.Parse(slide, StrictJson);
                // Each slide is parsed again to require an object with a string id and an elements
                // array; the id is not compared with the slideOrder ID here.
                if (parsed.RootElement.ValueKind != JsonValueKind.Object || !parsed.RootElement.TryGetProperty("id", out JsonElement id) || id.ValueKind != JsonValueKind.String || !parsed.RootElement.TryGetProperty("elements", out JsonElement elements) || elements.ValueKind != JsonValueKind.Array)
                    throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud slide must be an object with id and elements.");
                writer.WriteRawValue(slide, skipInputValidation: true);
            }
            writer.WriteEndArray(); writer.WriteEndObject();
        }
        return buffer.WrittenSpan.ToArray();
    }

    /// <summary>
    /// Reads project.json from an existing zip and keeps the raw JSON text of each restorable field
    /// whose value is a string. A missing file or entry, an entry over 64 MiB, a non-object root,
    /// or any IO, zip, JSON or access error gives an empty dictionary.
    /// </summary>
    private static async Task<IReadOnlyDictionary<string, string>> ReadRestorableSettingsAsync(string documentPath, CancellationToken cancellationToken)
    {
        Dictionary<string, string> restored = new(StringComparer.Ordinal);
        if (!File.Exists(documentPath)) return restored;
        try
        {
            await using FileStream source = new(documentPath, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.Asynchronous);
            using ZipArchive archive = new(source, ZipArchiveMode.Read, leaveOpen: false);
            ZipArchiveEntry? entry = archive.GetEntry("project.json");
            // The size limit is checked against the entry's declared uncompressed length before
            // anything is read.
            if (entry is null || entry.Length > 64 * 1024 * 1024) return restored;
            using MemoryStream buffer = new();
            await using (Stream input = entry.Open()) await input.CopyToAsync(buffer, cancellationToken).ConfigureAwait(false);
            using JsonDocument document = JsonDocument.Parse(buffer.ToArray(), StrictJson);
            if (document.RootElement.ValueKind != JsonValueKind.Object) return restored;
            foreach (string field in ProjectSyncGraphObjectCodec.RestorableSettingsFields)
                if (document.RootElement.TryGetProperty(field, out JsonElement value) && value.ValueKind == JsonValueKind.String)
                    restored[field] = value.GetRawText();
        }
        catch (Exception exc) when (exc is IOException or InvalidDataException or JsonException or UnauthorizedAccessException) { restored.Clear(); }
        // On failure the catch clears any fields already collected, so the result is either all of
        // them or none.
        return restored;
    }

    internal static (IReadOnlyList<string> Order, IReadOnlyList<ProjectSyncGraphEntry> Entries) ParseManifest(byte[] manifest, string rootSha256)
    {
        using JsonDocument document = JsonDocument.Parse(manifest, StrictJson);
        JsonElement root = document.RootElement;
        // Sorting the property names and comparing the sequence requires exactly these seven keys,
        // with no extras and none missing. The versions must then be format 3, security policy 1,
        // schema 1, serialization 1 and canonicalization 2.
        if (root.ValueKind != JsonValueKind.Object || !root.EnumerateObject().Select(property => property.Name).Order(StringComparer.Ordinal).SequenceEqual(["canonicalizationVersion", "entries", "formatVersion", "schemaVersion", "securityPolicyVersion", "serializationVersion", "slideOrder"]) || !root.GetProperty("formatVersion").TryGetInt32(out int formatVersion) || formatVersion != 3 || !root.GetProperty("securityPolicyVersion").TryGetInt32(out int securityPolicyVersion) || securityPolicyVersion != 1 || !root.GetProperty("schemaVersion").TryGetInt32(out int schemaVersion) || schemaVersion != 1 || !root.GetProperty("serializationVersion").TryGetInt32(out int serializationVersion) || serializationVersion != 1 || !root.GetProperty("canonicalizationVersion").TryGetInt32(out int canonicalizationVersion) || canonicalizationVersion != 2)
            throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest is not graph-3.");
        JsonElement order = root.GetProperty("slideOrder"), entryElement = root.GetProperty("entries");
        if (order.ValueKind != JsonValueKind.Array || entryElement.ValueKind != JsonValueKind.Array || order.GetArrayLength() > MaximumEntries || entryElement.GetArrayLength() > MaximumEntries)
            throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest collections are invalid.");
        List<string> slides = [];
        foreach (JsonElement element in order.EnumerateArray())
        {
            string? id = element.ValueKind == JsonValueKind.String ? element.GetString() : null;
            // A round trip through Guid "D" formatting forces lowercase hyphenated IDs: an
            // uppercase or brace-wrapped ID parses but does not compare equal, so it is rejected,
            // as are repeats.
            if (id is null || !Guid.TryParseExact(id, "D", out Guid guid) || guid.ToString("D") != id || slides.Contains(id, StringComparer.Ordinal)) throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud slide order is invalid.");
            slides.Add(id);
        }
        List<ProjectSyncGraphEntry> entries = [];
        // One path may appear under several roles, but the same path and role pair only once.
        HashSet<(string Path, string Role)> pathRoles = [];
        // A case-insensitive map catches paths that differ only in case, such as resources/A.png
        // and resources/a.png, while the same exact path under another role passes.
        Dictionary<string, string> folded = new(StringComparer.OrdinalIgnoreCase);
        Dictionary<string, (long Length, string Type)> objects = new(StringComparer.Ordinal);
        long resourceBytes = 0, documentBytes = 0;
        foreach (JsonElement element in entryElement.EnumerateArray())
        {
            if (element.ValueKind != JsonValueKind.Object || !element.EnumerateObject().Select(property => property.Name).Order(StringComparer.Ordinal).SequenceEqual(["logicalPath", "object", "role"]))
                throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest entry is malformed.");
            string path = element.GetProperty("logicalPath").GetString() ?? string.Empty, role = element.GetProperty("role").GetString() ?? string.Empty;
            ProjectSyncCloudObjectRef reference = ProjectSyncCloudWire.ParseObjectRef(element.GetProperty("object"));
            ValidatePath(path);
            if (!Roles.Contains(role) || !pathRoles.Add((path, role))) throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest role is invalid or duplicated.");
            if (folded.TryGetValue(path, out string? existingPath) && existingPath != path) throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest paths collide by case.");
            folded[path] = path;
            // An entry may not point at the manifest itself, exceed the per-object cap, or carry
            // an empty media type or one longer than 127 characters.
            if (reference.Sha256 == rootSha256 || reference.Length > MaximumObjectBytes || reference.MediaType.Length is > 127 or 0)
                throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest object is invalid.");
            // Every entry that uses a given hash must agree on its length and media type.
            if (objects.TryGetValue(reference.Sha256, out (long Length, string Type) seen) && (seen.Length != reference.Length || seen.Type != reference.MediaType))
                throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud object identity is inconsistent.");
            objects[reference.Sha256] = (reference.Length, reference.MediaType);
            if (role is "image" or "media" or "font" or "opaque")
            {
                if (!path.StartsWith("resources/", StringComparison.Ordinal)) throw new ProjectSyncCloudFormatException("unsupported_graph_path", "Cloud resource lies outside resources/ and cannot be kept in a native project.");
                // Resource bytes are added once per path, so one path listed under two resource
                // roles counts once; slide and settings entries are each added to documentBytes.
                if (!entries.Any(entry => entry.LogicalPath == path)) resourceBytes += reference.Length;
            }
            else documentBytes += reference.Length;
            entries.Add(new ProjectSyncGraphEntry(path, role, new ProjectSyncGraphObject(reference.Sha256, reference.Length, reference.MediaType)));
        }
        foreach (var duplicate in entries.GroupBy(entry => entry.LogicalPath))
        {
            // All entries for a path must share one hash, and a path with more than one entry may
            // not include slide or settings. For example, an image and opaque pair with the same
            // hash passes, but a slide and opaque pair fails.
            if (duplicate.Select(entry => entry.Object.Sha256).Distinct().Count() == 1 && (duplicate.Count() <= 1 || !duplicate.Any(entry => entry.Role is "slide" or "settings"))) continue;
            throw new ProjectSyncCloudFormatException("graph_invalid", "Multi-role path must share one resource object.");
        }
        if (entries.Count(entry => entry.Role == "settings") != 1 || entries.Single(entry => entry.Role == "settings").LogicalPath != "settings.json")
            throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest must have one settings.json.");
        // The set of slide entry paths must equal the paths built from slideOrder, so there are no
        // orphan slide entries and no slides missing from the order.
        if (!entries.Where(entry => entry.Role == "slide").Select(entry => entry.LogicalPath).ToHashSet(StringComparer.Ordinal).SetEquals(slides.Select(id => $"slides/{id}.json")))
            throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud slide entries do not match the slide order.");
        if (resourceBytes > MaximumObjectBytes) throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud resources exceed the archive limit.");
        if (documentBytes > MaximumObjectBytes) throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud slides and settings exceed the archive limit.");
        return (slides, entries);
    }

    /// <summary>
    /// An existing store file that verifies is reused, and one that fails is deleted and fetched
    /// again. Downloads append to a hidden .partial file from its current length, so an interrupted
    /// transfer resumes. The result is the count the gateway reports for this call, plus true when
    /// a new file was stored.
    /// </summary>
    private async Task<(long BytesWritten, bool WroteObject)> EnsureAsync(Guid projectId, Guid revisionId, ProjectSyncCloudObjectRef reference, CancellationToken cancellationToken)
    {
        string final = ObjectPath(reference.Sha256);
        if (File.Exists(final))
        {
            if (await MatchesAsync(final, reference, cancellationToken).ConfigureAwait(false)) return (0, false);
            File.Delete(final);
        }
        string partial = Path.Combine(_objects, $".{reference.Sha256}.partial");
        long start = File.Exists(partial) ? new FileInfo(partial).Length : 0;
        // With an expected length of 1000, a partial file of 1200 bytes is discarded and the
        // download restarts at 0, while a 400-byte partial file resumes at offset 400.
        if (start > reference.Length) { File.Delete(partial); start = 0; }
        long written;
        await using (FileStream output = new(partial, FileMode.Append, FileAccess.Write, FileShare.None, 81920, FileOptions.Asynchronous))
        {
            written = await _cloud.DownloadObjectAsync(projectId, revisionId, reference, start, output, cancellationToken).ConfigureAwait(false);
            // The file is flushed through to disk before it is verified and renamed.
            await output.FlushAsync(cancellationToken).ConfigureAwait(false); output.Flush(flushToDisk: true);
        }
        // A failed check deletes the partial file so the next attempt starts from zero instead of
        // resuming corrupt bytes.
        if (!await MatchesAsync(partial, reference, cancellationToken).ConfigureAwait(false)) { File.Delete(partial); throw new InvalidDataException("Cloud object failed length/SHA-256 verification."); }
        // With overwrite set to false, File.Move throws if the final file appeared in the
        // meantime.
        File.Move(partial, final, overwrite: false);
        return (written, true);
    }

    private static async Task<bool> MatchesAsync(string path, ProjectSyncCloudObjectRef reference, CancellationToken cancellationToken)
    {
        await using FileStream input = new(path, FileMode.Open, FileAccess.Read, FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous);
        // Checking the length first avoids hashing a file of the wrong size; the hash is compared
        // as lowercase hex, so only a lowercase reference hash can match.
        if (input.Length != reference.Length) return false;
        return Convert.ToHexStringLower(await SHA256.HashDataAsync(input, cancellationToken).ConfigureAwait(false)) == reference.Sha256;
    }

    private string ObjectPath(string sha256) => Path.Combine(_objects, sha256);

    /// <summary>
    /// A segment is rejected when it ends in a dot or a space, contains a character Windows forbids
    /// in names, or has a reserved device name before its first dot. For example, con.txt and
    /// Com1.json are rejected, while COM0 and CONSOLE pass.
    /// </summary>
    private static bool IsUnrepresentableSegment(string segment)
    {
        if (segment.EndsWith('.') || segment.EndsWith(' ') || segment.Any(c => c is '"' or '*' or '<' or '>' or '?' or '|')) return true;
        string stem = segment.Split('.')[0].ToUpperInvariant();
        if (stem is "CON" or "PRN" or "AUX" or "NUL") return true;
        return stem.Length == 4 && (stem.StartsWith("COM", StringComparison.Ordinal) || stem.StartsWith("LPT", StringComparison.Ordinal)) && stem[3] is >= '1' and <= '9';
    }

    private static void ValidatePath(string path)
    {
        // A canonical path has 1 to 1024 characters and is relative with forward slashes. It has
        // no backslash, colon, percent sign, control character, or empty, "." or ".." segment, and
        // breaking these gives graph_invalid.
        if (path.Length is > 1024 or <= 0 || path.StartsWith('/') || path.Contains('\\') || path.Contains(':') || path.Contains('%') || path.Contains("//", StringComparison.Ordinal) || path.Any(char.IsControl) || path.Split('/').Any(segment => segment is "" or "." or ".."))
            throw new ProjectSyncCloudFormatException("graph_invalid", "Cloud manifest path is not canonical.");
        // Paths that are canonical but cannot be named on the local file system get the separate
        // unsupported_graph_path code.
        if (path.Split('/').Any(IsUnrepresentableSegment)) throw new ProjectSyncCloudFormatException("unsupported_graph_path", "Cloud manifest path cannot be stored locally.");
    }
}

using System.Text;
using System.Text.Json;

namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Result of a cancellable folder-model dependency scan. Paths are normalised
/// to POSIX separators and relative to the model's containing folder.
/// </summary>
public sealed record ModelAssetDependencyResult(
    IReadOnlyList<string> Found,
    IReadOnlyList<string> Missing)
{
    /// <summary>Dependency-free result shared by file models and formats that are not scanned.</summary>
    public static ModelAssetDependencyResult Empty { get; } =
        new(Array.Empty<string>(), Array.Empty<string>());

    /// <summary>
    /// Only found files count here; a result that lists only missing files reports false.
    /// </summary>
    public bool HasAny => Found.Count > 0;
}

/// <summary>
/// Finds materials and textures referenced by a model on disk.
/// Only references that resolve inside the model's folder are considered;
/// rooted paths, URIs with a scheme and data URIs are ignored.
/// Existing files are reported in the order encountered; absent files are
/// informational and never cause model import to fail.
/// </summary>
public static class ModelAssetDependencies
{
    /// <summary>
    /// Manifests or libraries above 64 MiB are skipped rather than read, which limits the memory
    /// used for parsing.
    /// </summary>
    private const long MaxManifestBytes = 64L * 1024 * 1024;
    /// <summary>
    /// The cap covers found and missing entries together, so at most 4096 paths are reported for
    /// each scan.
    /// </summary>
    private const int MaxDependencies = 4096;

    /// <summary>
    /// Resolves glTF manifest URIs and direct OBJ->MTL->texture references.
    /// Existing files are returned in manifest/material encounter order;
    /// missing files are reported separately. OBJ files are streamed line
    /// by line. Absolute and drive-rooted targets are omitted from both lists.
    /// </summary>
    public static ModelAssetDependencyResult Resolve(
        string modelPath, CancellationToken cancellationToken = default) =>
        Resolve(modelPath, cancellationToken, scanLineObserver: null);

    /// <summary>
    /// The observers are invoked once per scanned line and once per mtllib directive. Passing null
    /// turns them off.
    /// </summary>
    internal static ModelAssetDependencyResult Resolve(
        string modelPath, CancellationToken cancellationToken,
        Action? scanLineObserver, Action? objMaterialDirectiveObserver = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(modelPath) || !File.Exists(modelPath))
            return ModelAssetDependencyResult.Empty;
        var extension = Path.GetExtension(modelPath).ToLowerInvariant();
        // The folder is taken from the full path, so a bare file name still resolves to the
        // current directory.
        var modelFolder = Path.GetDirectoryName(Path.GetFullPath(modelPath));
        if (string.IsNullOrEmpty(modelFolder)) return ModelAssetDependencyResult.Empty;
        var found = new List<string>();
        var missing = new List<string>();
        // Duplicate detection follows the file system's case rules: paths are case-insensitive on
        // Windows and case-sensitive elsewhere.
        var comparer = OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase : StringComparer.Ordinal;
        var seen = new HashSet<string>(comparer);

        switch (extension)
        {
            case ".gltf":
                CollectGltf(modelPath, modelFolder, found, missing, seen, cancellationToken);
                break;
            case ".obj":
                CollectObj(modelPath, modelFolder, found, missing, seen,
                    cancellationToken, scanLineObserver, objMaterialDirectiveObserver);
                break;
            default:
                // Other formats are not dependency scanned.
                return ModelAssetDependencyResult.Empty;
        }
        return new ModelAssetDependencyResult(found, missing);
    }

    private static void CollectGltf(string modelPath, string modelFolder,
        List<string> found, List<string> missing, HashSet<string> seen,
        CancellationToken cancellationToken)
    {
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The size check happens before the file is opened, so an oversized glTF produces no
            // entries at all.
            if (new FileInfo(modelPath).Length > MaxManifestBytes) return;
            using var stream = File.OpenRead(modelPath);
            // Comments and trailing commas are rejected, so such a file raises JsonException,
            // which is swallowed, leaving any entries found so far.
            using var document = JsonDocument.Parse(stream, new JsonDocumentOptions
            {
                AllowTrailingCommas = false, CommentHandling = JsonCommentHandling.Disallow
            });
            // The glTF 2.0 top-level arrays whose elements carry file URIs.
            foreach (var arrayName in new[] { "buffers", "images" })
            {
                // A missing or non-array "buffers" or "images" property is skipped instead of
                // treated as an error.
                if (!document.RootElement.TryGetProperty(arrayName, out var array)
                    || array.ValueKind != JsonValueKind.Array) continue;
                foreach (var element in array.EnumerateArray())
                {
                    cancellationToken.ThrowIfCancellationRequested();
                    if (element.ValueKind == JsonValueKind.Object
                        && element.TryGetProperty("uri", out var uriElement)
                        && uriElement.ValueKind == JsonValueKind.String)
                        AddCandidate(uriElement.GetString(), modelFolder,
                            found, missing, seen, cancellationToken);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or JsonException or UnauthorizedAccessException) { }
    }

    private static void CollectObj(string modelPath, string modelFolder,
        List<string> found, List<string> missing, HashSet<string> seen,
        CancellationToken cancellationToken, Action? scanLineObserver,
        Action? objMaterialDirectiveObserver)
    {
        // Library paths are gathered first and their MTL files are read only after the OBJ reader
        // finishes, so the two files are never open at the same time.
        var libraries = new List<string>();
        try
        {
            // ReadLines streams the OBJ, so large geometry files are not loaded into memory all at
            // once.
            foreach (var rawLine in File.ReadLines(modelPath))
            {
                scanLineObserver?.Invoke();
                cancellationToken.ThrowIfCancellationRequested();
                var line = rawLine.AsSpan().TrimStart();
                // Reject ordinary geometry/comment lines before splitting;
                // only an mtllib directive (any letter case) is tokenised.
                if (line.IsEmpty || line[0] == '#'
                    || line.Length <= "mtllib".Length
                    || !line.StartsWith("mtllib", StringComparison.OrdinalIgnoreCase)
                    || !char.IsWhiteSpace(line["mtllib".Length]))
                    continue;
                objMaterialDirectiveObserver?.Invoke();
                var tokens = line.TrimEnd().ToString().Split(
                    new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries |
                        StringSplitOptions.TrimEntries);
                // A directive with no file name is ignored. The token check repeats the prefix
                // test on the split form.
                if (tokens.Length < 2
                    || !string.Equals(tokens[0], "mtllib", StringComparison.OrdinalIgnoreCase)) continue;
                foreach (var reference in tokens[1..])
                {
                    var candidate = AddCandidate(reference, modelFolder, found,
                        missing, seen, cancellationToken);
                    // Only libraries that exist go on to the MTL scan; a missing library is
                    // recorded only in the missing list.
                    if (candidate != null) libraries.Add(candidate);
                }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { return; }

        foreach (var library in libraries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            CollectMtl(library, modelFolder, found, missing, seen,
                cancellationToken, scanLineObserver);
        }
    }

    private static void CollectMtl(string relativeLibraryPath, string modelFolder,
        List<string> found, List<string> missing, HashSet<string> seen,
        CancellationToken cancellationToken, Action? scanLineObserver)
    {
        var libraryPath = Path.Combine(
            modelFolder, relativeLibraryPath.Replace('/', Path.DirectorySeparatorChar));
        try
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(libraryPath)
                || new FileInfo(libraryPath).Length > MaxManifestBytes) return;
            foreach (var line in File.ReadLines(libraryPath))
            {
                scanLineObserver?.Invoke();
                cancellationToken.ThrowIfCancellationRequested();
                var trimmed = line.Trim();
                if (trimmed.Length == 0 || trimmed[0] == '#') continue;
                var tokens = trimmed.Split(new[] { ' ', '\t' },
                    StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
                // Keywords are lowercased before the lookup, so "Map_Kd" matches "map_kd".
                if (tokens.Length < 2 || !MtlTextureKeys.Contains(tokens[0].ToLowerInvariant()))
                    continue;
                // MTL options may precede the path; the final token is the file path.
                var textureReference = tokens[^1];
                // Texture paths are relative to the library's own directory.
                var libraryDirectory = Path.GetDirectoryName(
                    relativeLibraryPath.Replace('\\', '/'));
                AddCandidate(libraryDirectory is { Length: > 0 }
                    ? $"{libraryDirectory}/{textureReference}" : textureReference,
                    modelFolder, found, missing, seen, cancellationToken);
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }

    private static string? AddCandidate(string? rawUri, string modelFolder,
        List<string> found, List<string> missing, HashSet<string> seen,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (string.IsNullOrWhiteSpace(rawUri)) return null;
        // Once the cap is reached, further references are dropped without being recorded anywhere.
        if (found.Count + missing.Count >= MaxDependencies) return null;
        // glTF data: URIs are embedded in the model. "://" covers other URI
        // schemes; neither belongs in this sidecar list.
        if (rawUri.StartsWith("data:", StringComparison.OrdinalIgnoreCase))
            return null;
        if (rawUri.Contains("://", StringComparison.Ordinal)) return null;
        // Percent-escapes are decoded before the path is checked, so "a%20b.png" resolves to "a
        // b.png".
        var relative = Uri.UnescapeDataString(rawUri).Replace('\\', '/').Trim();
        if (relative.Length == 0) return null;
        if (Path.IsPathRooted(relative)) return null;
        var combined = Path.GetFullPath(Path.Combine(
            modelFolder, relative.Replace('/', Path.DirectorySeparatorChar)));
        // Only descendants of the model folder are allowed.
        var folderPrefix = Path.TrimEndingDirectorySeparator(
            Path.GetFullPath(modelFolder)) + Path.DirectorySeparatorChar;
        // The trailing separator in the prefix stops a sibling folder such as "models2" from
        // passing as inside "models".
        if (!combined.StartsWith(folderPrefix,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal))
            return null;
        var relativeToFolder = Path.GetRelativePath(modelFolder, combined)
            .Replace('\\', '/');
        // A path already seen, whether found or missing, is not added again and returns null.
        if (!seen.Add(relativeToFolder)) return null;
        // A missing file returns null so that callers do not try to read it.
        if (!File.Exists(combined)) { missing.Add(relativeToFolder); return null; }
        found.Add(relativeToFolder);
        return relativeToFolder;
    }

    // MTL keywords whose final token references a texture map.
    private static readonly string[] MtlTextureKeys =
    {
        "map_ka", "map_kd", "map_ks", "map_ke", "map_ns", "map_d", "map_bump",
        "bump", "disp", "decal", "refl", "norm"
    };
}

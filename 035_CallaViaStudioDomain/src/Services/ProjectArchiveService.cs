/*
 * Packs a project into a zip archive and unpacks one back into a folder, keeping byte counts,
 * entry counts, path depth and path containment within fixed limits in both directions. Saving
 * works in a temporary staging folder. Local resources are copied there under content-hash names,
 * and glTF and OBJ bundles are rewritten to point at their packaged copies. The DTO paths are then
 * switched to the archived names, project.json is written, and the folder is zipped into a staging
 * file that replaces the target. Loading extracts into a hidden sibling folder, validates the
 * manifest, resource paths and glTF files, prunes unused resources, and publishes the result to
 * the destination.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Nodes;
using CallaVia.Studio.Domain.Resources;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Services;

/// <summary>
/// The only instance state is the serializer, the warning sink and the byte limits. Every other
/// member is static or reads only those three fields, so one instance can serve saves and loads
/// that use different paths.
/// </summary>
public class ProjectArchiveService
{
    /// <summary>
    /// Caps the number of zip entries when writing and extracting, and the number of files in the
    /// loaded resource inventory. When writing, directories are counted toward this cap even though
    /// they get no zip entry of their own.
    /// </summary>
    private const int MaximumArchiveEntryCount = 10_000;
    /// <summary>
    /// Maximum number of path segments in an entry name. For example,
    /// "resources/models/abc/model.gltf" has 4 segments and passes.
    /// </summary>
    private const int MaximumArchivePathDepth = 16;
    /// <summary>
    /// Number of GUID-named staging files WriteFileAtomicallyAsync tries to create before it
    /// throws.
    /// </summary>
    private const int MaximumOwnedStagingAttempts = 32;
    /// <summary>
    /// 64 × 1024 × 1024 = 67,108,864 bytes. This cap applies to any single glTF manifest that is
    /// parsed or rewritten, and it is independent of the project limits.
    /// </summary>
    private const long MaximumGltfManifestBytes = 64L * 1024 * 1024;

    private readonly ProjectSerializer _serializer;
    /// <summary>
    /// Receives non-fatal messages, such as model sidecar files that were not found. When it is
    /// null, those messages are dropped and the save goes on.
    /// </summary>
    private readonly Action<string>? _onWarning;
    /// <summary>
    /// Limits on total bytes and on project.json bytes. The constructor guarantees that both are
    /// positive.
    /// </summary>
    private readonly ProjectArchiveLimits _limits;

    /// <summary>
    /// Public entry point that uses ProjectArchiveLimits.Local. The internal overload lets callers
    /// supply other limits.
    /// </summary>
    public ProjectArchiveService(ProjectSerializer serializer, Action<string>? onWarning = null)
        : this(serializer, onWarning, ProjectArchiveLimits.Local)
    {
    }

    internal ProjectArchiveService(
        ProjectSerializer serializer,
        Action<string>? onWarning,
        ProjectArchiveLimits limits)
    {
        _serializer = serializer ?? throw new ArgumentNullException(nameof(serializer));
        _onWarning = onWarning;
        // Every size check subtracts from or compares against these values, so a zero or negative
        // limit is rejected up front instead of failing on the first archive.
        if (limits.MaximumBytes <= 0 || limits.MaximumManifestBytes <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(limits));
        }
        _limits = limits;
    }

    /// <summary>
    /// The project DTO is changed in place: its resource paths are replaced with archived names
    /// before serialization, so project.json refers to the copies inside the archive.
    /// augmentStagingAsync runs after project.json is written and before zipping, so any files it
    /// adds pass the same entry, depth and size checks as everything else.
    /// </summary>
    public async Task SaveAsync(
        string archivePath,
        ProjectDto project,
        string? resourceBasePath = null,
        Func<string, CancellationToken, Task>? augmentStagingAsync = null,
        CancellationToken ct = default)
    {
        if (project == null) throw new ArgumentNullException(nameof(project));
        ct.ThrowIfCancellationRequested();

        // A GUID in the folder name gives each call its own staging folder, so concurrent saves
        // never share files.
        var tempPath = Path.Combine(Path.GetTempPath(), $"vlsp_{Guid.NewGuid()}");
        try
        {
            Directory.CreateDirectory(tempPath);

            await PrepareResourcesForArchive(project, tempPath, resourceBasePath, ct);

            var json = _serializer.SerializeToJson(project);
            // The limit is in bytes, so the UTF-8 byte count is measured rather than the string
            // length. Non-ASCII text can take two or more bytes per character.
            if (System.Text.Encoding.UTF8.GetByteCount(json) > _limits.MaximumManifestBytes)
            {
                throw new InvalidDataException("Project manifest exceeds the size limit.");
            }
            var projectJsonPath = Path.Combine(tempPath, "project.json");
            await File.WriteAllTextAsync(projectJsonPath, json, ct);

            if (augmentStagingAsync != null)
            {
                await augmentStagingAsync(tempPath, ct);
            }

            // The zip is first written to a staging file in the target's folder and only then
            // moved over archivePath. An existing archive is replaced only once the new one is
            // complete, and a failed save leaves the old one in place.
            await WriteFileAtomicallyAsync(
                    archivePath,
                    (output, token) => WriteBoundedArchiveAsync(
                        tempPath,
                        output,
                        token),
                    overwrite: true,
                    ct).ConfigureAwait(false);
        }
        finally
        {
            // Runs on success and on failure. Delete errors are swallowed so they cannot hide the
            // exception that ended the save.
            if (Directory.Exists(tempPath))
            {
                try { Directory.Delete(tempPath, true); }
                catch { }
            }
        }
    }

    /// <summary>
    /// Returns the deserialized DTO and the folder it was published to. An existing destination is
    /// accepted only when none of the extracted file paths already exist there.
    /// preservedResourcePaths and the resource inventory are added to the set of kept files before
    /// cleanup.
    /// </summary>
    public async Task<(ProjectDto dto, string extractedPath)> LoadAsync(
        string archivePath,
        string? destinationFolder = null,
        CancellationToken cancellationToken = default,
        IReadOnlyCollection<string>? preservedResourcePaths = null,
        Action<IReadOnlyList<string>>? captureResourceInventory = null)
    {
        if (!File.Exists(archivePath))
            throw new FileNotFoundException("Archive file not found", archivePath);

        cancellationToken.ThrowIfCancellationRequested();

        // Without an explicit destination, each load gets a fresh GUID folder under the temp
        // directory.
        var tempFolder = destinationFolder ?? Path.Combine(Path.GetTempPath(), "CallaViaStudio", Guid.NewGuid().ToString());
        // The staging folder is a sibling of the destination, so the final Directory.Move stays
        // within the same parent folder.
        var stagingFolder = CreateLoadStagingPath(tempFolder);

        try
        {
            Directory.CreateDirectory(stagingFolder);

            await ExtractArchiveAsync(archivePath, stagingFolder, cancellationToken);

            var projectJsonPath = Path.Combine(stagingFolder, "project.json");
            if (!File.Exists(projectJsonPath))
                throw new FileNotFoundException("Project metadata not found in archive");

            // The on-disk size is checked again before the whole file is read into one string.
            if (new FileInfo(projectJsonPath).Length > _limits.MaximumManifestBytes)
            {
                throw new InvalidDataException("Project manifest exceeds the size limit.");
            }

            var json = await File.ReadAllTextAsync(projectJsonPath, cancellationToken);

            var dto = _serializer.DeserializeFromJson(json);
            // Runs before the inventory and cleanup. A reference that escapes the staging folder,
            // or a bad glTF manifest, throws here, and the catch block below discards everything
            // extracted.
            await ValidateArchiveResourcePathsAsync(dto, stagingFolder, cancellationToken);
            var resourceInventory = CollectOwnedResourceInventory(stagingFolder, cancellationToken);

            // The kept set is the union of paths referenced by the manifest, the paths the caller
            // asks to keep, and every file in the resource inventory.
            var usedResources = CollectUsedResourcePaths(dto);
            if (preservedResourcePaths != null)
                usedResources.UnionWith(preservedResourcePaths);
            usedResources.UnionWith(resourceInventory);

            await CleanupUnusedResources(stagingFolder, usedResources, cancellationToken);
            // The caller gets the inventory before publication, while the files are still in the
            // staging folder.
            captureResourceInventory?.Invoke(resourceInventory);
            // Publishing happens last, so the destination only ever receives a fully validated
            // tree.
            PublishLoadStaging(stagingFolder, tempFolder);

            return (dto, tempFolder);
        }
        catch
        {
            // Only the staging folder is removed. Partial moves into an existing destination are
            // undone by PublishIntoExistingDestination before it rethrows.
            if (Directory.Exists(stagingFolder))
            {
                try { Directory.Delete(stagingFolder, true); }
                catch { }
            }
            throw;
        }
    }

    /// <summary>
    /// Walks the staging folder depth-first with an explicit stack. Every file and directory passes
    /// the link, depth, duplicate and count checks, and each file is then streamed into its own
    /// compressed entry. totalBytes adds up the uncompressed bytes actually copied and must stay
    /// within MaximumBytes.
    /// </summary>
    private async Task WriteBoundedArchiveAsync(
        string sourceDirectory,
        Stream output,
        CancellationToken cancellationToken)
    {
        var manifestPath = Path.Combine(sourceDirectory, "project.json");
        if (!File.Exists(manifestPath))
            throw new FileNotFoundException(
                "Project metadata not found in archive staging.",
                manifestPath);
        if (new FileInfo(manifestPath).Length > _limits.MaximumManifestBytes)
        {
            throw new InvalidDataException("Project manifest exceeds the size limit.");
        }

        var pending = new Stack<DirectoryInfo>();
        pending.Push(new DirectoryInfo(sourceDirectory));
        // The comparison ignores case, so two names that differ only by case, which can exist on a
        // case-sensitive filesystem, are rejected because they would map to one file on a
        // case-insensitive one.
        var entryNames = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long totalBytes = 0;
        var copyBuffer = new byte[81920];
        using var archive = new ZipArchive(output, ZipArchiveMode.Create, leaveOpen: true);
        while (pending.TryPop(out var directory))
        {
            cancellationToken.ThrowIfCancellationRequested();
            foreach (var fileSystemInfo in directory.EnumerateFileSystemInfos())
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Links are rejected rather than followed, so the contents of a link target never
                // end up in the archive.
                if ((fileSystemInfo.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new InvalidDataException(
                        "Archive staging cannot contain symbolic links.");
                var relativePath = Path.GetRelativePath(
                        sourceDirectory,
                        fileSystemInfo.FullName)
                    .Replace('\\', '/');
                // Empty segments are kept in the count. For example, "resources/images/x.png"
                // splits into 3 parts.
                if (relativePath.Split('/').Length > MaximumArchivePathDepth)
                {
                    throw new InvalidDataException(
                        "Archive entry exceeds the path depth limit: " +
                        relativePath);
                }
                if (!entryNames.Add(relativePath))
                {
                    throw new InvalidDataException(
                        "Archive staging has duplicate or case-colliding entries.");
                }
                // Directories were added to entryNames too, so they count toward the cap even
                // though no entry is created for them.
                if (entryNames.Count > MaximumArchiveEntryCount)
                {
                    throw new InvalidDataException(
                        "Archive exceeds the entry limit.");
                }
                if (fileSystemInfo is DirectoryInfo child)
                {
                    pending.Push(child);
                    continue;
                }

                await using var input = new FileStream(
                    fileSystemInfo.FullName,
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read,
                    bufferSize: 81920,
                    FileOptions.SequentialScan | FileOptions.Asynchronous);
                // The budget left for this file. For project.json it is further capped at
                // MaximumManifestBytes.
                var remainingBytes = _limits.MaximumBytes - totalBytes;
                if (string.Equals(relativePath, "project.json", StringComparison.Ordinal))
                {
                    if (input.Length > _limits.MaximumManifestBytes)
                    {
                        throw new InvalidDataException(
                            "Project manifest exceeds the size limit.");
                    }
                    remainingBytes = Math.Min(
                        remainingBytes,
                        _limits.MaximumManifestBytes);
                }
                // This check uses the length at open time. CopyArchiveEntryAsync enforces the same
                // budget again on the bytes actually read, which covers a file that grows while it
                // is copied.
                if (input.Length > remainingBytes)
                {
                    throw new InvalidDataException(
                        "Archive exceeds the maximum extracted size.");
                }
                var entry = archive.CreateEntry(
                    relativePath,
                    CompressionLevel.Optimal);
                await using var target = entry.Open();
                // The running total is based on bytes copied, not on the length reported when the
                // file was opened.
                totalBytes += await CopyArchiveEntryAsync(
                        input,
                        target,
                        copyBuffer,
                        remainingBytes,
                        cancellationToken)
                    .ConfigureAwait(false);
            }
        }

        // Also compares the output stream's length against the same byte limit, so the compressed
        // archive cannot exceed it either.
        if (output.Length > _limits.MaximumBytes)
        {
            throw new InvalidDataException(
                "Archive exceeds the maximum compressed size.");
        }
    }

    private static IEnumerable<string> GetResourcePropertyKeys(SceneElementDto element)
        => SerializedElementResourceSchema.GetTrustedResourcePropertyKeys(element);

    /// <summary>
    /// Yields every scene's elements in scene order, then the pinned elements. A null scene list,
    /// element list or pinned list is skipped rather than treated as an error.
    /// </summary>
    private static IEnumerable<SceneElementDto> EnumerateElements(ProjectDto dto)
    {
        if (dto.Scenes != null)
        {
            foreach (var scene in dto.Scenes)
            {
                if (scene.Elements != null)
                    foreach (var element in scene.Elements)
                        yield return element;
            }
        }

        if (dto.PinnedElements != null)
        {
            foreach (var element in dto.PinnedElements)
                yield return element;
        }
    }

    /// <summary>
    /// Builds the set of paths the manifest references, compared ordinally. Background and element
    /// resource paths are added as they are, while property paths are skipped when they are empty
    /// or a direct URL. LoadAsync uses this set to decide which extracted resources to keep.
    /// </summary>
    private HashSet<string> CollectUsedResourcePaths(ProjectDto dto)
    {
        var paths = new HashSet<string>(StringComparer.Ordinal);

        if (dto.Scenes != null)
        {
            foreach (var scene in dto.Scenes)
            {
                if (scene.BackgroundResource is { IsEmpty: false })
                    paths.Add(scene.BackgroundResource.Path);
            }
        }

        foreach (var element in EnumerateElements(dto))
        {
            if (element.Resource is { IsEmpty: false })
                paths.Add(element.Resource.Path);

            if (element.Properties != null)
            {
                foreach (var key in GetResourcePropertyKeys(element))
                {
                    if (ResourcePropertyPath.TryReadString(element.Properties, key, out var pathValue)
                        && !string.IsNullOrEmpty(pathValue)
                        && !IsDirectUrl(pathValue))
                        paths.Add(pathValue);
                }
            }
        }

        return paths;
    }

    private static bool IsDirectUrl(string path)
    {
        return path.StartsWith("http://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("https://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("rtsp://", StringComparison.OrdinalIgnoreCase)
            || path.StartsWith("rtmp://", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Checks every local resource reference in a loaded project. Each reference must be relative
    /// and must resolve inside the extraction root. The .gltf references are gathered into a set,
    /// and each manifest is parsed only after all plain paths have passed, so a bad path fails
    /// before any JSON is read.
    /// </summary>
    private static async Task ValidateArchiveResourcePathsAsync(
        ProjectDto dto,
        string extractionRoot,
        CancellationToken cancellationToken)
    {
        var gltfPaths = new HashSet<string>(StringComparer.Ordinal);

        if (dto.Scenes != null)
        {
            foreach (var scene in dto.Scenes)
            {
                if (scene.BackgroundResource is { IsEmpty: false } resource)
                {
                    ValidateArchiveResourcePath(
                        resource.Path,
                        extractionRoot,
                        $"scene '{scene.Id}' background");
                    CollectArchiveGltfPath(resource.Path, gltfPaths);
                }
            }
        }

        foreach (var element in EnumerateElements(dto))
        {
            if (element.Resource is { IsEmpty: false } resource)
            {
                ValidateArchiveResourcePath(
                    resource.Path,
                    extractionRoot,
                    $"element '{element.Id}' resource");
                CollectArchiveGltfPath(resource.Path, gltfPaths);
            }

            foreach (var key in GetResourcePropertyKeys(element))
            {
                if (ResourcePropertyPath.TryReadString(
                        element.Properties,
                        key,
                        out var path)
                    && !string.IsNullOrWhiteSpace(path))
                {
                    ValidateArchiveResourcePath(
                        path,
                        extractionRoot,
                        $"element '{element.Id}' property '{key}'");
                    CollectArchiveGltfPath(path, gltfPaths);
                }
            }
        }

        // The set means a manifest referenced by several elements is parsed only once.
        foreach (var path in gltfPaths)
        {
            cancellationToken.ThrowIfCancellationRequested();
            await ValidateArchivedGltfAsync(path, extractionRoot, cancellationToken);
        }
    }

    /// <summary>
    /// Only local paths with a .gltf extension, matched regardless of case, are collected. A URL
    /// ending in .gltf is left out.
    /// </summary>
    private static void CollectArchiveGltfPath(string path, HashSet<string> gltfPaths)
    {
        if (!IsDirectUrl(path)
            && string.Equals(Path.GetExtension(path), ".gltf", StringComparison.OrdinalIgnoreCase))
        {
            gltfPaths.Add(path);
        }
    }

    /// <summary>
    /// The manifest path must resolve inside the extraction root and must exist. Its dependencies
    /// are then read with the manifest's own folder as the trust root, so any buffer or image URI
    /// that points outside that folder throws. A dependency that is simply missing is tolerated.
    /// </summary>
    private static async Task ValidateArchivedGltfAsync(
        string archiveRelativePath,
        string extractionRoot,
        CancellationToken cancellationToken)
    {
        var manifestPath = Path.GetFullPath(Path.Combine(
            extractionRoot,
            archiveRelativePath.Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)));
        EnsurePathIsInsideDirectory(manifestPath, extractionRoot, archiveRelativePath);
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException(
                "Archived glTF manifest was not found.",
                manifestPath);
        }
        var manifestDirectory = Path.GetDirectoryName(manifestPath)
            ?? throw new InvalidDataException(
                "Archived glTF manifest has no containing directory.");
        await ReadGltfDependenciesAsync(manifestPath, manifestDirectory, requireExistingFiles: false, cancellationToken);
    }

    /// <summary>
    /// Direct URLs pass unchanged. File URIs and rooted paths, including Windows drive and UNC
    /// forms, are rejected. Anything else must stay inside the root after normalization. For
    /// example, "../x.png" resolves above the root and throws. The file does not have to exist at
    /// this point.
    /// </summary>
    private static void ValidateArchiveResourcePath(
        string path,
        string extractionRoot,
        string owner)
    {
        if (IsDirectUrl(path))
            return;
        if (IsFileUri(path) || IsPortableRootedPath(path))
        {
            throw new InvalidDataException(
                $"Archive resource path must be relative: {owner}: {path}");
        }
        var fullPath = Path.GetFullPath(Path.Combine(
            extractionRoot,
            path.Replace('/', Path.DirectorySeparatorChar)
                .Replace('\\', Path.DirectorySeparatorChar)));
        EnsurePathIsInsideDirectory(fullPath, extractionRoot, path);
    }

    /// <summary>
    /// Lists every file under the extracted "resources" folder as a root-relative path with forward
    /// slashes. The walk is bounded by file count, cumulative size and depth, and there must be no
    /// reparse point between a file and the resources folder. Returns an empty list when the folder
    /// does not exist.
    /// </summary>
    private IReadOnlyList<string> CollectOwnedResourceInventory(
        string extractionRoot,
        CancellationToken cancellationToken)
    {
        var resourceRoot = Path.Combine(extractionRoot, "resources");
        if (!Directory.Exists(resourceRoot))
            return [];

        var paths = new List<string>();
        long totalBytes = 0;
        foreach (var staged in Directory.EnumerateFiles(
                     resourceRoot,
                     "*",
                     SearchOption.AllDirectories))
        {
            cancellationToken.ThrowIfCancellationRequested();
            // The count is checked before adding, so at most MaximumArchiveEntryCount paths are
            // returned.
            if (paths.Count >= MaximumArchiveEntryCount)
            {
                throw new InvalidDataException(
                    "Archive resource inventory exceeds the entry limit.");
            }
            var full = Path.GetFullPath(staged);
            EnsurePathIsInsideDirectory(full, resourceRoot, staged);
            EnsurePathHasNoReparsePoints(resourceRoot, full);
            var info = new FileInfo(full);
            // checked makes an overflowing sum throw OverflowException instead of wrapping around
            // to a small value that would pass the limit.
            totalBytes = checked(totalBytes + info.Length);
            if (totalBytes > _limits.MaximumBytes)
            {
                throw new InvalidDataException(
                    "Archive resource inventory exceeds the size limit.");
            }
            var relativePath = Path.GetRelativePath(extractionRoot, full)
                .Replace('\\', '/');
            if (relativePath.Split('/', StringSplitOptions.RemoveEmptyEntries).Length
                > MaximumArchivePathDepth)
            {
                throw new InvalidDataException(
                    "Archive resource path exceeds the depth limit: " +
                    relativePath);
            }
            paths.Add(relativePath);
        }
        // Sorting gives the same order whatever order the filesystem enumerates in, so callers
        // receive a stable inventory.
        paths.Sort(StringComparer.Ordinal);
        return paths;
    }

    /// <summary>
    /// Walks from the file up through its parent directories until it reaches the owned root. Any
    /// item on the way that is a reparse point throws, including the root, because attributes are
    /// tested before the equality check. Running out of parents without meeting the root also
    /// throws.
    /// </summary>
    private static void EnsurePathHasNoReparsePoints(
        string ownedRoot,
        string fullPath)
    {
        FileSystemInfo? item = new FileInfo(fullPath);
        var rootFull = Path.GetFullPath(ownedRoot);
        while (item != null)
        {
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                throw new InvalidDataException(
                    "Archive resource inventory contains a reparse point.");
            }
            if (string.Equals(
                    Path.GetFullPath(item.FullName),
                    rootFull,
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal))
            {
                return;
            }
            item = item is FileInfo file ? file.Directory : ((DirectoryInfo)item).Parent;
        }
        throw new InvalidDataException(
            "Archive resource inventory escaped its owned directory.");
    }

    /// <summary>
    /// Deletes each file under "resources" whose relative path is neither in the kept set nor
    /// inside a kept bundle folder, then removes empty directories. Individual delete failures are
    /// ignored. The work runs synchronously and a completed task is returned.
    /// </summary>
    private Task CleanupUnusedResources(string tempFolder, HashSet<string> usedPaths, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var resourceFolder = Path.Combine(tempFolder, "resources");
        if (!Directory.Exists(resourceFolder))
            return Task.CompletedTask;

        var allFiles = Directory.GetFiles(resourceFolder, "*", SearchOption.AllDirectories);
        // Kept paths may use either separator, so they are normalized to forward slashes to match
        // the relative paths built below.
        var normalizedUsedPaths = new HashSet<string>(
            usedPaths.Select(path => path.Replace('\\', '/')),
            StringComparer.Ordinal);
        var usedBundleFolders = CollectUsedBundleFolders(normalizedUsedPaths);
        foreach (var file in allFiles)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var relativePath = Path.GetRelativePath(tempFolder, file).Replace('\\', '/');

            var isUsed = normalizedUsedPaths.Contains(relativePath)
                || IsInsideUsedBundle(relativePath, usedBundleFolders);
            if (!isUsed)
            {
                try { File.Delete(file); }
                catch (Exception) { }
            }
        }

        DeleteEmptyDirectories(resourceFolder, cancellationToken);

        return Task.CompletedTask;
    }

    // Три сегмента для всех комплектов: resources/<тип>/<хэш>/.
    // Путь из 4 и более сегментов указывает на файл внутри комплекта.
    private static HashSet<string> CollectUsedBundleFolders(HashSet<string> usedPaths)
    {
        // For example, "resources/models/abc/model.obj" yields "resources/models/abc/". The
        // trailing slash stops a file in "resources/models/abcd/" from matching the prefix of
        // bundle "abc".
        var bundles = new HashSet<string>(StringComparer.Ordinal);
        foreach (var path in usedPaths)
        {
            var parts = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
            // Paths with fewer than four segments are single-file resources and are matched
            // exactly rather than as bundles.
            if (parts.Length < 4 || !string.Equals(parts[0], "resources", StringComparison.Ordinal))
                continue;
            bundles.Add($"{parts[0]}/{parts[1]}/{parts[2]}/");
        }
        return bundles;
    }

    private static bool IsInsideUsedBundle(string relativePath, HashSet<string> usedBundles)
    {
        // A linear prefix scan over the bundle folders. An empty set returns false at once.
        return usedBundles.Count > 0 && usedBundles.Any(bundle => relativePath.StartsWith(bundle, StringComparison.Ordinal));
    }

    /// <summary>
    /// Children are handled first, so a parent that becomes empty once its children are removed is
    /// deleted too. The starting folder itself is deleted when nothing is left in it. Delete
    /// failures are ignored.
    /// </summary>
    private void DeleteEmptyDirectories(string directory, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        foreach (var subDir in Directory.GetDirectories(directory))
        {
            DeleteEmptyDirectories(subDir, cancellationToken);
        }

        if (!Directory.EnumerateFileSystemEntries(directory).Any())
        {
            try { Directory.Delete(directory); }
            catch (Exception) { }
        }
    }

    /// <summary>
    /// Copies every local resource referenced by scene backgrounds, element resources and resource
    /// properties into the staging folder, recording source path to archived path. The DTO is
    /// rewritten only after every copy has succeeded. The mapping ignores case on Windows, so two
    /// spellings of one file are copied once.
    /// </summary>
    private async Task PrepareResourcesForArchive(ProjectDto dto, string archiveFolder, string? resourceBasePath, CancellationToken cancellationToken)
    {
        var resourcesRoot = Path.Combine(archiveFolder, "resources");
        Directory.CreateDirectory(resourcesRoot);
        Directory.CreateDirectory(Path.Combine(resourcesRoot, "images"));

        var resourceMapping = new Dictionary<string, string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);

        if (dto.Scenes != null)
        {
            foreach (var scene in dto.Scenes)
            {
                if (scene.BackgroundResource is { IsEmpty: false } && !IsDirectUrl(scene.BackgroundResource.Path))
                {
                    await ProcessResourcePath(
                        scene.BackgroundResource.Path,
                        resourceMapping,
                        archiveFolder,
                        resourceBasePath,
                        cancellationToken);
                }
            }
        }

        foreach (var element in EnumerateElements(dto))
        {
            await PrepareElementResourcesForArchive(
                element,
                resourceMapping,
                archiveFolder,
                resourceBasePath,
                cancellationToken);
        }

        // All copies are done before any path is changed, so a failure part-way leaves the DTO's
        // paths as they were.
        UpdateDtoPaths(dto, resourceMapping);
    }

    private async Task PrepareElementResourcesForArchive(
        SceneElementDto element,
        Dictionary<string, string> resourceMapping,
        string archiveFolder,
        string? resourceBasePath,
        CancellationToken cancellationToken)
    {
        // An element's own resource goes through ProcessResourcePath, which sends .gltf files to
        // the glTF packager as well.
        if (element.Resource is { IsEmpty: false } && !IsDirectUrl(element.Resource.Path))
        {
            await ProcessResourcePath(
                element.Resource.Path,
                resourceMapping,
                archiveFolder,
                resourceBasePath,
                cancellationToken);
        }

        if (element.Properties == null)
            return;

        foreach (var key in GetResourcePropertyKeys(element))
        {
            if (!ResourcePropertyPath.TryReadString(
                    element.Properties,
                    key,
                    out var pathObj)
                || string.IsNullOrEmpty(pathObj)
                || IsDirectUrl(pathObj))
                continue;
            // Property paths ending in .gltf are sent straight to the glTF packager. Other
            // property paths go through the general path below.
            if (string.Equals(
                    Path.GetExtension(pathObj),
                    ".gltf",
                    StringComparison.OrdinalIgnoreCase))
            {
                await ProcessGltfResourcePath(
                    pathObj,
                    resourceMapping,
                    archiveFolder,
                    resourceBasePath,
                    cancellationToken);
            }
            else
            {
                await ProcessResourcePath(
                    pathObj,
                    resourceMapping,
                    archiveFolder,
                    resourceBasePath,
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// Copies one local resource and records its archived path. Empty paths and paths already
    /// mapped return at once, which also covers one file referenced by several elements. The file
    /// must exist and stay inside the base folder after links are resolved. It is then stored
    /// either as a single hashed file or as a bundle with its sidecar files.
    /// </summary>
    private async Task ProcessResourcePath(
        string sourcePath,
        Dictionary<string, string> resourceMapping,
        string archiveFolder,
        string? resourceBasePath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(sourcePath) || resourceMapping.ContainsKey(sourcePath))
            return;

        if (string.Equals(
                Path.GetExtension(sourcePath),
                ".gltf",
                StringComparison.OrdinalIgnoreCase))
        {
            await ProcessGltfResourcePath(
                sourcePath,
                resourceMapping,
                archiveFolder,
                resourceBasePath,
                cancellationToken);
            return;
        }

        var fullPath = ResolveResourcePathForSave(sourcePath, resourceBasePath);
        if (!File.Exists(fullPath))
        {
            throw new FileNotFoundException(
                "Не найден локальный ресурс презентации при сохранении архива.",
                fullPath);
        }
        // Comes after the existence check because link resolution needs every path segment to
        // exist.
        EnsureRelativeResourceResolvesInsideBase(sourcePath, fullPath, resourceBasePath);

        cancellationToken.ThrowIfCancellationRequested();
        // This hash names a single-file copy and also seeds the bundle hash.
        var hash = await ComputeFileHashAsync(fullPath, cancellationToken);

        // Bundle-aware copy. A model that depends on sidecar files stores the
        // whole validated bundle so that reopening doesn't silently drop them.
        // Ordinary resources keep their own single-file entry.
        var dependencies = ModelAssetDependencies.Resolve(fullPath, cancellationToken);
        cancellationToken.ThrowIfCancellationRequested();

        if (dependencies.Missing.Count > 0)
        {
            // Не блокируем архивацию: недостающие спутники модели лучше
            // потерять, чем весь проект. Но и не молча — предупреждение
            // получает пользователь.
            _onWarning?.Invoke(
                $"Модель '{Path.GetFileName(fullPath)}': не найдены связанные файлы " +
                $"({string.Join(", ", dependencies.Missing)}) — в архив они не попадут.");
        }

        // HasAny selects bundle storage. Missing sidecars have already been reported above and are
        // not part of the bundle.
        string archivedPath = dependencies.HasAny
            ? await CopyResourceBundle(fullPath, archiveFolder, hash, dependencies, cancellationToken)
            : await CopyResourceFile(fullPath, archiveFolder, hash, cancellationToken);

        // Recorded only after the copy succeeds, so a failed resource is never mapped.
        resourceMapping[sourcePath] = archivedPath;
    }

    /// <summary>
    /// File URIs are rejected. Rooted paths are used as they are. A relative path is resolved
    /// against resourceBasePath, or against the current directory when there is no base. With a
    /// base, the result must stay inside it: base "/p" with "../x.png" gives "/x.png" and throws.
    /// </summary>
    private static string ResolveResourcePathForSave(string sourcePath, string? resourceBasePath)
    {
        if (IsFileUri(sourcePath))
        {
            throw new InvalidDataException(
                "File URI is not a supported project resource path: " + sourcePath);
        }
        if (IsPortableRootedPath(sourcePath))
        {
            // Абсолютные POSIX, драйвы Windows и UNC не зависят от текущей папки.
            return Path.GetFullPath(sourcePath);
        }
        var relativePath = sourcePath
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(resourceBasePath))
            return Path.GetFullPath(relativePath);

        var baseFullPath = Path.GetFullPath(resourceBasePath);
        var resolved = Path.GetFullPath(Path.Combine(baseFullPath, relativePath));
        EnsurePathIsInsideDirectory(resolved, baseFullPath, sourcePath);
        return resolved;
    }

    /// <summary>
    /// Repeats the containment check with filesystem links resolved, so a link inside the base
    /// cannot lead outside it. The check is skipped for rooted paths, and when there is no base
    /// folder.
    /// </summary>
    private static void EnsureRelativeResourceResolvesInsideBase(
        string sourcePath,
        string fullPath,
        string? resourceBasePath)
    {
        if (IsPortableRootedPath(sourcePath)
            || string.IsNullOrWhiteSpace(resourceBasePath))
        {
            return;
        }
        EnsureExistingPathResolvesInsideDirectory(
            fullPath,
            resourceBasePath,
            sourcePath);
    }

    /// <summary>
    /// Packages a glTF manifest and its buffers and images into "resources/models/&lt;hash&gt;/".
    /// It resolves the manifest and its trust root, reads dependencies while reporting missing
    /// ones, hashes the whole package, writes a rewritten model.gltf, and copies each dependency
    /// under its content-hash name. The manifest is written before the dependency files are copied.
    /// </summary>
    private async Task ProcessGltfResourcePath(
        string sourcePath,
        Dictionary<string, string> resourceMapping,
        string archiveFolder,
        string? resourceBasePath,
        CancellationToken cancellationToken)
    {
        if (string.IsNullOrEmpty(sourcePath) || resourceMapping.ContainsKey(sourcePath))
            return;
        var manifestPath = ResolveResourcePathForSave(sourcePath, resourceBasePath);
        if (!File.Exists(manifestPath))
        {
            throw new FileNotFoundException(
                "Не найден glTF-манифест при сохранении архива.",
                manifestPath);
        }
        EnsureRelativeResourceResolvesInsideBase(
            sourcePath,
            manifestPath,
            resourceBasePath);
        // Dependencies may reach anywhere under resourceBasePath, as long as the manifest itself
        // lies inside it.
        var trustRoot = DetermineGltfTrustRoot(manifestPath, resourceBasePath);
        var manifestDirectory = Path.GetDirectoryName(manifestPath)!;
        var escapingMissingUris = new List<string>();
        var dependencies = await ReadGltfDependenciesAsync(
            manifestPath,
            trustRoot,
            requireExistingFiles: false,
            cancellationToken,
            uri =>
            {
                _onWarning?.Invoke(
                    $"Модель '{Path.GetFileName(manifestPath)}': не найден связанный файл " +
                    $"'{uri}' — в архив он не попадёт.");
                // Only the manifest's own folder matters here, not the trust root. Load-time
                // validation checks against the manifest folder, so an unrewritten "../" URI would
                // fail there.
                if (!IsPathInsideDirectory(
                        Path.Combine(manifestDirectory, DecodeGltfRelativePath(uri)),
                        manifestDirectory))
                {
                    escapingMissingUris.Add(uri);
                }
            });
        // The hash covers the manifest bytes plus each dependency's URI and bytes. The same
        // manifest used with different textures therefore gets a different package folder.
        var packageHash = await ComputeGltfPackageHashAsync(
            manifestPath,
            dependencies,
            cancellationToken);
        var packageRelativeDirectory = $"resources/models/{packageHash}";
        var packageDirectory = Path.Combine(
            archiveFolder,
            packageRelativeDirectory);
        Directory.CreateDirectory(packageDirectory);
        var packagedPaths = await CreatePackagedGltfPathsAsync(
            dependencies,
            cancellationToken);
        // For example, "../tex/a%20b.png" decodes to "a b.png" and becomes "missing-a%20b.png".
        foreach (var uri in escapingMissingUris)
        {
            // A missing file outside the manifest folder is given a name inside the package, so
            // the archived manifest passes the load-time folder check.
            packagedPaths[uri] = "missing-" + Uri.EscapeDataString(
                Path.GetFileName(DecodeGltfRelativePath(uri)));
        }
        // A model.gltf already present in the package folder is kept. Identical package hashes
        // mean identical inputs.
        await WriteRewrittenGltfManifestAsync(
            manifestPath,
            Path.Combine(packageDirectory, "model.gltf"),
            packagedPaths,
            cancellationToken);
        foreach (var dependency in dependencies)
        {
            var packagedRelativePath = packagedPaths[dependency.Uri];
            var target = Path.GetFullPath(Path.Combine(
                packageDirectory,
                packagedRelativePath.Replace('/', Path.DirectorySeparatorChar)));
            // Packaged names always have the form "dependencies/<hash><ext>", and this check
            // guards that they stay inside the package folder.
            EnsurePathIsInsideDirectory(target, packageDirectory, dependency.Uri);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            await CopyFileIfMissingAsync(
                dependency.FullPath,
                target,
                cancellationToken);
        }
        // The DTO will point at the packaged manifest, always with forward slashes.
        resourceMapping[sourcePath] =
            $"{packageRelativeDirectory}/model.gltf".Replace('\\', '/');
    }

    /// <summary>
    /// Picks the folder that glTF dependencies must stay within. It is the resource base when the
    /// manifest lies inside it, and otherwise the manifest's own folder. With base "/proj" and
    /// manifest "/proj/models/car.gltf" the trust root is "/proj", so "../textures/t.png" is
    /// allowed.
    /// </summary>
    private static string DetermineGltfTrustRoot(
        string manifestPath,
        string? resourceBasePath)
    {
        var manifestDirectory = Path.GetDirectoryName(manifestPath)
            ?? throw new InvalidDataException(
                "glTF-манифест не имеет родительской папки.");
        if (string.IsNullOrWhiteSpace(resourceBasePath))
            return manifestDirectory;
        var trustRoot = Path.GetFullPath(resourceBasePath);
        return IsPathInsideDirectory(manifestPath, trustRoot)
            ? trustRoot
            : manifestDirectory;
    }

    /// <summary>
    /// Parses a manifest, within the 64 MiB cap, and returns its local dependencies: buffers first,
    /// then images, in array order. Duplicate URIs, compared as exact strings, are returned once.
    /// Malformed JSON or a non-object root throws InvalidDataException.
    /// </summary>
    private static async Task<IReadOnlyList<GltfDependency>> ReadGltfDependenciesAsync(
        string manifestPath,
        string trustRoot,
        bool requireExistingFiles = true,
        CancellationToken cancellationToken = default,
        Action<string>? onMissing = null,
        Action? uriEntryObserver = null)
    {
        cancellationToken.ThrowIfCancellationRequested();
        EnsureGltfManifestWithinLimit(manifestPath);
        await using var stream = new FileStream(
            manifestPath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // JsonException is wrapped so that every malformed-archive failure surfaces as
        // InvalidDataException.
        JsonDocument document;
        try
        {
            document = await JsonDocument.ParseAsync(stream,
                    cancellationToken: cancellationToken);
        }
        catch (JsonException exception)
        {
            throw new InvalidDataException(
                "glTF manifest contains invalid JSON.",
                exception);
        }
        using (document)
        {
            if (document.RootElement.ValueKind != JsonValueKind.Object)
            {
                throw new InvalidDataException(
                    "glTF manifest root must be a JSON object.");
            }
            var manifestDirectory = Path.GetDirectoryName(manifestPath)
                ?? throw new InvalidDataException(
                    "glTF-манифест не имеет родительской папки.");
            var dependencies = new List<GltfDependency>();
            var seenUris = new HashSet<string>(StringComparer.Ordinal);
            CollectGltfUris(
                document.RootElement,
                "buffers",
                manifestDirectory,
                trustRoot,
                dependencies,
                seenUris,
                requireExistingFiles,
                onMissing,
                cancellationToken,
                uriEntryObserver);
            CollectGltfUris(
                document.RootElement,
                "images",
                manifestDirectory,
                trustRoot,
                dependencies,
                seenUris,
                requireExistingFiles,
                onMissing,
                cancellationToken,
                uriEntryObserver);
            return dependencies;
        }
    }

    /// <summary>
    /// Returns the full paths of a manifest's existing local dependencies. Missing files are left
    /// out silently, because no onMissing callback is passed.
    /// </summary>
    public static async Task<IReadOnlyList<string>> ResolveGltfDependencyPathsAsync(
        string manifestPath,
        string? resourceBasePath,
        CancellationToken cancellationToken = default)
    {
        return await ResolveGltfDependencyPathsAsync(
            manifestPath,
            resourceBasePath,
            cancellationToken,
            uriEntryObserver: null);
    }

    /// <summary>
    /// uriEntryObserver is invoked once for every buffer or image array item, including items that
    /// are skipped later.
    /// </summary>
    internal static async Task<IReadOnlyList<string>> ResolveGltfDependencyPathsAsync(
        string manifestPath,
        string? resourceBasePath,
        CancellationToken cancellationToken,
        Action? uriEntryObserver)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(manifestPath);
        cancellationToken.ThrowIfCancellationRequested();
        var trustRoot = DetermineGltfTrustRoot(manifestPath, resourceBasePath);
        var dependencies = await ReadGltfDependenciesAsync(
            manifestPath,
            trustRoot,
            requireExistingFiles: false,
            cancellationToken,
            onMissing: null,
            uriEntryObserver);
        return dependencies.Select(dependency => dependency.FullPath).ToArray();
    }

    /// <summary>
    /// Resolves the "uri" of each item in one manifest array. Items without a string uri, blank
    /// values and data: URIs are skipped, and absolute URIs throw. Each relative path must resolve
    /// inside trustRoot, first textually and then, once it exists, through links. Missing files
    /// either throw or go to onMissing, depending on requireExistingFiles.
    /// </summary>
    private static void CollectGltfUris(
        JsonElement root,
        string collectionName,
        string manifestDirectory,
        string trustRoot,
        List<GltfDependency> dependencies,
        HashSet<string> seen,
        bool requireExistingFiles,
        Action<string>? onMissing,
        CancellationToken cancellationToken,
        Action? uriEntryObserver)
    {
        if (!root.TryGetProperty(collectionName, out var collection)
            || collection.ValueKind != JsonValueKind.Array)
        {
            return;
        }

        foreach (var item in collection.EnumerateArray())
        {
            uriEntryObserver?.Invoke();
            cancellationToken.ThrowIfCancellationRequested();
            if (!item.TryGetProperty("uri", out var uriElement)
                || uriElement.ValueKind != JsonValueKind.String)
            {
                continue;
            }
            var uri = uriElement.GetString();
            if (string.IsNullOrWhiteSpace(uri) || IsEmbeddedGltfUri(uri))
                continue;
            if (Uri.TryCreate(uri, UriKind.Absolute, out _))
            {
                throw new InvalidDataException(
                    "glTF network/file URI is not allowed in an archive: " + uri);
            }
            // Decoding comes before the duplicate check, so a rooted URI throws even when it
            // repeats. Duplicates are matched on the raw string: "a.png" and "./a.png" are both
            // kept.
            var relativePath = DecodeGltfRelativePath(uri);
            if (!seen.Add(uri))
                continue;
            cancellationToken.ThrowIfCancellationRequested();
            var fullPath = Path.GetFullPath(Path.Combine(
                manifestDirectory,
                relativePath));
            // The textual check runs before File.Exists, so a path outside the trust root throws
            // even when the file is absent.
            EnsurePathIsInsideDirectory(fullPath, trustRoot, uri);
            cancellationToken.ThrowIfCancellationRequested();
            if (!File.Exists(fullPath))
            {
                if (requireExistingFiles)
                {
                    throw new FileNotFoundException(
                        "Не найден локальный glTF-ресурс '" + uri + "'.",
                        fullPath);
                }
                // Не даём одной отсутствующей текстуре потерять модель целиком.
                onMissing?.Invoke(uri);
                continue;
            }
            cancellationToken.ThrowIfCancellationRequested();
            // Only existing files reach the link-resolving check, which requires every segment to
            // exist.
            EnsureExistingPathResolvesInsideDirectory(fullPath, trustRoot, uri);
            dependencies.Add(new GltfDependency(uri, fullPath));
        }
    }

    /// <summary>
    /// Builds a hidden sibling path next to the destination and creates the parent. For example,
    /// "/tmp/CallaViaStudio/abc" gives "/tmp/CallaViaStudio/.abc.loading-" followed by 32 hex
    /// digits. Throws when the destination is a filesystem root and has no parent.
    /// </summary>
    private static string CreateLoadStagingPath(string destinationFolder)
    {
        var destinationPath = Path.GetFullPath(destinationFolder);
        var parent = Path.GetDirectoryName(destinationPath);
        if (parent == null)
            throw new InvalidDataException("Load destination has no parent directory.");
        Directory.CreateDirectory(parent);
        return Path.Combine(parent,
            $".{Path.GetFileName(destinationPath)}.loading-{Guid.NewGuid():N}");
    }

    /// <summary>
    /// When the destination does not exist, the whole staging folder is moved in one step. When it
    /// exists as a directory, files are merged in one at a time. When it is a file, an IOException
    /// is thrown.
    /// </summary>
    private static void PublishLoadStaging(string stagingFolder, string destinationFolder)
    {
        var destination = Path.GetFullPath(destinationFolder);
        if (File.Exists(destination))
            throw new IOException(
                $"Load destination is an existing file: {destination}");
        if (!Directory.Exists(destination))
        {
            Directory.Move(stagingFolder, destination);
            return;
        }
        PublishIntoExistingDestination(stagingFolder, destination);
    }

    /// <summary>
    /// Plans every file move first and refuses if any target already exists, so nothing is ever
    /// overwritten. Files are then moved one by one, recording each move and each directory it
    /// creates. Any failure moves the files back and removes the new empty directories before
    /// rethrowing. Empty directories in staging are not carried over, because only files are
    /// listed.
    /// </summary>
    private static void PublishIntoExistingDestination(
        string stagingFolder,
        string destinationFolder)
    {
        var operations = Directory.GetFiles(stagingFolder, "*", SearchOption.AllDirectories)
            .Select(source => (
                Source: source,
                Target: Path.Combine(destinationFolder, Path.GetRelativePath(stagingFolder, source))))
            .ToArray();
        foreach (var (_, target) in operations)
        {
            if (File.Exists(target) || Directory.Exists(target))
            {
                throw new IOException(
                    "Load destination already contains archive path: " + target);
            }
        }

        var movedFiles = new List<(string Source, string Target)>();
        var createdDirectories = new List<string>();
        try
        {
            foreach (var (source, target) in operations)
            {
                CreateMissingDirectories(
                    Path.GetDirectoryName(target)
                        ?? throw new InvalidDataException(
                            "Archive publication target has no parent: " + target),
                    destinationFolder,
                    createdDirectories);
                File.Move(source, target);
                movedFiles.Add((source, target));
            }
            // If deleting the staging folder fails, the catch block below still moves all
            // published files back.
            Directory.Delete(stagingFolder, true);
        }
        catch
        {
            RollbackPublishedFiles(movedFiles, createdDirectories);
            throw;
        }
    }

    /// <summary>
    /// Walks up from the target's folder to the nearest existing ancestor, refusing a path that is
    /// a file or that lies outside the destination root. The missing folders are then created
    /// top-down and recorded for rollback.
    /// </summary>
    private static void CreateMissingDirectories(
        string directory,
        string destinationRoot,
        List<string> createdDirectories)
    {
        var missing = new Stack<string>();
        var cursor = directory;
        while (!Directory.Exists(cursor))
        {
            if (File.Exists(cursor) || !IsPathInsideDirectory(cursor, destinationRoot))
            {
                throw new IOException(
                    "Cannot create archive publication directory: " + cursor);
            }
            missing.Push(cursor);
            cursor = Path.GetDirectoryName(cursor)
                ?? throw new InvalidDataException(
                    "Archive publication directory has no parent: " + cursor);
        }
        while (missing.TryPop(out var item))
        {
            Directory.CreateDirectory(item);
            createdDirectories.Add(item);
        }
    }

    /// <summary>
    /// Undoes the moves newest first, re-creating each source folder in case it was removed. The
    /// recorded directories are then deleted deepest-first, but only those that ended up empty.
    /// </summary>
    private static void RollbackPublishedFiles(
        List<(string Source, string Target)> movedFiles,
        List<string> createdDirectories)
    {
        for (var index = movedFiles.Count - 1; index >= 0; index--)
        {
            var (source, target) = movedFiles[index];
            Directory.CreateDirectory(Path.GetDirectoryName(source)!);
            if (File.Exists(target))
                File.Move(target, source);
        }
        for (var index = createdDirectories.Count - 1; index >= 0; index--)
        {
            var directory = createdDirectories[index];
            if (Directory.Exists(directory)
                && !Directory.EnumerateFileSystemEntries(directory).Any())
            {
                Directory.Delete(directory);
            }
        }
    }

    private static bool IsEmbeddedGltfUri(string uri)
    {
        // A data: URI carries its bytes inside the manifest, so there is no file to copy or check.
        return uri.StartsWith("data:", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Strips any query or fragment, percent-decodes the rest and switches to the platform
    /// separator. Blank or rooted results throw. For example, "tex/a%20b.png?v=2" becomes "tex/a
    /// b.png". Because stripping happens before decoding, an encoded "%3F" remains part of the file
    /// name.
    /// </summary>
    private static string DecodeGltfRelativePath(string uri)
    {
        var withoutQueryOrFragment = uri.IndexOfAny(['?', '#']) is var index and >= 0
            ? uri[..index]
            : uri;
        var decoded = Uri.UnescapeDataString(withoutQueryOrFragment)
            .Replace('/', Path.DirectorySeparatorChar)
            .Replace('\\', Path.DirectorySeparatorChar);
        if (string.IsNullOrWhiteSpace(decoded) || IsPortableRootedPath(decoded))
        {
            throw new InvalidDataException(
                "glTF URI должен быть относительным локальным путём: " + uri);
        }
        return decoded;
    }

    /// <summary>
    /// Names each dependency by its content hash plus its lower-cased extension. "Tex.PNG" becomes
    /// "dependencies/&lt;hash&gt;.png". Two URIs with the same bytes and extension share one
    /// packaged file.
    /// </summary>
    private static async Task<Dictionary<string, string>> CreatePackagedGltfPathsAsync(
        IReadOnlyList<GltfDependency> dependencies,
        CancellationToken cancellationToken)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        foreach (var dependency in dependencies)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var digest = await ComputeFileHashAsync(dependency.FullPath,
                cancellationToken);
            var extension = Path.GetExtension(dependency.FullPath).ToLowerInvariant();
            result[dependency.Uri] = $"dependencies/{digest}{extension}";
        }
        return result;
    }

    /// <summary>
    /// Writes a copy of the manifest in which every buffer and image URI found in packagedPaths is
    /// replaced. Parsing does not allow comments or trailing commas and nests at most 64 levels.
    /// The output is staged and published only if no target exists, so an existing package manifest
    /// is never overwritten.
    /// </summary>
    private static async Task WriteRewrittenGltfManifestAsync(
        string sourcePath,
        string targetPath,
        IReadOnlyDictionary<string, string> packagedPaths,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(targetPath))
            return;
        EnsureGltfManifestWithinLimit(sourcePath);
        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 81920,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var root = await JsonNode.ParseAsync(source,
                new JsonNodeOptions { PropertyNameCaseInsensitive = false },
                new JsonDocumentOptions
                {
                    AllowTrailingCommas = false,
                    CommentHandling = JsonCommentHandling.Disallow,
                    MaxDepth = 64
                },
                cancellationToken)
            as JsonObject
            ?? throw new InvalidDataException("glTF manifest root must be a JSON object.");
        // Only URIs present in packagedPaths are rewritten. data: URIs and missing files inside
        // the manifest folder keep their original value.
        RewriteGltfUris(root, "buffers", packagedPaths, cancellationToken);
        RewriteGltfUris(root, "images", packagedPaths, cancellationToken);
        await WriteFileIfMissingAtomicallyAsync(
            targetPath,
            (target, token) => JsonSerializer.SerializeAsync(target, root,
                cancellationToken: token),
            cancellationToken);
    }

    /// <summary>
    /// Rewrites the "uri" of each object item in one array. Items that are not objects, have no
    /// string uri, or whose uri has no mapping are left untouched.
    /// </summary>
    private static void RewriteGltfUris(
        JsonObject root,
        string collectionName,
        IReadOnlyDictionary<string, string> packagedPaths,
        CancellationToken cancellationToken)
    {
        if (root[collectionName] is not JsonArray collection)
            return;
        foreach (var item in collection)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (item is not JsonObject obj
                || obj["uri"] is not JsonValue uriValue
                || !uriValue.TryGetValue<string>(out var uri)
                || !packagedPaths.TryGetValue(uri, out var packagedPath))
            {
                continue;
            }

            obj["uri"] = packagedPath;
        }
    }

    /// <summary>
    /// Reads only the file length, so an oversized manifest is rejected before any JSON parsing.
    /// </summary>
    private static void EnsureGltfManifestWithinLimit(string manifestPath)
    {
        if (new FileInfo(manifestPath).Length > MaximumGltfManifestBytes)
            throw new InvalidDataException("glTF manifest exceeds the size limit.");
    }

    /// <summary>
    /// Throws InvalidDataException naming the original reference when the textual containment test
    /// fails.
    /// </summary>
    private static void EnsurePathIsInsideDirectory(
        string path,
        string directory,
        string uri)
    {
        if (!IsPathInsideDirectory(path, directory))
        {
            throw new InvalidDataException(
                "Resource path escapes its trusted directory: " + uri);
        }
    }

    /// <summary>
    /// A separator is appended to the root, so "/data/root2/x" is not treated as inside
    /// "/data/root", and the root itself is not inside itself. The test is purely textual, with no
    /// link resolution, and ignores case on Windows.
    /// </summary>
    private static bool IsPathInsideDirectory(string path, string directory)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetFullPath(directory);
        if (!Path.EndsInDirectorySeparator(root))
        {
            root += Path.DirectorySeparatorChar;
        }
        var comparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;
        return fullPath.StartsWith(root, comparison);
    }

    /// <summary>
    /// A "file:" prefix alone is not enough: the string must also parse as an absolute URI that is
    /// a file URI.
    /// </summary>
    private static bool IsFileUri(string path)
    {
        return path.StartsWith("file:", StringComparison.OrdinalIgnoreCase)
            && Uri.TryCreate(path, UriKind.Absolute, out var uri)
            && uri.IsFile;
    }

    /// <summary>
    /// Treats Windows drive and UNC forms as rooted on any operating system. Any letter followed by
    /// a colon counts, so the drive-relative "C:foo" is rejected as well.
    /// </summary>
    private static bool IsPortableRootedPath(string path)
    {
        return Path.IsPathRooted(path)
            || path.StartsWith(@"\\", StringComparison.Ordinal)
            || path.StartsWith("//", StringComparison.Ordinal)
            || (path.Length >= 2 && char.IsAsciiLetter(path[0]) && path[1] == ':');
    }

    /// <summary>
    /// Both paths are rebuilt with every link replaced by its target before the textual test, so a
    /// link cannot make an outside file look inside. Both paths must exist.
    /// </summary>
    private static void EnsureExistingPathResolvesInsideDirectory(
        string path,
        string directory,
        string sourceDescription)
    {
        var resolvedPath = ResolveExistingPath(path);
        var resolvedDirectory = ResolveExistingPath(directory);
        if (!IsPathInsideDirectory(resolvedPath, resolvedDirectory))
        {
            throw new InvalidDataException(
                "Resource path escapes its trusted directory through a filesystem link: " +
                sourceDescription);
        }
    }

    /// <summary>
    /// Rebuilds a path one segment at a time from its root, replacing any segment that is a reparse
    /// point with its final target. For example, "/a/link/f" with link pointing to "/b" gives
    /// "/b/f". A missing segment throws, as does a link whose target cannot be resolved.
    /// </summary>
    private static string ResolveExistingPath(string path)
    {
        var fullPath = Path.GetFullPath(path);
        var root = Path.GetPathRoot(fullPath)
            ?? throw new InvalidDataException("Path has no filesystem root: " + path);
        var relative = Path.GetRelativePath(root, fullPath);
        var resolved = root;
        foreach (var segment in relative.Split(
                     Path.DirectorySeparatorChar,
                     StringSplitOptions.RemoveEmptyEntries))
        {
            var candidate = Path.Combine(resolved, segment);
            FileSystemInfo item = Directory.Exists(candidate)
                ? new DirectoryInfo(candidate)
                : new FileInfo(candidate);
            if (!item.Exists)
            {
                throw new FileNotFoundException(
                    "Cannot resolve filesystem containment for a missing path.",
                    candidate);
            }
            if ((item.Attributes & FileAttributes.ReparsePoint) != 0)
            {
                var target = item.ResolveLinkTarget(returnFinalTarget: true)
                    ?? throw new InvalidDataException(
                        "Unable to resolve filesystem link: " + candidate);
                resolved = Path.GetFullPath(target.FullName);
            }
            else
            {
                resolved = candidate;
            }
        }
        return Path.GetFullPath(resolved);
    }

    /// <summary>
    /// The fingerprint is the manifest hash, followed for each dependency by a newline, its URI, a
    /// newline and its file hash. Dependencies are ordered by URI, so their order in the manifest
    /// does not affect the result. The fingerprint's UTF-8 bytes are hashed with SHA-256 and
    /// returned as lowercase hex.
    /// </summary>
    private static async Task<string> ComputeGltfPackageHashAsync(
        string manifestPath,
        IReadOnlyList<GltfDependency> dependencies,
        CancellationToken cancellationToken)
    {
        var fingerprint = new System.Text.StringBuilder();
        fingerprint.Append(await ComputeFileHashAsync(
            manifestPath,
            cancellationToken));
        foreach (var dependency in dependencies.OrderBy(
                     item => item.Uri,
                     StringComparer.Ordinal))
        {
            cancellationToken.ThrowIfCancellationRequested();
            fingerprint.Append('\n').Append(dependency.Uri).Append('\n')
                .Append(await ComputeFileHashAsync(dependency.FullPath, cancellationToken));
        }
        return Convert.ToHexStringLower(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(fingerprint.ToString())));
    }

    /// <summary>
    /// Pairs the URI text from the manifest with the resolved file it points to.
    /// </summary>
    private sealed record GltfDependency(string Uri, string FullPath);

    /// <summary>
    /// Returns at once when the target exists, so a file already stored under a content-derived
    /// name is kept. Otherwise it copies through a staged file.
    /// </summary>
    private static async Task CopyFileIfMissingAsync(
        string sourcePath,
        string targetPath,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(targetPath))
            return;

        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 131072,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        // The source stream is opened before the staging file is reserved, so a missing source
        // throws before anything is written.
        await WriteFileIfMissingAtomicallyAsync(
            targetPath,
            (target, token) => source.CopyToAsync(target, token),
            cancellationToken);
    }

    /// <summary>
    /// Materializes a new owned stream before publishing it. A competing reader
    /// or another writer never observes a partially written target. Failure
    /// deletes the owned staging file, while an existing valid target wins a
    /// publication race.
    /// </summary>
    internal static async Task WriteFileIfMissingAtomicallyAsync(
        string targetPath,
        Func<Stream, CancellationToken, Task> writeAsync,
        CancellationToken cancellationToken)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(targetPath);
        ArgumentNullException.ThrowIfNull(writeAsync);
        cancellationToken.ThrowIfCancellationRequested();
        // This early check avoids creating a staging file. A target that appears after this point
        // is handled in WriteFileAtomicallyAsync.
        if (File.Exists(targetPath))
            return;

        await WriteFileAtomicallyAsync(targetPath, writeAsync, overwrite: false, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Reserves a new staging file beside the target, lets writeAsync fill it, flushes and closes
    /// it, and then moves it onto the target. With overwrite false, losing a race to another writer
    /// counts as success. In every path that does not publish, the staging file is deleted in the
    /// finally block.
    /// </summary>
    private static async Task WriteFileAtomicallyAsync(
        string targetPath,
        Func<Stream, CancellationToken, Task> writeAsync,
        bool overwrite,
        CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var target = Path.GetFullPath(targetPath);
        var directory = Path.GetDirectoryName(target)
            ?? throw new ArgumentException(
                "Target path must have a parent directory.",
                nameof(targetPath));
        Directory.CreateDirectory(directory);
        string? stagingPath = null;
        try
        {
            FileStream? stagingStream = null;
            // Only an IOException whose candidate now exists, meaning a name collision, leads to
            // another attempt. Any other failure propagates.
            for (var attempt = 0; attempt < MaximumOwnedStagingAttempts; attempt++)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var candidate = Path.Combine(
                    directory,
                    $".{Path.GetFileName(target)}.{Guid.NewGuid():N}.tmp");
                try
                {
                    // CreateNew never truncates a foreign staging file. Generated
                    // GUID names make a collision effectively impossible.
                    stagingStream = new FileStream(
                        candidate,
                        FileMode.CreateNew,
                        FileAccess.Write,
                        FileShare.None,
                        bufferSize: 131072,
                        FileOptions.SequentialScan | FileOptions.Asynchronous);
                    stagingPath = candidate;
                    break;
                }
                catch (IOException) when (File.Exists(candidate))
                {
                }
            }
            if (stagingStream == null || stagingPath == null)
                throw new IOException("Unable to reserve an owned staging file.");

            await using (stagingStream)
            {
                await writeAsync(stagingStream, cancellationToken);
                await stagingStream.FlushAsync(cancellationToken);
            }
            // Checked after writing and before publishing, so a cancelled write never replaces the
            // target.
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                // Publication happens in the target directory. It is effectively
                // atomic on compliant filesystems and never exposes partial data.
                File.Move(stagingPath, target, overwrite);
                // Clearing the path tells the finally block that there is no staging file left to
                // delete.
                stagingPath = null;
            }
            catch (IOException) when (!overwrite && File.Exists(target))
            {
                // A valid target produced by another writer is sufficient.
                DeleteOwnedStagingFile(stagingPath);
                stagingPath = null;
            }
        }
        finally
        {
            DeleteOwnedStagingFile(stagingPath);
        }
    }

    /// <summary>
    /// Swallows IO and access errors, so a failed cleanup cannot replace the exception that caused
    /// it.
    /// </summary>
    private static void DeleteOwnedStagingFile(string? stagingPath)
    {
        if (stagingPath is null)
            return;
        try
        {
            File.Delete(stagingPath);
        }
        catch (Exception exception)
            when (exception is IOException or UnauthorizedAccessException)
        {
        }
    }

    /// <summary>
    /// Stores one file as "resources/&lt;type folder&gt;/&lt;hash&gt;&lt;ext&gt;" with the
    /// extension lower-cased. For example, "Photo.JPG" with hash h becomes ".../h.jpg". Files with
    /// identical bytes share one copy.
    /// </summary>
    private static async Task<string> CopyResourceFile(string sourcePath, string archiveFolder, string contentHash, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        var extension = Path.GetExtension(sourcePath).ToLowerInvariant();
        var resourceType = ResourceTypeExtensions.DetermineFromPath(sourcePath);
        var folderName = resourceType.GetFolderName();

        var relativePath = $"resources/{folderName}/{contentHash}{extension}";
        var targetPath = Path.Combine(archiveFolder, relativePath);

        var targetDir = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(targetDir))
            Directory.CreateDirectory(targetDir);

        await CopyFileIfMissingAsync(sourcePath, targetPath, cancellationToken);

        return relativePath;
    }

    // Комплект модели: исходник + спутники. Хэш комплекта составной — модели с
    // одинаковым .obj, но разными .mtl (другие текстуры материала) не должны
    // схлопнуться в одну запись.
    private static async Task<string> CopyResourceBundle(
        string sourcePath,
        string archiveFolder,
        string contentHash,
        ModelAssetDependencyResult dependencies,
        CancellationToken cancellationToken)
    {
        var sourceFolder = Path.GetDirectoryName(Path.GetFullPath(sourcePath))
            ?? throw new InvalidOperationException(
                "Не удалось определить папку модели: " + sourcePath);

        // The seed is the main file's hash, and ":<relative>=<hash>" is appended for each found
        // sidecar in Found order. The combined string is hashed with SHA-256 into lowercase hex.
        var bundleHash = contentHash;
        foreach (var relative in dependencies.Found)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var dependencyPath = Path.Combine(
                sourceFolder,
                relative.Replace('/', Path.DirectorySeparatorChar));
            bundleHash = $"{bundleHash}:{relative}={await ComputeFileHashAsync(dependencyPath, cancellationToken)}";
        }
        bundleHash = Convert.ToHexString(
            SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(bundleHash))).ToLowerInvariant();

        var folderName = ResourceTypeExtensions.DetermineFromPath(sourcePath).GetFolderName();
        var bundleRoot = $"resources/{folderName}/{bundleHash}";
        var bundleDirectory = Path.Combine(
            archiveFolder,
            bundleRoot.Replace('/', Path.DirectorySeparatorChar));

        // OBJ нельзя копировать побайтно: путь к .mtl пишется в исходник, и после
        // контент-адресации комплекта он ссылался бы мимо новой структуры.
        // Поэтому исходник собирается заново из разрешённых зависимостей.
        if (string.Equals(Path.GetExtension(sourcePath), ".obj", StringComparison.OrdinalIgnoreCase))
        {
            return await CopyCanonicalObjBundle(
                sourcePath,
                sourceFolder,
                bundleRoot,
                bundleDirectory,
                dependencies,
                cancellationToken);
        }

        // For formats other than OBJ, the main file keeps its original name and each sidecar keeps
        // its relative position. A sidecar path that leaves the bundle folder through ".." throws.
        var mainName = Path.GetFileName(sourcePath);
        await CopyBundleEntry(sourcePath, Path.Combine(bundleDirectory, mainName), cancellationToken);
        foreach (var relative in dependencies.Found)
        {
            var source = Path.Combine(sourceFolder, relative.Replace('/', Path.DirectorySeparatorChar));
            var target = Path.Combine(bundleDirectory, relative.Replace('/', Path.DirectorySeparatorChar));
            var bundleFull = Path.GetFullPath(bundleDirectory) + Path.DirectorySeparatorChar;
            if (!Path.GetFullPath(target).StartsWith(
                    bundleFull,
                    OperatingSystem.IsWindows()
                        ? StringComparison.OrdinalIgnoreCase
                        : StringComparison.Ordinal))
                throw new InvalidOperationException("Спутник модели выходит за пределы комплекта: " + relative);
            await CopyBundleEntry(source, target, cancellationToken);
        }

        // For example, "resources/<type folder>/<bundle hash>/scene.fbx" for a main file named
        // scene.fbx.
        return bundleRoot + "/" + mainName.Replace('\\', '/');
    }

    /// <summary>
    /// Rebuilds an OBJ bundle in a fixed layout. Material files are numbered under "materials/",
    /// other sidecars are named by content hash under "dependencies/", and the OBJ itself becomes
    /// "model.obj". Non-MTL files are copied first, then rewritten MTLs, then the OBJ, so every
    /// reference written already has its target in place.
    /// </summary>
    private static async Task<string> CopyCanonicalObjBundle(
        string sourcePath,
        string sourceFolder,
        string bundleRoot,
        string bundleDirectory,
        ModelAssetDependencyResult dependencies,
        CancellationToken cancellationToken)
    {
        // Keys are the sidecar paths as listed in Found, and they ignore case on Windows.
        var packagedPaths = new Dictionary<string, string>(OperatingSystem.IsWindows()
            ? StringComparer.OrdinalIgnoreCase
            : StringComparer.Ordinal);
        var materialIndex = 0;
        foreach (var relativePath in dependencies.Found)
        {
            cancellationToken.ThrowIfCancellationRequested();
            var source = Path.Combine(
                sourceFolder,
                relativePath.Replace('/', Path.DirectorySeparatorChar));
            var extension = Path.GetExtension(source).ToLowerInvariant();
            if (string.Equals(extension, ".mtl", StringComparison.Ordinal))
            {
                // Numbering follows Found order. The third MTL becomes
                // "materials/material-0002.mtl".
                packagedPaths[relativePath] =
                    $"materials/material-{materialIndex++:D4}.mtl";
            }
            else
            {
                // Содержимое зависит только от байтов: дедупликация не может
                // спутать две отдельные текстуры с одинаковым именем.
                var contentHash = await ComputeFileHashAsync(source, cancellationToken);
                packagedPaths[relativePath] = $"dependencies/{contentHash}{extension}";
            }
        }

        // Все не-MTL байты должны существовать до публикации .mtl/OBJ.
        foreach (var relativePath in dependencies.Found)
        {
            if (!string.Equals(
                    Path.GetExtension(relativePath),
                    ".mtl",
                    StringComparison.OrdinalIgnoreCase))
            {
                var source = Path.Combine(
                    sourceFolder,
                    relativePath.Replace('/', Path.DirectorySeparatorChar));
                var target = Path.Combine(
                    bundleDirectory,
                    packagedPaths[relativePath].Replace('/', Path.DirectorySeparatorChar));
                await CopyBundleEntry(source, target, cancellationToken);
            }
        }

        // Каждый MTL переписывается относительно собственного расположения:
        // текстура ссылается только на собственный спутник материала.
        foreach (var relativePath in dependencies.Found.Where(path =>
                     string.Equals(
                         Path.GetExtension(path),
                         ".mtl",
                         StringComparison.OrdinalIgnoreCase)))
        {
            var source = Path.Combine(
                sourceFolder,
                relativePath.Replace('/', Path.DirectorySeparatorChar));
            var target = Path.Combine(
                bundleDirectory,
                packagedPaths[relativePath].Replace('/', Path.DirectorySeparatorChar));
            // Each MTL's texture references are resolved relative to its original location before
            // they are looked up.
            await WriteRewrittenTextFileAsync(
                source,
                target,
                line => RewriteMtlResourceLine(line, relativePath, packagedPaths),
                cancellationToken);
        }

        // The OBJ's mtllib names are resolved against the bundle root, because the OBJ sits at the
        // top of its folder.
        await WriteRewrittenTextFileAsync(
            sourcePath,
            Path.Combine(bundleDirectory, "model.obj"),
            line => RewriteObjMaterialLine(line, packagedPaths),
            cancellationToken);

        return bundleRoot + "/model.obj";
    }

    /// <summary>
    /// Rewrites only "mtllib" directive lines. Each name is looked up in packagedPaths, and names
    /// without a mapping are kept. For example, "mtllib a.mtl ./b.mtl" becomes "mtllib
    /// materials/material-0000.mtl materials/material-0001.mtl". A rewritten line starts with
    /// "mtllib" and a single space, whatever spacing it had before.
    /// </summary>
    private static string RewriteObjMaterialLine(
        string line,
        IReadOnlyDictionary<string, string> packagedPaths)
    {
        var lineSpan = line.AsSpan().TrimStart();
        // Comments and blank lines pass through unchanged. "mtllibx foo" is not a directive,
        // because the keyword must be followed by whitespace.
        if (lineSpan.IsEmpty
            || lineSpan[0] == '#'
            || !lineSpan.StartsWith("mtllib", StringComparison.OrdinalIgnoreCase)
            || (lineSpan.Length > "mtllib".Length
                && !char.IsWhiteSpace(lineSpan["mtllib".Length])))
        {
            return line;
        }
        var tokens = lineSpan.TrimEnd().ToString()
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries);
        if (tokens.Length < 2 || !string.Equals(tokens[0], "mtllib",
                StringComparison.OrdinalIgnoreCase))
        {
            return line;
        }
        var rewritten = tokens.Skip(1).Select(token =>
            packagedPaths.TryGetValue(NormalizeBundleReference(string.Empty, token), out var mapped)
                ? mapped
                : token).ToArray();
        return "mtllib " + string.Join(' ', rewritten);
    }

    /// <summary>
    /// Rewrites the last token of a texture directive, keeping options such as "-s 1 1 1". The path
    /// is resolved relative to the MTL's own folder and gets a "../" prefix, because packaged MTLs
    /// live in "materials/". With MTL "mats/a.mtl", "map_Kd ../tex/c.png" resolves to "tex/c.png"
    /// and becomes "../dependencies/&lt;hash&gt;.png".
    /// </summary>
    private static string RewriteMtlResourceLine(
        string line,
        string materialRelativePath,
        IReadOnlyDictionary<string, string> packagedPaths)
    {
        var lineSpan = line.AsSpan().TrimStart();
        if (lineSpan.IsEmpty || lineSpan[0] == '#')
            return line;
        var separator = lineSpan.IndexOfAny([' ', '\t']);
        // A directive with no following space or tab has no path and is left unchanged.
        if (separator <= 0 || !IsMtlTextureDirective(lineSpan[..separator]))
            return line;

        var tokens = lineSpan.TrimEnd().ToString()
            .Split([' ', '\t'], StringSplitOptions.RemoveEmptyEntries
                | StringSplitOptions.TrimEntries);
        if (tokens.Length < 2)
            return line;
        var referencedPath = NormalizeBundleReference(materialRelativePath, tokens[^1]);
        if (!packagedPaths.TryGetValue(referencedPath, out var packagedPath))
            return line;
        tokens[^1] = "../" + packagedPath;
        return string.Join(' ', tokens);
    }

    /// <summary>
    /// Matching ignores case, so "map_Kd" and "MAP_KD" are both recognised.
    /// </summary>
    private static bool IsMtlTextureDirective(ReadOnlySpan<char> token)
    {
        return token.Equals("map_ka", StringComparison.OrdinalIgnoreCase)
            || token.Equals("map_kd", StringComparison.OrdinalIgnoreCase)
            || token.Equals("map_ks", StringComparison.OrdinalIgnoreCase)
            || token.Equals("map_ke", StringComparison.OrdinalIgnoreCase)
            || token.Equals("map_ns", StringComparison.OrdinalIgnoreCase)
            || token.Equals("map_d", StringComparison.OrdinalIgnoreCase)
            || token.Equals("map_bump", StringComparison.OrdinalIgnoreCase)
            || token.Equals("bump", StringComparison.OrdinalIgnoreCase)
            || token.Equals("disp", StringComparison.OrdinalIgnoreCase)
            || token.Equals("decal", StringComparison.OrdinalIgnoreCase)
            || token.Equals("refl", StringComparison.OrdinalIgnoreCase)
            || token.Equals("norm", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Joins the owner's folder and the reference with '/', then resolves "." and ".." segments.
    /// For example, owner "mats/a.mtl" and "../tex/c.png" give "tex/c.png". When ".." climbs above
    /// the start, the combined string is returned unresolved. With an empty owner, only the
    /// reference is normalized.
    /// </summary>
    private static string NormalizeBundleReference(
        string ownerRelativePath,
        string referencedPath)
    {
        var ownerDirectory = Path.GetDirectoryName(
                ownerRelativePath.Replace('/', Path.DirectorySeparatorChar))
            ?.Replace('\\', '/');
        var combined = string.IsNullOrEmpty(ownerDirectory)
            ? referencedPath.Replace('\\', '/')
            : ownerDirectory + "/" + referencedPath.Replace('\\', '/');
        var stack = new List<string>();
        foreach (var segment in combined.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            if (string.Equals(segment, ".", StringComparison.Ordinal))
                continue;
            if (string.Equals(segment, "..", StringComparison.Ordinal))
            {
                if (stack.Count == 0)
                    return combined;
                stack.RemoveAt(stack.Count - 1);
            }
            else
            {
                stack.Add(segment);
            }
        }
        return string.Join('/', stack);
    }

    /// <summary>
    /// Copies a text file line by line through rewrite, writing straight to the target with
    /// CreateNew. A target that already exists is kept. Input is read as UTF-8, with BOM detection.
    /// Output is UTF-8 without a BOM, and every line ends with the platform newline.
    /// </summary>
    private static async Task WriteRewrittenTextFileAsync(
        string sourcePath,
        string targetPath,
        Func<string, string> rewrite,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(rewrite);
        var targetDirectory = Path.GetDirectoryName(targetPath);
        if (!string.IsNullOrEmpty(targetDirectory))
            Directory.CreateDirectory(targetDirectory);
        cancellationToken.ThrowIfCancellationRequested();
        if (File.Exists(targetPath))
        {
            return;
        }

        await using var source = new FileStream(
            sourcePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 65536,
            useAsync: true);
        using var reader = new StreamReader(
            source,
            System.Text.Encoding.UTF8,
            detectEncodingFromByteOrderMarks: true,
            bufferSize: 65536,
            leaveOpen: false);
        await using var target = new FileStream(
            targetPath,
            FileMode.CreateNew,
            FileAccess.Write,
            FileShare.None,
            bufferSize: 65536,
            useAsync: true);
        await using var writer = new StreamWriter(
            target,
            new System.Text.UTF8Encoding(encoderShouldEmitUTF8Identifier: false),
            bufferSize: 65536,
            leaveOpen: false);
        while (true)
        {
            var line = await reader.ReadLineAsync(cancellationToken);
            if (line == null)
                break;
            await writer.WriteLineAsync(rewrite(line).AsMemory(), cancellationToken);
        }
        await writer.FlushAsync(cancellationToken);
    }

    /// <summary>
    /// Creates the target folder, then copies only if the target is absent.
    /// </summary>
    private static async Task CopyBundleEntry(string from, string to, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var directory = Path.GetDirectoryName(to);
        if (!string.IsNullOrEmpty(directory))
            Directory.CreateDirectory(directory);
        await CopyFileIfMissingAsync(from, to, cancellationToken);
    }

    /// <summary>
    /// Replaces each background, element resource and resource-property path that has a mapping.
    /// Paths with no mapping, such as direct URLs, keep their value.
    /// </summary>
    private void UpdateDtoPaths(ProjectDto dto, Dictionary<string, string> resourceMapping)
    {
        if (dto.Scenes != null)
        {
            foreach (var scene in dto.Scenes)
            {
                if (scene.BackgroundResource is { IsEmpty: false } background
                    && resourceMapping.TryGetValue(background.Path, out var archived))
                {
                    scene.BackgroundResource = WithArchivedResourcePath(background, archived);
                }
            }
        }

        foreach (var element in EnumerateElements(dto))
        {
            if (element.Resource is { IsEmpty: false } elementResource
                && resourceMapping.TryGetValue(elementResource.Path, out var archived))
            {
                element.Resource = WithArchivedResourcePath(elementResource, archived);
            }

            if (element.Properties != null)
            {
                foreach (var key in GetResourcePropertyKeys(element))
                    RewriteResourceKey(element, key, resourceMapping);
            }
        }
    }

    /// <summary>
    /// Skips properties that are missing, empty or URLs. A mapped path that cannot be written back
    /// throws, so the DTO never keeps a stale local path.
    /// </summary>
    private void RewriteResourceKey(
        SceneElementDto element,
        string key,
        Dictionary<string, string> resourceMapping)
    {
        if (element.Properties == null
            || !ResourcePropertyPath.TryReadString(element.Properties, key, out var pathObj)
            || string.IsNullOrEmpty(pathObj) || IsDirectUrl(pathObj))
            return;

        if (resourceMapping.TryGetValue(pathObj, out var newPath)
            && !ResourcePropertyPath.TryRewriteString(element.Properties, key, newPath))
        {
            throw new InvalidOperationException(
                $"Resource property path '{key}' changed during archive preparation.");
        }
    }

    /// <summary>
    /// Refuses archives whose compressed size or entry count exceeds the limits. Each entry is then
    /// checked for depth, declared size and containment before its bytes are copied. Entries are
    /// written with CreateNew, so two entries that target the same file throw instead of
    /// overwriting each other.
    /// </summary>
    private async Task ExtractArchiveAsync(string archivePath, string destinationFolder, CancellationToken cancellationToken)
    {
        var archiveInfo = new FileInfo(archivePath);
        if (archiveInfo.Length > _limits.MaximumBytes)
        {
            throw new InvalidDataException(
                "Archive exceeds the maximum compressed size.");
        }

        var destinationRoot = Path.GetFullPath(destinationFolder);
        var destinationPrefix = Path.EndsInDirectorySeparator(destinationRoot)
            ? destinationRoot
            : destinationRoot + Path.DirectorySeparatorChar;
        var pathComparison = OperatingSystem.IsWindows()
            ? StringComparison.OrdinalIgnoreCase
            : StringComparison.Ordinal;

        using var archive = ZipFile.OpenRead(archivePath);
        if (archive.Entries.Count > MaximumArchiveEntryCount)
        {
            throw new InvalidDataException(
                "Archive exceeds the entry limit.");
        }

        long totalExtractedBytes = 0;
        var copyBuffer = new byte[81920];
        foreach (var entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();

            var depth = entry.FullName.Replace('\\', '/').Split(
                '/',
                StringSplitOptions.RemoveEmptyEntries).Length;
            if (depth > MaximumArchivePathDepth)
            {
                throw new InvalidDataException(
                    "Archive entry exceeds the path depth limit: " +
                    entry.FullName);
            }
            // The declared length is checked first. The bytes actually decompressed are bounded
            // again by CopyArchiveEntryAsync, since the declared length can be wrong.
            if (entry.Length > _limits.MaximumBytes - totalExtractedBytes)
            {
                throw new InvalidDataException(
                    "Archive exceeds the maximum extracted size.");
            }

            var entryDestinationPath = Path.GetFullPath(
                Path.Combine(destinationRoot, entry.FullName));

            // The prefix ends with a separator. An entry like "../evil" normalizes outside the
            // root and throws.
            if (!entryDestinationPath.StartsWith(destinationPrefix, pathComparison))
                throw new InvalidDataException($"Archive entry escapes destination folder: {entry.FullName}");

            var isProjectManifest = string.Equals(
                entryDestinationPath,
                Path.Combine(destinationRoot, "project.json"),
                pathComparison);
            var remainingBytes = _limits.MaximumBytes - totalExtractedBytes;
            if (isProjectManifest)
            {
                if (entry.Length > _limits.MaximumManifestBytes)
                {
                    throw new InvalidDataException(
                        "Project manifest exceeds the size limit.");
                }
                remainingBytes = Math.Min(
                    remainingBytes,
                    _limits.MaximumManifestBytes);
            }
            // An empty Name means the entry ends in a separator, so it is created as a directory.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(entryDestinationPath);
            }
            else
            {
                Directory.CreateDirectory(Path.GetDirectoryName(
                        entryDestinationPath)
                    ?? throw new InvalidDataException(
                        "Archive entry has no parent directory: " +
                        entry.FullName));
                await using var source = entry.Open();
                await using var target = new FileStream(
                    entryDestinationPath,
                    FileMode.CreateNew,
                    FileAccess.Write,
                    FileShare.None,
                    bufferSize: 81920,
                    useAsync: true);
                totalExtractedBytes += await CopyArchiveEntryAsync(
                    source,
                    target,
                    copyBuffer,
                    remainingBytes,
                    cancellationToken);
            }
        }
    }

    /// <summary>
    /// Returns a copy with the new path, leaving the original record unchanged. When the path
    /// changes, any "sha256" metadata entry is dropped and the other entries are copied into a new
    /// ordinal dictionary.
    /// </summary>
    private static CallaVia.Studio.Domain.Resources.ResourceReference WithArchivedResourcePath(
        CallaVia.Studio.Domain.Resources.ResourceReference resource,
        string archivedPath)
    {
        var metadata = resource.Metadata;
        if (!string.Equals(resource.Path, archivedPath, StringComparison.Ordinal)
            && metadata != null
            && metadata.ContainsKey("sha256"))
        {
            metadata = metadata
                .Where(item => !string.Equals(
                    item.Key,
                    "sha256",
                    StringComparison.Ordinal))
                .ToDictionary(
                    item => item.Key,
                    item => item.Value,
                    StringComparer.Ordinal);
        }
        return resource with { Path = archivedPath, Metadata = metadata };
    }

    /// <summary>
    /// Copies until end of stream and returns the byte count, throwing as soon as a read would pass
    /// maximumBytes. For example, with a maximum of 100 and 90 copied, a read of 20 throws because
    /// 20 &gt; 10.
    /// </summary>
    private static async Task<long> CopyArchiveEntryAsync(
        Stream source,
        Stream target,
        byte[] buffer,
        long maximumBytes,
        CancellationToken cancellationToken)
    {
        long copied = 0;
        while (true)
        {
            var read = await source.ReadAsync(
                buffer.AsMemory(0, buffer.Length),
                cancellationToken);
            if (read == 0) return copied;
            // Compare before subtracting so a large copied inventory cannot
            // overflow and bypass the hard extraction limit.
            if (read > maximumBytes - copied)
            {
                throw new InvalidDataException(
                    "Archive exceeds the maximum extracted size.");
            }
            await target.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
            copied += read;
        }
    }

    /// <summary>
    /// Returns the SHA-256 of the file's bytes as 64 lowercase hex characters. Callers use it to
    /// build content-addressed names.
    /// </summary>
    private static async Task<string> ComputeFileHashAsync(string filePath, CancellationToken cancellationToken)
    {
        cancellationToken.ThrowIfCancellationRequested();

        await using var stream = new FileStream(
            filePath,
            FileMode.Open,
            FileAccess.Read,
            FileShare.Read,
            bufferSize: 131072,
            FileOptions.SequentialScan | FileOptions.Asynchronous);
        var hash = await SHA256.HashDataAsync(stream, cancellationToken);
        return BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
    }
}

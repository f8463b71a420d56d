/*
 * Stores resource content as files under a base directory, in a resources folder split into type
 * subfolders, with a separate staging folder for writes in progress. Each store copies its input
 * into a uniquely named staging file. Then, under a per-id lease, it either returns the path of a
 * file already stored for that id or moves the staged file into place, and afterwards deletes the
 * staging file in a finally block. Lookups find a file by matching its name without extension to
 * the id. Ids and extensions are checked for path and wildcard characters, and the final path is
 * confirmed to stay inside its type folder.
 */
using System.Diagnostics;
using CallaVia.Studio.Domain.Resources.Abstractions;

namespace CallaVia.Studio.Domain.Resources.Storage;

/// <summary>
/// Local file system storage implementation for resources.
/// </summary>
public class FileSystemResourceStorage : IResourceStorage
{
    private readonly string _basePath;
    private readonly string _resourcesPath;
    private readonly string _stagingPath;
    /// <summary>
    /// Per-id leases, with keys compared ignoring case, taken by every read, delete, copy and
    /// publish of a resource file.
    /// </summary>
    private readonly AsyncKeyedLock<string> _resourceGates =
        new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Initializes a new instance of the <see cref="FileSystemResourceStorage"/> class.
    /// </summary>
    /// <param name="basePath">The base path for resource storage.</param>
    public FileSystemResourceStorage(string basePath)
    {
        // An empty base path is rejected because every other path is combined from it.
        if (string.IsNullOrEmpty(basePath))
            throw new ArgumentException("Base path cannot be null or empty", nameof(basePath));

        _basePath = basePath;
        _resourcesPath = Path.Combine(_basePath, "resources");
        _stagingPath = Path.Combine(_basePath, ".staging");

        // Building an instance creates its folders on disk right away.
        InitializeDirectoryStructure();
    }

    /// <summary>
    /// Creates storage under the application-owned presentation store using a
    /// single generated path segment.
    /// </summary>
    public static FileSystemResourceStorage ForPresentation(string presentationId)
    {
        if (string.IsNullOrWhiteSpace(presentationId))
            throw new ArgumentException("Presentation ID cannot be null, empty, or whitespace.",
                nameof(presentationId));

        // Rejects rooted ids, dot segments and any separator before combining, so '../x' and 'a/b'
        // fail here.
        if (Path.IsPathRooted(presentationId) ||
            presentationId is "." or ".." ||
            presentationId.IndexOfAny(['/', '\\']) >= 0)
        {
            throw new ArgumentException(
                "Presentation ID must be a single path segment.",
                nameof(presentationId));
        }

        // The id is also checked after full-path normalisation, so no form of it can resolve
        // outside the CallaViaStudio temp root.
        string root = Path.GetFullPath(Path.Combine(Path.GetTempPath(), "CallaViaStudio"));
        // GetFullPath resolves the combined path, and the relative path from the root must not
        // start with '..'; a result of '.' would mean the id resolved to the root itself.
        string candidate = Path.GetFullPath(Path.Combine(root, presentationId));
        string relative = Path.GetRelativePath(root, candidate);
        if (Path.IsPathRooted(relative) || relative is "." or ".." ||
            relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
            relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Presentation storage path must remain inside the application temp directory.",
                nameof(presentationId));
        }

        return new FileSystemResourceStorage(candidate);
    }

    private void InitializeDirectoryStructure()
    {
        Directory.CreateDirectory(_basePath);
        Directory.CreateDirectory(_resourcesPath);
        Directory.CreateDirectory(_stagingPath);
        // The four type folders match GenerateResourcePath; the 'misc' folder is created on first
        // use by the store methods.
        Directory.CreateDirectory(Path.Combine(_resourcesPath, "images"));
        Directory.CreateDirectory(Path.Combine(_resourcesPath, "videos"));
        Directory.CreateDirectory(Path.Combine(_resourcesPath, "audio"));
        Directory.CreateDirectory(Path.Combine(_resourcesPath, "documents"));
    }

    /// <inheritdoc />
    public async Task<string> StoreAsync(Stream content, ResourceMetadata metadata,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(content);
        ArgumentNullException.ThrowIfNull(metadata);
        cancellationToken.ThrowIfCancellationRequested();

        // Validates the id and extension, and throws before any file is written.
        string targetPath = GenerateResourcePath(metadata);

        // Needed for the 'misc' folder, which the constructor does not create.
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        // The staging name includes a GUID, so concurrent stores of the same id write separate
        // files.
        string stagingPath = GenerateStagingPath(metadata);
        try
        {
            // CreateNew fails rather than overwrite an existing staging name; the inner using
            // closes the stream before the move.
            await using (FileStream targetStream = new(stagingPath, FileMode.CreateNew,
                FileAccess.Write, FileShare.None, 81920,
                FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await content.CopyToAsync(targetStream, cancellationToken);
                await targetStream.FlushAsync(cancellationToken);
            }

            // If this id was already published, the existing path is returned and this copy is
            // removed by the finally block.
            return await PublishStagedFileAsync(stagingPath, targetPath, metadata.Id,
                cancellationToken);
        }
        finally
        {
            // After a successful move the staging file no longer exists, so this only removes
            // leftovers from a failure, a cancellation or an id that was already stored.
            DeleteStagingFile(stagingPath);
        }
    }

    /// <inheritdoc />
    public async Task<string> StoreFromFileAsync(string sourcePath, ResourceMetadata metadata,
        CancellationToken cancellationToken)
    {
        // The source is checked before the metadata, so a missing file is reported ahead of a null
        // metadata.
        if (!File.Exists(sourcePath))
            throw new FileNotFoundException("Source file not found", sourcePath);
        if (metadata == null)
            throw new ArgumentNullException(nameof(metadata));

        cancellationToken.ThrowIfCancellationRequested();

        string targetPath = GenerateResourcePath(metadata);
        Directory.CreateDirectory(Path.GetDirectoryName(targetPath)!);
        string stagingPath = GenerateStagingPath(metadata);
        try
        {
            // FileShare.Read lets other readers open the source during the copy.
            await using (FileStream sourceStream = new(sourcePath, FileMode.Open, FileAccess.Read,
                FileShare.Read, 81920, FileOptions.SequentialScan | FileOptions.Asynchronous))
            {
                await using (FileStream targetStream = new(stagingPath, FileMode.CreateNew,
                    FileAccess.Write, FileShare.None, 81920,
                    FileOptions.SequentialScan | FileOptions.Asynchronous))
                {
                    await sourceStream.CopyToAsync(targetStream, cancellationToken);
                    await targetStream.FlushAsync(cancellationToken);
                }
            }

            return await PublishStagedFileAsync(stagingPath, targetPath, metadata.Id,
                cancellationToken);
        }
        finally
        {
            DeleteStagingFile(stagingPath);
        }
    }

    /// <inheritdoc />
    public async Task<Stream> RetrieveAsync(string resourceId)
    {
        using AsyncKeyedLock<string>.Lease lease =
            await _resourceGates.AcquireAsync(resourceId, default);
        // FindResourcePath returns empty for an invalid id, which is reported here as a missing
        // file.
        string filePath = FindResourcePath(resourceId);

        if (string.IsNullOrEmpty(filePath) || !File.Exists(filePath))
            throw new FileNotFoundException("Resource file not found: " + resourceId);

        // The lease ends when the method returns, so the stream is read outside it; FileShare.Read
        // allows other readers at the same time.
        return new FileStream(filePath, FileMode.Open, FileAccess.Read, FileShare.Read);
    }

    /// <inheritdoc />
    public async Task<string> GetFilePathAsync(string resourceId)
    {
        using AsyncKeyedLock<string>.Lease lease =
            await _resourceGates.AcquireAsync(resourceId, default);
        // Returns an empty string, not null, when nothing matches or the id is invalid.
        return FindResourcePath(resourceId);
    }

    /// <inheritdoc />
    public async Task<bool> ExistsAsync(string resourceId)
    {
        using AsyncKeyedLock<string>.Lease lease =
            await _resourceGates.AcquireAsync(resourceId, default);
        string filePath = FindResourcePath(resourceId);
        return !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
    }

    /// <inheritdoc />
    public async Task DeleteAsync(string resourceId)
    {
        using AsyncKeyedLock<string>.Lease lease =
            await _resourceGates.AcquireAsync(resourceId, default);
        // Deleting an unknown or invalid id does nothing.
        string filePath = FindResourcePath(resourceId);

        if (!string.IsNullOrEmpty(filePath) && File.Exists(filePath))
            File.Delete(filePath);
    }

    /// <inheritdoc />
    public async Task CopyResourcesAsync(string targetDirectory, params string[] resourceIds)
    {
        if (string.IsNullOrEmpty(targetDirectory))
            throw new ArgumentException("Target directory cannot be null or empty",
                nameof(targetDirectory));

        if (resourceIds == null)
            throw new ArgumentNullException(nameof(resourceIds));

        // The 'resources' folder is created even if none of the ids is found.
        Directory.CreateDirectory(targetDirectory);
        Directory.CreateDirectory(Path.Combine(targetDirectory, "resources"));

        foreach (string resourceId in resourceIds)
        {
            using AsyncKeyedLock<string>.Lease lease =
                await _resourceGates.AcquireAsync(resourceId, default);
            string sourcePath = FindResourcePath(resourceId);
            // Missing or invalid ids are skipped without an error.
            if (string.IsNullOrEmpty(sourcePath) || !File.Exists(sourcePath))
                continue;

            // The path relative to the base keeps the layout; for example,
            // base/resources/images/logo.png becomes target/resources/images/logo.png.
            string relativePath = Path.GetRelativePath(_basePath, sourcePath);
            string targetPath = Path.Combine(targetDirectory, relativePath);

            string? targetDir = Path.GetDirectoryName(targetPath);
            if (!string.IsNullOrEmpty(targetDir))
                Directory.CreateDirectory(targetDir);

            // Overwrite is on, so a repeated copy replaces files from an earlier one.
            File.Copy(sourcePath, targetPath, true);
        }
    }

    private string GenerateResourcePath(ResourceMetadata metadata)
    {
        if (!IsValidResourceId(metadata.Id))
            throw new ArgumentException("Resource ID contains invalid path characters.",
                nameof(metadata));
        if (!IsValidExtension(metadata.Extension))
            throw new ArgumentException("Resource extension contains invalid path characters.",
                nameof(metadata));

        // Types other than the four listed go to 'misc'.
        string typeFolder = metadata.Type switch
        {
            ResourceType.Image => "images",
            ResourceType.Video => "videos",
            ResourceType.Audio => "audio",
            ResourceType.Document => "documents",
            _ => "misc"
        };

        string fileName = metadata.Id + metadata.Extension;
        // The name must split back into exactly the id and extension, since FindResourcePath
        // matches on the name without extension. For example, id 'a.b' with no extension yields
        // 'a' and is rejected, as is any name ending in '.' or a space.
        if (fileName.EndsWith('.') || fileName.EndsWith(' ') ||
            !string.Equals(Path.GetFileNameWithoutExtension(fileName), metadata.Id,
                OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase :
                    StringComparison.Ordinal))
        {
            throw new ArgumentException(
                "Resource ID and extension must form an unambiguous file name.", nameof(metadata));
        }

        string directory = Path.Combine(_resourcesPath, typeFolder);
        // A last containment check runs on the resolved path.
        return CreateContainedPath(directory, fileName);
    }

    private string GenerateStagingPath(ResourceMetadata metadata)
    {
        // Recreated on every call in case the folder was removed after construction.
        Directory.CreateDirectory(_stagingPath);
        return Path.Combine(_stagingPath, $"{metadata.Id}.{Guid.NewGuid():N}.tmp");
    }

    private async Task<string> PublishStagedFileAsync(string stagingPath, string targetPath,
        string resourceId, CancellationToken cancellationToken)
    {
        using AsyncKeyedLock<string>.Lease lease =
            await _resourceGates.AcquireAsync(resourceId, cancellationToken);
        // Checked again after waiting for the lease, so a cancel during the wait stops before the
        // move.
        cancellationToken.ThrowIfCancellationRequested();

        // The first file published for an id wins; later stores get its path and leave it
        // untouched.
        string existing = FindResourcePath(resourceId);
        if (!string.IsNullOrEmpty(existing))
            return existing;

        // The move does not overwrite; the id lookup just above found no file for this id.
        File.Move(stagingPath, targetPath);
        return targetPath;
    }

    private void DeleteStagingFile(string stagingPath)
    {
        if (!File.Exists(stagingPath))
            return;

        // Cleanup errors are traced, not thrown, so they cannot replace an exception already
        // leaving the caller's try block.
        try
        {
            File.Delete(stagingPath);
        }
        catch (Exception ex)
        {
            Trace.TraceError($"[FileSystemResourceStorage] Staging cleanup failed: {ex}");
        }
    }

    private string FindResourcePath(string resourceId)
    {
        if (!IsValidResourceId(resourceId))
            return string.Empty;

        // Exact ordinal filename matching is only safe case-sensitively on POSIX.
        string pattern = resourceId + "*";
        // The wildcard also matches longer names: 'logo*' finds both 'logo.png' and 'logo2.png'.
        // The filter keeps only names equal to the id once the extension is removed, ignoring case
        // on Windows, and the first match across all subfolders is returned.
        return Directory.EnumerateFiles(_resourcesPath, pattern, SearchOption.AllDirectories)
            .FirstOrDefault(candidate => string.Equals(
                Path.GetFileNameWithoutExtension(candidate), resourceId,
                OperatingSystem.IsWindows()
                    ? StringComparison.OrdinalIgnoreCase
                    : StringComparison.Ordinal)) ?? string.Empty;
    }

    private static bool IsValidResourceId(string resourceId)
    {
        // '*' and '?' are rejected because the id becomes part of the search pattern in
        // FindResourcePath.
        return !string.IsNullOrWhiteSpace(resourceId) &&
               resourceId is not "." and not ".." &&
               resourceId.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
               resourceId.IndexOf(Path.DirectorySeparatorChar) < 0 &&
               resourceId.IndexOf(Path.AltDirectorySeparatorChar) < 0 &&
               resourceId.IndexOf('*') < 0 && resourceId.IndexOf('?') < 0;
    }

    private static bool IsValidExtension(string extension)
    {
        // A null or empty extension is allowed; otherwise it must start with '.' and contain no
        // path or wildcard characters.
        return string.IsNullOrEmpty(extension) ||
               (extension[0] == '.' &&
                extension.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 &&
                extension.IndexOf(Path.DirectorySeparatorChar) < 0 &&
                extension.IndexOf(Path.AltDirectorySeparatorChar) < 0 &&
                extension.IndexOf('*') < 0 && extension.IndexOf('?') < 0);
    }

    private static string CreateContainedPath(string directory, string fileName)
    {
        // Both paths are made absolute, so the relative path shows whether the candidate left the
        // root; a name that resolves to the parent gives '..'.
        string root = Path.GetFullPath(directory);
        string candidate = Path.GetFullPath(Path.Combine(root, fileName));
        string relative = Path.GetRelativePath(root, candidate);
        if (Path.IsPathRooted(relative) || relative.Equals("..", StringComparison.Ordinal) ||
            relative.StartsWith($"..{Path.DirectorySeparatorChar}", StringComparison.Ordinal) ||
            relative.StartsWith($"..{Path.AltDirectorySeparatorChar}", StringComparison.Ordinal))
        {
            throw new InvalidOperationException(
                "Generated resource path escapes its type directory.");
        }
        return candidate;
    }

    /// <summary>
    /// Gets detailed storage information.
    /// </summary>
    public async Task<StorageInfo> GetStorageInfoAsync()
    {
        DirectoryInfo resourceDir = new(_resourcesPath);
        // The enumeration runs on the thread pool, and only the resources folder is counted, so
        // staging files are left out.
        FileInfo[] files =
            await Task.Run(() => resourceDir.GetFiles("*", SearchOption.AllDirectories));

        return new StorageInfo
        {
            TotalFiles = files.Length,
            TotalSize = files.Sum(f => f.Length),
            BasePath = _basePath
        };
    }
}

/// <summary>
/// Storage information.
/// </summary>
public class StorageInfo
{
    /// <summary>
    /// Total file count.
    /// </summary>
    public int TotalFiles { get; init; }

    /// <summary>
    /// Total size in bytes.
    /// </summary>
    public long TotalSize { get; init; }

    /// <summary>
    /// Storage base path.
    /// </summary>
    public string BasePath { get; init; } = string.Empty;

    /// <summary>
    /// Gets formatted readable file size.
    /// </summary>
    public string GetFormattedSize()
    {
        string[] sizes = { "B", "KB", "MB", "GB", "TB" };
        double size = TotalSize;
        int order = 0;
        // Same scaling as in RepositoryStatistics, dividing by 1024 up to TB; for example, 1048576
        // bytes gives '1 MB'.
        while (size >= 1024 && order < sizes.Length - 1)
        {
            order++;
            size /= 1024;
        }
        return $"{size:0.##} {sizes[order]}";
    }
}

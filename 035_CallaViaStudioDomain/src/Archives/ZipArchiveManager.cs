/*
 * Packs a presentation folder into a zip file with the .vlsp extension, unpacks and checks such
 * files, and reads summary data from them. A file counts as valid only if it has that extension
 * and holds metadata.json at its root. Extraction and info reading both run that check first.
 * Every public method turns any exception into false or null rather than throwing.
 */
using System;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using CallaVia.Studio.Domain.Serialization;

namespace CallaVia.Studio.Domain.Archives;

public class ZipArchiveManager
{
    private const string PresentationExtension = ".vlsp";
    private const string MetadataFileName = "metadata.json";

    /// <summary>
    /// Returns false if the source folder is missing or any step throws. Otherwise it writes the
    /// zip and returns true.
    /// </summary>
    public async Task<bool> CreateArchiveAsync(string sourceFolder, string archivePath)
    {
        if (!Directory.Exists(sourceFolder))
        {
            return false;
        }

        try
        {
            // For example, "deck" becomes "deck.vlsp", while "Deck.VLSP" is kept as it is.
            archivePath = EnsureVlspExtension(archivePath);

            var directory = Path.GetDirectoryName(archivePath);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }

            // ZipFile.CreateFromDirectory fails if the target file already exists, so an earlier
            // archive at the same path is replaced.
            if (File.Exists(archivePath))
            {
                File.Delete(archivePath);
            }

            await Task.Run(() =>
            {
                // Passing false keeps the folder name out of entry paths, so a metadata.json in
                // the folder's root becomes the root entry that IsValidArchive looks for.
                ZipFile.CreateFromDirectory(sourceFolder, archivePath, CompressionLevel.Optimal, false);
            });

            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns true only when the file passes IsValidArchive, extracts without error, and
    /// metadata.json ends up in the root of the extraction folder.
    /// </summary>
    public async Task<bool> ExtractArchiveAsync(string archivePath, string extractionFolder)
    {
        if (!File.Exists(archivePath))
        {
            return false;
        }

        if (!IsValidArchive(archivePath))
        {
            return false;
        }

        try
        {
            // Anything already in the extraction folder is removed first, so the folder holds only
            // this archive's contents.
            if (Directory.Exists(extractionFolder))
            {
                Directory.Delete(extractionFolder, recursive: true);
            }

            Directory.CreateDirectory(extractionFolder);

            await Task.Run(() =>
            {
                ZipFile.ExtractToDirectory(archivePath, extractionFolder);
            });

            var resourcesPath = Path.Combine(extractionFolder, "resources");
            if (Directory.Exists(resourcesPath))
            {
                foreach (var file in Directory.GetFiles(resourcesPath, "*.*", SearchOption.AllDirectories))
                {
                    Path.GetRelativePath(extractionFolder, file);
                }
            }

            // Validate that the archive contains the required metadata descriptor.
            return File.Exists(Path.Combine(extractionFolder, MetadataFileName));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The entry name must equal metadata.json exactly, ignoring case. A copy in a subfolder does
    /// not count, and a file that is not a readable zip also gives false.
    /// </summary>
    public bool IsValidArchive(string archivePath)
    {
        if (!File.Exists(archivePath))
        {
            return false;
        }

        if (!archivePath.EndsWith(PresentationExtension, StringComparison.OrdinalIgnoreCase))
        {
            return false;
        }

        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            return archive.Entries.Any(e => e.FullName.Equals(MetadataFileName, StringComparison.OrdinalIgnoreCase));
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Builds the summary from the root metadata.json. It returns null if the file is invalid, the
    /// JSON is null or cannot be parsed, or any read fails.
    /// </summary>
    public async Task<PresentationInfo?> GetPresentationInfoAsync(string archivePath)
    {
        if (!IsValidArchive(archivePath))
        {
            return null;
        }

        try
        {
            using var archive = ZipFile.OpenRead(archivePath);
            var metadataEntry = archive.Entries.FirstOrDefault(e => e.FullName.Equals(MetadataFileName, StringComparison.OrdinalIgnoreCase));

            if (metadataEntry is null)
            {
                return null;
            }

            using var stream = metadataEntry.Open();
            using var reader = new StreamReader(stream);
            var content = await reader.ReadToEndAsync();

            // Deserializes with default serializer options, so JSON property names must match
            // ProjectDto's property names case-sensitively.
            var project = JsonSerializer.Deserialize<ProjectDto>(content);
            if (project is null)
            {
                return null;
            }

            var archiveInfo = new FileInfo(archivePath);

            // SlideCount is the number of scenes, or 0 when Scenes is null. ArchiveSize is the zip
            // file's length on disk.
            return new PresentationInfo
            {
                Title = project.Title,
                SlideCount = project.Scenes?.Count ?? 0,
                CreatedAt = project.CreatedAt,
                ModifiedAt = project.ModifiedAt,
                ArchiveSize = archiveInfo.Length
            };
        }
        catch
        {
            return null;
        }
    }

    private static string EnsureVlspExtension(string path)
    {
        if (!path.EndsWith(PresentationExtension, StringComparison.OrdinalIgnoreCase))
        {
            return path + PresentationExtension;
        }
        return path;
    }
}

public record PresentationInfo
{
    public string Title { get; init; } = string.Empty;
    public int SlideCount { get; init; }
    public DateTime CreatedAt { get; init; }
    public DateTime ModifiedAt { get; init; }

    /// <summary>
    /// Size in bytes
    /// </summary>
    public long ArchiveSize { get; init; }

    /// <summary>
    /// Formatted file size for display
    /// </summary>
    public string FormattedSize => FormatFileSize(ArchiveSize);

    /// <summary>
    /// Divides by 1024 until the value is below 1024 or the TB unit is reached, and keeps up to two
    /// decimals. For example, 1536 gives "1.5 KB" and 1048576 gives "1 MB". A negative size gives
    /// "Unknown".
    /// </summary>
    private static string FormatFileSize(long bytes)
    {
        if (bytes < 0) return "Unknown";
        if (bytes == 0) return "0 B";

        string[] suffix = { "B", "KB", "MB", "GB", "TB" };
        int i = 0;
        double dblBytes = bytes;

        while (dblBytes >= 1024 && i < suffix.Length - 1)
        {
            dblBytes /= 1024;
            i++;
        }

        return $"{dblBytes:0.##} {suffix[i]}";
    }
}

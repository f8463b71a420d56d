using CallaVia.Studio.Domain.Resources;
using SkiaSharp;

namespace CallaVia.Studio.Services;

/// <summary>
/// A media file brought into a project: a registered resource (Path relative to the resource
/// base) or, past the size limit, a link to the source file itself.
/// </summary>
public readonly record struct MediaImportResult(string Path, bool IsLinked, string? SourceName, string? RegisteredResourceId);

/// <summary>Copies picked media into the project's resources, or links files over the size limit.</summary>
public sealed class MediaImportService(long maxCopiedBytes)
{
    public async Task<MediaImportResult> ImportAsync(string sourcePath, IResourceManager resources,
        string resourceBasePath, ResourceType type = ResourceType.Image, string? sourceName = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(sourcePath);
        ArgumentNullException.ThrowIfNull(resources);
        var info = new FileInfo(sourcePath);
        if (!info.Exists) throw new FileNotFoundException("Media file not found", sourcePath);
        var name = string.IsNullOrWhiteSpace(sourceName) ? info.Name : sourceName;
        if (info.Length > maxCopiedBytes)
            return new MediaImportResult(info.FullName, true, name, null);

        var handle = await resources.RegisterResourceAsync(sourcePath, new ResourceMetadata
        {
            Type = type,
            Size = info.Length,
            OriginalFileName = name,
            Extension = info.Extension
        }).ConfigureAwait(false) ?? throw new IOException($"Resource registration failed: {sourcePath}");
        var path = handle.Path;
        if (!string.IsNullOrEmpty(resourceBasePath) && System.IO.Path.IsPathFullyQualified(path))
        {
            var relative = System.IO.Path.GetRelativePath(resourceBasePath, path);
            if (!relative.StartsWith("..", StringComparison.Ordinal) && !System.IO.Path.IsPathFullyQualified(relative))
                path = relative;
        }
        return new MediaImportResult(path, false, name, handle.Id);
    }
}

/// <summary>
/// A still image ready for import: the source itself when the editor shows its format, else a PNG
/// copy decoded by Skia in a temporary file that disposal deletes.
/// </summary>
public sealed class ImportedStillImage : IDisposable
{
    private static readonly HashSet<string> ShownFormats = new(StringComparer.OrdinalIgnoreCase)
        { ".png", ".jpg", ".jpeg", ".gif", ".bmp", ".webp", ".svg", ".ico" };

    private ImportedStillImage(string path, bool isConverted) { Path = path; IsConverted = isConverted; }

    public string Path { get; }
    public bool IsConverted { get; }

    public static Task<ImportedStillImage> PrepareAsync(string sourcePath, CancellationToken ct) => Task.Run(() =>
    {
        ct.ThrowIfCancellationRequested();
        if (ShownFormats.Contains(System.IO.Path.GetExtension(sourcePath)))
            return new ImportedStillImage(sourcePath, false);
        using var bitmap = SKBitmap.Decode(sourcePath)
            ?? throw new NotSupportedException($"Unsupported image format: {System.IO.Path.GetFileName(sourcePath)}");
        using var image = SKImage.FromBitmap(bitmap);
        using var png = image.Encode(SKEncodedImageFormat.Png, 100);
        var target = System.IO.Path.Combine(System.IO.Path.GetTempPath(),
            System.IO.Path.GetFileNameWithoutExtension(sourcePath) + "-" + Guid.NewGuid().ToString("N")[..8] + ".png");
        using (var output = File.Create(target)) png.SaveTo(output);
        return new ImportedStillImage(target, true);
    }, ct);

    public void Dispose()
    {
        if (!IsConverted) return;
        try { File.Delete(Path); } catch (IOException) { }
    }
}

/*
 * Lists the background pictures found in the program's Assets/CameraBackgrounds folder and looks
 * them up by id. The list is built lazily on first use and then cached, so pictures added or
 * removed later are not seen while the process runs.
 */
namespace CallaVia.Studio.Services;

/// <summary>
/// The background pictures installed beside the program in Assets/CameraBackgrounds (a picture
/// per preset, its thumbnail under thumbs/ when there is one), in file-name order.
/// </summary>
public static class CameraBackgroundCatalog
{
    private static readonly string[] PictureExtensions = [".jpg", ".jpeg", ".png", ".webp"];
    private static readonly Lazy<IReadOnlyList<CameraBackgroundPreset>> Presets = new(Load);

    internal static string Directory { get; } = Path.Combine(AppContext.BaseDirectory, "Assets", "CameraBackgrounds");

    public static IReadOnlyList<CameraBackgroundPreset> Items => Presets.Value;

    public static bool TryGet(string? id, [System.Diagnostics.CodeAnalysis.NotNullWhen(true)] out CameraBackgroundPreset? preset)
    {
        // Ids are file names without extension, matched case-sensitively; with photo.jpg and
        // photo.png both present, the first in sorted order wins.
        preset = id is null ? null : Items.FirstOrDefault(item => string.Equals(item.Id, id, StringComparison.Ordinal));
        return preset is not null;
    }

    private static IReadOnlyList<CameraBackgroundPreset> Load()
    {
        if (!System.IO.Directory.Exists(Directory)) return [];
        return System.IO.Directory.EnumerateFiles(Directory)
            .Where(path => PictureExtensions.Contains(Path.GetExtension(path), StringComparer.OrdinalIgnoreCase))
            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
            .Select(path =>
            {
                var id = Path.GetFileNameWithoutExtension(path);
                var thumbnail = Path.Combine(Directory, "thumbs", Path.GetFileName(path));
                // A thumbnail must carry the picture's exact file name, extension included;
                // without one, the picture itself serves as its thumbnail.
                return new CameraBackgroundPreset(id, "CameraBackground_" + id, path, File.Exists(thumbnail) ? thumbnail : path);
            })
            .ToArray();
    }
}

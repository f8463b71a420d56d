namespace CallaVia.Studio.Domain.Resources;

/// <summary>
/// Canonical media file-format extension groups shared by picker filters and
/// built-in grid file filters. Anything that recognises media files should
/// derive its extensions from here so a new format only needs declaring once.
/// </summary>
public static class MediaFileFormats
{
    /// <summary>
    /// Image formats whose first frame can be represented by one still sample.
    /// APNG is included; animated GIF deliberately remains outside this group.
    /// </summary>
    public static readonly string[] StillImagePatterns =
    {
        "*.png", "*.apng", "*.jpg", "*.jpeg", "*.bmp", "*.webp", "*.svg",
        "*.heic", "*.heif", "*.avif", "*.tif", "*.tiff", "*.psd"
    };

    /// <summary>
    /// Image glob patterns accepted by every asset import entry point:
    /// the union of <see cref="StillImagePatterns"/> and <c>*.gif</c>.
    /// </summary>
    public static readonly string[] ImagePatterns =
    [
        .. StillImagePatterns,
        "*.gif"
    ];

    /// <summary>Video glob patterns.</summary>
    public static readonly string[] VideoPatterns =
    {
        "*.mp4", "*.avi", "*.mkv", "*.webm", "*.mov", "*.wmv", "*.flv", "*.m4v",
        "*.mpg", "*.mpeg", "*.3gp", "*.ogv", "*.ogg", "*.mts", "*.m2ts", "*.ts",
        "*.mxf", "*.vob"
    };

    /// <summary>Audio glob patterns.</summary>
    public static readonly string[] AudioPatterns =
    {
        "*.mp3", "*.wav", "*.ogg", "*.flac", "*.aac", "*.wma", "*.m4a", "*.opus",
        "*.oga", "*.aiff", "*.ape", "*.mka", "*.aif", "*.aifc", "*.caf"
    };

    /// <summary>
    /// 3D-model glob patterns. Single-file bundle formats (.glb / .fbx / .dae /
    /// .3mf) are listed here so they are recognised as models.
    /// </summary>
    public static readonly string[] ModelPatterns =
    {
        "*.gltf", "*.glb", "*.obj", "*.fbx", "*.stl", "*.ply", "*.3mf", "*.dae", "*.usdz", "*.usda", "*.usdc", "*.vrm"
    };

    /// <summary>
    /// Whether a file path's extension matches a glob pattern group (the
    /// patterns above are "*.ext" globs; only the extension is compared).
    /// </summary>
    public static bool Matches(string path, string[] patterns)
    {
        // GetExtension keeps the leading dot, so it is compared with the pattern minus its "*". A
        // path with no extension gives an empty string, which matches no pattern.
        var extension = System.IO.Path.GetExtension(path);
        // The comparison ignores case, so "CLIP.MP4" matches "*.mp4". The patterns must keep the
        // "*.ext" form, because only the first character is removed.
        return System.Linq.Enumerable.Any(patterns, pattern =>
            string.Equals(extension, pattern[1..], StringComparison.OrdinalIgnoreCase));
    }
}

using CallaVia.Studio.Domain.Resources;

namespace CallaVia.Studio.Services.MediaPicker;

/// <summary>
/// MIME type based classification of an opened file: when the MIME type
/// states the kind it wins, otherwise a known extension is required, and
/// anything else is not a replaceable media file at all.
/// </summary>
public static class MediaPickerFileTypes
{
    /// <summary>
    /// Built from <see cref="MediaFileFormats"/> — the single format registry
    /// shared with the resource manager and the picker grid — rather than a
    /// hand-written list that can drift from them.
    /// </summary>
    public static readonly string[] VideoPatterns = MediaFileFormats.VideoPatterns;

    public static readonly string[] AudioPatterns = MediaFileFormats.AudioPatterns;

    /// <summary>
    /// Classifies a selected file. Extension and MIME type agree for every
    /// container except Ogg, which may carry either video (Theora) or audio
    /// (Vorbis) — <paramref name="preferredOggKind"/> breaks that tie (an
    /// audio pick must not silently become a video just because the user
    /// opened a .ogg clip).
    /// </summary>
    public static bool TryGetKind(string? contentType, string? fileName, out MediaPickerKind kind)
        => TryGetKind(contentType, fileName, null, out kind);

    public static bool TryGetKind(
        string? contentType,
        string? fileName,
        MediaPickerKind? preferredOggKind,
        out MediaPickerKind kind)
    {
        // A video/ or audio/ MIME type always wins over the extension, including for .ogg.
        if (contentType?.StartsWith("video/", StringComparison.OrdinalIgnoreCase) == true)
        {
            kind = MediaPickerKind.Video;
            return true;
        }

        if (contentType?.StartsWith("audio/", StringComparison.OrdinalIgnoreCase) == true)
        {
            kind = MediaPickerKind.Audio;
            return true;
        }

        // A null or extensionless name yields an empty string, which matches no pattern.
        string extension = Path.GetExtension(fileName) ?? string.Empty;
        if (string.Equals(extension, ".ogg", StringComparison.OrdinalIgnoreCase))
        {
            // With no MIME type and no preference, an extension-only .ogg is treated as audio.
            kind = preferredOggKind ?? MediaPickerKind.Audio;
            return true;
        }

        if (Matches(extension, VideoPatterns))
        {
            kind = MediaPickerKind.Video;
            return true;
        }

        if (Matches(extension, AudioPatterns))
        {
            kind = MediaPickerKind.Audio;
            return true;
        }

        // Video is only a placeholder on failure; callers must check the return value.
        kind = MediaPickerKind.Video;
        return false;
    }

    /// <summary>
    /// Whether a freshly selected file may ever become the picker's pending
    /// file: a kind filter classifies the file BEFORE anything else, so an
    /// extension-only .ogg can never ride in behind a wrong kind tie-break,
    /// and a file the registry cannot classify stays an explicit choice.
    /// </summary>
    public static bool Accepts(MediaPickerKind? filter, string? contentType, string? fileName)
    {
        // With a kind filter, a .ogg is accepted when its MIME type is missing or matches the
        // filter, and rejected when it names a different kind, so the Ogg tie-break never runs.
        if (filter is MediaPickerKind.Video or MediaPickerKind.Audio &&
            string.Equals(Path.GetExtension(fileName), ".ogg", StringComparison.OrdinalIgnoreCase))
        {
            return contentType?.StartsWith(
                filter == MediaPickerKind.Video ? "video/" : "audio/",
                StringComparison.OrdinalIgnoreCase) != false;
        }

        // With no filter, any classifiable file is accepted.
        return TryGetKind(contentType, fileName, out MediaPickerKind kind) &&
               (filter is not { } expected || kind == expected);
    }

    private static bool Matches(string extension, string[] patterns)
    {
        foreach (string pattern in patterns)
        {
            // "*.mp4" -> ".mp4"
            if (string.Equals(extension, pattern[1..], StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
        }

        return false;
    }
}

/*
 * Fetches a remote file into memory and, for the downloaders that write files, stores it under a
 * GUID name in a downloads folder of the temp directory. EditorDownload.FetchAsync holds the
 * shared rules: an absolute http(s) URL, a success status, and a size within the limit. The size
 * is checked first against the declared length, then again while the body streams. Each downloader
 * then applies its own type check and picks the file extension.
 */
using System.Net;
using CallaVia.Studio.Services.MediaPicker;

namespace CallaVia.Studio.Services.EditorApi;

/// <summary>
/// Downloads a remote image, capped at a byte limit, to memory or a temp file named after the
/// content type. Only http(s) URLs are fetched, with no credentials attached.
/// </summary>
public sealed class EditorImageDownloader(HttpClient http, long maxBytes) : IEditorImageDownloader
{
    /// <summary>
    /// A missing content type passes, while a present non-image type is rejected. The extension
    /// comes from the content type, then the URL, then .png.
    /// </summary>
    public async Task<EditorApiResult<string>> DownloadToTempAsync(string url, CancellationToken ct)
    {
        var download = await EditorDownload.FetchAsync(http, url, maxBytes, ct).ConfigureAwait(false);
        if (!download.Success) return EditorApiResult<string>.Fail(download.ErrorMessage!, download.StatusCode, download.ErrorCode);
        var (bytes, contentType) = download.Value!.Value;
        if (contentType is not null && !contentType.StartsWith("image/", StringComparison.OrdinalIgnoreCase))
            return EditorApiResult<string>.Fail(EditorApiErrors.InvalidResponse);
        return EditorApiResult<string>.Ok(await EditorDownload.WriteTempAsync(bytes, EditorDownload.Extension(contentType, url, ".png"), ct).ConfigureAwait(false));
    }

    /// <summary>
    /// Returns the bytes without any content-type check.
    /// </summary>
    public async Task<EditorApiResult<byte[]>> DownloadBytesAsync(string url, CancellationToken ct)
    {
        var download = await EditorDownload.FetchAsync(http, url, maxBytes, ct).ConfigureAwait(false);
        return download.Success
            ? EditorApiResult<byte[]>.Ok(download.Value!.Value.Bytes)
            : EditorApiResult<byte[]>.Fail(download.ErrorMessage!, download.StatusCode, download.ErrorCode);
    }
}

/// <summary>Downloads video or audio, capped at a byte limit, to a temp file keeping the given name's extension.</summary>
public sealed class EditorMediaDownloader(HttpClient http, long maxBytes) : IEditorMediaDownloader
{
    public async Task<EditorApiResult<string>> DownloadToTempAsync(string url, MediaPickerKind kind, string fileName, CancellationToken ct)
    {
        var download = await EditorDownload.FetchAsync(http, url, maxBytes, ct).ConfigureAwait(false);
        if (!download.Success) return EditorApiResult<string>.Fail(download.ErrorMessage!, download.StatusCode, download.ErrorCode);
        var (bytes, contentType) = download.Value!.Value;
        // Both the content type and the file name are handed to the media picker's type rules for
        // the requested kind.
        if (!MediaPickerFileTypes.Accepts(kind, contentType, fileName))
            return EditorApiResult<string>.Fail(EditorApiErrors.InvalidResponse);
        // GetFileName strips any directory part first. When the name has no extension, the content
        // type decides, then the URL, then .bin.
        var extension = Path.GetExtension(Path.GetFileName(fileName));
        return EditorApiResult<string>.Ok(await EditorDownload.WriteTempAsync(bytes,
            string.IsNullOrEmpty(extension) ? EditorDownload.Extension(contentType, url, ".bin") : extension, ct).ConfigureAwait(false));
    }
}

internal static class EditorDownload
{
    internal static async Task<EditorApiResult<(byte[] Bytes, string? ContentType)?>> FetchAsync(
        HttpClient http, string url, long maxBytes, CancellationToken ct)
    {
        // Relative URLs and other schemes such as file or ftp fail before any request is sent.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) || uri.Scheme is not ("http" or "https"))
            return EditorApiResult<(byte[], string?)?>.Fail(EditorApiErrors.InvalidResponse);
        try
        {
            // Reading only the headers first lets the status and declared length be checked before
            // any body is read.
            using var response = await http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, ct).ConfigureAwait(false);
            if (!response.IsSuccessStatusCode)
                return EditorApiResult<(byte[], string?)?>.Fail(EditorApiErrors.Describe(response.StatusCode), (int)response.StatusCode);
            // A missing Content-Length compares as false, leaving the streamed check to enforce
            // the limit.
            if (response.Content.Headers.ContentLength > maxBytes)
                return EditorApiResult<(byte[], string?)?>.Fail("Файл слишком большой.", (int)HttpStatusCode.RequestEntityTooLarge);
            await using var stream = await response.Content.ReadAsStreamAsync(ct).ConfigureAwait(false);
            using var buffer = new MemoryStream();
            var chunk = new byte[81920];
            int read;
            while ((read = await stream.ReadAsync(chunk, ct).ConfigureAwait(false)) > 0)
            {
                // The check runs before writing, so the buffer never exceeds the limit: with a
                // limit of 100000 and 90000 bytes buffered, a 20000-byte read fails.
                if (buffer.Length + read > maxBytes)
                    return EditorApiResult<(byte[], string?)?>.Fail("Файл слишком большой.", (int)HttpStatusCode.RequestEntityTooLarge);
                buffer.Write(chunk, 0, read);
            }
            // Only the media type is kept, without parameters such as charset.
            return EditorApiResult<(byte[], string?)?>.Ok((buffer.ToArray(), response.Content.Headers.ContentType?.MediaType));
        }
        catch (HttpRequestException)
        {
            // Network failures become a result, while cancellation exceptions propagate to the
            // caller.
            return EditorApiResult<(byte[], string?)?>.Fail(EditorApiErrors.Network);
        }
    }

    internal static string Extension(string? contentType, string url, string fallback)
    {
        // Lowercasing makes the match case-insensitive; an unlisted or null type yields null.
        var extension = contentType?.ToLowerInvariant() switch
        {
            "image/png" => ".png",
            "image/jpeg" => ".jpg",
            "image/gif" => ".gif",
            "image/webp" => ".webp",
            "image/svg+xml" => ".svg",
            "video/mp4" => ".mp4",
            "video/webm" => ".webm",
            "audio/mpeg" => ".mp3",
            "audio/wav" or "audio/x-wav" => ".wav",
            _ => null
        };
        if (extension is not null) return extension;
        // AbsolutePath excludes the query, so a path /a/photo.jpeg with query ?w=2 gives .jpeg.
        var fromUrl = Uri.TryCreate(url, UriKind.Absolute, out var uri) ? Path.GetExtension(uri.AbsolutePath) : null;
        return string.IsNullOrEmpty(fromUrl) ? fallback : fromUrl;
    }

    internal static async Task<string> WriteTempAsync(byte[] bytes, string extension, CancellationToken ct)
    {
        var directory = Path.Combine(Path.GetTempPath(), "CallaVia", "downloads");
        // Creating an existing directory does nothing, so every call can run it.
        Directory.CreateDirectory(directory);
        // Each file gets a new 32-hex-digit GUID name, so downloads do not collide.
        var path = Path.Combine(directory, Guid.NewGuid().ToString("N") + extension);
        await File.WriteAllBytesAsync(path, bytes, ct).ConfigureAwait(false);
        return path;
    }
}

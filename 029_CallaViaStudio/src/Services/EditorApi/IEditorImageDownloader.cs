/*
 * Fetches an image URL into a temp file or into a byte array, with both results wrapped in
 * EditorApiResult.
 */
namespace CallaVia.Studio.Services.EditorApi;

public interface IEditorImageDownloader
{
    Task<EditorApiResult<string>> DownloadToTempAsync(string url, CancellationToken ct);
    Task<EditorApiResult<byte[]>> DownloadBytesAsync(string url, CancellationToken ct);
}

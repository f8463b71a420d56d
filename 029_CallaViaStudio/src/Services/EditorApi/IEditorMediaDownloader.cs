using CallaVia.Studio.Services.MediaPicker;

namespace CallaVia.Studio.Services.EditorApi;

/// <summary>
/// Downloads a remote asset to the app's temp folder for InsertResourceAsync.
/// Mirrors IEditorImageDownloader (type in particular) but is generic across kinds; DownloadBytesAsync is omitted
/// since the picker drives the AI input image through IEditorImageDownloader directly.
/// </summary>
public interface IEditorMediaDownloader
{
    /// <summary>
    /// kind and fileName set how the temp file is named and typed; the AI input image goes through
    /// IEditorImageDownloader instead.
    /// </summary>
    Task<EditorApiResult<string>> DownloadToTempAsync(string url, MediaPickerKind kind, string fileName, CancellationToken ct);
}

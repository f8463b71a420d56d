/*
 * Declares where picked media is applied. It can come from a download URL or from a local file, in
 * Insert or Replace mode, with an optional kind filter.
 */
namespace CallaVia.Studio.Services.MediaPicker;

public interface IMediaPickerTarget
{
    MediaPickerMode Mode { get; }
    MediaPickerKind? KindFilter { get; }
    Task<bool> ApplyFromUrlAsync(string downloadUrl, string fileName, string contentType, CancellationToken ct);
    Task<bool> ApplyFromFileAsync(string filePath, CancellationToken ct);
}

public enum MediaPickerKind
{
    Video,
    Audio,
    Image,
}

public enum MediaPickerMode
{
    Insert,
    Replace,
}

namespace CallaVia.Studio.Services.AiImages;

/// <summary>
/// What the Image input does with a successfully prepared asset. Insert/Replace are the
/// long-standing element operations. Select is a StockImagePicker-only mode that hands the
/// prepared file to a host (the media material picker) instead of calling back to an
/// editor target.
/// </summary>
public enum ImagePickerMode
{
    /// <summary>
    /// Insert and Replace call back into an editor target; Select hands the file to the media
    /// picker host.
    /// </summary>
    Insert,
    Replace,
    Select
}

public interface IImagePickerTarget
{
    /// <summary>
    /// Fixed per target; decides what happens after the Apply calls.
    /// </summary>
    ImagePickerMode Mode { get; }

    /// <summary>
    /// A false result means the asset was not applied; the URL is downloaded first.
    /// </summary>
    Task<bool> ApplyFromUrlAsync(string downloadUrl, CancellationToken ct);
    Task<bool> ApplyFromFileAsync(string filePath, CancellationToken ct);
}

namespace CallaVia.Studio.Services.DocumentImport.Parsing;

/// <summary>
/// Host-agnostic persistence seam for imported images (slide backgrounds and
/// image elements). The host follows ImageObjectKey.Format but owns bucket,
/// path and URL conventions; PNG is the fixed 1.0 upload format.
/// </summary>
public interface IImportImageSink
{
    /// <summary>
    /// Uploads one image object under the given key.
    /// </summary>
    /// <param name="objectKey">Canonical imports/{yyyy}/{MM}/{slug}-{hash}.png key.</param>
    /// <param name="data">Rewound PNG stream; not disposed by the seam.</param>
    /// <param name="contentType">MIME type, always "image/png" in 1.0.</param>
    /// <param name="ct">Cancellation token.</param>
    Task UploadObjectAsync(string objectKey, Stream data, string contentType, CancellationToken ct = default);
}

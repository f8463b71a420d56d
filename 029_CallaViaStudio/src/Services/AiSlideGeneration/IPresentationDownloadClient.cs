namespace CallaVia.Studio.Services.AiSlideGeneration;

/// <summary>
/// Downloads only an already-accepted composite URI.
/// Implementations must keep authentication and cookies disabled and fetch at most one
/// allowlisted next hop per explicit redirect.
/// </summary>
public interface IPresentationDownloadClient
{
    /// <param name="downloadUri">A single composite download URI.</param>
    /// <param name="ct">Cancellation/timeout token.</param>
    Task<DownloadedPresentationFile> DownloadAsync(
        Uri downloadUri,
        CancellationToken ct);
}

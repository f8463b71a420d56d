/*
 * Opens camera background media from a path, asynchronously and cancellably.
 */
namespace CallaVia.Studio.Services;

interface ICameraBackgroundMediaFactory
{
    Task<CameraBackgroundMedia> OpenAsync(
        string path,
        CancellationToken cancellationToken);
}

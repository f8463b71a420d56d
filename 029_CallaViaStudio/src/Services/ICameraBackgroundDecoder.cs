/*
 * Decodes the camera background at a path, asynchronously and cancellably.
 */
namespace CallaVia.Studio.Services;

interface ICameraBackgroundDecoder
{
    Task<CameraBackgroundDecodeResult> DecodeAsync(
        string path,
        CancellationToken cancellationToken);
}

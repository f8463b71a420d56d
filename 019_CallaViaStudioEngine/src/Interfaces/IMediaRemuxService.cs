/*
 * Remuxes a media file to a new path under MediaRemuxOptions, reporting progress as a double and
 * success as a bool.
 */
namespace CallaVia.Studio.Engine.Interfaces;

public interface IMediaRemuxService
{
    Task<bool> RemuxAsync(
        string inputPath,
        string outputPath,
        MediaRemuxOptions options,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}

/*
 * Muxes subtitles per request, returning a result with optional progress and cancellation.
 */
namespace CallaVia.Studio.Engine.Interfaces;

public interface ISubtitleMuxService
{
    Task<SubtitleMuxResult> MuxAsync(
        SubtitleMuxRequest request,
        IProgress<double>? progress = null,
        CancellationToken cancellationToken = default);
}

/*
 * Tracks subtitle models on disk: checks download state, resolves the local path, and ensures a
 * download with progress and cancellation.
 */
namespace CallaVia.Studio.Engine.Subtitles.Registry;

public interface ISubtitleModelStore
{
    bool IsDownloaded(SubtitleModelEntry entry);
    string GetLocalPath(SubtitleModelEntry entry);
    Task<string> EnsureDownloadedAsync(
        SubtitleModelEntry entry,
        IProgress<float>? progress = null,
        CancellationToken cancellationToken = default);
}

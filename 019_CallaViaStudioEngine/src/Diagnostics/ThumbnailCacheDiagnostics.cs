/*
 * A snapshot of thumbnail cache size, bitmap and image bytes, and counts of releases, evictions
 * and cancelled renders.
 */
namespace CallaVia.Studio.Engine.Diagnostics;

public readonly record struct ThumbnailCacheDiagnostics(
    int Entries,
    int InactiveEntries,
    long BitmapBytes,
    int Renderers,
    int LaidOutScenes,
    long RendererReleases,
    long EntryEvictions,
    long ImageRasterBytes,
    long ImageSourceBytes,
    long CancelledRenders);

/*
 * Exposes the current media playback snapshot through one read-only property.
 */
namespace CallaVia.Studio.Core.Media;

public interface IMediaPlaybackSnapshotProvider
{
    MediaPlaybackSnapshot PlaybackSnapshot { get; }
}

using System.Threading;

namespace CallaVia.Studio.Core.Media;

/// <summary>Carries playback readiness and activity as one value.</summary>
public readonly record struct MediaPlaybackSnapshot(bool IsReady, bool IsPlaying);

/// <summary>Publishes the latest player state for synchronous export validation.</summary>
/// <remarks>Readiness and activity must be read as one pair while a concurrent clip load can change both.</remarks>
public sealed class AtomicMediaPlaybackState : IMediaPlaybackSnapshotProvider
{
    /// <summary>
    /// Bits 1 and 2 hold readiness and activity; 4 alone is the terminal value, never produced by
    /// Publish.
    /// </summary>
    private const int Completed = 4;
    private int _flags;

    public MediaPlaybackSnapshot PlaybackSnapshot
    {
        get
        {
            // One read of a single int gives readiness and activity from the same publication.
            int snapshot = Volatile.Read(in _flags);
            return new MediaPlaybackSnapshot((snapshot & 1) != 0, (snapshot & 2) != 0);
        }
    }

    /// <summary>Publishes the latest transport state unless terminal completion happened afterwards.</summary>
    public void Publish(MediaPlaybackSnapshot snapshot)
    {
        int next = (snapshot.IsReady ? 1 : 0) | (snapshot.IsPlaying ? 2 : 0);
        // Retries while another publisher races, and stops for good once the terminal value is
        // seen.
        for (int observed; (observed = Volatile.Read(in _flags)) is not Completed;)
        {
            if (Interlocked.CompareExchange(ref _flags, next, observed) == observed) return;
        }
    }

    /// <summary>Publishes a terminal transport state which subsequent loads cannot reverse.</summary>
    public void Complete() => Interlocked.Exchange(ref _flags, Completed);
}

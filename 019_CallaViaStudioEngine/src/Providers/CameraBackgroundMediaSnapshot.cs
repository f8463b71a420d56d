using System.Collections.Immutable;
using CallaVia.Studio.Camera.Backgrounds;
using CallaVia.Studio.Engine.SceneGraph;

namespace CallaVia.Studio.Engine.Providers;

/// <summary>
/// Immutable composition contract for a video or browser matte source.
/// Identity is the browser/media backing identity, never a live UI object.
/// </summary>
public sealed class CameraBackgroundMediaSnapshot : CameraBackgroundSnapshot
{
    private readonly Func<IDisposable>? _acquireLifetimeLease;

    /// <summary>
    /// Optionally carries a lifetime lease factory with this immutable snapshot.
    /// </summary>
    public CameraBackgroundMediaSnapshot(
        long version,
        string identity,
        IFrameSource frameSource,
        Func<IDisposable>? acquireLifetimeLease = null)
        : base(version, CameraBackgroundMode.MediaOverlay, 0, 0, 0, 255, 0, null, 0, 0,
            ImmutableArray<byte>.Empty)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(identity);
        ArgumentNullException.ThrowIfNull(frameSource);
        Identity = identity;
        FrameSource = frameSource;
        _acquireLifetimeLease = acquireLifetimeLease;
    }

    public string Identity { get; }

    public IFrameSource FrameSource { get; }

    public bool TryAcquireLifetimeLease(out IDisposable? lease)
    {
        lease = _acquireLifetimeLease?.Invoke();
        // With no factory this succeeds with a null lease. With a factory, a null result means the
        // backing source could not be kept alive.
        return _acquireLifetimeLease is null || lease is not null;
    }
}

/*
 * Plays a background video or GIF, looped and muted, as a frame source behind the camera, and
 * controls when it may be torn down. Compositors call TryAcquireLifetimeLease before reading
 * frames and dispose the lease afterwards. BeginRetirement refuses further leases and returns a
 * task that completes when the lease count reaches zero; Dispose then releases the source and the
 * player. The factory creates the player on the UI thread and opens the file. If opening fails or
 * is cancelled, the factory hands the media to the retire callback instead of returning it. Player
 * errors are kept once in Error and forwarded each time through Failed.
 */
using Avalonia.Threading;
using CallaVia.Studio.Controls;
using CallaVia.Studio.Engine.SceneGraph;
using CallaVia.Studio.Recording.MediaSources;

namespace CallaVia.Studio.Services;

/// <summary>
/// A looping, muted video played behind the camera. Compositors hold lifetime leases while they
/// read its frames; retirement refuses new leases and completes once the last one is released.
/// </summary>
internal sealed class CameraBackgroundMedia : IDisposable
{
    private readonly NewMediaPlayerControl _player;
    private readonly VideoMediaSource _source;
    private readonly Lock _gate = new();
    /// <summary>
    /// Continuations run asynchronously, so code awaiting the drain does not run inline while
    /// BeginRetirement or ReleaseLease still holds the gate.
    /// </summary>
    private readonly TaskCompletionSource _drained = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private int _leases;
    private bool _retiring;
    /// <summary>
    /// Stored as an int so Interlocked.Exchange lets only the first Dispose call do the teardown.
    /// </summary>
    private int _disposed;
    private Exception? _error;

    internal CameraBackgroundMedia(NewMediaPlayerControl player)
    {
        _player = player;
        _source = new VideoMediaSource(player);
        _player.MediaErrorOccurred += OnMediaError;
    }

    public IFrameSource FrameSource => _source.VideoProvider!;
    public Exception? Error => Volatile.Read(ref _error);
    public event Action<CameraBackgroundMedia, Exception>? Failed;

    public IDisposable? TryAcquireLifetimeLease()
    {
        lock (_gate)
        {
            // The check and the increment share the gate with BeginRetirement, so no lease can be
            // granted after retirement has seen a zero count and completed the drain.
            if (_retiring)
                return null;
            _leases++;
        }
        // Each lease has its own flag, so disposing the same lease twice releases only once.
        var released = 0;
        return new LifetimeLease(() =>
        {
            if (Interlocked.Exchange(ref released, 1) == 0)
                ReleaseLease();
        });
    }

    public Task BeginRetirement()
    {
        lock (_gate)
        {
            _retiring = true;
            // With no outstanding leases the drain completes at once; otherwise the last
            // ReleaseLease completes it. Repeated calls return the same task.
            if (_leases == 0)
                _drained.TrySetResult();
        }
        return _drained.Task;
    }

    internal Task OpenAsync(string path, CancellationToken cancellationToken) =>
        _player.OpenAndPlayAsync(path, cancellationToken);

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0)
            return;
        _player.MediaErrorOccurred -= OnMediaError;
        _source.Dispose();
        _player.Dispose();
    }

    private void ReleaseLease()
    {
        lock (_gate)
        {
            // A count that reaches zero before retirement completes nothing; a later
            // BeginRetirement sees the zero and completes the drain itself.
            if (--_leases == 0 && _retiring)
                _drained.TrySetResult();
        }
    }

    private void OnMediaError(Exception error)
    {
        // Only the first error is kept for Error, but every error is raised through Failed.
        Interlocked.CompareExchange(ref _error, error, null);
        Failed?.Invoke(this, error);
    }

    private sealed class LifetimeLease(Action release) : IDisposable
    {
        public void Dispose() => release();
    }
}

/// <summary>
/// Opens background media on the UI thread, where the player control is created, and plays it
/// looped. Media whose open is cancelled goes to the retire callback.
/// </summary>
internal sealed class CameraBackgroundMediaFactory(Action<CameraBackgroundMedia> retire) : ICameraBackgroundMediaFactory
{
    public async Task<CameraBackgroundMedia> OpenAsync(string path, CancellationToken cancellationToken)
    {
        // Created synchronously when already on the UI thread; otherwise dispatched there with the
        // token, so a cancellation before creation throws with no media to retire.
        var media = Dispatcher.UIThread.CheckAccess()
            ? Create()
            : await Dispatcher.UIThread.InvokeAsync(Create, DispatcherPriority.Normal, cancellationToken);
        try
        {
            // The continuation may run off the UI thread.
            await media.OpenAsync(path, cancellationToken).ConfigureAwait(false);
            return media;
        }
        catch
        {
            // Any failure, cancellation included, leaves the caller without the media, so the
            // retire callback takes over its cleanup.
            retire(media);
            throw;
        }
    }

    private static CameraBackgroundMedia Create() =>
        new(new NewMediaPlayerControl { IsLooping = true, Autoplay = true, PlaybackMuted = true });
}

/*
 * Drives a single-take video preview for the UI. Each selection becomes a Session, and changes are
 * chained so each one waits for the previous change to finish before tearing down the old session
 * and opening the new one. An epoch counter lets only the most recent request finish loading.
 * Play, step and seek requests go through one transport task per session, and later seeks are
 * merged while one is running. Player callbacks reach the UI thread through a frame queue or
 * posted checks that drop stale sessions and stale transport epochs.
 */
using System;
using System.IO;
using System.Threading;
using System.Threading.Tasks;
using Avalonia;
using Avalonia.Platform;
using Avalonia.Media.Imaging;
using Avalonia.Threading;
using CallaVia.Studio.MediaPlayer.FFmpeg;
using CallaVia.Studio.MediaPlayer.Interfaces;
using CallaVia.Studio.ViewModels;
using System.Diagnostics;

namespace CallaVia.Studio.Controls.Takes;

public sealed class TakePreviewController : BaseViewModel, IAsyncDisposable
{
    /// <summary>
    /// The session whose player is shown; reset to null while an old session is being torn down, so
    /// IsCurrent fails for any late work from it.
    /// </summary>
    private Session? _session;
    /// <summary>
    /// Holds a session that has been detached from _session but not yet disposed, so a change that
    /// starts mid-teardown, or DisposeAsync, can still find and dispose it.
    /// </summary>
    private Session? _retiredSession;
    /// <summary>
    /// Incremented by every ChangeAsync call; a SwitchAsync whose captured value no longer matches
    /// has been superseded. For example, two quick selections get epochs 1 and 2, and the first
    /// returns as soon as it sees 2.
    /// </summary>
    private int _epoch;
    private bool _disposed;
    private bool _disposeCompleted;
    /// <summary>
    /// Path and relative position recorded by SuspendAsync; a later load of the same full path
    /// (compared case-insensitively) resumes from this position.
    /// </summary>
    private string? _savedPath;
    private double _savedPosition;
    /// <summary>
    /// Tail of the chain of SwitchAsync tasks; each new change awaits it, so teardowns and loads
    /// never overlap.
    /// </summary>
    private Task _change = Task.CompletedTask;

    private NewMediaPlayerControl? _player;
    private double _position;
    private double _duration;
    private bool _isLoading;
    private bool _isBusy;
    private bool _isPlaying;
    private string? _error;
    private string? _warning;
    private string? _waveformStatus;
    private float[]? _waveform;

    public NewMediaPlayerControl? Player => _player;
    public double Position => _position;
    public double Duration => _duration;
    public bool IsLoading => _isLoading;
    public bool IsBusy => _isBusy;
    public bool IsWorking => _isBusy || _isLoading;
    public bool IsPlaying => _isPlaying;
    public bool HasMedia => _player != null;
    public bool HasError => !string.IsNullOrWhiteSpace(_error);
    /// <summary>
    /// Controls stay disabled while a transport operation runs, but seeking stays possible so that
    /// TransportAsync can queue the latest seek.
    /// </summary>
    public bool CanControl => CanSeek && !_isBusy;
    public bool CanSeek
    {
        get
        {
            var session = _session;
            return session != null
                   && session.Player != null
                   && !session.Token.IsCancellationRequested
                   && !_isLoading
                   && _error == null;
        }
    }
    public string? Error => _error;
    public string? Warning => _warning;
    public string? WaveformStatus => _waveformStatus;
    public float[]? Waveform => _waveform;
    public string PositionText => FormatTime(_position);
    public string DurationText => FormatTime(_duration);

    /// <summary>
    /// Throws once disposal has started; otherwise queues a switch to the given take and returns
    /// the task that completes when it has loaded or been superseded.
    /// </summary>
    public Task SelectAsync(RecordedTakeItem take)
    {
        ObjectDisposedException.ThrowIf(_disposed, this);
        return ChangeAsync(take);
    }

    /// <summary>
    /// Remembers where the current take was before unloading it, so reselecting that file restores
    /// the position.
    /// </summary>
    public Task SuspendAsync()
    {
        if (_session != null)
        {
            _savedPath = _session.Path;
            _savedPosition = _position;
        }

        return ChangeAsync(null);
    }

    /// <summary>
    /// Runs synchronously on the caller: cancels the current session's token at once so its pending
    /// work stops early, and pauses playback unless a load or transport is already in progress. The
    /// heavier teardown and load then run in SwitchAsync after the previous change completes.
    /// </summary>
    private Task ChangeAsync(RecordedTakeItem? take)
    {
        var epoch = ++_epoch;
        _session?.Cancellation.Cancel();
        if (!_isBusy && !_isLoading)
            PauseForUiBoundary(nameof(ChangeAsync));
        SetProperty(ref _isPlaying, false, nameof(IsPlaying));
        SetProperty(ref _isLoading, take != null, nameof(IsLoading));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(CanControl));
        OnPropertyChanged(nameof(CanSeek));
        var previous = _change;
        _change = SwitchAsync(previous, take, epoch);
        return _change;
    }

    private async Task SwitchAsync(Task previous, RecordedTakeItem? take, int epoch)
    {
        // Failures of an earlier change must not stop this one, so they are swallowed here; that
        // change has already reported them through SetError.
        try { await previous; }
        catch (Exception) { }
        if (epoch != _epoch)
            return;

        // Waits for the old session's waveform and transport tasks before disposing, so none of
        // them touches a disposed player. Disposal runs on the thread pool, and _retiredSession
        // keeps the session reachable until it finishes.
        var old = _session ?? _retiredSession;
        if (old != null)
        {
            await old.Work;
            await old.Transport;
            if (ReferenceEquals(_session, old))
                _session = null;
            _retiredSession = old;
            ClearDisplay();
            await Task.Run(old.Dispose);
            _retiredSession = null;
        }

        // Nothing to load when superseded, unloading or disposed. Only the latest epoch resets the
        // display, so an older request cannot clear the state of a newer one.
        if (epoch != _epoch || take == null || _disposed)
        {
            if (epoch == _epoch)
            {
                ClearDisplay();
                SetProperty(ref _isLoading, false, nameof(IsLoading));
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(CanControl));
                OnPropertyChanged(nameof(CanSeek));
            }
            return;
        }

        var session = new Session(take.FilePath);
        _session = session;
        try
        {
            // The full path is the key that SuspendAsync saves, so both sides compare the same
            // form of the path.
            session.Path = Path.GetFullPath(session.Path);
            var missingFileMessage = Text("TakesFileMissing");
            // Probing runs off the UI thread: it checks that the file exists and reads the stream
            // timing. It also seeks to the end of the stream to find the presentation time of the
            // last decodable frame, which later caps every seek.
            var result = await Task.Run(() =>
            {
                session.Token.ThrowIfCancellationRequested();
                if (!File.Exists(session.Path))
                    throw new FileNotFoundException(missingFileMessage, session.Path);
                using var reader = new FrameAccurateVideoReader(session.Path, session.Token);
                using var lastFrame = reader.Seek(
                    reader.StartTime + reader.Duration, 64, session.Token);
                return (reader.StartTime, reader.Duration, reader.HasAudio,
                        reader.HasSubtitles, lastFrame.PresentationTime);
            });
            // Any await may have been overtaken by a newer change or by cancellation, so each one
            // is followed by this check before state is changed.
            if (!IsCurrent(session))
                return;
            session.StartTime = result.StartTime;
            session.LastPresentationTime = result.PresentationTime;
            session.HasAudio = result.HasAudio;
            take.UpdateAudioAvailability(result.HasAudio);
            SetProperty(ref _duration, result.Duration, nameof(Duration));
            take.UpdateDuration(TimeSpan.FromSeconds(result.Duration));
            take.UpdateEmbeddedSubtitles(result.HasSubtitles);
            OnPropertyChanged(nameof(DurationText));

            var relative = string.Equals(_savedPath, session.Path, StringComparison.OrdinalIgnoreCase)
                ? Math.Clamp(_savedPosition, 0, _duration)
                : 0;
            var player = new NewMediaPlayerControl
            {
                Autoplay = false,
                ViewerPreview = true
            };
            session.Player = player;
            // Frames are posted to the UI thread at Render priority and collapsed to the newest
            // time. The handlers are kept on the session so Session.Dispose can detach the same
            // delegates.
            var frameQueue = new TakePreviewFrameQueue(
                action => Dispatcher.UIThread.Post(action, DispatcherPriority.Render),
                raw => ApplyPlaybackFrame(session, raw));
            session.Frames = frameQueue;
            session.FrameHandler = frameQueue.Push;
            session.ErrorHandler = error => ReceivePlaybackError(session, error);
            session.StateHandler = () => ReceivePlaybackState(session);
            player.PreviewFrameAvailable += session.FrameHandler;
            player.MediaErrorOccurred += session.ErrorHandler;
            player.TransportStateChanged += session.StateHandler;
            SetProperty(ref _player, player, nameof(Player));
            OnPropertyChanged(nameof(HasMedia));
            frameQueue.Resume();

            await player.OpenAndPlayAsync(session.Path, session.Token);
            if (!IsCurrent(session))
                return;
            // A take without a video stream is reported as an error instead of being shown as an
            // empty preview.
            if (player.MediaInfo is not { HasVideo: true })
                throw new InvalidOperationException(Text("TakesVideoUnavailable"));
            await SeekPlayerAsync(session, relative);
            if (!IsCurrent(session))
                return;
            // Audio found in the file but not playable by the player only raises a warning; video
            // preview continues.
            if (session.HasAudio && !player.AudioPlaybackAvailable)
                SetProperty(ref _warning, Text("TakesAudioUnavailable"), nameof(Warning));
            SetProperty(ref _isLoading, false, nameof(IsLoading));
            OnPropertyChanged(nameof(IsWorking));
            OnPropertyChanged(nameof(CanControl));
            OnPropertyChanged(nameof(CanSeek));
            // Waveform loading runs in the background after the preview is usable, and SwitchAsync
            // awaits it before teardown.
            session.Work = LoadWaveformAsync(session);
        }
        catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (IsCurrent(session))
                SetError(exception.Message);
        }
        finally
        {
            // Clears the loading flag on every exit path, including early returns and errors, but
            // only for the current session.
            if (IsCurrent(session))
            {
                SetProperty(ref _isLoading, false, nameof(IsLoading));
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(CanControl));
                OnPropertyChanged(nameof(CanSeek));
            }
        }
    }

    public Task TogglePlaybackAsync() => TransportAsync(0, null, true);
    public Task StepAsync(int direction)
    {
        if (direction is not -1 and not 1)
            throw new ArgumentOutOfRangeException(nameof(direction));
        return TransportAsync(direction, null, false);
    }

    public Task SeekAsync(double relativePosition)
    {
        if (!double.IsFinite(relativePosition))
            throw new ArgumentOutOfRangeException(nameof(relativePosition));
        return TransportAsync(0, Math.Clamp(relativePosition, 0, _duration), false);
    }

    /// <summary>
    /// While a transport operation runs, only seeks are kept: the newest target replaces any
    /// earlier pending seek. Steps and toggles during that time are dropped, and the caller gets
    /// the running task.
    /// </summary>
    private Task TransportAsync(int direction, double? seek, bool toggle)
    {
        var session = _session;
        if (!CanSeek || session?.Player == null || !IsCurrent(session))
            return Task.CompletedTask;
        if (_isBusy)
        {
            if (seek.HasValue)
                session.PendingSeek = seek;
            return session.Transport;
        }

        SetProperty(ref _isBusy, true, nameof(IsBusy));
        OnPropertyChanged(nameof(IsWorking));
        OnPropertyChanged(nameof(CanControl));
        session.Transport = DrainTransportAsync(session, direction, seek, toggle);
        return session.Transport;
    }

    /// <summary>
    /// The first pass applies the requested step, toggle or seek. Later passes only seek to
    /// whatever PendingSeek holds, so a dragged slider ends on its final value without queuing
    /// every intermediate one.
    /// </summary>
    private async Task DrainTransportAsync(Session session, int direction, double? seek, bool toggle)
    {
        try
        {
            do
            {
                session.PendingSeek = null;
                await TransportCoreAsync(session, direction, seek, toggle);
                seek = session.PendingSeek;
                direction = 0;
                toggle = false;
            } while (seek.HasValue && IsCurrent(session) && _error == null);
        }
        finally
        {
            session.PendingSeek = null;
            if (IsCurrent(session))
            {
                SetProperty(ref _isBusy, false, nameof(IsBusy));
                OnPropertyChanged(nameof(IsWorking));
                OnPropertyChanged(nameof(CanControl));
            }
        }
    }

    private async Task TransportCoreAsync(Session session, int direction, double? seek, bool toggle)
    {
        try
        {
            var player = session.Player!;
            // Raising CallbackEpoch makes error and state callbacks captured before this operation
            // stale. Pausing the frame queue drops frame times still in flight from playback.
            Interlocked.Increment(ref session.CallbackEpoch);
            session.Frames?.Pause();
            var wasPlaying = player.IsPlaying;
            // Every viewer transport operation starts from a paused state.
            player.Pause();
            SetProperty(ref _isPlaying, false, nameof(IsPlaying));
            SetPosition(player.PresentedPosition.TotalSeconds - session.StartTime);
            // A toggle pauses first, as every operation does. It resumes only if the player was
            // not already playing, so toggling a playing take leaves it paused.
            if (toggle)
            {
                if (wasPlaying)
                    return;
                session.Frames?.Resume();
                player.Play();
                SetProperty(ref _isPlaying, player.IsPlaying, nameof(IsPlaying));
                return;
            }
            session.Frames?.Resume();
            if (direction != 0)
                await player.StepAsync(direction, session.Token);
            else
                await SeekPlayerAsync(session, seek ?? _position);
            // If a newer seek arrived during this one, the position is left for that seek to set,
            // so the slider does not jump back.
            if (IsCurrent(session) && !session.PendingSeek.HasValue)
                SetPosition(player.PresentedPosition.TotalSeconds - session.StartTime);
        }
        catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (IsCurrent(session))
                SetError(exception.Message);
        }
    }

    private async Task SeekPlayerAsync(Session session, double relativePosition)
    {
        // Converts the relative position to stream time and caps it at the last frame's
        // presentation time. For example, with StartTime 1.5, LastPresentationTime 11.0 and a
        // request of 10, the seek goes to 11.0, and the position is then read back from the
        // player.
        var absolute = Math.Min(session.StartTime + relativePosition,
                                session.LastPresentationTime);
        await session.Player!.SeekAsync(TimeSpan.FromSeconds(absolute), session.Token);
        if (IsCurrent(session))
            SetPosition(session.Player.PresentedPosition.TotalSeconds - session.StartTime);
    }

    private async Task LoadWaveformAsync(Session session)
    {
        // Takes without audio get a status text and no waveform.
        if (!session.HasAudio)
        {
            SetProperty(ref _waveformStatus, Text("TakesNoAudio"), nameof(WaveformStatus));
            return;
        }
        SetProperty(ref _waveformStatus, Text("TakesWaveformLoading"), nameof(WaveformStatus));
        try
        {
            // Decoding runs on the thread pool with the session token, so switching takes cancels
            // it. The result is used only if the session is still current.
            var waveform = await Task.Run(() =>
                new TakeWaveformReader(session.Token)
                    .Read(session.Path, session.StartTime, _duration, 2048));
            if (!IsCurrent(session))
                return;
            SetProperty(ref _waveform, waveform, nameof(Waveform));
            SetProperty(ref _waveformStatus, null, nameof(WaveformStatus));
        }
        catch (OperationCanceledException) when (session.Token.IsCancellationRequested)
        {
        }
        catch (Exception exception)
        {
            if (IsCurrent(session))
                SetProperty(ref _waveformStatus, exception.Message, nameof(WaveformStatus));
        }
    }

    private void ApplyPlaybackFrame(Session session, double rawTime)
    {
        if (!IsCurrent(session))
            return;
        SetPosition(rawTime - session.StartTime);
    }

    /// <summary>
    /// The epoch is read on the player's thread when the error is raised. The posted check drops
    /// the error if a transport operation has started since then.
    /// </summary>
    private void ReceivePlaybackError(Session session, Exception error)
    {
        var epoch = Interlocked.Read(ref session.CallbackEpoch);
        Dispatcher.UIThread.Post(() =>
        {
            if (IsCurrent(session) && epoch == Interlocked.Read(ref session.CallbackEpoch))
                SetError(error.Message);
        });
    }

    /// <summary>
    /// State changes are ignored while a transport operation is running, because TransportCoreAsync
    /// sets IsPlaying itself when it finishes.
    /// </summary>
    private void ReceivePlaybackState(Session session)
    {
        var epoch = Interlocked.Read(ref session.CallbackEpoch);
        Dispatcher.UIThread.Post(() =>
        {
            if (IsCurrent(session) && !_isBusy
                && epoch == Interlocked.Read(ref session.CallbackEpoch))
            {
                SetProperty(ref _isPlaying, session.Player?.IsPlaying == true, nameof(IsPlaying));
            }
        });
    }

    /// <summary>
    /// Clamps to [0, Duration]; while Duration is 0, during loading or after a clear, every
    /// position becomes 0.
    /// </summary>
    private void SetPosition(double position)
    {
        SetProperty(ref _position, Math.Clamp(position, 0, _duration), nameof(Position));
        OnPropertyChanged(nameof(PositionText));
    }

    /// <summary>
    /// An error stops playback and sets Error, which makes CanSeek and CanControl false until the
    /// display is cleared by the next change.
    /// </summary>
    private void SetError(string error)
    {
        PauseForUiBoundary(nameof(SetError));
        SetProperty(ref _isPlaying, false, nameof(IsPlaying));
        SetProperty(ref _error, error, nameof(Error));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(CanControl));
        OnPropertyChanged(nameof(CanSeek));
    }

    /// <summary>
    /// Pause failures at these points are only traced, so a broken player cannot stop a change or
    /// an error from being handled.
    /// </summary>
    private void PauseForUiBoundary(string boundary)
    {
        try
        {
            _session?.Player?.Pause();
        }
        catch (Exception exception)
        {
            Trace.TraceWarning(
                $"[TakePreviewController] Pause failed during {boundary}; "
                + $"type={exception.GetType().Name}, "
                + $"HRESULT=0x{exception.HResult:X8}: {exception}");
        }
    }

    /// <summary>
    /// Resets every displayed value for the empty state. Duration is zeroed before SetPosition(0)
    /// so the clamp uses the new range.
    /// </summary>
    private void ClearDisplay()
    {
        SetProperty(ref _player, null, nameof(Player));
        SetProperty(ref _waveform, null, nameof(Waveform));
        SetProperty(ref _waveformStatus, null, nameof(WaveformStatus));
        SetProperty(ref _error, null, nameof(Error));
        SetProperty(ref _warning, null, nameof(Warning));
        OnPropertyChanged(nameof(HasError));
        OnPropertyChanged(nameof(HasMedia));
        OnPropertyChanged(nameof(CanSeek));
        SetProperty(ref _isBusy, false, nameof(IsBusy));
        OnPropertyChanged(nameof(IsWorking));
        SetProperty(ref _duration, 0, nameof(Duration));
        SetPosition(0);
        OnPropertyChanged(nameof(DurationText));
    }

    /// <summary>
    /// A session counts as current only if the controller is not disposed, it is still the active
    /// session, and its token has not been cancelled.
    /// </summary>
    private bool IsCurrent(Session session)
        => !_disposed
           && ReferenceEquals(_session, session)
           && !session.Token.IsCancellationRequested;

    /// <summary>
    /// Negative values show as zero. Hours come from TotalHours, so they do not wrap at a day:
    /// 3725.5 seconds gives 01:02:05.500 and 90000 seconds gives 25:00:00.000.
    /// </summary>
    private static string FormatTime(double seconds)
    {
        var span = TimeSpan.FromSeconds(Math.Max(0, seconds));
        return $"{(int)span.TotalHours:00}:{span.Minutes:00}:{span.Seconds:00}.{span.Milliseconds:000}";
    }

    internal static string Text(string key)
        => Localization.LocalizationManager.Instance.Get(key);

    /// <summary>
    /// _disposed is set before suspending, so SwitchAsync will not open a new session and
    /// SelectAsync will throw. The final Dispose calls cover any session still held after the
    /// suspend chain finishes.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        if (_disposeCompleted)
            return;
        _disposed = true;
        await SuspendAsync();
        _session?.Dispose();
        _retiredSession?.Dispose();
        _disposeCompleted = true;
    }

    /// <summary>
    /// Owns one loaded take: its cancellation source, the stream timing found by probing, the
    /// player with its event handlers, and the tasks that must finish before disposal.
    /// </summary>
    private sealed class Session : IDisposable
    {
        internal string Path;
        internal readonly CancellationTokenSource Cancellation = new();
        internal readonly CancellationToken Token;
        internal double StartTime;
        internal double LastPresentationTime;
        internal bool HasAudio;
        internal NewMediaPlayerControl? Player;
        internal Action<double>? FrameHandler;
        internal Action<Exception>? ErrorHandler;
        internal Action? StateHandler;
        internal double? PendingSeek;
        /// <summary>
        /// Counts transport operations on this session; it is read and incremented with Interlocked
        /// because player callbacks read it from other threads.
        /// </summary>
        internal long CallbackEpoch;
        internal TakePreviewFrameQueue? Frames;
        internal Task Work = Task.CompletedTask;
        internal Task Transport = Task.CompletedTask;

        internal Session(string path)
        {
            Path = path;
            Token = Cancellation.Token;
        }

        /// <summary>
        /// Handlers are detached before the player is disposed so no further events reach the
        /// controller.
        /// </summary>
        public void Dispose()
        {
            if (Player != null)
            {
                Player.PreviewFrameAvailable -= FrameHandler;
                Player.MediaErrorOccurred -= ErrorHandler;
                Player.TransportStateChanged -= StateHandler;
                Player.Dispose();
            }
            Cancellation.Dispose();
        }
    }

}

/// <summary>
/// Delivers one decoded frame at a time for a single preview session. The UI
/// thread completes the handoff, so at most one additional decoded time range is
/// retained while the previous frame remains visible.
/// </summary>
internal sealed class TakePreviewFrameQueue
{
    private readonly Action<Action> _dispatch;
    private readonly Action<double> _receive;
    private Delivery? _current;

    /// <summary>
    /// dispatch schedules work on the consuming thread, and receive gets the newest frame time
    /// there.
    /// </summary>
    internal TakePreviewFrameQueue(Action<Action> dispatch, Action<double> receive)
    {
        _dispatch = dispatch;
        _receive = receive;
    }

    /// <summary>
    /// Each Resume installs a new Delivery; posts created under an earlier Delivery see a different
    /// instance and are discarded.
    /// </summary>
    internal void Resume() => Volatile.Write(ref _current, new Delivery());
    internal void Pause() => Volatile.Write(ref _current, (Delivery?)null);

    /// <summary>
    /// Called from the decoding thread. The time is stored as raw long bits because Interlocked has
    /// no double overload. PostPending lets only one dispatch be outstanding, so frames at 1.00,
    /// 1.04 and 1.08 pushed before the UI runs cause one post, which receives 1.08.
    /// </summary>
    internal void Push(double rawTime)
    {
        var delivery = Volatile.Read(ref _current);
        if (delivery == null)
            return;

        Interlocked.Exchange(
            ref delivery.LatestFrameBits,
            BitConverter.DoubleToInt64Bits(rawTime));
        if (Interlocked.Exchange(ref delivery.PostPending, 1) != 0)
            return;

        _dispatch(() =>
        {
            // The flag is cleared before reading, so a frame pushed during receive schedules a new
            // post and is not lost.
            Interlocked.Exchange(ref delivery.PostPending, 0);
            if (!ReferenceEquals(Volatile.Read(ref _current), delivery))
                return;

            var latest = BitConverter.Int64BitsToDouble(
                Interlocked.Read(ref delivery.LatestFrameBits));
            _receive(latest);
        });
    }

    private sealed class Delivery
    {
        internal long LatestFrameBits;
        internal int PostPending;
    }
}

internal static class TakePreviewImages
{
    /// <summary>
    /// Copies decoded backend pixels into stable Avalonia memory before the
    /// decoder advances to its next frame.
    /// </summary>
    internal static unsafe WriteableBitmap Copy(IVideoFrame frame)
    {
        // A frame without a bitmap or with an empty bitmap cannot be previewed and is rejected at
        // once.
        if (!frame.TryGetBitmap(out var source) || source is not { IsEmpty: false })
            throw new InvalidOperationException("The decoded frame contains no preview pixels.");

        var image = new WriteableBitmap(
            new PixelSize(source.Width, source.Height),
            new Vector(96, 96),
            PixelFormat.Bgra8888,
            AlphaFormat.Premul);
        try
        {
            using var destination = image.Lock();
            // Copies only the visible width at four bytes per pixel, for example 7680 bytes for a
            // 1920-wide frame; checked makes an oversized width throw instead of wrapping. Rows
            // are copied one at a time because the source and destination row strides can differ.
            var rowBytes = checked(source.Width * 4);
            for (var y = 0; y < source.Height; y++)
            {
                Buffer.MemoryCopy(
                    (byte*)source.GetPixels() + y * source.RowBytes,
                    (byte*)destination.Address + y * destination.RowBytes,
                    destination.RowBytes,
                    rowBytes);
            }

            return image;
        }
        catch
        {
            // The bitmap is disposed if copying fails, since the caller never receives it.
            image.Dispose();
            throw;
        }
    }
}
